// Stand-in for BepInEx.Configuration: a small working .cfg file of bound entries, read and written as BepInEx does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        /// <summary>Values read from the file whose entry isn't bound (yet); saved as they are until Remove drops them.</summary>
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _owner;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath;
            _owner = ownerMetadata;
            if (File.Exists(configPath)) Read();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>The bound entry (throws when there is none).</summary>
        public ConfigEntryBase this[string section, string key] =>
            Find(new ConfigDefinition(section, key)) ?? throw new KeyNotFoundException(section + "." + key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            // No check that T can be converted: BepInEx throws ArgumentException when binding a
            // type its TOML converter doesn't support, while here such a value only fails later,
            // when SetSerializedValue can't parse it.
            var existing = Find(configDefinition);
            if (existing != null) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            _entries.Add(entry);
            if (_orphans.TryGetValue(configDefinition, out var saved))
            {
                _orphans.Remove(configDefinition);
                entry.SetSerializedValue(saved);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            var found = Find(new ConfigDefinition(section, key));
            entry = (ConfigEntry<T>)found;
            return found != null;
        }

        /// <summary>Drops the entry and any unbound line of it; the next Save leaves it out of the file.</summary>
        public bool Remove(ConfigDefinition key) => _entries.RemoveAll(e => e.Definition.Equals(key)) > 0 | _orphans.Remove(key);

        public void Save()
        {
            var text = new StringBuilder();
            if (_owner != null)
                text.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}").AppendLine("## Plugin GUID: " + _owner.GUID).AppendLine();
            var blocks = _entries.Select(e => (e.Definition, Text: e.Block()))
                .Concat(_orphans.Select(o => (Definition: o.Key, Text: o.Key.Key + " = " + o.Value + Environment.NewLine)));
            foreach (var section in blocks.GroupBy(b => b.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.AppendLine("[" + section.Key + "]").AppendLine();
                foreach (var block in section) text.AppendLine(block.Text);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        private ConfigEntryBase Find(ConfigDefinition definition) => _entries.FirstOrDefault(e => e.Definition.Equals(definition));

        private void Read()
        {
            var section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                var split = line.IndexOf('=');
                if (split > 0) _orphans[new ConfigDefinition(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
            }
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = configDescription ?? ConfigDescription.Empty;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => Write(BoxedValue);

        /// <summary>Sets the value from its text in the file; text that doesn't parse is ignored with a warning.</summary>
        public void SetSerializedValue(string value)
        {
            try
            {
                // Strings are stored as written; BepInEx's converter escapes them on save and
                // unescapes them on load, so the file text for values with backslashes or quotes
                // differs from what BepInEx writes.
                BoxedValue = SettingType.IsEnum ? Enum.Parse(SettingType, value, true)
                    : SettingType == typeof(string) ? value
                    : Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                new ManualLogSource("BepInEx").LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
            }
        }

        protected object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;

        /// <summary>The entry as Save writes it: description, type, default and range comments, then the line.</summary>
        internal string Block()
        {
            var text = new StringBuilder();
            if (Description.Description.Length > 0) text.AppendLine("## " + Description.Description.Replace("\n", "\n## "));
            text.AppendLine("# Setting type: " + SettingType.Name).AppendLine("# Default value: " + Write(DefaultValue));
            if (Description.AcceptableValues != null) text.AppendLine(Description.AcceptableValues.ToDescriptionString());
            return text.AppendLine(Definition.Key + " = " + GetSerializedValue()).ToString();
        }

        private static string Write(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _value = (T)ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        /// <summary>Clamped to the acceptable values; a change raises SettingChanged, then saves while SaveOnConfigSet is on.</summary>
        public T Value
        {
            get => _value;
            set
            {
                value = (T)ClampValue(value);
                if (Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            // Section and key are taken unchecked; BepInEx's ConfigDefinition throws on null and
            // on characters the file format can't hold, such as = or brackets.
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other is object && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            // The tags argument is dropped; BepInEx keeps it as the Tags property.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class AcceptableValueBase
    {
        /// <summary>
        /// valueType is ignored; in BepInEx it becomes the ValueType property.
        /// </summary>
        protected AcceptableValueBase(Type valueType)
        {
        }

        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            // No check of the bounds; BepInEx throws ArgumentException unless minValue is below
            // maxValue.
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public virtual T MinValue { get; }
        public virtual T MaxValue { get; }

        /// <summary>A value below the range gives MinValue, one above it MaxValue.</summary>
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? (object)MaxValue : value;

        public override string ToDescriptionString() =>
            string.Format(CultureInfo.InvariantCulture, "# Acceptable value range: From {0} to {1}", MinValue, MaxValue);
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            // No check of the list; BepInEx throws when it is null or empty, while here an empty
            // list makes Clamp throw IndexOutOfRangeException on AcceptableValues[0] for any
            // value.
            AcceptableValues = acceptableValues;
        }

        public virtual T[] AcceptableValues { get; }

        /// <summary>A value not in the list gives the first one.</summary>
        public override object Clamp(object value) =>
            value is T v && AcceptableValues.Any(a => a.Equals(v)) ? value : AcceptableValues[0];

        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues);
    }
}
