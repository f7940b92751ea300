// Stand-in for the host game (not the real host): the small types the mod names, and one
// placeholder per namespace the mod imports but uses nothing from. A namespace of another
// assembly is only visible through a type in it, so each holds an internal placeholder class.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StardewValley.Delegates;

namespace StardewValley
{
    /// <summary>Only the type of an unused field in the mod.</summary>
    public class Object { }

    /// <summary>
    /// Holds only a keyboard key, while the game's InputButton also covers mouse buttons, so a
    /// binding in this stub can only ever match a key.
    /// </summary>
    public readonly struct InputButton(Keys key)
    {
        public readonly Keys key = key;
    }
}

namespace StardewValley.GameData
{
    public enum MusicContext { MiniGame }
}

namespace StardewValley.Minigames
{
    public interface IMinigame
    {
        bool tick(GameTime time);
        bool overrideFreeMouseMovement();
        bool doMainGameUpdates();
        void receiveLeftClick(int x, int y, bool playSound = true);
        void leftClickHeld(int x, int y);
        void receiveRightClick(int x, int y, bool playSound = true);
        void releaseLeftClick(int x, int y);
        void releaseRightClick(int x, int y);
        void receiveKeyPress(Keys k);
        void receiveKeyRelease(Keys k);
        void draw(SpriteBatch b);
        void changeScreenSize();
        void unload();
        void receiveEventPoke(int data);
        string minigameId();
        bool forceQuit();
    }
}

namespace StardewValley.Menus
{
    public class Options
    {
        public InputButton[] moveUpButton = { new InputButton(Keys.W), new InputButton(Keys.Up) };
        public InputButton[] moveDownButton = { new InputButton(Keys.S), new InputButton(Keys.Down) };

        public bool doesInputListContain(InputButton[] list, Keys key) => Array.Exists(list, b => b.key == key);
    }

    /// <summary>Only the target of a `using static` in the mod.</summary>
    public class CharacterCustomization { }
}

namespace StardewValley.Delegates
{
    public delegate void EventCommandDelegate(Event @event, string[] args, EventContext context);

    public delegate bool TriggerActionDelegate(string[] args, TriggerActionContext context, out string error);

    /// <summary>Only a parameter type for the mod.</summary>
    public class TriggerActionContext { }
}

namespace StardewValley.Triggers
{
    public static class TriggerActionManager
    {
        private static readonly Dictionary<string, TriggerActionDelegate> actions = new(StringComparer.OrdinalIgnoreCase);

        public static void RegisterAction(string name, TriggerActionDelegate action) => actions[name] = action;

        /// <summary>Fires the action: args[0] is its name, then its words.</summary>
        internal static void Run(string[] args)
        {
            if (!actions.TryGetValue(args[0], out TriggerActionDelegate action))
                Console.WriteLine($"[host] Unknown trigger action '{args[0]}'.");
            else if (!action(args, new TriggerActionContext(), out string error))
                Console.WriteLine($"[host] Trigger action '{args[0]}' failed: {error}");
        }
    }
}

namespace xTile.Dimensions { internal static class Placeholder { } }
namespace xTile.Display { internal static class Placeholder { } }
namespace xTile.Format { internal static class Placeholder { } }
namespace xTile.Layers { internal static class Placeholder { } }
namespace xTile.ObjectModel { internal static class Placeholder { } }
namespace xTile.Tiles { internal static class Placeholder { } }
namespace Netcode { internal static class Placeholder { } }
namespace StardewModdingAPI.Utilities { internal static class Placeholder { } }
namespace StardewModdingAPI.Events { internal static class Placeholder { } }
namespace StardewModdingAPI.Enums { internal static class Placeholder { } }
namespace StardewValley.Tools { internal static class Placeholder { } }
namespace StardewValley.Network { internal static class Placeholder { } }
namespace StardewValley.Locations { internal static class Placeholder { } }
namespace StardewValley.TerrainFeatures { internal static class Placeholder { } }
namespace StardewValley.Quests { internal static class Placeholder { } }
namespace StardewValley.Projectiles { internal static class Placeholder { } }
namespace StardewValley.Monsters { internal static class Placeholder { } }
namespace StardewValley.GameData.BigCraftables { internal static class Placeholder { } }
namespace StardewValley.Extensions { internal static class Placeholder { } }
namespace StardewValley.Events { internal static class Placeholder { } }
namespace StardewValley.Characters { internal static class Placeholder { } }
namespace StardewValley.Buildings { internal static class Placeholder { } }
namespace StardewValley.BellsAndWhistles { internal static class Placeholder { } }
