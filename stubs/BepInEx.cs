// A plain stand-in of BepInEx, the loader that hosts the plugin (BepInEx, BepInEx.Configuration,
// BepInEx.Logging): the plugin attribute, its base class, its config file and its log.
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
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version is accepted but not kept, unlike BepInEx, whose attribute exposes it as a
        /// Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
        public string GUID { get; }
        public string Name { get; }
    }

    /// <summary>Gives the plugin a log named after it and its config file, BepInEx/config/&lt;GUID&gt;.cfg under the current folder.</summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string sourceName;
        public ManualLogSource(string sourceName) { this.sourceName = sourceName; }
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        /// <summary>
        /// Writes straight to standard output, whereas BepInEx passes each message to its log
        /// listeners.
        /// </summary>
        private void Write(string level, object data) => Console.WriteLine("[" + level + ": " + sourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// Settings under [Section] headers as "Key = value" lines (invariant culture), each after its
    /// description as a "#" comment. Values saved in the file win over the defaults given to Bind.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        private readonly string path;

        public ConfigFile(string configPath)
        {
            path = configPath;
            if (File.Exists(configPath))
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(configPath))
                {
                    string line = raw.Trim();
                    int equals = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                    else if (!line.StartsWith("#") && equals > 0) saved[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            if (saved.TryGetValue(section + "." + key, out string text))
            {
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            // A second Bind of the same section and key adds another entry here, whereas BepInEx
            // returns the entry that already exists.
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, description, value);
            entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            List<string> lines = new List<string>();
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(e => e.Section))
            {
                if (lines.Count > 0) lines.Add("");
                lines.Add("[" + section.Key + "]");
                foreach (ConfigEntryBase entry in section)
                    lines.AddRange(new[] { "", "# " + entry.Description, entry.Key + " = " + entry.Text });
            }
            File.WriteAllLines(path, lines);
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, string description, T value)
        {
            this.file = file;
            Section = section;
            Key = key;
            Description = description;
            this.value = value;
        }

        /// <summary>Setting it saves the file.</summary>
        public T Value
        {
            get => value;
            set { this.value = value; file.Save(); }
        }

        internal override string Text => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}
