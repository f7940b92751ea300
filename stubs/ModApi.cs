// Stand-in for the host game's mod loader (not the real one): the mod API the mod calls, and the
// loading of mods from a mods folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework.Graphics;
using Newtonsoft.Json;
using StardewValley;

namespace StardewModdingAPI
{
    public enum LogLevel { Trace, Debug, Info, Warn, Error, Alert }

    public interface IMonitor
    {
        void Log(string message, LogLevel level = LogLevel.Trace);
    }

    public interface IModContentHelper
    {
        T Load<T>(string path);
    }

    public interface ICommandHelper
    {
        void Add(string name, string documentation, Action<string, string[]> callback);
    }

    public interface IModHelper
    {
        string DirectoryPath { get; }
        IModContentHelper ModContent { get; }
        ICommandHelper ConsoleCommands { get; }
    }

    public interface IMod
    {
        IModHelper Helper { get; }
        IMonitor Monitor { get; }
    }

    public abstract class Mod : IMod
    {
        public IModHelper Helper { get; internal set; }
        public IMonitor Monitor { get; internal set; }

        public abstract void Entry(IModHelper helper);
    }

    /// <summary>Prints each message with its level and the mod's name. Trace only with --trace.</summary>
    internal class ConsoleMonitor(string modName) : IMonitor
    {
        public static bool ShowTrace;

        public void Log(string message, LogLevel level = LogLevel.Trace)
        {
            if (level != LogLevel.Trace || ShowTrace)
                Console.WriteLine($"[{level} {modName}] {message}");
        }
    }

    internal class ModContentHelper(string directory) : IModContentHelper
    {
        public T Load<T>(string path)
        {
            string file = ResolvePath(Path.Combine(directory, path));
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".png":
                    using (FileStream stream = File.OpenRead(file))
                    {
                        // The mod reads Name (e.g. "cpu" in it), so it gets the path under the mod folder.
                        Texture2D texture = Texture2D.FromStream(Game1.graphics.GraphicsDevice, stream);
                        texture.Name = Path.GetRelativePath(directory, file).Replace('\\', '/');
                        return (T)(object)texture;
                    }
                case ".json":
                    return JsonConvert.DeserializeObject<T>(File.ReadAllText(file));
                default:
                    // Only .png and .json load here; SMAPI's mod content helper also loads .xnb
                    // files and .tbin and .tmx maps.
                    throw new NotSupportedException($"Can't load '{path}': only .png and .json files are supported.");
            }
        }

        /// <summary>Returns the path as it is when it exists, else with each part matched ignoring case.</summary>
        public static string ResolvePath(string path)
        {
            if (File.Exists(path) || Directory.Exists(path))
                return path;
            string full = Path.GetFullPath(path);
            string current = Path.GetPathRoot(full);
            foreach (string part in full.Substring(current.Length).Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
            {
                string exact = Path.Combine(current, part);
                string match = Directory.Exists(current) && !File.Exists(exact) && !Directory.Exists(exact)
                    ? Directory.EnumerateFileSystemEntries(current).FirstOrDefault(e => string.Equals(Path.GetFileName(e), part, StringComparison.OrdinalIgnoreCase))
                    : null;
                current = match ?? exact;
            }
            return current;
        }
    }

    internal class CommandHelper : ICommandHelper
    {
        public static readonly Dictionary<string, Action<string, string[]>> Commands = new(StringComparer.OrdinalIgnoreCase);

        public void Add(string name, string documentation, Action<string, string[]> callback)
        {
            // A repeated name silently replaces the earlier callback here; SMAPI throws when a
            // command name is already registered.
            Commands[name] = callback;
        }
    }

    internal class ModHelper(string directory) : IModHelper
    {
        public string DirectoryPath { get; } = directory;
        public IModContentHelper ModContent { get; } = new ModContentHelper(directory);
        public ICommandHelper ConsoleCommands { get; } = new CommandHelper();
    }

    internal class Manifest
    {
        public string Name { get; set; }
        public string UniqueID { get; set; }
        public string Version { get; set; }
        public string EntryDll { get; set; }
    }

    internal static class ModLoader
    {
        public static readonly List<Mod> Mods = new();

        /// <summary>Loads each folder directly under modsFolder that holds a manifest.json.</summary>
        public static void LoadMods(string modsFolder)
        {
            if (!Directory.Exists(modsFolder))
            {
                Console.WriteLine($"[host] Mods folder '{modsFolder}' not found.");
                return;
            }
            // Only direct child folders are scanned, in name order; SMAPI also searches nested
            // folders and orders mods by their dependencies.
            foreach (string folder in Directory.EnumerateDirectories(Path.GetFullPath(modsFolder)).Order())
            {
                string file = Path.Combine(folder, "manifest.json");
                if (!File.Exists(file))
                    continue;
                try
                {
                    Manifest manifest = JsonConvert.DeserializeObject<Manifest>(File.ReadAllText(file));
                    Assembly assembly = Assembly.LoadFrom(Path.Combine(folder, manifest.EntryDll));
                    Type type = assembly.GetTypes().Single(t => t.IsSubclassOf(typeof(Mod)) && !t.IsAbstract);
                    Mod mod = (Mod)Activator.CreateInstance(type, true);
                    mod.Helper = new ModHelper(folder);
                    mod.Monitor = new ConsoleMonitor(manifest.Name);
                    mod.Entry(mod.Helper);
                    Mods.Add(mod);
                    Console.WriteLine($"[host] Loaded {manifest.Name} {manifest.Version} ({manifest.UniqueID}) from {folder}");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[host] Failed to load the mod in {folder}:\n{ex}");
                }
            }
        }
    }
}
