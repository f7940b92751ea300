/*
 * Base for popups drawn over a parent menu: it keeps a back texture and a top-left point, and
 * gives subclasses a first row and row spacings for laying out their items.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ObsaRel
{
    abstract class PopupSubMenu : SubMenu
    {
        protected Texture2D backTexture;
        protected Point position;

        protected Point startOffset = new Point();
        protected Point spacing = new Point(0, 15);
        protected Point spacing2 = new Point(-55, 10);

        public PopupSubMenu(Menu parent, Point position, Texture2D backTexture) : base(parent)
        {
            this.backTexture = backTexture;
            this.position = position;

            // The first item row is 66 to the right of and 45 below the popup's corner; at (81,
            // 48) that is (147, 93).
            startOffset = position + new Point(66, 45);
            isActive = false;
            background = null;
        }

        public override void Draw(SpriteBatch b)
        {
            // The back texture is drawn whether or not the popup is active; only the items drawn
            // through the base depend on isActive.
            b.Draw(backTexture, new Vector2(position.X, position.Y), Color.White);
            base.Draw(b);
        }
    }
}
