// Small working replacement for BepInEx: plugin attributes, the plugin base class, a settings file
// in the plain "[Section]" / "Key = value" form, a console log source and the chainloader's part
// that loads a plugin onto a new GameObject.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The Version argument is dropped here, unlike BepInEx, whose attribute keeps it as a
        /// Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1
        }

        /// <summary>
        /// Both arguments are ignored, so no dependency is ever checked. BepInEx records them, and
        /// its chainloader skips a plugin whose hard dependency is missing.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
        }
    }

    public static class Paths
    {
        /// <summary>Where each plugin's settings file is written.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }

        public ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Loads a plugin by its BepInPlugin attribute onto a new GameObject; its Awake runs.</summary>
        public static T LoadPlugin<T>() where T : BaseUnityPlugin
        {
            BepInPlugin metadata = typeof(T).GetCustomAttribute<BepInPlugin>();
            var info = new PluginInfo();
            PluginInfos[metadata.GUID] = info;
            // Each plugin gets its own GameObject here, whereas the BepInEx chainloader adds every
            // plugin to one shared manager object.
            T plugin = new GameObject(metadata.Name).AddComponent<T>();
            info.Instance = plugin;
            return plugin;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogInfo(object data) => Log("Info", data);

        public void LogWarning(object data) => Log("Warning", data);

        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data)
        {
            Console.WriteLine($"[{level,-7}:{_sourceName}] {data}");
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _minValue;
        private readonly T _maxValue;

        /// <summary>
        /// There is no check that minValue is below maxValue; BepInEx throws ArgumentException in
        /// that case.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            _minValue = minValue;
            _maxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (_minValue.CompareTo(value) > 0)
                return _minValue;
            if (_maxValue.CompareTo(value) < 0)
                return _maxValue;
            return value;
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section;
        internal string Key;
        internal ConfigDescription Description;
        internal abstract string DefaultText { get; }
        internal abstract string ValueText { get; set; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private readonly T _defaultValue;
        private T _value;

        internal ConfigEntry(ConfigFile file, T defaultValue)
        {
            _file = file;
            _defaultValue = defaultValue;
            _value = defaultValue;
        }

        public event EventHandler SettingChanged;

        /// <summary>Setting a different value saves the file and raises SettingChanged.</summary>
        public T Value
        {
            get => _value;
            set
            {
                if (Description.AcceptableValues != null)
                    value = (T)Description.AcceptableValues.Clamp(value);
                if (EqualityComparer<T>.Default.Equals(_value, value))
                    return;

                _value = value;
                _file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        internal override string DefaultText => ToText(_defaultValue);

        internal override string ValueText
        {
            get => ToText(_value);
            set
            {
                try
                {
                    T parsed = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
                    _value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(parsed) : parsed;
                }
                catch (FormatException)
                {
                    // An unreadable value keeps the default.
                }
            }
        }

        private static string ToText(T value)
        {
            return value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string, string), string> _fileValues = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        /// <summary>Reads the values already in the file, if there is one.</summary>
        public ConfigFile(string configPath)
        {
            _path = configPath;
            if (!File.Exists(_path))
                return;

            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(_path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                    _fileValues[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>A value already in the file wins over the default; binding a key again gives the same entry.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigEntryBase existing = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null)
                return (ConfigEntry<T>)existing;

            var entry = new ConfigEntry<T>(this, defaultValue)
            {
                Section = section,
                Key = key,
                Description = configDescription ?? new ConfigDescription(string.Empty)
            };
            if (_fileValues.TryGetValue((section, key), out string text))
                entry.ValueText = text;

            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var builder = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(e => e.Section))
            {
                builder.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach (ConfigEntryBase entry in section)
                {
                    // This writes less than BepInEx does: no file header and no setting type or
                    // acceptable value range lines.
                    builder.Append("## ").AppendLine(entry.Description.Description);
                    builder.Append("# Default value: ").AppendLine(entry.DefaultText);
                    builder.Append(entry.Key).Append(" = ").AppendLine(entry.ValueText).AppendLine();
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, builder.ToString());
        }
    }
}
