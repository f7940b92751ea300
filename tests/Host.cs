using System;
using System.IO;
using System.Reflection;
using HostStub;
using Microsoft.Xna.Framework.Input;
using ObsaRel;
using StardewValley;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CFighters.Tests
{
    /// <summary>
    /// Starts the stand-in host once, as the program does, with this folder's parent as its mods
    /// folder: the mod's build output (CFighters.dll, manifest.json, assets/) is copied here.
    /// </summary>
    public static class Host
    {
        private static readonly object started = Start();

        private static object Start()
        {
            string modsFolder = Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            return Program.Start(modsFolder);
        }

        /// <summary>Runs a console line with no minigame (nor its level) left from an earlier test.</summary>
        public static void Run(string line)
        {
            _ = started;
            Game1.currentMinigame = null;
            Level._level = null;
            Game1.activeClickableMenu = null;
            Program.SetKeys();
            Program.RunCommand(line);
        }

        /// <summary>Steps frames until the condition holds; fails after the given number of frames.</summary>
        public static void StepUntil(Func<bool> condition, int frames = 600)
        {
            for (int i = 0; i < frames; i++)
            {
                if (condition()) return;
                Program.Step();
            }
            Assert.True(condition(), "condition not reached in time");
        }

        /// <summary>Reads a field the mod keeps to itself, such as the minigame's current menu.</summary>
        internal static T Field<T>(object owner, string name)
        {
            for (Type t = owner.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (f != null) return (T)f.GetValue(owner);
            }
            throw new MissingFieldException(owner.GetType().Name, name);
        }

        internal static CunnyFightingGame Minigame => Game1.currentMinigame as CunnyFightingGame;

        /// <summary>The menu the minigame shows, or null while there is no minigame.</summary>
        internal static Menu CurrentMenu => Minigame == null ? null : Field<Menu>(Minigame, "currentMenu");

        /// <summary>Holds the key for a few frames, then lets go.</summary>
        internal static void Tap(Keys key)
        {
            Program.SetKeys(key);
            Program.Step(3);
            Program.SetKeys();
            Program.Step(3);
        }
    }
}
