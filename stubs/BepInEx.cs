// Stand-in for BepInEx 5: the plug-in attribute and base class, and a small working replacement of
// its config file and log, written from the calls that the plug-in makes.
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
            Config = new ConfigFile(
                Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName}] {data}");

        public void LogWarning(object data) => Console.WriteLine($"[Warning:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    // A plain text file: [Section] lines, then for each setting its description as a comment
    // line and "Key = value". Values already in the file win over the defaults.
    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private Dictionary<string, string> _fileValues = new Dictionary<string, string>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                ReadFile();
            }
        }

        public string ConfigFilePath { get; }

        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            _entries.Add(entry);
            Load(entry);
            Save();
            return entry;
        }

        // Reads the file again into the entries, then raises ConfigReloaded.
        public void Reload()
        {
            ReadFile();
            foreach (ConfigEntryBase entry in _entries)
            {
                Load(entry);
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var text = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(entry => entry.Section))
            {
                text.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach (ConfigEntryBase entry in section)
                {
                    text.Append("# ").AppendLine(entry.Description.Description);
                    text.Append(entry.Key).Append(" = ").AppendLine(entry.Serialized).AppendLine();
                }
            }
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }

        private void Load(ConfigEntryBase entry)
        {
            if (_fileValues.TryGetValue(entry.Section + "\n" + entry.Key, out string value))
            {
                entry.Serialized = value;
            }
        }

        private void ReadFile()
        {
            _fileValues = new Dictionary<string, string>();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    _fileValues[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile configFile, string section, string key, ConfigDescription description)
        {
            ConfigFile = configFile;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }

        // The value as the file holds it. Setting it raises no event: a text that does not parse
        // leaves the value as it was.
        internal abstract string Serialized { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, string section, string key, T defaultValue,
            ConfigDescription description)
            : base(configFile, section, key, description)
        {
            _value = Clamp(defaultValue);
        }

        // Setting it saves the file and raises the file's SettingChanged.
        public T Value
        {
            get => _value;
            set
            {
                _value = Clamp(value);
                ConfigFile.OnSettingChanged(this);
            }
        }

        internal override string Serialized
        {
            get => _value is bool flag ? (flag ? "true" : "false") : Convert.ToString(_value, CultureInfo.InvariantCulture);
            set
            {
                try
                {
                    _value = Clamp((T)(typeof(T).IsEnum
                        ? Enum.Parse(typeof(T), value, true)
                        : Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture)));
                }
                catch (Exception error) when (error is FormatException || error is ArgumentException ||
                                              error is OverflowException)
                {
                }
            }
        }

        private T Clamp(T value)
        {
            return Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
            {
                return MinValue;
            }
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }
}
