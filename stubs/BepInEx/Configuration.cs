// Stand-in for BepInEx 6 (BepInEx.Configuration): ConfigFile and its entries, kept in a real .cfg text file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Keeps settings in a .cfg text file. Bind makes one typed entry per section and key, takes
    /// any value already read from the file for that key, and saves the whole file. Setting an
    /// entry's Value clamps it to its acceptable values and saves when SaveOnConfigSet is on.
    /// Values read for keys that are not bound yet are held and written back unchanged.
    /// </summary>
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue has to be bigger than minValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }
        public virtual T MinValue { get; }
        public virtual T MaxValue { get; }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + TomlText.Write(MinValue) + " to " + TomlText.Write(MaxValue);
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed");
            AcceptableValues = acceptableValues;
        }
        public virtual T[] AcceptableValues { get; }
        // A value outside the list falls back to the first entry.
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(x => x.Equals(v));
        public override string ToDescriptionString() =>
            "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => TomlText.Write(x)));
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = configDescription ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !settingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("configDescription.AcceptableValues is for a different type than the type of this setting");
            DefaultValue = defaultValue;
        }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlText.Write(BoxedValue);
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlText.Read(value, SettingType); }
            catch (Exception e) { Logging.ManualLogSource.Loader.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}"); }
        }

        protected T ClampValue<T>(T value) =>
            Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

        public void WriteDescription(TextWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                writer.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlText.Write(DefaultValue));
            if (Description.AcceptableValues != null) writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _typedValue = ClampValue(defaultValue);
        }

        public T Value
        {
            get => _typedValue;
            set
            {
                value = ClampValue(value);
                if (Equals(_typedValue, value)) return;
                _typedValue = value;
                // Unlike BepInEx, a change here only leads to a save: no SettingChanged event is
                // raised, either on the entry or on the file.
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly object _lock = new object();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file whose entries are not bound (yet); kept and written back.
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _owner;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            lock (_lock)
            {
                // Unlike BepInEx, which throws an ArgumentException for a type its TOML converter
                // cannot handle, this Bind takes any T.
                if (_entries.TryGetValue(configDefinition, out var existing)) return (ConfigEntry<T>)existing;
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                _entries[configDefinition] = entry;
                // A value already saved in the file wins over the default.
                if (_orphans.TryGetValue(configDefinition, out var saved))
                {
                    entry.SetSerializedValue(saved);
                    _orphans.Remove(configDefinition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        /// <summary>
        /// Unlike BepInEx, no ConfigReloaded event is raised after the file is read.
        /// </summary>
        public void Reload()
        {
            lock (_lock)
            {
                _orphans.Clear();
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    string[] split = line.Split(new[] { '=' }, 2);
                    if (split.Length != 2) continue;
                    var def = new ConfigDefinition(section, split[0].Trim());
                    string value = split[1].Trim();
                    if (_entries.TryGetValue(def, out var entry)) entry.SetSerializedValue(value);
                    else _orphans[def] = value;
                }
            }
        }

        public void Save()
        {
            lock (_lock)
            {
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                using var writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false));
                if (_owner != null)
                {
                    writer.WriteLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                    writer.WriteLine($"## Plugin GUID: {_owner.GUID}");
                    writer.WriteLine();
                }
                var all = _entries.Select(kv => (def: kv.Key, entry: kv.Value, value: (string)null))
                    .Concat(_orphans.Select(kv => (def: kv.Key, entry: (ConfigEntryBase)null, value: kv.Value)));
                foreach (var section in all.GroupBy(x => x.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    writer.WriteLine("[" + section.Key + "]");
                    foreach (var item in section)
                    {
                        writer.WriteLine();
                        item.entry?.WriteDescription(writer);
                        writer.WriteLine(item.def.Key + " = " + (item.entry?.GetSerializedValue() ?? item.value));
                    }
                    writer.WriteLine();
                }
            }
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (SaveOnConfigSet) Save();
        }
    }

    // How values look in the file (BepInEx's TomlTypeConverter for the types used here): invariant culture,
    // lower-case booleans, strings with backslash escapes.
    internal static class TomlText
    {
        public static string Write(object value) => value switch
        {
            null => "",
            bool b => b ? "true" : "false",
            string s => s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t"),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString()
        };

        public static object Read(string text, Type type)
        {
            if (type == typeof(string)) return Unescape(text);
            if (type == typeof(bool)) return bool.Parse(text);
            // Enums are not handled here, unlike BepInEx, which parses them by name:
            // Convert.ChangeType throws for them, so a saved enum value is logged as unparsable
            // and the entry keeps its current value.
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 == s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                sb.Append(n switch { 'n' => '\n', 'r' => '\r', 't' => '\t', _ => n });
            }
            return sb.ToString();
        }
    }
}
