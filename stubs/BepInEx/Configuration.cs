// Stand-in for BepInEx.Configuration: a config file written on Bind and on every change, read
// back by Reload, with entries clamped by their acceptable values.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        /// <summary>
        /// The valueType argument is dropped here, whereas BepInEx keeps it and exposes it as
        /// ValueType.
        /// </summary>
        protected AcceptableValueBase(Type valueType) { }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class ConfigDescription
    {
        /// <summary>
        /// The tags are ignored and not stored, whereas BepInEx keeps them in a Tags property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    /// <summary>
    /// These arguments carry nothing in this stub, whereas in BepInEx they hold the setting that
    /// changed (ChangedSetting).
    /// </summary>
    public sealed class SettingChangedEventArgs : EventArgs { }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        internal string GetSerializedValue() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);

        internal void SetSerializedValue(string text)
        {
            try
            {
                BoxedValue = SettingType.IsEnum ? Enum.Parse(SettingType, text.Trim(), true)
                    : SettingType == typeof(string) ? text
                    : Convert.ChangeType(text.Trim(), SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception error) when (error is FormatException || error is ArgumentException || error is OverflowException)
            {
                UnityEngine.Debug.LogWarning($"[Warning:BepInEx] Config value of setting \"{Section}.{Key}\" could not be parsed and will be ignored. Value: {text}");
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, typeof(T), defaultValue, description) => m_value = Clamp(defaultValue);

        public T Value
        {
            get => m_value;
            set
            {
                value = Clamp(value);
                if (Equals(m_value, value)) return;
                m_value = value;
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        private T Clamp(T value) => Description?.AcceptableValues is { } accepted && !accepted.IsValid(value)
            ? (T)accepted.Clamp(value) : value;
    }

    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> m_entries = new Dictionary<(string, string), ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> m_orphans = new Dictionary<(string, string), string>();
        private bool m_reloading;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (m_entries.TryGetValue((section, key), out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            m_entries[(section, key)] = entry;
            if (m_orphans.TryGetValue((section, key), out var text))
            {
                m_orphans.Remove((section, key));
                m_reloading = true;
                try { entry.SetSerializedValue(text); } finally { m_reloading = false; }
            }
            Save();
            return entry;
        }

        public void Reload()
        {
            string section = "";
            m_reloading = true;
            try
            {
                foreach (var raw in File.ReadAllLines(ConfigFilePath))
                {
                    var line = raw.Trim();
                    if (line.StartsWith("#") || line.Length == 0) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    int split = line.IndexOf('=');
                    if (split < 0) continue;
                    var key = line.Substring(0, split).Trim();
                    var value = line.Substring(split + 1).Trim();
                    if (m_entries.TryGetValue((section, key), out var entry)) entry.SetSerializedValue(value);
                    else m_orphans[(section, key)] = value;
                }
            }
            finally { m_reloading = false; }
        }

        public void Save()
        {
            var text = new StringBuilder();
            foreach (var group in m_entries.Values.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var entry in group)
                {
                    if (!string.IsNullOrEmpty(entry.Description?.Description))
                        text.Append("## ").Append(entry.Description.Description).Append('\n');
                    text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                    text.Append("# Default value: ").Append(Convert.ToString(entry.DefaultValue, CultureInfo.InvariantCulture)).Append('\n');
                    if (entry.Description?.AcceptableValues is { } accepted)
                        text.Append("# ").Append(accepted.ToDescriptionString()).Append('\n');
                    else if (entry.SettingType.IsEnum)
                        text.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(entry.SettingType))).Append('\n');
                    text.Append(entry.Key).Append(" = ").Append(entry.GetSerializedValue()).Append("\n\n");
                }
            }
            foreach (var orphan in m_orphans)
                text.Append('[').Append(orphan.Key.Item1).Append("]\n").Append(orphan.Key.Item2).Append(" = ").Append(orphan.Value).Append("\n\n");
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs());
            if (!m_reloading) Save();
        }
    }
}
