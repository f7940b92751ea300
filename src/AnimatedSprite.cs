/*
 * Gives a sprite-sheet entity per-frame hitboxes and hurtboxes, movement and drawing. Box matrices
 * are indexed by row = animation and column = frame, matching the sheet layout that _Draw cuts
 * frames from. They come from mask sheets, a semicolon string, or a single rectangle. getHitbox
 * and getHurtbox pick the cell for the AnimationController's current animation and frame,
 * mirroring it when facing left. The close- and long-range zones are built from that hitbox.
 * _Update advances the animation, forwards its queued sounds, records the previous boxes and then
 * moves the sprite by velocity, impulse and animation motion.
 */
using System;
using System.Linq;
using StardewValley;
using StardewModdingAPI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley.Projectiles;
using Microsoft.Xna.Framework.Input;
using System.Timers;

using Device = Microsoft.Xna.Framework.Graphics.GraphicsDevice;
using StardewValley.Menus;
using Microsoft.Xna.Framework.Audio;

namespace ObsaRel
{
    internal class AnimatedSprite : Entity
    {

        /// <summary>
        /// Captured in _Update before velocity is applied, so it holds the position from the start
        /// of the latest update.
        /// </summary>
        public Vector2 prevposition;
        /// <summary>
        /// Captured in _Update after the animation advances but before movement, via getHitbox, so
        /// it is local to the frame and already mirrored for facing.
        /// </summary>
        public Rectangle prevHitbox;
        public Rectangle prevHurtbox;
        public Vector2 velocity;
        public Texture2D texture;


        /// <summary>
        /// Indexed [animation row, frame column]. A 1x1 matrix means one box for every frame.
        /// </summary>
        public Rectangle[,] hitboxes;

        /// <summary>
        /// Same layout as hitboxes. It may be the very same array when no hitbox sheet was given to
        /// _InitBoxes.
        /// </summary>
        public Rectangle[,] hurtboxes;

        public AnimationController animation;
        /// <summary>
        /// Multiplies hitbox width and height to size the close-range zone. The default of 3 turns
        /// a 10x20 hitbox into a 30x60 zone.
        /// </summary>
        public Vector2 closeRangeZoneFactor = new Vector2(3, 3);
        /// <summary>
        /// The long-range zone is this many hitbox widths long.
        /// </summary>
        public int longRangeZoneFactor = 6;
        public Point closeRangeZoneOffset = new Point(0, 0);


        /// <summary>
        /// Gets inverse of facingRight
        /// </summary>
        public bool facingLeft { get { return !facingRight; } }
        public bool facingRight = true;

        /// <summary>
        /// Looks up name, name + "hitboxes" and name + "hurtboxes" in the game's texture
        /// dictionary. The texture is assigned before the box sheets are looked up, so a false
        /// return from the later lookups leaves the new texture with the previous boxes. Exceptions
        /// from building the boxes are logged and turned into false.
        /// </summary>
        public bool ReloadTextureResources(string name)
        {
            if (!DalnoToMinigame._game.textures.TryGetValue(name, out Texture2D tex))
                return false;
            this.texture = tex;
            if (!DalnoToMinigame._game.textures.TryGetValue(name + "hitboxes", out Texture2D hitboxSheet))
                return false;
            if (!DalnoToMinigame._game.textures.TryGetValue(name + "hurtboxes", out Texture2D hurtboxSheet))
                return false;
            try
            {
                _InitBoxes(hitboxSheet, hurtboxSheet);
            }
            catch (Exception ex)
            {
                DalnoToMinigame.monitor.Log($"Error in {nameof(ReloadTextureResources)}: failed to initialize hit/hurtboxes", LogLevel.Error);
                return false;

            }
            return true;
        }


        /// <summary>
        /// ctor. Position in global map coordinates.
        /// </summary>
        /// <param name="position"></param>
        /// <param name="velocity"></param>
        /// <param name="resolution"></param>
        /// <param name="texture"></param>
        /// <param name="hitboxes"></param>
        /// <param name="hurtboxes"></param>
        /// <param name="animation"></param>
        public AnimatedSprite(Vector2 position, Vector2 velocity, Vector2 resolution, Texture2D texture,
            Texture2D hitboxes, Texture2D hurtboxes, AnimationController animation, bool facingRight = true, bool deferLoadingBoxes = false)
        {
            // Boxes are built before animation is assigned, so while the sheets are scanned the
            // field is still unset and every cell is read. With deferLoadingBoxes the box matrices
            // stay null until _InitBoxes or ReloadTextureResources runs, and getHitbox, getHurtbox
            // and _Update need them.
            _Initialize(position, velocity, resolution, texture, facingRight);
            if (!deferLoadingBoxes)
                _InitBoxes(hitboxes, hurtboxes);

            this.animation = animation;
        }

        public AnimatedSprite(Vector2 position, Vector2 velocity, Vector2 resolution, Texture2D texture,
            Texture2D hitboxes, Texture2D hurtboxes, bool facingRight = true, bool deferLoadingBoxes = false)
        {
            _Initialize(position, velocity, resolution, texture, facingRight);
            if (!deferLoadingBoxes)
                _InitBoxes(hitboxes, hurtboxes);
            // The static controller is created after the boxes, so box scanning here also reads
            // every cell of the sheets.
            _InitStaticAnimationController();
        }



        /// <summary>
        /// ctor. Position in global map coordinates.
        /// </summary>
        /// <param name="position"></param>
        /// <param name="velocity"></param>
        /// <param name="resolution"></param>
        /// <param name="texture"></param>
        /// <param name="hitbox"></param>
        /// <param name="hurtbox"></param>
        /// <param name="animation"></param>
        public AnimatedSprite(Vector2 position, Vector2 velocity, Vector2 resolution, Texture2D texture,
            Rectangle hitbox, Rectangle hurtbox, AnimationController animation, bool facingRight = true)
        {
            _Initialize(position, velocity, resolution, texture, facingRight);
            // A 1x1 matrix makes getHitbox and getHurtbox return this one box whatever the
            // animation is doing.
            _InitBoxes(hitbox, hurtbox);
            this.animation = animation;

        }
        public AnimatedSprite(Vector2 position, Vector2 velocity, Vector2 resolution, Texture2D texture,
            Rectangle hitbox, Rectangle hurtbox, bool facingRight = true)
        {
            _Initialize(position, velocity, resolution, texture, facingRight);
            _InitBoxes(hitbox, hurtbox);
            _InitStaticAnimationController();


        }
        /// <summary>
        /// Leaves position, texture, resolution and boxes at their defaults. Callers must fill them
        /// in before drawing or updating.
        /// </summary>
        public AnimatedSprite()
        {
            _InitStaticAnimationController();


        }
        protected void _Initialize(Vector2 position, Vector2 velocity, Vector2 resolution, Texture2D texture, bool facingRight)
        {
            this.position = position;
            this.velocity = velocity;
            this.resolution = resolution;
            this.texture = texture;
            this.facingRight = facingRight;


        }

        /// <summary>
        /// Gives the sprite a single animation named default and selects it, so code that reads the
        /// current animation index and frame still works for sprites without animation data.
        /// </summary>
        protected void _InitStaticAnimationController()
        {
            animation = new AnimationController();
            animation.AddAnimation("default", 0, 1, 1f / 60);
            animation.SetAnimation("default", true, 0, 1.0f, true);
        }

        /// <summary>
        /// Sets .hitboxes and .hurtboxes based on rectangle data in a string as in rectangles.txt
        /// </summary>
        /// <param name="rectangleData"></param>
        /// <param name="forHitboxes">.hitboxes if true, .hurtboxes if false</param>
        /// <returns></returns>
        public bool _InitBoxesFromString(string rectangleData, bool forHitboxes)
        {
            // Grid size comes from the main texture, not from any mask sheet. The float division
            // is truncated, so a 100-pixel-wide sheet at resolution 32 has 3 columns.
            int numRows = (int)(texture.Height / resolution.Y);
            int numColumns = (int)(texture.Width / resolution.X);                    /* Hitbox / hurtbox matrix [animations][frames] */

            Rectangle[,] boxmatrix = new Rectangle[numRows, numColumns];

            // Entries are in row-major order. There must be exactly rows * columns of them, or the
            // matrix is rejected.
            string[] data = rectangleData.Split(';');
            if (data.Length != numColumns * numRows)                                                                //get number of rectangles
            {
                DalnoToMinigame.monitor.Log($"Error in {nameof(_InitBoxes)}: failed to load rectangle data", LogLevel.Warn);
                return false;
            }
            for (int i = 0; i < data.Length; i++)
            {
                // With 4 columns, entry 6 lands at row 1, column 2.
                int j = i / numColumns;
                int k = i % numColumns;

                // An empty entry, such as the text between two adjacent semicolons, means this
                // frame has no box.
                if (data[i] == "")
                    boxmatrix[j, k] = Rectangle.Empty;
                else
                {
                    // A non-empty entry must be four comma-separated integers: x, y, width,
                    // height, in frame-local pixels.
                    string[] boxDatum = data[i].Split(',');
                    if (boxDatum.Length != 4)
                    {
                        DalnoToMinigame.monitor.Log($"Error in {nameof(_InitBoxes)}: failed to load rectangle data", LogLevel.Warn);
                        return false;
                    }
                    try
                    {
                        Rectangle rect = new Rectangle(int.Parse(boxDatum[0]), int.Parse(boxDatum[1]), int.Parse(boxDatum[2]), int.Parse(boxDatum[3]));
                        boxmatrix[j, k] = rect;
                    }
                    catch (Exception ex)
                    {
                        DalnoToMinigame.monitor.Log($"Error in {nameof(_InitBoxes)}: failed to load rectangle data:\n{ex}", LogLevel.Warn);
                        return false;
                    }
                }

            }
            // The field is written only after every entry parsed, so any failure above leaves the
            // existing matrix untouched.
            if (forHitboxes)
                hitboxes = boxmatrix;
            else
                hurtboxes = boxmatrix;
            return true;
        }


        /// <summary>
        /// Initializes rectangle matrix from sprite sheet
        /// </summary>
        /// <param name="spriteSheet"></param>
        /// <returns></returns>
        public Rectangle[,] GetRectangleArrayFromSpriteSheet(Texture2D spriteSheet)
        {
            // One cell per frame-sized block of the mask sheet. Trailing pixels that do not fill a
            // whole frame are ignored.
            int numRows = (int)(spriteSheet.Height / resolution.Y);
            int numColumns = (int)(spriteSheet.Width / resolution.X);                        /* Hitbox / hurtbox matrix [animations][frames] */

            int frameWidth = (int)resolution.X;
            int frameHeight = (int)resolution.Y;
            int frameArea = frameWidth*frameHeight;

            Rectangle[,] boxmatrix = new Rectangle[numRows, numColumns];



            for (int x = 0; x < numColumns; x++) //model column [frames within animations]
            {
                // Cells skipped here keep the default all-zero Rectangle, which also reports
                // IsEmpty. A column is skipped when no animation has that many frames.
                if (animation != null && !animation.animations.Values.Any(a => x < a.frameTimes.Count))
                    continue;
                for (int y = 0; y < numRows; y++) //model row [animations]
                {
                    // Cells the animation never shows are skipped and keep the default zero
                    // rectangle.
                    if (animation != null && !animation.UsesFrame(y, x))
                        continue;

                    Color[] colors = new Color[frameArea];

                    Rectangle fromArea =
                        new Rectangle(x * frameWidth, y * frameHeight, frameWidth, frameHeight);

                    // Copies the frame's pixels into a flat row-major buffer. Index i is pixel (i
                    // % frameWidth, i / frameWidth).
                    spriteSheet.GetData(0, fromArea, colors, 0, frameArea);


                    //magic rectangle generator

                    int frameStart = -1;
                    int frameWidthBounds = 0;
                    int frameHeightBounds = 0;
                    for (int i = 0; i < frameArea; i++)
                    {
                        if (colors[i].A != 0)
                        {
                            if (frameStart == -1)
                            {
                                frameStart = i;
                            }
                            frameWidthBounds++;
                            // Caps the width at the frame width.
                            if (frameWidthBounds >= frameWidth) break;

                        }
                        else if (colors[i].A == 0 && frameStart != -1)//ditch it if any holes are found
                        {
                            break;
                        }
                    }



                    // Width is above zero exactly when an opaque pixel was found. Stepping by
                    // frameWidth walks down the corner's column until a transparent pixel or the
                    // end of the buffer.
                    if (frameWidthBounds > 0)
                    for (int i = frameStart; i < frameArea; i += frameWidth)
                    {
                        if (colors[i].A != 0)
                        {
                            frameHeightBounds++;
                        }
                        else break;
                    }


                    // A fully transparent frame yields Rectangle.Empty.
                    if (frameStart == -1)
                    {
                        boxmatrix[y, x] = Rectangle.Empty;

                    }
                    else
                    {
                        // With frameWidth 32 and the first opaque pixel at index 70, the corner is
                        // (70 % 32, 70 / 32) = (6, 2).
                        boxmatrix[y, x] = new Rectangle(frameStart % frameWidth,
                        frameStart / frameWidth,
                        frameWidthBounds,
                        frameHeightBounds);

                    }
                }
            }
            return boxmatrix;
        }

        
        public void _InitHurtBoxes(Texture2D hurtboxes)
        {
            this.hurtboxes = GetRectangleArrayFromSpriteSheet(hurtboxes);
        }

        public void _InitHitBoxes(Texture2D hitboxes)
        {
            this.hitboxes = GetRectangleArrayFromSpriteSheet(hitboxes);
        }

        public void _InitBoxes(Texture2D hitboxes, Texture2D hurtboxes)
        {
            // Hurtboxes are built first so that a null hitbox sheet can reuse the same array. In
            // that case both fields refer to one matrix.
            this.hurtboxes = GetRectangleArrayFromSpriteSheet(hurtboxes);
            if (hitboxes == null)
                this.hitboxes = this.hurtboxes;
            else
                this.hitboxes = GetRectangleArrayFromSpriteSheet(hitboxes);

        }
        public void _InitBoxes(Rectangle hitbox, Rectangle hurtbox)
        {
            hurtboxes = new Rectangle[1, 1];
            hitboxes = new Rectangle[1, 1];
            hitboxes[0, 0] = hitbox;
            hurtboxes[0, 0] = hurtbox;


        }

        /// <summary>
        /// Mirrors a frame-local box across the frame's vertical centre line. With resolution.X 32,
        /// a box at X 4 with width 10 moves to X 32 - 4 - 10 = 18. An empty box is returned
        /// unchanged.
        /// </summary>
        private Rectangle FlipRectangle(Rectangle rect)
        {
            if (rect.IsEmpty)
                return rect;
            int newX = (int)resolution.X - rect.Left - rect.Width;
            return new Rectangle(newX, rect.Y, rect.Width, rect.Height);

        }
        /// <summary>
        /// Returns the frame-local box for the current animation row and frame column, mirrored
        /// when facing left. A 1x1 matrix bypasses the animation lookup.
        /// </summary>
        public Rectangle getHitbox()
        {
            if (hitboxes.Length == 1)
            {
                if (facingRight)
                    return hitboxes[0, 0];
                else
                    return FlipRectangle(hitboxes[0, 0]);
            }
            else
            {
                if (facingRight)
                    return hitboxes[animation.GetCurrentAnimationIndex(), animation.GetCurrentAnimationFrame()];
                else
                {
                    return FlipRectangle(hitboxes[animation.GetCurrentAnimationIndex(), animation.GetCurrentAnimationFrame()]);

                }
            }
        }

        /// <summary>
        /// Uses integer halves of the hitbox size. Hitbox (6, 2, 10, 20) gives local centre (11,
        /// 12), which is then offset by position. A sprite with no hitbox uses the centre of its
        /// frame.
        /// </summary>
        public Vector2 GetGlobalHitboxCenterPos()
        {
            Vector2 vec;
            if (getHitbox().IsEmpty) // if there's no hitbox, get center of sprite
            {
                vec = new Vector2(resolution.X / 2, resolution.Y / 2);
            } else
            {
                vec = new Vector2(getHitbox().X + getHitbox().Width / 2, getHitbox().Y + getHitbox().Height / 2);
            }

            return position + vec;
        }

        /// <summary>
        /// Gets hitbox in global map coordinates
        /// </summary>
        /// <returns></returns>
        public Rectangle GetHitboxGlobal()
        {
            return DalnoToMinigame.GetSpriteHitboxGlobal(this);
        }

        /// <summary>
        /// Gets hitbox in global map coordinates. If empty, returns the bounds of the sprite
        /// </summary>
        /// <returns></returns>
        public Rectangle GetHitboxOrSpriteBoxIfEmptyGlobal()
        {
            // When the global hitbox is empty, falls back to position plus the size of the whole
            // texture.
            Rectangle r = GetHitboxGlobal();
            if (r.IsEmpty)
            {
                r.X = (int)position.X;
                r.Y = (int)position.Y;
                r.Width = texture.Width;
                r.Height =  texture.Height;
            }
            return r;
        }

        /// <summary>
        /// Gets prev hitbox in global map coordinates
        /// </summary>
        /// <returns></returns>
        public Rectangle GetPrevHitboxGlobal()
        {
            return DalnoToMinigame.GetSpritePrevHitboxGlobal(this);
        }

        /// <summary>
        /// Gets hurtbox in global map coordinates
        /// </summary>
        /// <returns></returns>
        public Rectangle GetHurtboxGlobal()
        {
            return DalnoToMinigame.GetSpriteHurtboxGlobal(this);
        }


        /// <summary>
        /// Gets prev hurtbox in global map coordinates
        /// </summary>
        /// <returns></returns>
        public Rectangle GetPrevHurtboxGlobal()
        {
            return DalnoToMinigame.GetSpritePreviousHurtboxGlobal(this);
        }


        public bool FacingRight() { return facingRight; }
        public bool FacingLeft() { return !facingRight; }

        public Rectangle getPrevHurtbox() { return prevHurtbox; }



        public Rectangle getPrevHitbox() { return prevHitbox; }
        public Rectangle getHurtbox()
        {
            if (hitboxes.Length == 1)
            {
                if (facingRight)
                    return hurtboxes[0, 0];
                else
                    return FlipRectangle(hurtboxes[0, 0]);
            }
            else
            {
                if (facingRight)
                    return hurtboxes[animation.GetCurrentAnimationIndex(), animation.GetCurrentAnimationFrame()];
                else
                    return FlipRectangle(hurtboxes[animation.GetCurrentAnimationIndex(), animation.GetCurrentAnimationFrame()]);
            }
        }


        /// <summary>
        /// Only the close-range factor can be set. With closeRange false nothing changes.
        /// </summary>
        public void setRangeZoneFactor(Vector2 factor, bool closeRange)
        {
            if (closeRange)
            {
                closeRangeZoneFactor = factor;
            }
        }
        public void setRangeZoneFactor(float x, float y, bool closeRange)
        {
            if (closeRange)
            {
                closeRangeZoneFactor.X = x;
                closeRangeZoneFactor.Y = y;
            }
        }
        public void setRangeZoneOffset(Point offset, bool closeRange)
        {
            if (closeRange)
            {
                closeRangeZoneOffset = offset;
            }
        }
        public void setRangeZoneOffset(int x, int y, bool closeRange)
        {
            if (closeRange)
            {
                closeRangeZoneOffset.X = x;
                closeRangeZoneOffset.Y = y;
            }
        }

        /// <summary>
        /// Scales the current hitbox's size by closeRangeZoneFactor and centres the result on the
        /// hitbox centre, then shifts it by the offset, with X mirrored when facing left. With
        /// centre (111, 112) and a 30x60 zone, the corner is (96, 82). An offset of (4, 0) facing
        /// left moves it to X 92. An empty hitbox gives a zero-size zone at the frame centre.
        /// </summary>
        public Rectangle GetGlobalCloseRangeZone()
        {
            Vector2 centerPos = GetGlobalHitboxCenterPos();
            Rectangle hitbox = getHitbox();

            hitbox.Width = (int)Math.Round((double)hitbox.Width * closeRangeZoneFactor.X);
            hitbox.Height = (int)Math.Round((double)hitbox.Height * closeRangeZoneFactor.Y);


            Point offset = closeRangeZoneOffset;
            if (!facingRight)
                offset.X *= -1;
            int startX = (int)Math.Round((double)centerPos.X - hitbox.Width / 2) + offset.X;
            int startY = (int)Math.Round((double)centerPos.Y - hitbox.Height / 2) + offset.Y;


            Rectangle closeRangeBox = new Rectangle(startX, startY, hitbox.Width, hitbox.Height);
            return closeRangeBox;
        }
        /// <summary>
        /// A strip as tall as the global hitbox, extending longRangeZoneFactor hitbox widths in
        /// front of it. For a hitbox at X 100 with width 10 and factor 6, it covers X 110 to 170
        /// facing right, or 40 to 100 facing left.
        /// </summary>
        public Rectangle GetGlobalLongRangeZone()
        {
            Rectangle realHitbox = GetHitboxGlobal();


            Rectangle longRangeZone;
            if (facingRight)
                longRangeZone = new Rectangle(realHitbox.Right, realHitbox.Y, realHitbox.Width * longRangeZoneFactor, realHitbox.Height);
            else
                longRangeZone = new Rectangle(realHitbox.Left - realHitbox.Width * longRangeZoneFactor, realHitbox.Y, realHitbox.Width * longRangeZoneFactor, realHitbox.Height);

            return longRangeZone;
        }
        protected override void _Update(float time)
        {
            base._Update(time);
            // The animation is advanced first, so the sounds, boxes, impulse and motion read below
            // belong to the new frame.
            animation.Update(time);

            while (true)
            {
                // Moves every sound the animation queued into this entity's sounds queue. Empty
                // names are dropped by PlaySound.
                if (!animation.soundQueue.TryDequeue(out string soundName))
                    break;
                PlaySound(soundName);
            }

            //keep track of previous positions for extra hit detection
            prevposition = position;
            prevHitbox = getHitbox();
            prevHurtbox = getHurtbox();

            //Apply velocity
            Vector2 impulse = animation.GetImpulse();
            // Impulse accumulates into velocity, so it keeps moving the sprite in later updates.
            // Its X is mirrored when facing left.
            if (facingRight)
                velocity+=impulse;
            else
                velocity += impulse * new Vector2(-1,1);
            position += velocity;


            //Apply movement from animations
            if (facingRight)
                position += animation.GetAnimMotion();
            else
                position += new Vector2(animation.GetAnimMotion().X * -1, animation.GetAnimMotion().Y);

        }



        /// <summary>
        /// Draws the whole texture at its own size. World coordinates are turned into screen
        /// coordinates by subtracting the screen position and rounding.
        /// </summary>
        public static void DrawTexture(SpriteBatch b, Texture2D texture, Vector2 position, Color? color = null, bool flipH = false, bool flipV = false)
        {
            Color col = Color.White;
            if (color != null) col = (Color)color;

            float posOnScreenX = position.X - DalnoToMinigame._game.GetScreenPosition().X;
            float posOnScreenY = position.Y - DalnoToMinigame._game.GetScreenPosition().Y;

            Rectangle posRect = new Rectangle((int)Math.Round(posOnScreenX), (int)Math.Round(posOnScreenY), texture.Width, texture.Height);
            Rectangle drawFromRectangle = new Rectangle(0, 0, texture.Width, texture.Height);
            if (flipH & flipV)
            {
                b.Draw(texture, posRect, drawFromRectangle, col, 0, Vector2.Zero, SpriteEffects.FlipHorizontally | SpriteEffects.FlipVertically, 0);
            }
            else if (flipH)
            {
                b.Draw(texture, posRect, drawFromRectangle, col, 0, Vector2.Zero, SpriteEffects.FlipHorizontally, 0);
            }
            else if (flipV)
            {
                b.Draw(texture, posRect, drawFromRectangle, col,0, Vector2.Zero, SpriteEffects.FlipVertically , 0);
            }
            else
            {
                b.Draw(texture, posRect, drawFromRectangle, col);
            }
        }


        public override void _Draw(SpriteBatch b, Vector2? centeredAtPosition = null, Color? color = null, float? rotation=null, Vector2? rotateAround=null)
        {
            Color col = Color.White;
            if (color != null) col = (Color)color;
            // Frames are columns and animations are rows of the sheet, so frame 2 of animation 1
            // at 32x32 reads source (64, 32, 32, 32).
            int currentFrame = (this.animation.GetCurrentAnimationFrame() ); // for example. 3rd frame (Animation index 2)
            int currentAnimation = (this.animation.GetCurrentAnimationIndex()); // for example. 2nd animation (animation index 1)
            float posOnScreenX;
            float posOnScreenY;

            // Places the sprite so that its frame-local hitbox centre lands on the given world
            // point, instead of using position.
            if (centeredAtPosition != null)
            {
                posOnScreenX = centeredAtPosition.Value.X - getHitbox().Center.X - DalnoToMinigame._game.GetScreenPosition().X;
                posOnScreenY = centeredAtPosition.Value.Y - getHitbox().Center.Y - DalnoToMinigame._game.GetScreenPosition().Y;
            }
            else
            {
                posOnScreenX = position.X - DalnoToMinigame._game.GetScreenPosition().X;
                posOnScreenY = position.Y - DalnoToMinigame._game.GetScreenPosition().Y;

            }


            Rectangle posRect = new Rectangle((int)Math.Round(posOnScreenX), (int)Math.Round(posOnScreenY), (int)resolution.X, (int)resolution.Y);
            Rectangle drawFromRectangle = new Rectangle(currentFrame * (int)resolution.X, currentAnimation * (int)resolution.Y, (int)resolution.X, (int)resolution.Y);


            // The rotated path needs rotateAround whenever rotation is given, because of the cast.
            // It draws without a horizontal flip whatever the facing.
            if (rotation != null)
            {
                b.Draw(texture, posRect, drawFromRectangle, col, (float)rotation, (Vector2)rotateAround, SpriteEffects.None, 0);
            }
            else if (facingRight)
                b.Draw(texture, posRect, drawFromRectangle, col);
            else
                b.Draw(texture, posRect, drawFromRectangle, col, 0, Vector2.Zero, SpriteEffects.FlipHorizontally, 0);




            // Debug overlay of the frame-local hitbox and hurtbox drawn relative to position.
            if (DalnoToMinigame._game.debug)
            {
                DalnoToMinigame._game.drawRectangle(b, getHitbox(), position, Color.Blue, 50);
                DalnoToMinigame._game.drawRectangle(b, getHurtbox(), position, Color.Red, 75);

            }
        }

    }
}
