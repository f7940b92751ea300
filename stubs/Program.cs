// Stand-in for the host game's start and console (not the real host): runs the window, loads the
// mods and runs console lines on the game thread. Also the entry points tests drive it through.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Xna.Framework.Input;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Triggers;

namespace HostStub
{
    public static class Program
    {
        private static readonly ConcurrentQueue<string> queuedLines = new();

        public static Game1 Game { get; private set; }

        /// <summary>MonoGame's reading of the window's SDL events, which its own run loop does each frame.</summary>
        private static Action readEvents;

        /// <summary>Whether mods' Trace messages are printed (the --trace switch).</summary>
        public static bool ShowTrace
        {
            get => ConsoleMonitor.ShowTrace;
            set => ConsoleMonitor.ShowTrace = value;
        }

        /// <summary>Usage: HostStub [--trace] &lt;mods folder&gt;. Closing the window ends the program.</summary>
        public static void Main(string[] args)
        {
            ShowTrace = args.Contains("--trace");
            string modsFolder = args.FirstOrDefault(a => a != "--trace") ?? "Mods";
            using Game1 game = new Game1(modsFolder);
            Game = game;
            new Thread(ReadConsole) { IsBackground = true, Name = "console" }.Start();
            game.Run();
        }

        /// <summary>For tests: opens the window, loads the mods and runs the first frame.</summary>
        public static Game1 Start(string modsFolder)
        {
            Game = new Game1(modsFolder);
            object platform = typeof(Microsoft.Xna.Framework.Game).GetField("Platform", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Game);
            readEvents = platform.GetType().GetMethod("SdlRunLoop", BindingFlags.NonPublic | BindingFlags.Instance).CreateDelegate<Action>(platform);
            Game.RunOneFrame();
            return Game;
        }

        /// <summary>
        /// For tests: runs frames (window events such as a pad plugged in or pressed, update, then
        /// draw) of the game started with Start.
        /// </summary>
        public static void Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++)
            {
                readEvents();
                Game.RunOneFrame();
            }
        }

        /// <summary>
        /// For tests: makes MonoGame's Keyboard report exactly these keys as held from now on (the
        /// window under test gets no key events, so nothing else changes them).
        /// </summary>
        public static void SetKeys(params Keys[] keys)
        {
            FieldInfo field = typeof(Keyboard).GetField("_keys", BindingFlags.NonPublic | BindingFlags.Static);
            field.SetValue(null, new List<Keys>(keys));
        }

        /// <summary>
        /// Runs a console line now (split on spaces, a "quoted part" kept as one word): a command
        /// added by a mod, `event &lt;id&gt;` (plays that event of the current location),
        /// `action &lt;name&gt; [words]` (fires that trigger action) or `pad` (see VirtualPad).
        /// </summary>
        public static void RunCommand(string line)
        {
            string[] words = Event.SplitArgs(line.Trim());
            if (words.Length == 0)
                return;
            string[] args = words[1..];
            try
            {
                if (words[0] == "event")
                    Game1.currentLocation.PlayEvent(args.FirstOrDefault());
                else if (words[0] == "action" && args.Length > 0)
                    TriggerActionManager.Run(args);
                else if (words[0] == "pad")
                    VirtualPad.Command(args);
                else if (CommandHelper.Commands.TryGetValue(words[0], out Action<string, string[]> command))
                    command(words[0], args);
                else
                    Console.WriteLine($"[host] Unknown command '{words[0]}'.");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[host] Command '{line}' failed:\n{ex}");
            }
        }

        internal static void RunQueuedCommands()
        {
            while (queuedLines.TryDequeue(out string line))
                RunCommand(line);
        }

        private static void ReadConsole()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
                queuedLines.Enqueue(line);
        }
    }
}
