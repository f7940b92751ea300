/*
 * Hooks a fighting minigame into the game. Entry registers three event commands, a trigger action
 * and two console commands, and on success each of them builds a CunnyFightingGame and sets it as
 * Game1.currentMinigame. The event-command handlers act only when no minigame is already running.
 * They hand the game the running event, its context and the player names, then fade the screen in.
 * StartCFighters parses a mode and optional flags from the event's words, and the cfightersdebug
 * console command reuses it by building an argument array shaped like an event's.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Delegates;
using StardewValley.Menus;
using StardewValley.Minigames;
using StardewValley.Triggers;
using xTile.Dimensions;
using Object = StardewValley.Object;

namespace ObsaRel
{
    /// <summary>The main entry point for the mod.</summary>
    internal sealed class ModEntry : Mod
    {
        /// <summary>
        /// Static copy of the mod's logger, set at the start of Entry so static members can log.
        /// </summary>
        internal static IMonitor monitor;

        public static Object sdata;

        /// <summary>
        /// The mod instance, set first thing in Entry.
        /// </summary>
        internal static IMod _instance;

        public override void Entry(IModHelper helper)
        {
            _instance = this;
            monitor = Monitor;
            

            // Event scripts call the handlers by these names; the third one takes the mode and
            // flags that StartCFighters parses.
            Event.RegisterCommand("dalnotoFightingGameTutorial", StartDalnoToFightingGameTutorial);
            Event.RegisterCommand("dalnotoFightingGameBeebzMatch", StartDalnoToFightingGameBeebzMatch);
            Event.RegisterCommand("StartCFighters", StartCFighters);

            
            // A trigger action named CFighters starts a normal, non-debug match with an empty mode
            // string.
            TriggerActionManager.RegisterAction("CFighters", StartDalnoToFightingGameTrigger);

            // If building the game throws, the error is logged and currentMinigame is reset to
            // null, so no minigame stays set after the failure.
            helper.ConsoleCommands.Add("cfighters", "", (string s, string[] p) =>
            {

                try
                {
                    Game1.currentMinigame = new CunnyFightingGame(false, "");
                }
                catch (Exception ex)
                {
                    Monitor.Log($"Failed in {nameof(Entry)}:\n{ex}", LogLevel.Error);
                    Game1.currentMinigame = null;
                }

            });
            // With no arguments this starts a debug game; with coop or duel as the first word it
            // runs the event path instead, and any other first word does nothing.
            helper.ConsoleCommands.Add("cfightersdebug", "", (string s, string[] p) =>
            {
                try
                {
                    if (p.Length == 0)
                    {
                        Game1.currentMinigame = new CunnyFightingGame(true, "");
                    }
                    else if (p[0] == "coop" || p[0] == "duel")
                    {
                        // Prepends the command name so positions match an event's argument array,
                        // where args[0] is the command; for example cfightersdebug duel P1 -time 3
                        // becomes StartCFighters, duel, P1, -time, 3.
                        string[] a = new string[p.Length + 1];
                        a[0] = "StartCFighters";
                        p.CopyTo(a, 1);
                        // StartCFighters does nothing while a minigame is set, so any current one
                        // is cleared first.
                        Game1.currentMinigame = null;
                        // There is no event or event context on the console path, so null is
                        // passed for both.
                        StartCFighters(null, a, null);
                    }
                }
                catch (Exception ex)
                {
                    Monitor.Log($"Failed in {nameof(Entry)}:\n{ex}", LogLevel.Error);
                    Game1.currentMinigame = null;
                }

            });
        }

        /// <summary>
        /// Always reports success with no error, and replaces whatever minigame is current instead
        /// of checking for one first as the event commands do.
        /// </summary>
        public static bool StartDalnoToFightingGameTrigger(string[] args, TriggerActionContext context, out string error)
        {
            error = null;
            Game1.currentMinigame = new CunnyFightingGame(false, "");

            return true;
        }

        private void StartDalnoToFightingGameTutorial(Event @event, string[] args, EventContext context)
        {
            Monitor.Log("StartDalnoToFightingGameTutorial", LogLevel.Trace);
            // Starts only when no minigame is running; otherwise the command does nothing on this
            // call.
            if (Game1.currentMinigame == null)
            {
                CunnyFightingGame m = new CunnyFightingGame(false, "tutorial");
                m.setEvent(@event, context);
                // The words after the command name are the event's players, as in StartCFighters.
                m.setEventPlayers(args.Skip(1).ToList());
                
                Game1.currentMinigame = m;

                // Fades the screen back in as the minigame takes over.
                Game1.globalFadeToClear(null, 0.01f);
            }
        }

        /// <summary>
        /// Same flow as the tutorial command, with the beebzmatch mode string.
        /// </summary>
        private void StartDalnoToFightingGameBeebzMatch(Event @event, string[] args, EventContext context)
        {
            Monitor.Log(nameof(StartDalnoToFightingGameBeebzMatch), LogLevel.Trace);
            if (Game1.currentMinigame == null)
            {
                CunnyFightingGame m = new CunnyFightingGame(false, "beebzmatch");
                m.setEvent(@event, context);
                // The words after the command name are the event's players, as in StartCFighters.
                m.setEventPlayers(args.Skip(1).ToList());

                Game1.currentMinigame = m;

                Game1.globalFadeToClear(null, 0.01f);
            }
        }

        /// <summary>
        /// Expects args[0] to be the command name and args[1] to be duel or coop, followed by any
        /// mix of -mode value, -time number, -stock number and player names; for example
        /// StartCFighters coop P1 -stock 3 P2 P3 P4 gives stock 3 and players P1, P2 and P3, and P4
        /// is dropped because at most three names are kept.
        /// </summary>
        private void StartCFighters(Event @event, string[] args, EventContext context)
        {
            Monitor.Log(nameof(StartCFighters), LogLevel.Trace);

            List<string> playerNames = new List<string>();

            if (Game1.currentMinigame == null)
            {
                // Fewer than three words means there is no mode or nothing follows it, so the
                // event moves on to its next command without starting a match.
                if (args.Length < 3)
                {
                    Monitor.Log("StartCFighters: bad args " + args.Join(), LogLevel.Error);
                    @event.currentCommand += 1;
                    return;
                }

                if (args[1] != "duel" && args[1] != "coop")
                {
                    Monitor.Log("StartCFighters: bad args " + args.Join(), LogLevel.Error);
                    @event.currentCommand += 1;
                    return;
                }

                Monitor.Log("StartCFighters: Starting with args " + args.Join(), LogLevel.Trace);

                // The game is built before the flags are parsed so each flag can write straight
                // into its fields.
                CunnyFightingGame m = new CunnyFightingGame(false, args[1]);

                for (int i = 2; i < args.Length; i++)
                {
                    switch (args[i])
                    {
                        case "-mode":
                            // A flag with no value after it is ignored, and because it was the
                            // last word the loop then ends.
                            if (i + 1 >= args.Length)
                                break;

                            // The mode value is stored as given; it is not checked here.
                            m.eventGameMode = args[i + 1];
                            // Skips the value just read so it isn't taken as a player name.
                            i++;
                            break;
                        case "-time":
                            if (i + 1 >= args.Length)
                                break;

                            if (!int.TryParse(args[i + 1], out int time))
                            {
                                Monitor.Log($"StartCFighters: bad time limit arg {args[i + 1]}", LogLevel.Error);
                                // An unparsable number moves the event on without starting the
                                // match, as the other bad-argument paths do.
                                @event.currentCommand += 1;
                                return;
                            }
                            m.eventTimeLimit = time;
                            i++;
                            break;
                        case "-stock":
                            if (i + 1 >= args.Length)
                                break;

                            if (!int.TryParse(args[i + 1], out int stock))
                            {
                                Monitor.Log($"StartCFighters: bad stock limit arg {args[i + 1]}", LogLevel.Error);
                                @event.currentCommand += 1;
                                return;
                            }
                            m.eventStockLimit = stock;
                            i++;
                            break;
                        // Any word that is neither a flag nor a flag's value is a player name;
                        // names past the third are dropped without a message.
                        default:
                            if (playerNames.Count < 3)
                                playerNames.Add(args[i]);
                            break;
                    }
                }

                // The event and the players are set only after every flag is parsed, just before
                // the game becomes current.
                m.setEvent(@event, context);
                m.setEventPlayers(playerNames);

                Game1.currentMinigame = m;

                Game1.globalFadeToClear(null, 0.01f);
            }
        }
    }
}
