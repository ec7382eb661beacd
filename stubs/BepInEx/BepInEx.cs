// Stand-in for the BepInEx 6 (IL2CPP) loader, which can't be had here: the plug-in attribute, the
// base class with its log and its config file, and HarmonyX's PatchAll(Type), only as src/ calls them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        // As the loader does: a log source named after the plug-in, and its config file under
        // BepInEx/config in the working folder.
        protected BasePlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        public abstract void Load();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        /// <summary>
        /// Each message goes straight to the console as one line in this stub, unlike BepInEx,
        /// whose log sources hand their events to the registered log listeners.
        /// </summary>
        void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>A .cfg file: [Section] headers and Key = value lines, read once when opened and
    /// written again with every bound entry whenever one is bound or set.</summary>
    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (eq > 0 && !line.StartsWith("#")) stored[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var e = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (stored.TryGetValue((section, key), out string text))
            {
                try { e.value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            // Binding the same section and key twice adds a second entry here, whereas BepInEx
            // hands back the entry already bound for that key.
            entries.Add(e);
            Save();
            return e;
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            var w = new StringWriter(CultureInfo.InvariantCulture);
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                w.WriteLine($"[{group.Key}]");
                foreach (ConfigEntryBase e in group)
                {
                    w.WriteLine();
                    w.WriteLine($"## {e.Description}");
                    w.WriteLine(FormattableString.Invariant($"# Default value: {e.DefaultValue}"));
                    w.WriteLine(FormattableString.Invariant($"{e.Key} = {e.BoxedValue}"));
                }
                w.WriteLine();
            }
            // Only bound entries are written, so keys read from the file but never bound are lost
            // on save, while BepInEx writes such orphaned entries back.
            File.WriteAllText(path, w.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public string Description { get; protected set; }
        public object DefaultValue { get; protected set; }
        public abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile file;
        internal T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
        {
            this.file = file; Section = section; Key = key; DefaultValue = defaultValue; Description = description;
            value = defaultValue;
        }

        public T Value { get => value; set { this.value = value; file.Save(); } }
        public override object BoxedValue => value;
    }
}

namespace HarmonyLib
{
    /// <summary>HarmonyX's overload, which Lib.Harmony lacks: patches the one class given.</summary>
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
