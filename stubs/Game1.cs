// Stand-in for the host game (not the real host): the game class, its window and loop, and the
// static members the mod calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StardewModdingAPI;
using StardewValley.GameData;
using StardewValley.Menus;
using StardewValley.Minigames;

namespace StardewValley
{
    /// <summary>The type of Game1.input: MonoGame's current keyboard, mouse and first gamepad.</summary>
    public class InputState
    {
        public KeyboardState GetKeyboardState() => Keyboard.GetState();
        public MouseState GetMouseState() => Mouse.GetState();
        public GamePadState GetGamePadState() => GamePad.GetState(PlayerIndex.One);
    }

    public class Game1 : Game
    {
        public delegate void afterFadeFunction();

        public static GraphicsDeviceManager graphics;
        /// <summary>
        /// An XNA Rectangle here; the game's viewport is an xTile rectangle whose position follows
        /// the camera in world coordinates.
        /// </summary>
        public static Rectangle viewport = new Rectangle(0, 0, 1280, 720);
        public static IMinigame currentMinigame;
        public static ClickableMenu activeClickableMenu;
        public static GameLocation currentLocation;
        public static GameTime currentGameTime = new GameTime();
        /// <summary>
        /// A new random value on every run here; in the game it identifies the save and stays the
        /// same for it.
        /// </summary>
        public static ulong uniqueIDForThisGame = (ulong)Random.Shared.NextInt64();
        public static LocalizedContentManager content = new LocalizedContentManager();
        public static Options options = new Options();
        public static InputState input = new InputState();
        public static CueBank soundBank = new CueBank();
        public static AudioCategories audioEngine = new AudioCategories();
        public static bool isQuestion;
        public static int currentQuestionChoice;
        public static List<string> questionChoices = new();
        public static bool IsChatting;
        public static object textEntry;
        internal static Texture2D whitePixel;

        private static ICue music;
        private static float fadeAlpha;
        private static float fadeStep;
        private static bool fadingToBlack;
        private static afterFadeFunction afterFade;

        private readonly string modsFolder;
        private SpriteBatch spriteBatch;
        private IMinigame drawnMinigame;
        private KeyboardState oldKeyboard;
        private static MouseState oldMouse;
        private bool resized;

        public Game1(string modsFolder)
        {
            this.modsFolder = modsFolder;
            graphics = new GraphicsDeviceManager(this)
            {
                PreferredBackBufferWidth = viewport.Width,
                PreferredBackBufferHeight = viewport.Height,
            };
            Window.Title = "Host stand-in";
            Window.AllowUserResizing = true;
            Window.ClientSizeChanged += (_, _) => resized = true;
            IsMouseVisible = true;
        }

        protected override void Initialize()
        {
            base.Initialize();
            spriteBatch = new SpriteBatch(GraphicsDevice);
            whitePixel = new Texture2D(GraphicsDevice, 1, 1);
            whitePixel.SetData(new[] { Color.White });
            currentLocation = GameLocation.Load(System.IO.Path.Combine(AppContext.BaseDirectory, "location.json"));
            ModLoader.LoadMods(modsFolder);
        }

        protected override void Update(GameTime gameTime)
        {
            currentGameTime = gameTime;
            HostStub.Program.RunQueuedCommands();
            HostStub.VirtualPad.Update(gameTime);
            if (resized)
                Resize();
            UpdateFade();
            KeyboardState keyboard = input.GetKeyboardState();
            MouseState mouse = input.GetMouseState();
            if (currentMinigame != null)
                UpdateMinigame(gameTime, keyboard, mouse);
            else
            {
                foreach (Keys key in keyboard.GetPressedKeys().Except(oldKeyboard.GetPressedKeys()))
                    activeClickableMenu?.receiveKeyPress(key);
                if (mouse.LeftButton == ButtonState.Pressed && oldMouse.LeftButton == ButtonState.Released)
                    pressActionButton(keyboard, mouse, input.GetGamePadState());
                activeClickableMenu?.update(gameTime);
                currentLocation?.currentEvent?.Update(currentLocation, gameTime);
            }
            oldKeyboard = keyboard;
            oldMouse = mouse;
            base.Update(gameTime);
        }

        /// <summary>Forwards input to the minigame and ticks it, once it has been drawn.</summary>
        private void UpdateMinigame(GameTime gameTime, KeyboardState keyboard, MouseState mouse)
        {
            IMinigame game = currentMinigame;
            try
            {
                foreach (Keys key in keyboard.GetPressedKeys().Except(oldKeyboard.GetPressedKeys()))
                    currentMinigame?.receiveKeyPress(key);
                foreach (Keys key in oldKeyboard.GetPressedKeys().Except(keyboard.GetPressedKeys()))
                    currentMinigame?.receiveKeyRelease(key);
                bool left = mouse.LeftButton == ButtonState.Pressed, oldLeft = oldMouse.LeftButton == ButtonState.Pressed;
                bool right = mouse.RightButton == ButtonState.Pressed, oldRight = oldMouse.RightButton == ButtonState.Pressed;
                if (left && !oldLeft)
                    currentMinigame?.receiveLeftClick(mouse.X, mouse.Y, true);
                else if (left)
                    currentMinigame?.leftClickHeld(mouse.X, mouse.Y);
                else if (oldLeft)
                    currentMinigame?.releaseLeftClick(mouse.X, mouse.Y);
                if (right && !oldRight)
                    currentMinigame?.receiveRightClick(mouse.X, mouse.Y, true);
                else if (!right && oldRight)
                    currentMinigame?.releaseRightClick(mouse.X, mouse.Y);
                if (currentMinigame == game && game == drawnMinigame && game.tick(gameTime) && currentMinigame == game)
                {
                    game.unload();
                    currentMinigame = null;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[host] The minigame failed and was closed:\n{ex}");
                currentMinigame = null;
            }
        }

        private void Resize()
        {
            resized = false;
            Rectangle bounds = Window.ClientBounds;
            if (bounds.Width <= 0 || bounds.Height <= 0)
                return;
            viewport = new Rectangle(0, 0, bounds.Width, bounds.Height);
            if (graphics.PreferredBackBufferWidth != bounds.Width || graphics.PreferredBackBufferHeight != bounds.Height)
            {
                graphics.PreferredBackBufferWidth = bounds.Width;
                graphics.PreferredBackBufferHeight = bounds.Height;
                graphics.ApplyChanges();
            }
            currentMinigame?.changeScreenSize();
        }

        protected override void Draw(GameTime gameTime)
        {
            GraphicsDevice.Clear(Color.Black);
            IMinigame game = currentMinigame;
            if (game != null)
            {
                try
                {
                    game.draw(spriteBatch);
                    drawnMinigame = game;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[host] The minigame failed to draw and was closed:\n{ex}");
                    currentMinigame = null;
                    spriteBatch = new SpriteBatch(GraphicsDevice);
                }
            }
            spriteBatch.Begin();
            activeClickableMenu?.draw(spriteBatch);
            if (fadeAlpha > 0f)
                spriteBatch.Draw(whitePixel, viewport, Color.Black * fadeAlpha);
            spriteBatch.End();
            base.Draw(gameTime);
        }

        private static void UpdateFade()
        {
            if (fadeStep <= 0f)
                return;
            fadeAlpha = Math.Clamp(fadeAlpha + (fadingToBlack ? fadeStep : -fadeStep), 0f, 1f);
            if (fadeAlpha > 0f && fadeAlpha < 1f)
                return;
            afterFadeFunction callback = afterFade;
            fadeStep = 0f;
            fadeAlpha = 0f;
            afterFade = null;
            callback?.Invoke();
        }

        /// <summary>Darkens the screen by fadeSpeed each frame, then runs the callback.</summary>
        public static void globalFadeToBlack(afterFadeFunction afterFadeFunction = null, float fadeSpeed = 0.02f)
        {
            fadingToBlack = true;
            fadeAlpha = 0f;
            fadeStep = fadeSpeed;
            afterFade = afterFadeFunction;
        }

        /// <summary>Clears the screen from black by fadeSpeed each frame, then runs the callback.</summary>
        public static void globalFadeToClear(afterFadeFunction afterFadeFunction = null, float fadeSpeed = 0.02f)
        {
            fadingToBlack = false;
            fadeAlpha = 1f;
            fadeStep = fadeSpeed;
            afterFade = afterFadeFunction;
        }

        public static KeyboardState GetKeyboardState() => input.GetKeyboardState();

        public static bool isOneOfTheseKeysDown(KeyboardState state, InputButton[] keys) =>
            keys.Any(k => state.IsKeyDown(k.key));

        public static Point getMousePosition() => input.GetMouseState().Position;
        public static int getOldMouseX() => oldMouse.X;
        public static int getOldMouseY() => oldMouse.Y;

        /// <summary>
        /// These do nothing here; in the game they switch drawing and mouse coordinates to UI scale
        /// and back.
        /// </summary>
        public static void PushUIMode() { }
        public static void PopUIMode() { }

        /// <summary>Advances (closes) the open dialogue box; true when there was one.</summary>
        public static bool pressActionButton(KeyboardState keyboard, MouseState mouse, GamePadState gamePad)
        {
            if (activeClickableMenu is not DialogueBox box)
                return false;
            box.Close();
            return true;
        }

        /// <summary>Opens a dialogue box with the line the character has on top of its stack.</summary>
        public static void drawDialogue(NPC speaker)
        {
            string text = speaker.CurrentDialogue.Count > 0 ? speaker.CurrentDialogue.Pop().text : "";
            activeClickableMenu = new DialogueBox(speaker.Name, text);
        }

        /// <summary>
        /// Only the current location is searched and both flags are ignored here; the game searches
        /// every location, and mustBeVillager limits the result to villagers.
        /// </summary>
        public static NPC getCharacterFromName(string name, bool mustBeVillager = true, bool includeEventActors = false) =>
            currentLocation?.characters.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));

        public static void eventFinished()
        {
            if (currentLocation?.currentEvent == null)
                return;
            Console.WriteLine($"[host] Event '{currentLocation.currentEvent.id}' finished.");
            currentLocation.currentEvent = null;
        }

        public static bool playSound(string cueName) => playSound(cueName, 0, out _);

        /// <summary>Plays the cue; pitch is in cents (0 = as recorded). A missing name is logged.</summary>
        public static bool playSound(string cueName, int pitch, out ICue cue)
        {
            cue = soundBank.Play(cueName);
            if (pitch != 0)
                cue.Pitch = pitch / 1200f;
            return soundBank.Exists(cueName);
        }

        /// <summary>Plays the cue as music in place of the current track ("silence" plays nothing).</summary>
        public static void changeMusicTrack(string newTrackName, bool trackInterruptable = false, MusicContext context = MusicContext.MiniGame)
        {
            stopMusicTrack(context);
            if (newTrackName != "silence")
                playSound(newTrackName, 0, out music);
        }

        public static void stopMusicTrack(MusicContext context)
        {
            music?.Stop(Microsoft.Xna.Framework.Audio.AudioStopOptions.Immediate);
            music = null;
        }
    }
}
