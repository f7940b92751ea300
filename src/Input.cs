/*
 * Turns keyboard and gamepad state into per-frame minigame button events for one player slot. Each
 * Update call rebuilds the set of held MinigameButtons from forced presses plus one of three
 * sources. The sources are fixed menu bindings read from every connected controller, the slot's
 * configured key and gamepad bindings, or the scripted virtualPad when the instance is virtual. It
 * then compares that set with the previous frame's to fill justPressed and justReleased and to
 * advance hold times. The per-frame lists hold only until the next Update, so callers read them
 * after Update and set forced or virtual presses before the next call.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Menus;
using System;
using System.Collections.Generic;
using System.Linq;
using static StardewValley.Menus.Options;

namespace ObsaRel
{
    /// <summary>A player's slot; values 0 to 3 match PlayerType's P1 to P4.</summary>
    public enum PlayerSlot { P1, P2, P3, P4 }

    /// <summary>The buttons of the minigame's virtual pad.</summary>
    public enum MinigameButtons { Up, Down, Left, Right, A, B, Z, Start }

    /// <summary>
    /// Holds one player's input state; every field but buttonsToMoveName is per instance, so slots
    /// do not share held or pressed state.
    /// </summary>
    class Input
    {
        /// <summary>
        /// Scripted held state, read by Update only when isVirtual is set; entries stay set across
        /// frames until cleared, unlike forcePressed.
        /// </summary>
        public Dictionary<MinigameButtons, bool> virtualPad;
        /// <summary>
        /// Starts at 0 for every button and is lowered by the elapsed time on each Update with no
        /// floor, so values go negative.
        /// </summary>
        public Dictionary<MinigameButtons, float> virtualButtonCooldown;
        /// <summary>
        /// Buttons held now that were not held as of the previous Update; emptied at the start of
        /// each Update.
        /// </summary>
        public List<MinigameButtons> justPressed;
        /// <summary>
        /// Buttons held as of the last Update, the baseline the next Update compares against; may
        /// contain a button twice when two sources map to it.
        /// </summary>
        public List<MinigameButtons> pressed;
        public List<MinigameButtons> justReleased;
        public Dictionary<Keys, float> timePressedKeys;
        /// <summary>
        /// How long each held button has been down, in the units passed to Update; a button has an
        /// entry only while it is held.
        /// </summary>
        public Dictionary<MinigameButtons, float> timePressed;
        /// <summary>
        /// Starts from the constructor argument and is set true by any Update that sees a held
        /// button; nothing here sets it back to false.
        /// </summary>
        public bool isActive;
        public PlayerSlot playerSlot;

        public PlayerSlot PlayerSlot { get { return playerSlot; } }

        public Dictionary<Keys, MinigameButtons> keysToButtons = new();
        /// <summary>
        /// Fixed menu bindings filled in the constructor; Enter is assigned twice, so the later
        /// value, Start, is the one the dictionary keeps.
        /// </summary>
        public Dictionary<Keys, MinigameButtons> menuKeysToButtons = new()
        {
        };
        /// <summary>
        /// Buttons injected for exactly one Update: they are merged into that frame's held set and
        /// the list is cleared at the end of Update.
        /// </summary>
        public List<MinigameButtons> forcePressed = new();
        /// <summary>
        /// Keys that went down since the previous Update, read from the whole keyboard whatever the
        /// slot or virtual setting.
        /// </summary>
        public List<Keys> justPressedKeys = new();

        public List<Keys> pressedKeys = new();

        /// <summary>
        /// Raw gamepad buttons down on this slot's configured device, refilled each Update only for
        /// non-virtual instances.
        /// </summary>
        public List<Buttons> pressedButtons = new();
        /// <summary>
        /// When true, Update uses fixed bindings from any connected controller and the keyboard
        /// instead of the slot's configured bindings.
        /// </summary>
        public bool menuController = false;
        public bool isVirtual = false;
        /// <summary>
        /// Every MinigameButtons value gets a virtualPad entry and a cooldown entry, so later
        /// indexing by any button finds a key.
        /// </summary>
        public Input(bool menuController = false, PlayerSlot playerSlot = PlayerSlot.P1, bool isActive = true)
        {
            this.isActive = isActive;
            this.playerSlot = playerSlot;
            justPressed = new();
            justReleased = new();
            pressed = new();
            timePressed = new();
            virtualPad = new();
            virtualButtonCooldown = new();
            foreach (var button in Enum.GetValues(typeof(MinigameButtons)).Cast<MinigameButtons>())
            {
                virtualPad[button] = false;
                virtualButtonCooldown[button] = 0;
            }
            menuKeysToButtons[Keys.Up] = MinigameButtons.Up;
            menuKeysToButtons[Keys.Down] = MinigameButtons.Down;
            menuKeysToButtons[Keys.Left] = MinigameButtons.Left;
            menuKeysToButtons[Keys.Right] = MinigameButtons.Right;
            menuKeysToButtons[Keys.W] = MinigameButtons.Up;
            menuKeysToButtons[Keys.S] = MinigameButtons.Down;
            menuKeysToButtons[Keys.A] = MinigameButtons.Left;
            menuKeysToButtons[Keys.D] = MinigameButtons.Right;
            menuKeysToButtons[Keys.Enter] = MinigameButtons.A;
            menuKeysToButtons[Keys.Enter] = MinigameButtons.Start;
            menuKeysToButtons[Keys.Back] = MinigameButtons.B;

            this.menuController = menuController;


        }
        /// <summary>
        /// Scans indices One to Four in order and returns the first connected pad with any button
        /// down, so with two active pads the lower index wins; -1 means nothing is pressed on any
        /// connected pad.
        /// </summary>
        public static int GetLastDeviceUsed()
        {
            for (PlayerIndex controlling = PlayerIndex.One; controlling <= PlayerIndex.Four; controlling++)
            {
                if (GamePad.GetState(controlling).IsConnected)
                {
                    
                    foreach (Buttons button in Enum.GetValues(typeof(Buttons)))
                    {
                        
                        if (GamePad.GetState(controlling).IsButtonDown(button))
                            return (int)controlling;
                    }
                }
            }
            return -1;
        }
        /// <summary>
        /// Switches Update to read virtualPad instead of real devices; no method here switches it
        /// back.
        /// </summary>
        public void SetVirtual()
        {
            isVirtual = true;
        }
        /// <summary>
        /// True if any listed button was newly pressed in the last Update; an empty argument list
        /// gives false.
        /// </summary>
        public bool JustPressedOneOfThese(params MinigameButtons[] buttons)
        {
            foreach (var button in buttons)
            {
                if (justPressed.Contains(button))
                    return true;
            }
            return false;
        }
        public void ClearVirtualHeldButtons()
        {
            foreach (var button in virtualPad.Keys)
            {
                virtualPad[button] = false;
            }
        }
        /// <summary>
        /// Replaces the whole virtual held set: unlisted buttons are released, so the next Update
        /// reports them in justReleased if they were held.
        /// </summary>
        public void PressThisOnly(params MinigameButtons[] buttons)
        {
            ClearVirtualHeldButtons();
            foreach (var button in buttons)
            {
                virtualPad[button] = true;
            }
        }

        /// <summary>
        /// Releases only the listed buttons and leaves the others held.
        /// </summary>
        public void ClearThisOnly(params MinigameButtons[] buttons)
        {
            foreach (var button in buttons)
            {
                virtualPad[button] = false;
            }
        }

        /// <summary>
        /// Adds to the held set without releasing anything; the change is seen at the next Update.
        /// </summary>
        public void Press(params MinigameButtons[] buttons)
        {
            foreach (var button in buttons)
            {
                virtualPad[button] = true;
            }
        }


        /// <summary>
        /// Returns the indices, 0 to 3, of connected gamepads, which the helpers below use to check
        /// a device number before reading it.
        /// </summary>
        public static List<int> ActiveGamepads()
        {
            List<int> active = new List<int>();
            for (PlayerIndex controlling = PlayerIndex.One; controlling <= PlayerIndex.Four; controlling++)
            {
                if (GamePad.GetState(controlling).IsConnected)
                {
                    active.Add((int)controlling);
                }
            }
            return active;
        }
        /// <summary>
        /// True when the button is down on any connected pad, checked from index One upward.
        /// </summary>
        public static bool IsButtonDownAnyController(Buttons buttons)
        {
            for (PlayerIndex controlling = PlayerIndex.One; controlling <= PlayerIndex.Four; controlling++)
            {
                if (GamePad.GetState(controlling).IsConnected)
                {
                    if (GamePad.GetState(controlling).IsButtonDown(buttons))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Device ids not in the connected list, including ids outside 0 to 3, give false without
        /// reading the pad.
        /// </summary>
        public static bool IsButtonDownOnDevice(Buttons button, int deviceID)
        {
            if (!ActiveGamepads().Contains(deviceID))
            {
                return false;
            }
            return GamePad.GetState(deviceID).IsButtonDown(button);
        }

        /// <summary>
        /// Empty for a pad that is not connected; otherwise every Buttons value reported down,
        /// which can include thumbstick and trigger directions.
        /// </summary>
        public static List<Buttons> GetButtonsOnDevice(int deviceID)
        {
            List<Buttons> pressedButtons = new();
            if (ActiveGamepads().Contains(deviceID))
            {
                foreach (Buttons button in Enum.GetValues(typeof(Buttons)))
                {
                    if (GamePad.GetState(deviceID).IsButtonDown(button))
                        pressedButtons.Add(button);
                }
            }
                return pressedButtons;
            }

        /// <summary>
        /// Reads the device the config assigns to this slot, without the connection check the
        /// static helpers make.
        /// </summary>
        public bool IsButtonDown(Buttons buttons)
        {
            int deviceSlot = ConfigManager.Config.PlayerSlotToDevice[playerSlot];
            if (GamePad.GetState(deviceSlot).IsButtonDown(buttons))
                return true;
            return false;
        }

        /// <summary>
        /// Checks each key through the game's own keyboard state one at a time and stops at the
        /// first one down; no keys gives false.
        /// </summary>
        public static bool IsOneOfTheseKeysDown(params Keys[] keys)
        {
            foreach (Keys key in keys)
            {
                if (Game1.isOneOfTheseKeysDown(Game1.input.GetKeyboardState(), new InputButton[]
                {
                    new InputButton(key)
                }))
                {
                    return true;
                }
            }
            return false;
        }

        //update timers
        public void Update(float time)
        {
            // Cooldowns run down before anything else, so they advance even on frames that return
            // early below.
            foreach(MinigameButtons button in Enum.GetValues(typeof(MinigameButtons)).Cast<MinigameButtons>())
            {
                virtualButtonCooldown[button] -= time;
            }

            // The one-frame lists are emptied first; pressed and timePressed keep last frame's
            // values for the comparison at the end.
            justPressed.Clear();
            justReleased.Clear();

            justPressedKeys.Clear();
            
            //don't clear pressed keys yet
            pressedButtons.Clear();
            // Real-device instances, and a virtual P1, freeze while the tutorial shows a question
            // or menu: Update returns here, so pressed, timePressed, pressedKeys and forcePressed
            // carry over unchanged, and a button released meanwhile is reported as released only
            // once input resumes.
            if (playerSlot == PlayerSlot.P1 || !isVirtual)
            {
                if (CunnyFightingGame._game.eventType == "tutorial")
                {
                    if (Game1.isQuestion || Game1.activeClickableMenu != null)
                    {
                        return;
                    }
                }
                    
            }
            // This starts from a copy so that forced presses merge with real or virtual input. The
            // list can hold the same button more than once when two sources map to it; each button
            // is counted once below.
            List<MinigameButtons> pressedNow = new List<MinigameButtons>(forcePressed);


            if (!isVirtual)
            {
                // The config maps this slot to a gamepad index; pressedButtons is filled only when
                // that pad is connected.
                int controlling = ConfigManager.Config.PlayerSlotToDevice[playerSlot];
                if (ActiveGamepads().Contains(controlling))
                {
                    foreach (Buttons button in Enum.GetValues(typeof(Buttons)))
                    {

                        if (GamePad.GetState(controlling).IsButtonDown(button))
                            pressedButtons.Add(button);
                    }
                }


                // Every connected controller feeds this branch, so pads of different players all
                // drive the same instance.
                if (menuController)
                {
                    if (IsButtonDownAnyController(Buttons.DPadLeft) || IsButtonDownAnyController(Buttons.LeftThumbstickLeft) || IsOneOfTheseKeysDown(Keys.Left) || IsOneOfTheseKeysDown(Keys.A))
                    {
                        pressedNow.Add(MinigameButtons.Left);
                    }
                    if (IsButtonDownAnyController(Buttons.DPadRight) || IsButtonDownAnyController(Buttons.LeftThumbstickRight) || IsOneOfTheseKeysDown(Keys.Right, Keys.D))
                    {
                        pressedNow.Add(MinigameButtons.Right);
                    }
                    if (IsButtonDownAnyController(Buttons.DPadUp) || IsButtonDownAnyController(Buttons.LeftThumbstickUp) || IsOneOfTheseKeysDown(Keys.Up, Keys.W))
                    {
                        pressedNow.Add(MinigameButtons.Up);
                    }
                    if (IsButtonDownAnyController(Buttons.DPadDown) || IsButtonDownAnyController(Buttons.LeftThumbstickDown) || IsOneOfTheseKeysDown(Keys.Down, Keys.S))
                    {
                        pressedNow.Add(MinigameButtons.Down);
                    }
                    if (IsButtonDownAnyController(Buttons.A) || IsOneOfTheseKeysDown(Keys.Space, Keys.Z))
                    {
                        pressedNow.Add(MinigameButtons.A);
                    }
                    if (IsButtonDownAnyController(Buttons.B) || IsOneOfTheseKeysDown(Keys.Back, Keys.LeftShift, Keys.X))
                    {
                        pressedNow.Add(MinigameButtons.B);
                    }
                    if (IsButtonDownAnyController(Buttons.RightShoulder) || IsButtonDownAnyController(Buttons.LeftShoulder) || IsOneOfTheseKeysDown(Keys.E, Keys.C, Keys.RightShift))
                    {
                        pressedNow.Add(MinigameButtons.Z);
                    }

                    if (IsButtonDownAnyController(Buttons.Start) || IsOneOfTheseKeysDown(Keys.Enter))
                    {
                        pressedNow.Add(MinigameButtons.Start);
                    }
                }
                else
                {
                    // Each bound key or pad button that is down adds its mapped button; two
                    // bindings for one button both add it.
                    foreach (var mapItem in ConfigManager.Config.KeysToButtons[playerSlot])
                    {
                        if (IsOneOfTheseKeysDown(mapItem.Key)){
                            pressedNow.Add(mapItem.Value);
                        }
                    }
                    foreach (var mapItem in ConfigManager.Config.GamepadToButtons[playerSlot])
                    {
                        if (IsButtonDown(mapItem.Key))
                        {
                            pressedNow.Add(mapItem.Value);
                        }
                    }
                }
            }
            else
            {
                // Virtual instances ignore devices and take whatever virtualPad holds at this
                // moment.
                foreach (MinigameButtons key in virtualPad.Keys)
                {
                    if (virtualPad[key]){
                        pressedNow.Add(key);
                    }
                }
            }

            // A key down now that was not in last frame's pressedKeys counts as just pressed;
            // holding Space for three Updates lists it only in the first.
            foreach (Keys key in Keyboard.GetState().GetPressedKeys())
            {
                if (!pressedKeys.Contains(key))
                {
                    justPressedKeys.Add(key);
                }
            }

            pressedKeys = new(Keyboard.GetState().GetPressedKeys());

            // A button first seen this frame has no timePressed entry, so the increment is skipped
            // and it starts at 0; with time 0.016 per call it then reads 0.016 and 0.032 on the
            // next two frames.
            foreach (MinigameButtons button in pressedNow.Distinct())
            {
                if (timePressed.ContainsKey(button))
                {
                    timePressed[button] += time;
                }
                //new press
                if (!pressed.Contains(button))
                {
                    justPressed.Add(button);
                    timePressed[button] = 0;
                }
            }
            // A button held last frame but absent now is released, and its time entry is dropped
            // so a later press starts again from 0.
            foreach (MinigameButtons button in pressed)
            {
                if (!pressedNow.Contains(button))
                {
                    timePressed.Remove(button);
                    justReleased.Add(button);
                }
            }

            // The held set is replaced only after both loops, since they compare against the
            // previous frame's pressed list.
            pressed = new(pressedNow);
            forcePressed.Clear();
            if (pressed.Count > 0)
                isActive = true;
        }
        public bool IsActive()
        {
            return isActive;
        }

        /// <summary>
        /// Display names for the virtual buttons, with an entry for each MinigameButtons value.
        /// </summary>
        public static Dictionary<MinigameButtons, string> buttonsToMoveName = new ()
        {
            { MinigameButtons.A, "Attack" },
            { MinigameButtons.B, "Special" },
            { MinigameButtons.Up, "Up" },
            { MinigameButtons.Down, "Down" },
            { MinigameButtons.Left, "Left" },
            { MinigameButtons.Right, "Right" },
            { MinigameButtons.Z, "Block" },
            { MinigameButtons.Start, "Pause" },
        };
    }
}
