using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using static Microsoft.Xna.Framework.Input.ButtonState;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StardewModdingAPI;
using StardewModdingAPI.Enums;
using StardewModdingAPI.Utilities;
using StardewValley;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using static System.Net.Mime.MediaTypeNames;

namespace ObsaRel
{
    /// <summary>
    /// Holds the single shared config for the minigame and its default binding tables, and loads,
    /// saves and resets it.
    /// </summary>
    internal static class ConfigManager
    {
        //Stored Config
        public static ConfigData Config;

        public static bool autoBindFirstPlayer = false;

        /// <summary>
        /// This flag only signals other code that graphics settings changed.
        /// </summary>
        public static bool GraphicsNeedUpdating = false;
        public static bool ConfigNeedsSaving = false;
        /// <summary>
        /// Several physical buttons may map to one minigame button, such as both D-pad and left
        /// stick directions, but each physical button maps to only one.
        /// </summary>
        public static Dictionary<Buttons, MinigameButtons> defaultGamepadToButtons = new Dictionary<Buttons, MinigameButtons>()
        {
            { Buttons.DPadLeft, MinigameButtons.Left},
            { Buttons.LeftThumbstickLeft, MinigameButtons.Left},
            { Buttons.DPadDown, MinigameButtons.Down},
            { Buttons.LeftThumbstickDown, MinigameButtons.Down},
            { Buttons.DPadRight, MinigameButtons.Right},
            { Buttons.LeftThumbstickRight, MinigameButtons.Right},
            { Buttons.DPadUp, MinigameButtons.Up},
            { Buttons.LeftThumbstickUp, MinigameButtons.Up},
            { Buttons.A, MinigameButtons.A},
            { Buttons.B, MinigameButtons.B},
            { Buttons.LeftShoulder, MinigameButtons.Z},
            { Buttons.RightShoulder, MinigameButtons.Z},
            { Buttons.Start, MinigameButtons.Start}

        };

        /// <summary>
        /// Arrows and WASD both steer, so Keys.A means Left here, not MinigameButtons.A.
        /// </summary>
        public static Dictionary<Keys, MinigameButtons> defaultKeysToButtons = new Dictionary<Keys, MinigameButtons>()
        {
            { Keys.Left, MinigameButtons.Left},
            { Keys.Right, MinigameButtons.Right},
            { Keys.Up, MinigameButtons.Up},
            { Keys.Down, MinigameButtons.Down},


            { Keys.A, MinigameButtons.Left},
            { Keys.D, MinigameButtons.Right},
            { Keys.W, MinigameButtons.Up},
            { Keys.S, MinigameButtons.Down},

            { Keys.Z, MinigameButtons.A},
            { Keys.Space, MinigameButtons.A},

            { Keys.Back, MinigameButtons.B},
            { Keys.LeftShift, MinigameButtons.B},
            { Keys.X, MinigameButtons.B},

            { Keys.E, MinigameButtons.Z},
            { Keys.C, MinigameButtons.Z},
            { Keys.RightShift, MinigameButtons.Z},

            { Keys.Enter, MinigameButtons.Start}
        };

        //Paths
        private static string configPath;

        /// <summary>
        /// This must run before any load or save, since both use configPath.
        /// </summary>
        public static void Initialize()
        {
            //Init Json path
            configPath = Path.Combine(DalnoToMinigame._helper.DirectoryPath, "assets", "config.json");

            //Loads in Json config if saved, or creates it with default values
            LoadOrCreateConfigFile();
        }

        /// <summary>
        /// Load our Json file, or create it if it doesn't exist
        /// </summary>
        public static void LoadOrCreateConfigFile()
        {

            //Loads in a Json if it is saved
            if (File.Exists(configPath))
            {
                //read the file
                string json = File.ReadAllText(configPath);

                //Deserialize it into our Data
                Config = JsonConvert.DeserializeObject<ConfigData>(json);

                //if player isn't in our device list, autobind them to keyboard
                if (!Input.ActiveGamepads().Contains(Config.PlayerSlotToDevice[PlayerSlot.P1]))
                {
                    // The device saved for P1 is not among the active gamepads, so P1 is rebound
                    // to the keyboard instead of waiting on a controller that is absent.
                    autoBindFirstPlayer = true;
                }
            }
            //otherwise create a new one with default options
            else
            {
                //Init Config with default values
                if (Config == null) Config = new ConfigData();
                //create a file with default settings from our ConfigData
                SaveConfigFile();
                autoBindFirstPlayer = true;
            }

            //applies the config settings
            ApplyConfig();
        }

        /// <summary>
        /// Apply config values to our mod, should be run after loading or creating saved config values
        /// </summary>
        public static void ApplyConfig()
        {
        }
        /// <summary>
        /// Write config to Json file
        /// </summary>
        public static void SaveConfigFile()
        {
            DoSaveConfig();

        }

        public static void ResetKeyBindings(PlayerSlot slot)
        {
            // This copies the defaults rather than sharing them, so later edits to this slot leave
            // defaultKeysToButtons untouched for the next reset.
            Config.KeysToButtons[slot] = new Dictionary<Keys, MinigameButtons>(defaultKeysToButtons);
        }


        public static void DoSaveConfig()
        {
            DalnoToMinigame.monitor.Log("Saved config file.", LogLevel.Trace);

            //write in our json file
            string json = JsonConvert.SerializeObject(Config);
            File.WriteAllText(configPath, json);
            // The dirty flag is cleared only after the write; if WriteAllText throws, it stays
            // set.
            ConfigNeedsSaving = false;
        }

        /// <summary>
        /// Represents our Config Json Object, from local device 
        /// </summary>
        internal class ConfigData
        {

            /// <summary>
            /// The field name is the JSON property name, so renaming it makes existing config files
            /// lose this value and fall back to the default.
            /// </summary>
            public bool FullScreeen = false;
            /// <summary>
            /// This is the default window size used when the file gives no value.
            /// </summary>
            public Point Resolution = new Point(1280, 720);

            /// <summary>
            /// These are keyed by player slot; the constructor fills all four slots, so lookups for
            /// P1 to P4 find an entry in a freshly made config.
            /// </summary>
            public Dictionary<PlayerSlot, Dictionary<Buttons, MinigameButtons>> GamepadToButtons = new Dictionary<PlayerSlot, Dictionary<Buttons, MinigameButtons>>();
            public Dictionary<PlayerSlot, Dictionary<Keys, MinigameButtons>> KeysToButtons = new Dictionary<PlayerSlot, Dictionary<Keys, MinigameButtons>>();

            public Dictionary<PlayerSlot, int> PlayerSlotToDevice = new Dictionary<PlayerSlot, int>();


            public ConfigData()
            {
                GamepadToButtons[PlayerSlot.P1] = new Dictionary<Buttons, MinigameButtons>();
                
                // Each slot gets its own copy of the default table, so editing one player's
                // bindings never changes the defaults or another player's bindings.
                GamepadToButtons[PlayerSlot.P1] = new Dictionary<Buttons, MinigameButtons>(ConfigManager.defaultGamepadToButtons);
                KeysToButtons[PlayerSlot.P1] = new Dictionary<Keys, MinigameButtons>(defaultKeysToButtons);

                GamepadToButtons[PlayerSlot.P2] = new Dictionary<Buttons, MinigameButtons>(ConfigManager.defaultGamepadToButtons);
                // Only P1 gets default keyboard bindings; the other slots start with none, so two
                // players never share the same keys.
                KeysToButtons[PlayerSlot.P2] = new Dictionary<Keys, MinigameButtons>();

                GamepadToButtons[PlayerSlot.P3] = new Dictionary<Buttons, MinigameButtons>(ConfigManager.defaultGamepadToButtons);
                KeysToButtons[PlayerSlot.P3] = new Dictionary<Keys, MinigameButtons>();


                GamepadToButtons[PlayerSlot.P4] = new Dictionary<Buttons, MinigameButtons>(ConfigManager.defaultGamepadToButtons);
                KeysToButtons[PlayerSlot.P4] = new Dictionary<Keys, MinigameButtons>();

                
                //No device bound to any player yet
                PlayerSlotToDevice = new Dictionary<PlayerSlot, int>();
                // -1 marks a slot with no device bound.
                PlayerSlotToDevice[PlayerSlot.P1] = -1;
                PlayerSlotToDevice[PlayerSlot.P2] = -1;
                PlayerSlotToDevice[PlayerSlot.P3] = -1;
                PlayerSlotToDevice[PlayerSlot.P4] = -1;
            }
        }
    }
}
