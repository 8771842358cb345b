// Stand-in for BepInEx, the mod loader that hosts the plug-in. It is served by no registry, so this
// file gives the members the plug-in calls: the plug-in attributes, BaseUnityPlugin with its Config
// and Logger, a ConfigFile that really reads and writes the plain cfg text, and a console logger.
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
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    /// <summary>The loader creates the plug-in as a component; its constructor sets up Config and Logger.</summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            // BepInEx puts this file in its config folder under the game root; this stub uses a
            // BepInEx/config path relative to the working directory.
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"), info);
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section;
        internal string Key;
        internal string Description;
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// Setting Value in BepInEx raises SettingChanged and saves the file; here it only stores
        /// the value.
        /// </summary>
        public T Value { get; set; }
        internal override string Text => ConfigFile.Format(Value);
    }

    /// <summary>BepInEx's plain cfg text: [Section], ## description lines, Key = value.</summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly BepInPlugin _owner;
        private readonly Dictionary<string, ConfigEntryBase> _entries = new Dictionary<string, ConfigEntryBase>();
        // Values read from the file that no Bind has asked for yet; they are written back unchanged.
        private readonly Dictionary<string, string> _orphans = new Dictionary<string, string>();

        public ConfigFile(string configPath, BepInPlugin ownerMetadata)
        {
            _path = configPath;
            _owner = ownerMetadata;
            if (!File.Exists(_path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(_path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq > 0) _orphans[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string id = section + "\n" + key;
            if (_entries.TryGetValue(id, out ConfigEntryBase known)) return (ConfigEntry<T>)known;
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, Value = defaultValue };
            if (_orphans.TryGetValue(id, out string text))
            {
                _orphans.Remove(id);
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            _entries[id] = entry;
            Save();
            return entry;
        }

        internal static string Format(object value)
        {
            return value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// BepInEx also writes "# Setting type" and "# Default value" lines under each description;
        /// this stub writes only the description.
        /// </summary>
        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            var lines = new List<string>
            {
                "## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version,
                "## Plugin GUID: " + _owner.GUID
            };
            var all = _entries.Values.Select(e => (e.Section, e.Key, e.Description, e.Text))
                .Concat(_orphans.Select(o => (o.Key.Split('\n')[0], o.Key.Split('\n')[1], (string)null, o.Value)));
            foreach (var group in all.GroupBy(e => e.Item1).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                lines.Add("");
                lines.Add("[" + group.Key + "]");
                foreach (var e in group.OrderBy(e => e.Item2, StringComparer.Ordinal))
                {
                    lines.Add("");
                    if (e.Item3 != null) lines.AddRange(e.Item3.Split('\n').Select(d => "## " + d));
                    lines.Add(e.Item2 + " = " + e.Item4);
                }
            }
            File.WriteAllLines(_path, lines);
        }
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = 63
    }

    /// <summary>Prints one line a message to standard output: [Info   :SolbeVan] text.</summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            // BepInEx hands messages to its log listeners, such as the console and the log file;
            // this stub writes every message straight to standard output, whatever its level.
            Console.Out.WriteLine("[" + level.ToString().PadRight(7) + ":" + SourceName + "] " + data);
        }

        public void LogInfo(object data)
        {
            Log(LogLevel.Info, data);
        }
    }
}
