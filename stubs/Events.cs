// Stand-in for the host game (not the real host): a location with its event data, the event
// runner, characters, dialogue and the dialogue box.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Newtonsoft.Json;
using StardewValley.Delegates;
using StardewValley.Menus;

namespace StardewValley
{
    public class GameLocation
    {
        public string Name;
        public Event currentEvent;
        /// <summary>The characters present here (Game1.getCharacterFromName looks them up).</summary>
        public List<NPC> characters = new();
        /// <summary>The location's event data: event ids to scripts, and keys to lines.</summary>
        public Dictionary<string, string> eventData = new();

        /// <summary>Reads {"Name", "Characters": [names], "EventData": {id or key: text}}.</summary>
        public static GameLocation Load(string file)
        {
            var data = JsonConvert.DeserializeAnonymousType(File.ReadAllText(file),
                new { Name = "", Characters = new List<string>(), EventData = new Dictionary<string, string>() });
            return new GameLocation
            {
                Name = data.Name,
                characters = data.Characters.Select(n => new NPC(n)).ToList(),
                eventData = data.EventData,
            };
        }

        /// <summary>Starts the event with that id, when the event data has it.</summary>
        public bool PlayEvent(string id)
        {
            if (id == null || !eventData.TryGetValue(id, out string script))
            {
                Console.WriteLine($"[host] No event '{id}' in {Name}.");
                return false;
            }
            Console.WriteLine($"[host] Playing event '{id}'.");
            currentEvent = new Event(id, script);
            return true;
        }
    }

    public class NPC(string name)
    {
        public string Name = name;
        public Stack<Dialogue> CurrentDialogue = new();
    }

    public class Dialogue
    {
        public NPC speaker;
        public string text;

        /// <summary>The line under a translation key ("asset:key"); the flag is not used.</summary>
        public Dialogue(NPC speaker, string translationKey, bool flag)
            : this(speaker, translationKey, Game1.content.LoadString(translationKey)) { }

        public Dialogue(NPC speaker, string translationKey, string dialogueText)
        {
            this.speaker = speaker;
            // The text is kept as given here, while the game's Dialogue parses it into pages on
            // #$b# breaks and reads portrait commands such as $h.
            text = dialogueText;
        }
    }

    public interface ICustomEventScript
    {
        bool update(GameTime time, Event e);
        void draw(SpriteBatch b);
        void drawAboveAlwaysFront(SpriteBatch b);
    }

    /// <summary>The type of Game1.content: strings read from the locations' event data.</summary>
    public class LocalizedContentManager
    {
        private const string EventsAsset = "Data/Events/";

        /// <summary>"Data\\Events\\Location:key" gives that line of the location's event data.</summary>
        public string LoadString(string path)
        {
            if (TryGetString(path, out string text))
                return text;
            Console.WriteLine($"[host] Missing string '{path}'.");
            return path;
        }

        public bool IsValidTranslationKey(string path) => TryGetString(path, out _);

        private static bool TryGetString(string path, out string text)
        {
            text = null;
            int colon = path?.IndexOf(':') ?? -1;
            if (colon < 0)
                return false;
            string asset = path.Substring(0, colon).Replace('\\', '/');
            GameLocation location = Game1.currentLocation;
            return location != null
                && string.Equals(asset, EventsAsset + location.Name, StringComparison.OrdinalIgnoreCase)
                && location.eventData.TryGetValue(path.Substring(colon + 1), out text);
        }
    }

    public class EventContext(Event @event, GameLocation location, GameTime time)
    {
        public Event Event { get; } = @event;
        public GameLocation Location { get; } = location;
        public GameTime Time { get; } = time;

        /// <summary>Prints the error (unless noWarn) and moves the event past its current command.</summary>
        public void LogErrorAndSkip(string error, bool noWarn = false)
        {
            if (!noWarn)
                Console.WriteLine($"[host] Event '{Event.id}', command '{Event.GetCurrentCommand()}': {error}");
            Event.currentCommand++;
        }
    }

    /// <summary>
    /// Runs a script of '/'-separated commands, one command per Update. A registered command is
    /// called on every update until it moves the index; speak, switchEvent, updateMinigame and end
    /// are built in; any other command is printed and skipped.
    /// </summary>
    public class Event
    {
        private static readonly Dictionary<string, EventCommandDelegate> commands = new(StringComparer.OrdinalIgnoreCase);

        public string id;
        public int currentCommand;
        public List<string> eventCommands;
        public List<NPC> actors;
        private DialogueBox speaking;

        public int CurrentCommand
        {
            get => currentCommand;
            set => currentCommand = value;
        }

        public Event(string id, string script)
        {
            this.id = id;
            // Every '/' part runs as a command here; in the game the first three parts of a script
            // give the music, the viewport and the actor placements.
            eventCommands = script.Split('/').ToList();
            // Actors here are the location's characters themselves; the game builds an event's
            // actors from the script's actor placements instead.
            actors = Game1.currentLocation?.characters.ToList() ?? new List<NPC>();
        }

        public static void RegisterCommand(string name, EventCommandDelegate action) => commands[name] = action;

        public string GetCurrentCommand() =>
            currentCommand >= 0 && currentCommand < eventCommands.Count ? eventCommands[currentCommand] : null;

        public void ReplaceAllCommands(params string[] newCommands)
        {
            eventCommands = newCommands.ToList();
            speaking = null;
        }

        public void InsertNextCommand(string command) =>
            eventCommands.Insert(Math.Clamp(currentCommand + 1, 0, eventCommands.Count), command);

        /// <summary>An actor of this event; a name ending in '?' marks the actor as optional.</summary>
        public NPC getActorByName(string name, out bool isOptional, bool legacyNames = false)
        {
            isOptional = name.EndsWith('?');
            string bare = name.TrimEnd('?');
            return actors.FirstOrDefault(a => string.Equals(a.Name, bare, StringComparison.OrdinalIgnoreCase));
        }

        public void Update(GameLocation location, GameTime time)
        {
            string command = GetCurrentCommand();
            if (command == null)
            {
                Game1.eventFinished();
                return;
            }
            string[] args = SplitArgs(command);
            if (args.Length == 0)
            {
                currentCommand++;
                return;
            }
            if (commands.TryGetValue(args[0], out EventCommandDelegate handler))
            {
                try
                {
                    handler(this, args, new EventContext(this, location, time));
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[host] Event '{id}', command '{command}' failed, skipped:\n{ex}");
                    currentCommand++;
                }
                return;
            }
            switch (args[0])
            {
                case "speak" when args.Length >= 3:
                    Speak(args[1], args[2]);
                    break;
                case "switchEvent" when args.Length >= 2 && location.eventData.TryGetValue(args[1], out string script):
                    Console.WriteLine($"[host] Event '{id}' switches to '{args[1]}'.");
                    id = args[1];
                    ReplaceAllCommands(script.Split('/'));
                    currentCommand = 0;
                    break;
                case "updateMinigame" when args.Length >= 2 && int.TryParse(args[1], out int data):
                    Game1.currentMinigame?.receiveEventPoke(data);
                    currentCommand++;
                    break;
                case "end":
                    Game1.eventFinished();
                    break;
                default:
                    Console.WriteLine($"[host] Event '{id}': {command}");
                    currentCommand++;
                    break;
            }
        }

        /// <summary>Opens the dialogue box, then moves on once it has closed.</summary>
        private void Speak(string name, string text)
        {
            if (speaking != null)
            {
                if (Game1.activeClickableMenu != speaking)
                {
                    speaking = null;
                    currentCommand++;
                }
                return;
            }
            NPC npc = getActorByName(name, out _) ?? Game1.getCharacterFromName(name.TrimEnd('?'));
            if (npc == null)
            {
                Console.WriteLine($"[host] Event '{id}': no character '{name}', skipped.");
                currentCommand++;
                return;
            }
            npc.CurrentDialogue.Push(new Dialogue(npc, null, text));
            Game1.drawDialogue(npc);
            speaking = Game1.activeClickableMenu as DialogueBox;
        }

        /// <summary>Splits on spaces; a "quoted part" stays one word, without its quotes.</summary>
        public static string[] SplitArgs(string command)
        {
            List<string> args = new();
            StringBuilder word = new();
            bool quoted = false, any = false;
            foreach (char c in command)
            {
                if (c == '"')
                {
                    quoted = !quoted;
                    any = true;
                }
                else if (c == ' ' && !quoted)
                {
                    if (any)
                        args.Add(word.ToString());
                    word.Clear();
                    any = false;
                }
                else
                {
                    word.Append(c);
                    any = true;
                }
            }
            if (any)
                args.Add(word.ToString());
            return args.ToArray();
        }
    }
}

namespace StardewValley.Menus
{
    /// <summary>The type of Game1.activeClickableMenu.</summary>
    public abstract class ClickableMenu
    {
        /// <summary>
        /// In the game, activeClickableMenu is an IClickableMenu with many more members; this stub
        /// keeps only the ones its loop calls.
        /// </summary>
        public virtual void receiveKeyPress(Keys key) { }
        public virtual void receiveRightClick(int x, int y, bool playSound = true) { }
        public virtual void update(GameTime time) { }
        public virtual void performHoverAction(int x, int y) { }
        public abstract void draw(SpriteBatch b);
    }

    /// <summary>A plain box at the bottom of the window; closes on an action key or pressActionButton.</summary>
    public class DialogueBox : ClickableMenu
    {
        public static readonly Keys[] ActionKeys = { Keys.Space, Keys.X, Keys.E };
        public readonly string speaker;
        public readonly string text;

        public DialogueBox(string speaker, string text)
        {
            this.speaker = speaker;
            this.text = text;
            Console.WriteLine($"[dialogue] {speaker}: {text}");
        }

        public override void receiveKeyPress(Keys key)
        {
            if (Array.IndexOf(ActionKeys, key) >= 0)
                Close();
        }

        public void Close()
        {
            if (Game1.activeClickableMenu == this)
                Game1.activeClickableMenu = null;
        }

        public override void draw(SpriteBatch b)
        {
            Rectangle box = new Rectangle(Game1.viewport.Width / 8, Game1.viewport.Height * 3 / 4 - 16, Game1.viewport.Width * 3 / 4, Game1.viewport.Height / 4);
            b.Draw(Game1.whitePixel, box, Color.SaddleBrown);
            box.Inflate(-6, -6);
            b.Draw(Game1.whitePixel, box, Color.Wheat);
        }
    }
}
