/*
 * Runs a minigame inside the game's IMinigame hooks on a virtual 480x270 screen, with a camera
 * position that can glide toward a target and the scale and letterbox math that maps that virtual
 * space onto the game viewport. The constructor silences music, registers itself in the static
 * _game, loads the bitmap font and computes Scale and DestRect. Each tick then reads input,
 * auto-binding a device to player one, steps the camera and updates Audio. Drawing helpers convert
 * virtual coordinates through CalculateOffset and CalculateSize, so they depend on
 * changeScreenSize having run. Key presses go to CunnyFightingGame._game, with extra debug hotkeys
 * when start_at_debugmenu is set, and forceQuit, the post-fade callback and QuitGame all end in
 * unload.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using StardewValley;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewValley.GameData.BigCraftables;
using StardewValley.Locations;
using StardewValley.Network;
using StardewValley.Tools;
using StardewValley.GameData;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using HarmonyLib;
using StardewValley.Menus;
using StardewValley.TerrainFeatures;
using Microsoft.Xna.Framework.Input;
using StardewValley.Minigames;
namespace ObsaRel
{
    /// <summary>
    /// Many members are virtual, including reset, tick, draw, LoadAssets, printDebugInfo and
    /// minigameId, so a derived game can replace them while keeping the shared scaling, text and
    /// input plumbing.
    /// </summary>
    internal class DalnoToMinigame : IMinigame
    {
        /// <summary>
        /// Raised by UpdateInput on any frame where chat or a text-entry box is open and input
        /// reading was skipped.
        /// </summary>
        public bool _wasJustChatting;
        /// <summary>
        /// Sections that printDebugInfo can print; only Display, Input and Entities produce text
        /// there, and the other values print just the separator line.
        /// </summary>
        public enum DebugTypes
        {
            Display, Input, Entities, PlayerEntity, HitBoxes
        }
        /// <summary>
        /// Static and assigned in the constructor, so LoadAsset and FileToHashString need an
        /// instance to have been built first.
        /// </summary>
        public static IModHelper _helper;
        public static Logger monitor;
        /// <summary>
        /// Read once when the Logger is created in the constructor; toggling it later with F1 does
        /// not rebuild that logger.
        /// </summary>
        public bool debug = false;
        public Input omniInput;
        /// <summary>
        /// debugpause is toggled by F2 or Tab, and debugcpustop by F3, in receiveKeyPress.
        /// </summary>
        public bool debugpause;
        public bool debugstep;
        public bool debugcpustop;
        /// <summary>
        /// Kept between -10 and 0 by the bracket keys, and each change copies it into
        /// debugslowdownleft.
        /// </summary>
        public int debugslowdownfactor = 0;
        public int debugslowdownleft = 0;
        internal static IModHelper Helper { get; set; }
        /// <summary>
        /// Camera top-left in virtual units; tick copies it into prevScreenPosition before moving
        /// it, and targetScreenPosition is where tick glides it when useTargetScreenPosition is
        /// set.
        /// </summary>
        protected Vector2 screenPosition;
        protected Vector2 prevScreenPosition;
        protected Vector2 targetScreenPosition;
        public float Scale { get; set; }
        public Texture2D TextFont { get; set; }
        /// <summary>
        /// Pen position for debug text in screen pixels; draw resets it to 5,5 each frame and
        /// drawDebugText moves it 8 pixels per line or per character.
        /// </summary>
        public int debugCursorStartX = 5;
        public int debugCursorX = 5;
        public int debugCursorY = 5;
        /// <summary>
        /// Virtual resolution with a 16:9 ratio; changeScreenSize scales it to fit the viewport
        /// width.
        /// </summary>
        public float screenWidth = 480;
        public float screenHeight = 270;
        protected bool changedScreenPositionTarget = false;
        public bool useTargetScreenPosition = false;
        /// <summary>
        /// Multiplier on Scale; at 1 the virtual width exactly fills the viewport width.
        /// </summary>
        protected float GAME_TO_VIEWPORT_RATIO = 1;

        /// <summary>
        /// Extra multiplier used by CalculateOffset and CalculateSize; GetScreenBounds does not
        /// include it.
        /// </summary>
        public float zoom = 1f;
        public Dictionary<string, Dictionary<string, string>> cache = new Dictionary<string, Dictionary<string, string>>();
        /// <summary>
        /// Order of glyphs in the font texture: a character's index picks its 8x8 cell, 16 per row.
        /// For example 'A' is index 33, which is column 1, row 2, source (8,16). A character not in
        /// the map gives index -1, so its source rectangle starts at x -8 on the first row.
        /// </summary>
        private const string CHARACTER_MAP = " !\"#$%&'()*+,-./0123456789:;<=>?@ABCDEFGHIJKLMNOPQRSTUVWXYZ[\\]^_`abcdefghijklmnopqrstuvwxyz{|}~▲";
        public List<Entity> debugWorkingEntities = new List<Entity>();
        public static Texture2D EMPTY_TEXTURE = new Texture2D(Game1.graphics.GraphicsDevice, 1, 1);
        /// <summary>
        /// Filled with a new empty map by the base LoadAssets.
        /// </summary>
        public Dictionary<string, Texture2D> textures;
        public int debugWorkingEntitiesIndex = 0;
        public Vector2 selectedEntityTotalMoved;
        public Entity selectedEntity = null;
        public bool gameHalted = false;
        /// <summary>
        /// One-pixel textures stretched over rectangles; the three back textures get fixed colours
        /// in the constructor, and rectTex is recoloured on every rectangle draw.
        /// </summary>
        protected Texture2D backTexture = new Texture2D(Game1.graphics.GraphicsDevice, 1, 1);
        protected Texture2D backTextureBlue = new Texture2D(Game1.graphics.GraphicsDevice, 1, 1);
        protected Texture2D backTextureBlack = new Texture2D(Game1.graphics.GraphicsDevice, 1, 1);
        protected Texture2D rectTex = new Texture2D(Game1.graphics.GraphicsDevice, 1, 1);
        public bool gamePaused;
        protected Random rnd = new Random();
        protected Rectangle DestRect;
        public float characterSpeakingTimer = 0f;
        /// <summary>
        /// The most recently built instance; tick stops early while it is null, and receiveKeyPress
        /// casts it to CunnyFightingGame.
        /// </summary>
        internal static DalnoToMinigame _game;
        public Action<int> doneSpeakingFunc;
        public Event currentEvent;
        public StardewValley.EventContext currentEventContext;
        /// <summary>
        /// Maps are built by Level.Map from an absolute path under the mod folder and passed back
        /// through Convert.ChangeType; any other type is loaded through ModContent relative to the
        /// mod folder.
        /// </summary>
        public static T LoadAsset<T>(string relativePath)
        {
            if (typeof(T) == typeof(Level.Map))
            {
                relativePath = Path.Combine(_helper.DirectoryPath, relativePath);
                Level.Map map = new Level.Map(relativePath);
                return (T)Convert.ChangeType(map, typeof(T));
            }
            else
            {
                return _helper.ModContent.Load<T>(relativePath);
            }
        }

        /// <summary>
        /// _game and _helper are assigned before the font loads because LoadAsset reads _helper. If
        /// the font fails, the error is logged and forceQuit unloads the minigame, but the
        /// constructor still runs to the end.
        /// </summary>
        public DalnoToMinigame()
        {
            Game1.changeMusicTrack("silence", false, StardewValley.GameData.MusicContext.MiniGame);
            _game = this;
            _helper = ModEntry._instance.Helper;
            monitor = new Logger(debug);
            backTexture.SetData(new[] { Color.LightGray });
            backTextureBlack.SetData(new[] { Color.Black });
            backTextureBlue.SetData(new[] { Color.Blue });

            try
            {
                TextFont = LoadAsset<Texture2D>("Assets/textures/text.png");
            }
            catch (Exception e)
            {
                monitor.Log($"Error in {nameof(LoadAssets)}: Failed to load texture at '{"Assets/textures/text.png"}' :\n{e}", LogLevel.Error);
                forceQuit();
            }
            // Computes Scale and DestRect, which every scaled draw needs.
            changeScreenSize();
            debugcpustop = false;
            debugpause = false;
            debugstep = false;
            // Configuration is set up here because UpdateInput reads ConfigManager.Config on the
            // first tick.
            ConfigManager.Initialize();
            omniInput = new Input(true, PlayerSlot.P1, true);
        }
        /// <summary>
        /// The base version only creates an empty texture map and reports success; the constructor
        /// does not call it.
        /// </summary>
        public virtual bool LoadAssets()
        {
            textures = new Dictionary<string, Texture2D>();
            return true;
        }
        /// <summary>
        /// Puts the camera, its previous value and its target back at the origin, and clears the
        /// pause and target-change flags.
        /// </summary>
        public virtual void reset()
        {
            screenPosition = new Vector2(0, 0);
            prevScreenPosition = new Vector2(0, 0);
            targetScreenPosition = new Vector2(0, 0);
            gamePaused = false;
            changedScreenPositionTarget = false;
        }
        /// <summary>
        /// While chat or a text box is open, input is not updated, so keystrokes typed there are
        /// not read as game buttons; pausing also stops input updates.
        /// </summary>
        public void UpdateInput(float time)
        {
            if (Game1.IsChatting || Game1.textEntry != null)
            {
                _wasJustChatting = true;
                return;
            }
            if (gamePaused) return;
            omniInput.Update(time);

            //Workaround for only overrinding input for first player
            if (ConfigManager.autoBindFirstPlayer && ConfigManager.Config.PlayerSlotToDevice[PlayerSlot.P1] == -1)
            {
                int recentDevice = Input.GetLastDeviceUsed();
                if (recentDevice != -1)
                {
                    bool alreadyUsed = false;
                    foreach (var entry in ConfigManager.Config.PlayerSlotToDevice)
                    {
                        if (entry.Value == recentDevice) alreadyUsed = true;
                    }
                    if (!alreadyUsed)
                    {
                        ConfigManager.Config.PlayerSlotToDevice[PlayerSlot.P1] = recentDevice;
                        ConfigManager.SaveConfigFile();
                        ConfigManager.autoBindFirstPlayer = false;
                    }
                }
            }
        }
        /// <summary>
        /// Returns false on every path; ending the minigame goes through unload, which clears
        /// Game1.currentMinigame.
        /// </summary>
        public virtual bool tick(GameTime time)
        {
            // Saved before the null check, so the previous position is recorded even on a tick
            // that ends early.
            prevScreenPosition = screenPosition;
            if (_game == null) { return false; }
            float elapsedTime = (float)time.ElapsedGameTime.TotalSeconds;
            UpdateInput(elapsedTime);

            // The glide moves a fixed 3 units per axis per tick, not per second, so its speed
            // follows the frame rate. For example, with X at 0 and target 7, X becomes 3, then 6,
            // then 9, which passes the target and is clamped to 7.
            if (useTargetScreenPosition && (targetScreenPosition.X != screenPosition.X || targetScreenPosition.Y != screenPosition.Y))
            {
                float moveX = 3;
                float moveY = 3;
                if (screenPosition.X > targetScreenPosition.X) moveX *= -1;
                if (screenPosition.Y > targetScreenPosition.Y) moveY *= -1;
                // An axis already on target gets no step, so only the other axis keeps moving.
                if (targetScreenPosition.X == screenPosition.X) moveX = 0;
                if (targetScreenPosition.Y == screenPosition.Y) moveY = 0;
                Vector2 initialScreenPosition = new Vector2();
                initialScreenPosition.X = screenPosition.X;
                initialScreenPosition.Y = screenPosition.Y;

                screenPosition.X += moveX;
                screenPosition.Y += moveY;
                // Overshoot checks compare the position before and after the step and clamp to the
                // target, so the camera never oscillates around it.
                if (initialScreenPosition.X < targetScreenPosition.X && screenPosition.X > targetScreenPosition.X)
                {
                    screenPosition.X = targetScreenPosition.X;
                    targetScreenPosition.X = screenPosition.X;
                }
                else if (initialScreenPosition.X > targetScreenPosition.X && screenPosition.X < targetScreenPosition.X)
                {
                    screenPosition.X = targetScreenPosition.X;
                    targetScreenPosition.X = screenPosition.X;
                }
                if (initialScreenPosition.Y > targetScreenPosition.Y && screenPosition.Y < targetScreenPosition.Y)
                {
                    screenPosition.Y = targetScreenPosition.Y;
                    targetScreenPosition.Y = screenPosition.Y;
                }
                else if (initialScreenPosition.Y < targetScreenPosition.Y && screenPosition.Y > targetScreenPosition.Y)
                {
                    screenPosition.Y = targetScreenPosition.Y;
                    targetScreenPosition.Y = screenPosition.Y;
                }
            }
            // Audio advances by the same elapsed seconds as input, once per tick.
            Audio.Update(elapsedTime);
            return false;
        }
        /// <summary>
        /// Jumps at once with no glide; the target is untouched, so with useTargetScreenPosition
        /// on, later ticks glide back toward the target.
        /// </summary>
        public void SetScreenPosition(Vector2 newpos)
        {
            screenPosition = newpos;
        }
        /// <summary>
        /// Only records the target and whether it differs from the previous one; tick does the
        /// movement, and only while useTargetScreenPosition is set.
        /// </summary>
        public void MoveTowardsScreenPosition(Vector2 newpos)
        {
            if (newpos.X == targetScreenPosition.X && newpos.Y == targetScreenPosition.Y) changedScreenPositionTarget = false;
            else changedScreenPositionTarget = true;
            targetScreenPosition = newpos;
        }
        public virtual Vector2 GetScreenPosition()
        {
            return screenPosition;
        }
        public virtual Vector2 GetPrevScreenPosition()
        {
            return prevScreenPosition;
        }
        /// <summary>
        /// Camera rectangle in virtual units with each value rounded; zoom is not applied.
        /// </summary>
        public virtual Rectangle GetScreenBounds()
        {
            return new Rectangle((int)Math.Round(screenPosition.X), (int)Math.Round(screenPosition.Y), (int)Math.Round(screenWidth), (int)Math.Round(screenHeight));
        }
        /// <summary>
        /// Centre in virtual units, e.g. camera at (100,0) gives (340,135) with the 480x270 screen.
        /// </summary>
        public Vector2 GetCenterOfScreen()
        {
            float x = screenPosition.X + screenWidth / 2;
            float y = screenPosition.Y + screenHeight / 2;
            return new Vector2(x, y);
        }

        /// <summary>
        /// The base draw only resets the debug pen, so a derived draw that prints debug text relies
        /// on this reset each frame to start at the top-left.
        /// </summary>
        public virtual void draw(SpriteBatch b)
        {
            debugCursorX = 5;
            debugCursorY = 5;

        }
        /// <summary>
        /// Paints four black bars over the viewport outside DestRect, hiding anything drawn in the
        /// letterbox area.
        /// </summary>
        public void drawBorder(SpriteBatch b)
        {
            b.Draw(backTextureBlack, new Rectangle(0, 0, Game1.viewport.Width, DestRect.Y), Color.White);
            b.Draw(backTextureBlack, new Rectangle(0, 0, DestRect.X, Game1.viewport.Height), Color.White);
            b.Draw(backTextureBlack, new Rectangle(0, DestRect.Y + DestRect.Height, Game1.viewport.Width, Game1.viewport.Height), Color.White);
            b.Draw(backTextureBlack, new Rectangle(DestRect.X + DestRect.Width, 0, Game1.viewport.Width, Game1.viewport.Height), Color.White);
        }
        /// <summary>
        /// Prints the Display, Input and Entities sections, then puts the pen back where it started
        /// and also makes that X the new line-start column.
        /// </summary>
        public void drawDebugInfo(SpriteBatch b, List<Entity> debugEntities)
        {
            int ox = debugCursorX;
            int oy = debugCursorY;
            printDebugInfo(b, new List<DebugTypes>
            {
                DebugTypes.Display, DebugTypes.Input, DebugTypes.Entities
            }, debugEntities);
            debugCursorX = debugCursorStartX = ox;
            debugCursorY = oy;
        }
        /// <summary>
        /// Scale comes from width alone. With a 1920x1080 viewport, Scale is 4 and DestRect fills
        /// the screen; with 1920x1200, the height is 1080 and Y is 60, leaving 60-pixel bars top
        /// and bottom. With a viewport wider than 16:9, DestRect is taller than the viewport and Y
        /// is negative.
        /// </summary>
        public void changeScreenSize()
        {
            //Game is optimized for X:16 Y:9 ratios
            Scale = Game1.viewport.Width * GAME_TO_VIEWPORT_RATIO / screenWidth;
            DestRect.Width = (int)Math.Round(screenWidth * Scale);
            DestRect.Height = (int)Math.Round(screenHeight * Scale);
            DestRect.X = (int)Math.Round((Game1.viewport.Width - DestRect.Width) / 2f);
            DestRect.Y = (int)Math.Round((Game1.viewport.Height - DestRect.Height) / 2f);
        }
        /// <summary>
        /// Scales NextDouble, which lies in [0,1), into [min,max); for example 0.25 with min 2 and
        /// max 6 gives 3. A new Random is made on each call.
        /// </summary>
        public static float rndf(float min, float max)
        {
            Random rnd = new Random();
            float ret = ScaleFloat((float)rnd.NextDouble(), min, max);
            return ret;
        }
        /// <summary>
        /// Linear map from 0..1 onto min..max; values outside 0..1 extrapolate beyond the range.
        /// </summary>
        public static float ScaleFloat(float val, float min, float max)
        {
            float ret = min + (val * (max - min));
            return ret;
        }
        /// <summary>
        /// Each requested type prints its lines followed by a row of asterisks, in the order the
        /// list gives.
        /// </summary>
        public virtual void printDebugInfo(SpriteBatch b, List<DebugTypes> debugTypes, List<Entity> debugEntities)
        {
            foreach (DebugTypes type in debugTypes)
            {
                if (type == DebugTypes.Display)
                {
                    drawDebugText(b, $"Minigame Dimensions: {screenWidth} x {screenHeight}");
                    drawDebugText(b, $"Screen Position: {screenPosition.X} x {screenPosition.Y}");
                    drawDebugText(b, $"Draw scale: {Scale}");
                    Point mouse = Game1.getMousePosition();
                    // The mouse is divided by Scale alone, giving a rough position in virtual
                    // units.
                    mouse.X = (int)(mouse.X / Scale);
                    mouse.Y = (int)(mouse.Y / Scale);
                    drawDebugText(b, $"Mouse position: {mouse.X}, {mouse.Y}");
                }
                if (type == DebugTypes.Input)
                {
                    // Buttons are printed on one line without line breaks, and the empty text that
                    // follows ends that line.
                    drawDebugText(b, "Buttons Pressed: ", false);
                    foreach (MinigameButtons input in omniInput.pressed)
                    {
                        drawDebugText(b, input.ToString() + " ", false);
                    }
                    drawDebugText(b, "");
                }

                if (type == DebugTypes.Entities)
                {
                    // Each entity supplies its own lines through debugInfo, printed one per row.
                    foreach (Entity entity in debugEntities)
                    {
                        List<string> currentDebugInfo = entity.debugInfo;
                        foreach (string debug in currentDebugInfo)
                        {
                            drawDebugText(b, debug);
                        }
                    }
                }

                drawDebugText(b, "**********************************");
            }
        }
        /// <summary>
        /// The 8-pixel steps match the default 8x8 glyph size used by drawText.
        /// </summary>
        public void drawDebugText(SpriteBatch b, string text, bool newline = true)
        {
            drawText(b, TextFont, text, debugCursorX, debugCursorY, true);
            if (newline)
            {
                debugCursorY += 8;
                debugCursorX = debugCursorStartX;
            }
            else
            {
                debugCursorX += text.Length * 8;
            }

        }
        public void drawDebugText(SpriteBatch b, string text, bool newline, Color color)
        {
            drawTextColor(b, TextFont, text, debugCursorX, debugCursorY, color, true);
            if (newline)
            {
                debugCursorY += 8;
                debugCursorX = debugCursorStartX;
            }
            else
            {
                debugCursorX += text.Length * 8;
            }

        }
        /// <summary>
        /// Passes straight through to drawText with the colour added.
        /// </summary>
        public void drawTextColor(SpriteBatch b, Texture2D fontTexture, string text, int posX, int posY, Color color, bool debugText = false, int CharacterWidth = 8, int CharacterHeight = 8, int CharactersPerRow = 16)
        {
            drawText(b, fontTexture, text, posX, posY, color, debugText, CharacterWidth, CharacterHeight, CharactersPerRow);
        }
        public void drawText(SpriteBatch b, Texture2D fontTexture, string text, int posX, int posY, bool debugText = false, int CharacterWidth = 8, int CharacterHeight = 8, int CharactersPerRow = 16)
        {
            drawText(b, fontTexture, text, posX, posY, Color.White, debugText, CharacterWidth, CharacterHeight, CharactersPerRow);
        }
        /// <summary>
        /// With debugText the glyphs are drawn in raw screen pixels at their texture size times
        /// scale, ignoring Scale, zoom and DestRect; otherwise each glyph goes through
        /// drawSpriteScaled as virtual coordinates, and the scale argument has no effect.
        /// </summary>
        public void drawText(SpriteBatch b, Texture2D fontTexture, string text, int posX, int posY, Color color, bool debugText = false, int CharacterWidth = 8, int CharacterHeight = 8, int CharactersPerRow = 16, float scale = 1)
        {
            for (int index = 0; index < text.Length; index++)
            {
                int charIndex = CHARACTER_MAP.IndexOf(text[index]);
                int sourceX = (charIndex % CharactersPerRow) * CharacterWidth;
                int sourceY = (charIndex / CharactersPerRow) * CharacterHeight;
                if (debugText)
                {
                    Rectangle rectangle = new Rectangle(sourceX, sourceY, CharacterWidth, CharacterHeight);
                    Rectangle destRectangle = new Rectangle(posX + (int)Math.Round(index * CharacterWidth * scale), posY, (int)Math.Round(rectangle.Width * scale), (int)Math.Round(rectangle.Height * scale));
                    b.Draw(fontTexture, destRectangle, rectangle, color);
                }
                else
                {
                    drawSpriteScaled(b, fontTexture, posX + index * CharacterWidth, posY, sourceX, sourceY, CharacterWidth, CharacterHeight);
                }
            }
        }
        public void drawRectangle(SpriteBatch b, Rectangle rect, Vector2 pos, Color col, byte alpha = 255)
        {
            // One 1x1 texture is set to the requested colour and alpha on every call; the batch
            // draws in Immediate mode, so each draw keeps the colour set just before it.
            col.A = alpha;
            rectTex.SetData(new[] { col });


            // Subtracts the camera to get a screen-relative position, then draws in raw pixels
            // without Scale or DestRect.
            float x = pos.X + rect.X - screenPosition.X;
            float y = pos.Y + rect.Y - screenPosition.Y;
            Rectangle src = new Rectangle(0, 0, 1, 1);
            Rectangle p = new Rectangle((int)Math.Round(x), (int)Math.Round(y), rect.Width, rect.Height);
            b.Draw(rectTex, p, src, Color.White);
        }
        /// <summary>
        /// Same camera subtraction as drawRectangle, but the result goes through drawSpriteScaled,
        /// so position and size follow Scale, zoom and DestRect.
        /// </summary>
        public void drawRectangleScaled(SpriteBatch b, Rectangle rect, Vector2 pos, Color col, byte alpha = 255)
        {
            col.A = alpha;
            rectTex.SetData(new[] { col });


            float x = pos.X + rect.X - screenPosition.X;
            float y = pos.Y + rect.Y - screenPosition.Y;

            drawSpriteScaled(b, rectTex, (int)Math.Round(x), (int)Math.Round(y), rect.X, rect.Y, rect.Width, rect.Height);
        }
        /// <summary>
        /// Takes a rectangle already in world coordinates and subtracts only the camera from it.
        /// </summary>
        public void drawRectangleScaled(SpriteBatch b, Rectangle rect, Color col, byte alpha = 255)
        {
            col.A = alpha;
            rectTex.SetData(new[] { col });


            float x = rect.X - screenPosition.X;
            float y = rect.Y - screenPosition.Y;

            drawSpriteScaled(b, rectTex, (int)Math.Round(x), (int)Math.Round(y), rect.X, rect.Y, rect.Width, rect.Height);
        }
        public static Rectangle GetRectangleAtCenter(Point center, int w, int h)
        {
            return GetRectangleAtCenter(center.X, center.Y, w, h);
        }
        /// <summary>
        /// Half sizes use Math.Round's round-half-to-even rule: w 5 gives half 2, so x 10 yields
        /// left 8, while h 7 gives half 4, so y 10 yields top 6.
        /// </summary>
        public static Rectangle GetRectangleAtCenter(int x, int y, int w, int h)
        {
            int halfWidth = (int)Math.Round(w / 2f);
            int halfHeight = (int)Math.Round(h / 2f);

            int rectX = x - halfWidth;
            int rectY = y - halfHeight;

            Rectangle newRect = new Rectangle(rectX, rectY, w, h);

            return newRect;
        }
        /// <summary>
        /// Adds the sprite's local hitbox offset to its position and rounds; the Prev and Hurtbox
        /// variants below do the same with the previous position or the hurtbox.
        /// </summary>
        public static Rectangle GetSpriteHitboxGlobal(AnimatedSprite entity)
        {
            return new Rectangle((int)Math.Round(entity.position.X + entity.getHitbox().Left),
                          (int)Math.Round(entity.position.Y + entity.getHitbox().Top),
                          entity.getHitbox().Width,
                          entity.getHitbox().Height);
        }
        public static Rectangle GetSpritePrevHitboxGlobal(AnimatedSprite entity)
        {
            return new Rectangle((int)Math.Round(entity.prevposition.X + entity.getPrevHitbox().Left),
                          (int)Math.Round(entity.prevposition.Y + entity.getPrevHitbox().Top),
                          entity.getPrevHitbox().Width,
                          entity.getPrevHitbox().Height);
        }
        public static Rectangle GetSpriteHurtboxGlobal(AnimatedSprite entity)
        {
            return new Rectangle((int)Math.Round(entity.position.X + entity.getHurtbox().Left),
                          (int)Math.Round(entity.position.Y + entity.getHurtbox().Top),
                          entity.getHurtbox().Width,
                          entity.getHurtbox().Height);
        }
        public static Rectangle GetSpritePreviousHurtboxGlobal(AnimatedSprite entity)
        {
            return new Rectangle((int)Math.Round(entity.prevposition.X + entity.getPrevHurtbox().Left),
                          (int)Math.Round(entity.prevposition.Y + entity.getPrevHurtbox().Top),
                          entity.getPrevHurtbox().Width,
                          entity.getPrevHurtbox().Height);
        }
        /// <summary>
        /// Same conversion for any local rectangle relative to a position.
        /// </summary>
        public static Rectangle GetRectangleGlobal(Vector2 pos, Rectangle rect)
        {
            return new Rectangle((int)Math.Round(pos.X + rect.Left),
                          (int)Math.Round(pos.Y + rect.Top),
                          rect.Width,
                          rect.Height);
        }

        /// <summary>
        /// Uses the whole texture as the source.
        /// </summary>
        public void drawSpriteScaled(SpriteBatch b, Texture2D texture, Point pos, bool flipped = false)
        {
            Rectangle wholeSourceRect = new Rectangle(0, 0, texture.Width, texture.Height);
            drawSpriteScaled(b, texture, pos, wholeSourceRect, flipped);
        }
        public void drawSpriteScaled(SpriteBatch b, Texture2D texture, Point pos, int sourceX, int sourceY, int sourceW, int sourceH, bool flipped = false)
        {
            Rectangle sourceRect = new Rectangle(sourceX, sourceY, sourceW, sourceH);
            drawSpriteScaled(b, texture, pos, sourceRect, flipped);
        }
        public void drawSpriteScaled(SpriteBatch b, Texture2D texture, int posX, int posY, int sourceX, int sourceY, int sourceW, int sourceH, bool flipped = false)
        {
            Rectangle sourceRect = new Rectangle(sourceX, sourceY, sourceW, sourceH);
            drawSpriteScaled(b, texture, new Point(posX, posY), sourceRect, flipped);
        }
        /// <summary>
        /// Vector variant: CalculateOffsetV2 snaps the position to whole virtual units first, so
        /// moving sprites step one virtual pixel at a time.
        /// </summary>
        public void drawSpriteScaled2(SpriteBatch b, Texture2D texture, Vector2 pos, Rectangle sourceRect, bool flipped = false)
        {
            Vector2 calcPos = CalculateOffsetV2(pos);
            Point calcWH = CalculateSize(sourceRect.Width, sourceRect.Height);
            Rectangle destRect = new Rectangle((int)Math.Round(calcPos.X), (int)Math.Round(calcPos.Y), calcWH.X, calcWH.Y);
            if (flipped)
            {
                b.Draw(texture, destRect, sourceRect, Color.White, 0, Vector2.Zero, SpriteEffects.FlipHorizontally, 0);
            }
            else
            {
                b.Draw(texture, destRect, sourceRect, Color.White);
            }
        }
        /// <summary>
        /// All Point-based overloads end here: CalculateOffset maps the position and CalculateSize
        /// maps the source size, and flipping mirrors horizontally around a zero origin.
        /// </summary>
        public void drawSpriteScaled(SpriteBatch b, Texture2D texture, Point pos, Rectangle sourceRect, bool flipped = false)
        {
            Rectangle destRect = new Rectangle(CalculateOffset(pos), CalculateSize(sourceRect.Width, sourceRect.Height));
            if (flipped)
            {
                b.Draw(texture, destRect, sourceRect, Color.White, 0, Vector2.Zero, SpriteEffects.FlipHorizontally, 0);
            }
            else
            {
                b.Draw(texture, destRect, sourceRect, Color.White);
            }
        }


        /// <summary>
        /// Maps virtual units to viewport pixels without subtracting the camera. With Scale 4, zoom
        /// 1 and DestRect at (0,60), the point (10,5) becomes (40,80).
        /// </summary>
        public Point CalculateOffset(Point offset)
        {
            offset.X = DestRect.X + (int)Math.Round(offset.X * Scale * zoom);
            offset.Y = DestRect.Y + (int)Math.Round(offset.Y * Scale * zoom);
            return offset;
        }
        /// <summary>
        /// Rounds the input before scaling, e.g. 10.6 becomes 11 and then 44 at Scale 4.
        /// </summary>
        public Vector2 CalculateOffsetV2(Vector2 offset)
        {
            offset.X = (float)Math.Round(offset.X);
            offset.Y = (float)Math.Round(offset.Y);

            offset.X = DestRect.X + (float)(Math.Round(offset.X) * Scale * zoom);
            offset.Y = DestRect.Y + (float)(Math.Round(offset.Y) * Scale * zoom);

            return offset;
        }
        /// <summary>
        /// Scales first and rounds only the final pixel value, e.g. 10.6 at Scale 4 gives 42.4 and
        /// then 42 with DestRect at 0.
        /// </summary>
        public Vector2 CalculateOffsetDouble(Vector2 offset)
        {
            double newoffsetX = offset.X;
            double newoffsetY = offset.Y;

            newoffsetX = DestRect.X + offset.X * Scale * zoom;
            newoffsetY = DestRect.Y + offset.Y * Scale * zoom;

            offset.X = DestRect.X + offset.X * Scale * zoom;
            offset.Y = DestRect.Y + offset.Y * Scale * zoom;

            offset.X = (int)Math.Round(newoffsetX);
            offset.Y = (int)Math.Round(newoffsetY);

            return offset;
        }
        /// <summary>
        /// Angle is in degrees and negated because screen Y grows downward, so 90 gives (0,-1),
        /// which points up, and 0 gives (1,0).
        /// </summary>
        public static Vector2 AngleToVector(float angle, float magnitude = 1)
        {
            float radians = MathHelper.ToRadians(angle * -1);
            return new Vector2((float)Math.Cos(radians), (float)Math.Sin(radians)) * magnitude;
        }
        public Point CalculateSize(int w, int h)
        {
            // Width and height use the same Scale and zoom factor as the offsets, so sprites line
            // up with the positions computed by CalculateOffset.
            return new Point((int)Math.Round(w * Scale * zoom), (int)Math.Round(h * Scale * zoom));
        }
        /// <summary>
        /// Collects the contents of parenthesised groups and uppercase tokens wrapped in
        /// underscores, in order, and ignores all other text. "(1,2)_FOO_(3,4)" gives "1,2", "_FOO"
        /// and "3,4"; constants keep their leading underscore and lose the trailing one.
        /// </summary>
        public static List<string> SplitPointsAndConstants(string dataString)
        {
            string pattern = @"\(([^)]+)\)|_([A-Z_0-9]+)_";
            MatchCollection matches = Regex.Matches(dataString, pattern);
            List<string> parts = new List<string>();

            foreach (Match match in matches)
            {
                if (match.Groups[1].Success)
                {
                    parts.Add(match.Groups[1].Value);
                }
                else
                {
                    parts.Add("_" + match.Groups[2].Value);
                }
            }
            return parts;
        }

        /// <summary>
        /// Expects exactly "x,y" with integers; surrounding spaces are accepted, but parentheses or
        /// any other count of commas throw ArgumentException.
        /// </summary>
        public static Point StringToPoint(string pointString)
        {
            string[] parts = pointString.Split(',');

            if (parts.Length != 2)
            {
                throw new ArgumentException("Invalid Vector2 format.");
            }

            if (!int.TryParse(parts[0], out int x) || !int.TryParse(parts[1], out int y))
            {
                throw new ArgumentException("Invalid Vector2 format.");
            }

            return new Point(x,y);
        }
        /// <summary>
        /// Any count of commas other than one throws ArgumentException.
        /// </summary>
        public static Vector2 StringToVector2(string vectorString)
        {
            string[] parts = vectorString.Split(',');
            if (parts.Length != 2)
            {
                throw new ArgumentException("Invalid Vector2 format.");
            }

            // The parentheses are trimmed from each half, so "(1.5, 2)" parses. Parsing uses the
            // invariant culture, so the decimal separator is '.' whatever the system's locale.
            if (!float.TryParse(parts[0].Trim().Trim(new char[] { '(', ')' }), NumberStyles.Float, CultureInfo.InvariantCulture, out float x) || !float.TryParse(parts[1].Trim().Trim(new char[] { '(', ')' }), NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
            {
                throw new ArgumentException("Invalid Vector2 format.");
            }

            return new Vector2(x, y);
        }
        /// <summary>
        /// Path is relative to the mod folder; returns the MD5 hash as 32 lowercase hex characters,
        /// and a missing file throws from File.OpenRead.
        /// </summary>
        public static string FileToHashString(string path)
        {
            path = Path.Combine(_helper.DirectoryPath, path);

            using (MD5 md5 = MD5.Create())
            {
                using (FileStream stream = File.OpenRead(path))
                {
                    byte[] hashBytes = md5.ComputeHash(stream);
                    string fileHash = BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
                    return fileHash;
                }
            }
        }
        /// <summary>
        /// Walks the 2D array in row-major order, writing "x,y,w,h" per rectangle and an empty
        /// field for Rectangle.Empty, each followed by ';'. The last ';' is then removed, so
        /// {(1,2,3,4), Empty} gives "1,2,3,4;". An array with no elements throws, since Remove is
        /// called at index -1.
        /// </summary>
        public static string RectanglesToString(Rectangle[,] rectangles)
        {
            string ret = "";
            foreach (var rectangle in rectangles)
            {
                if (rectangle.Equals(Rectangle.Empty)) ret += ";";
                else ret += rectangle.X + "," + rectangle.Y + "," + rectangle.Width + "," + rectangle.Height + ";";
            }
            return ret.Remove(ret.Length - 1, 1);
        }
        /// <summary>
        /// For DebugTypes this gives "Display, Input, Entities, PlayerEntity, HitBoxes".
        /// </summary>
        public static string GetEnumList<T>() where T : Enum
        {
            return string.Join(", ", Enum.GetNames(typeof(T)));
        }
        /// <summary>
        /// Priority order: an open question only moves the choice, an open menu gets the key in UI
        /// mode, and otherwise the key goes to CunnyFightingGame._game. Debug hotkeys apply only
        /// when start_at_debugmenu is set, and the cast throws if _game is not a CunnyFightingGame.
        /// </summary>
        public void receiveKeyPress(Keys k)
        {
            if (Game1.isQuestion)
            {
                if (Game1.options.doesInputListContain(Game1.options.moveUpButton, k))
                {
                    // The choice is clamped to 0..count-1, so pressing up on the first option
                    // stays there but still plays the sound.
                    Game1.currentQuestionChoice = Math.Max(Game1.currentQuestionChoice - 1, 0);
                    Game1.playSound("toolSwap");
                }
                else if (Game1.options.doesInputListContain(Game1.options.moveDownButton, k))
                {
                    Game1.currentQuestionChoice = Math.Min(Game1.currentQuestionChoice + 1, Game1.questionChoices.Count - 1);
                    Game1.playSound("toolSwap");
                }
                return;
            }
            if (Game1.activeClickableMenu != null)
            {
                Game1.PushUIMode();
                Game1.activeClickableMenu.receiveKeyPress(k);
                Game1.PopUIMode();
                return;
            }
            if (!((CunnyFightingGame)_game).start_at_debugmenu)
            {
                CunnyFightingGame._game.receiveKeyPress(k);
                return;
            }
            else
            {
                if (k.Equals(Keys.F1))
                {
                    debug = !debug;
                }



                // F2 toggles the pause, while Tab can only turn it on. Leaving the pause clears
                // the list of entities under inspection and its index.
                if (k.Equals(Keys.F2) || ((!debugpause) && k.Equals(Keys.Tab)))
                {
                    debugpause = !debugpause;
                    if (!debugpause)
                    {
                        debugWorkingEntitiesIndex = 0;
                        debugWorkingEntities.Clear();
                    }

                }
                if (k.Equals(Keys.F3))
                {
                    debugcpustop = !debugcpustop;
                }

                // [ lowers the factor toward -10 and ] raises it toward 0; both reload the
                // remaining counter from the new factor.
                if (k.Equals(Keys.OemOpenBrackets))
                {
                    debugslowdownfactor--;
                    if (debugslowdownfactor < -10)
                    {
                        debugslowdownfactor = -10;
                    }
                    debugslowdownleft = debugslowdownfactor;
                }
                if (k.Equals(Keys.OemCloseBrackets))
                {
                    debugslowdownfactor++;
                    if (debugslowdownfactor > 0)
                    {
                        debugslowdownfactor = 0;
                    }
                    debugslowdownleft = debugslowdownfactor;
                }


                CunnyFightingGame._game.receiveKeyPress(k);
                return;
            }
        }
        public bool overrideFreeMouseMovement() //True allows mouse movement, false prevents it
        {
            return false;
        }
        public bool doMainGameUpdates()
        {
            return false;
        }
        public void receiveKeyRelease(Keys k)
        {
        }

        /// <summary>
        /// Fires the game's action button, then passes the click to any open menu as a right click,
        /// just as receiveRightClick does.
        /// </summary>
        public void receiveLeftClick(int x, int y, bool playSound = true)
        {
            Game1.pressActionButton(Game1.GetKeyboardState(), Game1.input.GetMouseState(), Game1.input.GetGamePadState());
            if (Game1.activeClickableMenu != null) //A menu is open
            {
                Game1.PushUIMode();
                Game1.activeClickableMenu.receiveRightClick(x, y, true);
                Game1.PopUIMode();
            }
        }
        /// <summary>
        /// True while a question dialog or any menu is open.
        /// </summary>
        public bool characterIsSpeaking()
        {
            return Game1.isQuestion||Game1.activeClickableMenu!=null;
        }
        public void leftClickHeld(int x, int y)
        {
        }
        public void receiveRightClick(int x, int y, bool playSound = true)
        {
            Game1.pressActionButton(Game1.GetKeyboardState(), Game1.input.GetMouseState(), Game1.input.GetGamePadState());
            if (Game1.activeClickableMenu != null) //A menu is open
            {
                Game1.PushUIMode();
                Game1.activeClickableMenu.receiveRightClick(x, y, true);
                Game1.PopUIMode();
            }
        }
        public void releaseLeftClick(int x, int y)
        {
        }
        public void releaseRightClick(int x, int y)
        {
        }
        /// <summary>
        /// Every poke value takes the default case: the screen fades to black in steps of 0.02 and
        /// afterFade then unloads the minigame.
        /// </summary>
        public void receiveEventPoke(int data)
        {
            switch (data)
            {
                default:
                    Game1.globalFadeToBlack(afterFade, 0.02f);
                    break;
            }
        }
        public void afterFade()
        {
            unload();
        }
        /// <summary>
        /// The base id is empty; derived games return their own.
        /// </summary>
        public virtual string minigameId()
        {
            return "";
        }
        /// <summary>
        /// Unloads at once and reports success.
        /// </summary>
        public bool forceQuit()
        {
            unload();
            return true;
        }
        /// <summary>
        /// Clears Game1.currentMinigame, then stops the minigame music context and every track and
        /// sound held by Audio.
        /// </summary>
        public void unload()
        {
            Game1.currentMinigame = null;
            Game1.stopMusicTrack(StardewValley.GameData.MusicContext.MiniGame);
            Audio.StopTrack();
            Audio.StopAllSounds();
        }
        /// <summary>
        /// Virtual so a derived game can run its own steps before unloading.
        /// </summary>
        public virtual void QuitGame()
        {
            unload();
        }
    }
}
