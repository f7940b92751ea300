/*
 * Level geometry that can oscillate back and forth, block or let the player through, offer
 * grabbable ledges at its top corners, or kill on touch. SetMovement sets a movement vector and
 * interval, and each update reverses that vector when the timer runs out and copies it into
 * velocity before the base sprite update runs. Ledge rectangles are computed once from the hitbox
 * at construction and converted to global coordinates against the current position whenever
 * queried, so they follow a moving platform. In debug mode both ledges are outlined after the
 * sprite is drawn.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley;

namespace ObsaRel
{
    internal class Platform : AnimatedSprite
    {
        /// <summary>
        /// Length of each leg of movement; the timer is refilled to this after every reversal.
        /// </summary>
        private float directionMaxTime = 3f;
        private float directionTimer = 0f;
        /// <summary>
        /// Zero by default, which keeps the platform still unless SetMovement is called.
        /// </summary>
        private Vector2 moveVector = new Vector2(0, 0);
        private bool passable = false; // whether to collide with player or keep walking through. false means all sides collide with player, true means none or limited collision

        private bool grabable = false; // can player grap
        private bool dangerous = false; // do players die if they touch this
        private bool deathzone = false; // do not draw, used as default death zone at the bottom of the map

        private Vector2 slopeLeftEdge;
        private Vector2 slopeRightEdge;
        private Rectangle leftLedge = Rectangle.Empty; // used for ledge grabbing, using dimensions 
        private Rectangle rightLedge = Rectangle.Empty; // used for ledge grabbing, using dimensions 
        private bool isSlope = false;

        public Platform(Vector2 position, Vector2 velocity, Vector2 resolution, Rectangle hitbox, Texture2D texture, AnimationController animation, bool passable = false, bool grabable = false, bool dangerous = false) : base(position, velocity, resolution, texture, hitbox, Rectangle.Empty, animation: animation )
        {
            Initialize(passable, grabable, dangerous);
        }

        public Platform(Vector2 position, Vector2 velocity, Vector2 resolution, Rectangle hitbox, Texture2D texture, bool passable = false, bool grabable = false, bool dangerous = false) : base(position, velocity, resolution, texture, hitbox, Rectangle.Empty)
        {
            Initialize(passable, grabable, dangerous);
        }

        /// <summary>
        /// Slope edges are stored only when given; otherwise the fields keep their default values.
        /// </summary>
        private void Initialize( bool passable, bool grabable, bool dangerous, bool isSlope = false, Vector2? slopeLeftEdge = null, Vector2? slopeRightEdge = null)
        {
            this.passable = passable;
            this.grabable = grabable;
            this.dangerous = dangerous;
            if(grabable)
            {
                // Each ledge is a 50 by 5 rectangle centered on the left or right edge of the
                // hitbox, 8 units below its top: a hitbox with Left 100 and Y 40 gives a left
                // ledge centered at (100, 48).
                int width = 50;
                int height = 5;
                leftLedge = DalnoToMinigame.GetRectangleAtCenter(getHitbox().Left, getHitbox().Y+8, width, height);
                rightLedge = DalnoToMinigame.GetRectangleAtCenter(getHitbox().Right, getHitbox().Y +8, width, height);
            }
            this.isSlope = isSlope;
            if (slopeLeftEdge != null)
                this.slopeLeftEdge = (Vector2)slopeLeftEdge;
            if (slopeRightEdge != null)
                this.slopeRightEdge = (Vector2)slopeRightEdge;
        }

        public void SetMovement( float maxTime, Vector2 moveVector)
        {
            directionMaxTime = maxTime;
            this.moveVector = moveVector;
            // Starting with a full timer means the first reversal comes after one whole interval:
            // maxTime 2 with (30, 0) moves right for time 2, then left for 2, and so on.
            directionTimer = maxTime; // initial direction
        }

        public void MakeDeathZone()
        {
            deathzone = true;
        }

        public bool IsDeathZone()
        {
            return deathzone;
        }

        public bool IsDangerous()
        {
            return dangerous;
        }
        protected override void _Update(float time)
        {
            directionTimer -= time;

            if(directionTimer <= 0)
            {
                // Flipping the vector while keeping the interval makes each leg equal in time and
                // speed, so the platform swings between the same two end points.
                moveVector *= -1;
                directionTimer = directionMaxTime;
            }

            // Velocity is overwritten on every update, so any velocity given to the constructor is
            // replaced by moveVector before base._Update runs.
            velocity = moveVector;
            
            base._Update(time);
        }

        /// <summary>
        /// Returns whether true if the player can walk through it.
        /// </summary>
        public bool IsPassable()
        {
            return passable;
        }

        /// <summary>
        /// Returns true if the player can grab a ledge of this platform
        /// </summary>
        public bool IsGrabbable()
        {
            return grabable;
        }
        public Rectangle GetGlobalLeftLedge()
        {
            // Non-grabbable platforms return Rectangle.Empty, letting callers test the result
            // instead of calling IsGrabbable first.
            if (grabable)
                return DalnoToMinigame.GetRectangleGlobal(position, leftLedge);
            else
                return Rectangle.Empty;
        }
        public Rectangle GetGlobalRightLedge()
        {
            if (grabable)
                return DalnoToMinigame.GetRectangleGlobal(position, rightLedge);
            else
                return Rectangle.Empty;
        }

        public override void _Draw(SpriteBatch b, Vector2? centeredAtPosition = null, Color? color = null, float? rotation = null, Vector2? rotateAround = null)
        {
            base._Draw(b, centeredAtPosition: centeredAtPosition, color: color);

            // Both ledges are outlined even on non-grabbable platforms, where they are the empty
            // default rectangles.
            if (DalnoToMinigame._game.debug == true)
            {
                DalnoToMinigame._game.drawRectangleScaled(b, DalnoToMinigame.GetRectangleGlobal(position, leftLedge), Color.White, 1);
                DalnoToMinigame._game.drawRectangleScaled(b, DalnoToMinigame.GetRectangleGlobal(position, rightLedge), Color.White, 1);
            }
        }
    }
}
