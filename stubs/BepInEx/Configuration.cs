// Stand-in for BepInEx's configuration classes (BepInEx.Configuration): only what OblaLin uses, reading and writing the .cfg file for real.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        /// <summary>
        /// BepInEx checks the section and key here and throws on characters its .cfg format cannot
        /// hold, such as = or brackets. This stub stores any text, so a key "a=b" is saved as "a=b
        /// = value" and reads back as key "a".
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public override bool Equals(object obj) =>
            obj is ConfigDefinition d && d.Section == Section && d.Key == Key;

        public override int GetHashCode() => (Section ?? "").GetHashCode() ^ (Key ?? "").GetHashCode();

        public override string ToString() => Section + "." + Key;
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);

        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// BepInEx throws an ArgumentException when minValue is not below maxValue. This stub
        /// accepts any pair: with 10 and 5, Clamp turns 7 into 10 and 12 into 5.
        /// </summary>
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
            if (MaxValue.CompareTo(value) < 0)
            {
                return MaxValue;
            }
            return value;
        }

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigFile.ToText(MinValue) + " to " + ConfigFile.ToText(MaxValue);
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public event EventHandler SettingChanged;

        protected void OnSettingChanged()
        {
            SettingChanged?.Invoke(this, EventArgs.Empty);
            ConfigFile.OnSettingChanged();
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = Clamp(defaultValue);
        }

        public T Value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(_value, value))
                {
                    return;
                }
                _value = value;
                OnSettingChanged();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        private T Clamp(T value) =>
            Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }

    public class ConfigFile
    {
        private readonly object _lock = new object();
        private bool _loading;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            Reload();
            if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; private set; }
        public bool SaveOnConfigSet { get; set; } = true;
        public int Count => _entries.Count;

        // Rows read from the file that no Bind has claimed; written back by Save.
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// BepInEx throws an ArgumentException at Bind when T has no registered TOML converter.
        /// This stub binds any type, and SetText drops a stored value that Convert.ChangeType
        /// cannot turn into T.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            lock (_lock)
            {
                if (_entries.TryGetValue(definition, out ConfigEntryBase existing))
                {
                    return (ConfigEntry<T>)existing;
                }
                var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                _entries[definition] = entry;
                if (OrphanedEntries.TryGetValue(definition, out string text))
                {
                    OrphanedEntries.Remove(definition);
                    SetText(entry, text);
                }
                if (SaveOnConfigSet)
                {
                    Save();
                }
                return entry;
            }
        }

        public void Reload()
        {
            lock (_lock)
            {
                if (!File.Exists(ConfigFilePath))
                {
                    return;
                }
                OrphanedEntries.Clear();
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#"))
                    {
                        continue;
                    }
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    if (eq < 0)
                    {
                        continue;
                    }
                    var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    string value = line.Substring(eq + 1).Trim();
                    if (_entries.TryGetValue(definition, out ConfigEntryBase entry))
                    {
                        SetText(entry, value);
                    }
                    else
                    {
                        OrphanedEntries[definition] = value;
                    }
                }
            }
        }

        public void Save()
        {
            lock (_lock)
            {
                var rows = new List<ConfigDefinition>(_entries.Keys);
                rows.AddRange(OrphanedEntries.Keys);
                rows.Sort((a, b) =>
                {
                    int s = string.CompareOrdinal(a.Section, b.Section);
                    return s != 0 ? s : string.CompareOrdinal(a.Key, b.Key);
                });
                var sb = new StringBuilder();
                string section = null;
                foreach (ConfigDefinition d in rows)
                {
                    if (d.Section != section)
                    {
                        section = d.Section;
                        sb.AppendLine("[" + section + "]");
                        sb.AppendLine();
                    }
                    if (_entries.TryGetValue(d, out ConfigEntryBase e))
                    {
                        if (!string.IsNullOrEmpty(e.Description.Description))
                        {
                            foreach (string line in e.Description.Description.Replace("\r", "").Split('\n'))
                            {
                                sb.AppendLine("## " + line);
                            }
                        }
                        sb.AppendLine("# Setting type: " + e.SettingType.Name);
                        sb.AppendLine("# Default value: " + ToText(e.DefaultValue));
                        if (e.Description.AcceptableValues != null)
                        {
                            sb.AppendLine(e.Description.AcceptableValues.ToDescriptionString());
                        }
                        sb.AppendLine(d.Key + " = " + ToText(e.BoxedValue));
                    }
                    else
                    {
                        sb.AppendLine(d.Key + " = " + OrphanedEntries[d]);
                    }
                    sb.AppendLine();
                }
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
            }
        }

        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet && !_loading)
            {
                Save();
            }
        }

        // A value that does not parse leaves the entry as it was.
        private void SetText(ConfigEntryBase entry, string text)
        {
            _loading = true;
            try
            {
                // BepInEx logs a warning naming the setting and the bad text when a value cannot
                // be parsed; here the exception is swallowed with no log.
                entry.BoxedValue = FromText(text, entry.SettingType);
            }
            catch (Exception)
            {
            }
            finally
            {
                _loading = false;
            }
        }

        internal static string ToText(object value)
        {
            if (value is bool b)
            {
                return b ? "true" : "false";
            }
            if (value is IFormattable f)
            {
                return f.ToString(null, CultureInfo.InvariantCulture);
            }
            return value?.ToString() ?? "";
        }

        private static object FromText(string text, Type type)
        {
            if (type == typeof(string))
            {
                return text;
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, text, true);
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
