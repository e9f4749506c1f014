// Stand-in for BepInEx 5: the plug-in attribute and base class, its config file under BepInEx/config in the working folder,
// and a log source that writes to the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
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

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogDebug(object data) => Log("Debug", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    // Read once when opened; written back, section by section, whenever an entry is bound or set.
    public sealed class ConfigFile
    {
        readonly string path;
        readonly Dictionary<string, string> read = new Dictionary<string, string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath)
        {
            path = configPath;
            if (!File.Exists(path))
                return;
            var section = "";
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                    read[section + "." + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        /// <summary>
        /// Binding the same section and key twice adds a second entry here, and both are saved.
        /// BepInEx instead returns the entry that is already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var value = defaultValue;
            // A value that doesn't read as the setting's type leaves the default.
            if (read.TryGetValue(section + "." + key, out var text))
                try { value = (T)(typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)); }
                catch (Exception e) when (e is FormatException || e is ArgumentException) { }
            var entry = new ConfigEntry<T>(this, section, key, description, value);
            entries.Add(entry);
            Save();
            return entry;
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }

        /// <summary>
        /// Only bound entries are written, so a key read from the file but never bound is lost on
        /// the next save, while BepInEx keeps such orphaned entries. The setting type and default
        /// value lines that BepInEx writes under each description are also left out.
        /// </summary>
        void Save()
        {
            var text = new StringBuilder();
            foreach (var section in entries.Select(e => e.Section).Distinct())
            {
                text.AppendLine($"[{section}]").AppendLine();
                foreach (var entry in entries.Where(e => e.Section == section))
                    text.AppendLine("## " + entry.Description).AppendLine(entry.Key + " = " + Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture)).AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public string Description { get; protected set; }
        public abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile file;
        T value;

        internal ConfigEntry(ConfigFile file, string section, string key, string description, T value)
        {
            this.file = file;
            Section = section;
            Key = key;
            Description = description;
            this.value = value;
        }

        public event EventHandler SettingChanged;

        public override object BoxedValue => value;

        // Setting the value it already has changes nothing.
        public T Value
        {
            get => value;
            set
            {
                if (Equals(this.value, value))
                    return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                file.OnSettingChanged(this);
            }
        }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;

        public ConfigEntryBase ChangedSetting { get; }
    }
}
