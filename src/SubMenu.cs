using Microsoft.Xna.Framework.Graphics;

namespace ObsaRel
{
    /// <summary>
    /// Menu nested in a parent; Update and Draw do nothing while isActive is false.
    /// </summary>
    abstract class SubMenu : Menu
    {
        protected Menu parent;

        public bool isActive;
        /// <summary>
        /// The base gets null and the parent is kept in the parent field instead.
        /// </summary>
        public SubMenu(Menu parent) : base(null)
        {
            background = null;
            this.parent = parent;
            isActive = false;
        }

        public override void Update(float time)
        {
            if (isActive) base.Update(time);
        }
        public override void Draw(SpriteBatch b)
        {
            if (isActive) base.Draw(b);
        }
    }
}
