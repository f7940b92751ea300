/*
 * Decorative animated sprites with no hitbox that remove themselves once their animation stops
 * playing. They are built with empty collision rectangles, can size themselves from a horizontal
 * sprite strip through InferResolution, and draw with a tint and optional rotation stored at
 * construction rather than the values a caller passes to _Draw. Because IsOnScreen always reports
 * true, visibility checks never skip them.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley;

namespace ObsaRel
{
    // for decorative sprites
    internal class Particle : AnimatedSprite
    {
        private bool drawInFrontOfPlayers;
        private Color color;
        private bool drawCentered; // whether to use center or top left corner as start position
        private Entity parent; // who to follow
        public string name;

        /// <summary>
        /// Rotation is applied only when both this and rotateAround are set; either one alone
        /// leaves the particle drawn unrotated.
        /// </summary>
        private float? rotation = null; 
        private Vector2? rotateAround = null; 
        /// <summary>
        /// Both rectangles passed to the base are empty, so a particle carries no collision area;
        /// the tint falls back to white when no color is given.
        /// </summary>
        public Particle(Vector2 position, Vector2 velocity, Vector2 resolution, Texture2D texture, bool facingRight, Entity parent, bool drawInFrontOfPlayers = false, bool drawCentered = false, Color? color = null, float? rotation = null, Vector2? rotateAround = null, string name = "") : base(position, velocity, resolution, texture, new Rectangle(0,0,0,0), new Rectangle(0, 0, 0, 0), facingRight)
        {
            this.drawInFrontOfPlayers = drawInFrontOfPlayers;
            this.position = position;
            this.velocity = velocity;
            this.resolution = resolution;
            this.texture = texture;
            this.facingRight = facingRight;
            this.parent = parent;
            this.color = Color.White;
            this.name = name;

            if(color != null)
                this.color = (Color)color;

            this.drawCentered = drawCentered;

            if (rotation != null)
            {
                this.rotation = rotation;
            }
            if (rotateAround != null)
                this.rotateAround = rotateAround;
        }
        public bool DrawInFrontOfPlayers()
        {
            return drawInFrontOfPlayers;
        }
        protected override void _Update(float time)
        {
            base._Update(time);
            // Checked after the base update so the frame that stops the animation is processed
            // first; from then on the particle destroys itself instead of idling on its last
            // frame.
            if (animation.playing == false)
            {
                Destroy(); // do not recycle
            }
        }
        /// <summary>
        /// Calcualtes resolution based on texture Sprite sheet 
        /// </summary>
        public void InferResolution()
        {
            // Treats the texture as one row of equal frames: a 256-pixel-wide sheet whose current
            // animation has 8 frames gives a 32-pixel frame width and the full texture height.
            resolution.X = texture.Width / animation.GetCurrentAnimationTotalFrames();
            resolution.Y = texture.Height;

            // Moves the stored position back by half a frame so the given start point becomes the
            // center; every call shifts it again, so call this once.
            if (drawCentered == true)
            {
                position.X -= resolution.X / 2;
                position.Y -= resolution.Y / 2;
            }
        }
        public override bool IsOnScreen()
        {
            // they should always be on screen because they are rendered with particles, and all particles should move the screen always
            return true;
        }

        /// <summary>
        /// The color, rotation and rotateAround arguments are ignored; the values stored on the
        /// particle are used instead.
        /// </summary>
        public override void _Draw(SpriteBatch b, Vector2? centeredAtPosition = null, Color? color = null, float? rotation = null, Vector2? rotateAround = null)
        {

            if (this.rotation != null && this.rotateAround != null)
            {
                base._Draw(b, rotation: this.rotation, rotateAround: this.rotateAround, color: this.color);
                return;
            }
            // When centered, the caller's centeredAtPosition is forwarded; otherwise the
            // particle's own position is passed as that argument.
            if (drawCentered)
                base._Draw(b, centeredAtPosition: centeredAtPosition, color: this.color);
            else
                base._Draw(b, centeredAtPosition: this.position, color: this.color);

        }
    }
}
