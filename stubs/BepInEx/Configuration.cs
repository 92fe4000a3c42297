// Stand-in for BepInEx 5's configuration (BepInEx.Configuration): not the real BepInEx, only what this project uses.
// A ConfigFile keeps its entries in BepInEx's INI form: [Section], "## description" and "# ..." comment lines, Key = value.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Bootstrap;

namespace BepInEx.Configuration
{
    /// <summary>Where a setting lives: its section and its key.</summary>
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            // This stub checks section and key only for null. BepInEx itself also throws an
            // ArgumentException when either one has leading or trailing whitespace, or contains
            // characters such as '=', '[', ']', a quote, a backslash, a tab or a line break.
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public string Section { get; }

        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);

        public override int GetHashCode() => (Section.GetHashCode() * 397) ^ Key.GetHashCode();

        public override string ToString() => Section + "." + Key;
    }

    /// <summary>The text shown above a setting, and the values it may take.</summary>
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }

        public AcceptableValueBase AcceptableValues { get; }

        public object[] Tags { get; }

        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    /// <summary>The values a setting may take; a value outside them is clamped.</summary>
    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }

        public abstract object Clamp(object value);

        public abstract bool IsValid(object value);

        /// <summary>The comment line written above the setting.</summary>
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue == null) throw new ArgumentNullException(nameof(maxValue));
            if (minValue == null) throw new ArgumentNullException(nameof(minValue));
            if (minValue.CompareTo(maxValue) >= 0) throw new ArgumentException("minValue has to be lower than maxValue");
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
            "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(MinValue, typeof(T))
            + " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null) throw new ArgumentNullException(nameof(acceptableValues));
            if (acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed", nameof(acceptableValues));
            AcceptableValues = acceptableValues;
        }

        public virtual T[] AcceptableValues { get; }

        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];

        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(x => x.Equals(v));

        public override string ToDescriptionString() =>
            "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => TomlTypeConverter.ConvertToString(x, typeof(T))));
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }

    /// <summary>One setting of a ConfigFile, untyped.</summary>
    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile ?? throw new ArgumentNullException(nameof(configFile));
            Definition = definition ?? throw new ArgumentNullException(nameof(definition));
            SettingType = settingType ?? throw new ArgumentNullException(nameof(settingType));
            Description = configDescription ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !SettingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
            {
                throw new ArgumentException("The acceptable values are of another type than the setting", nameof(configDescription));
            }
            DefaultValue = defaultValue;
        }

        public ConfigFile ConfigFile { get; }

        public ConfigDefinition Definition { get; }

        public ConfigDescription Description { get; }

        public Type SettingType { get; }

        public object DefaultValue { get; }

        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        /// <summary>A value that does not parse is logged and the setting keeps its value.</summary>
        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
            }
            catch (Exception e)
            {
                Chainloader.Log.LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: "
                    + e.Message + "; Value: " + value);
            }
        }

        protected T ClampValue<T>(T value)
        {
            return Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }

        protected void OnSettingChanged(object sender)
        {
            ConfigFile.OnSettingChanged(sender, this);
        }

        /// <summary>The comment lines above the setting in the file.</summary>
        public void WriteDescription(TextWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description))
            {
                writer.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
            }
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null)
            {
                writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            }
            else if (SettingType.IsEnum)
            {
                // For an enum marked with FlagsAttribute, BepInEx writes one more comment line
                // after this one, saying that several values can be set at once by separating them
                // with commas. This stub writes only the list of names.
                writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
            }
        }
    }

    /// <summary>One typed setting of a ConfigFile; setting Value raises SettingChanged and saves the file.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            configFile.SettingChanged += (sender, args) =>
            {
                if (args.ChangedSetting == this) SettingChanged?.Invoke(sender, args);
            };
            _typedValue = ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get { return _typedValue; }
            set
            {
                value = ClampValue(value);
                if (Equals(_typedValue, value)) return;
                _typedValue = value;
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }
    }

    /// <summary>
    /// A plugin's settings file. Enumerating it gives each bound entry by its definition. Values in the file that no
    /// entry is bound to yet are kept and written back.
    /// </summary>
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly object _ioLock = new object();
        private readonly BepInPlugin _ownerMetadata;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphanedEntries = new Dictionary<ConfigDefinition, string>();
        private bool _disableSaving;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null)
        {
        }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            _ownerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        /// <summary>Whether the file is written each time a setting is bound or changed.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
            {
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
            }
            lock (_ioLock)
            {
                if (_entries.TryGetValue(configDefinition, out var existing))
                {
                    return (ConfigEntry<T>)existing;
                }
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                _entries[configDefinition] = entry;
                if (_orphanedEntries.TryGetValue(configDefinition, out var saved))
                {
                    entry.SetSerializedValue(saved);
                    _orphanedEntries.Remove(configDefinition);
                }
                if (SaveOnConfigSet)
                {
                    Save();
                }
                return entry;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        /// <summary>Reads the file again: bound entries take its values, the others are kept for a later Bind.</summary>
        public void Reload()
        {
            // In BepInEx, Reload raises the file's ConfigReloaded event after reading. This stub
            // has no such event, so nothing is told when the file is read again.
            lock (_ioLock)
            {
                _orphanedEntries.Clear();
                _disableSaving = true;
                try
                {
                    var section = string.Empty;
                    foreach (var rawLine in File.ReadAllLines(ConfigFilePath))
                    {
                        var line = rawLine.Trim();
                        if (line.StartsWith("#"))
                        {
                            continue;
                        }
                        if (line.StartsWith("[") && line.EndsWith("]"))
                        {
                            section = line.Substring(1, line.Length - 2);
                            continue;
                        }
                        var split = line.Split(new[] { '=' }, 2);
                        if (split.Length != 2)
                        {
                            continue;
                        }
                        var definition = new ConfigDefinition(section, split[0].Trim());
                        if (_entries.TryGetValue(definition, out var entry))
                        {
                            entry.SetSerializedValue(split[1].Trim());
                        }
                        else
                        {
                            _orphanedEntries[definition] = split[1].Trim();
                        }
                    }
                }
                finally
                {
                    _disableSaving = false;
                }
            }
        }

        /// <summary>Writes every entry, and the values kept for entries not bound yet, section by section.</summary>
        public void Save()
        {
            lock (_ioLock)
            {
                if (_disableSaving)
                {
                    return;
                }
                var directory = Path.GetDirectoryName(ConfigFilePath);
                if (directory != null)
                {
                    Directory.CreateDirectory(directory);
                }
                // UTF8Encoding(true) puts a byte order mark at the start of the file. BepInEx
                // writes its config files as UTF-8 without one.
                using var writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(true));
                if (_ownerMetadata != null)
                {
                    writer.WriteLine("## Settings file was created by plugin " + _ownerMetadata.Name + " v" + _ownerMetadata.Version);
                    writer.WriteLine("## Plugin GUID: " + _ownerMetadata.GUID);
                    writer.WriteLine();
                }
                var all = _entries.Select(x => (x.Key, x.Value, Serialized: x.Value.GetSerializedValue()))
                    .Concat(_orphanedEntries.Select(x => (x.Key, (ConfigEntryBase)null, Serialized: x.Value)));
                foreach (var section in all.GroupBy(x => x.Key.Section).OrderBy(x => x.Key, StringComparer.Ordinal))
                {
                    writer.WriteLine("[" + section.Key + "]");
                    foreach (var item in section)
                    {
                        writer.WriteLine();
                        item.Item2?.WriteDescription(writer);
                        writer.WriteLine(item.Key.Key + " = " + item.Serialized);
                    }
                    writer.WriteLine();
                }
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntryBase)
        {
            var args = new SettingChangedEventArgs(changedEntryBase);
            if (SettingChanged != null)
            {
                foreach (EventHandler<SettingChangedEventArgs> handler in SettingChanged.GetInvocationList())
                {
                    try
                    {
                        handler(sender, args);
                    }
                    catch (Exception e)
                    {
                        Chainloader.Log.LogError(e.ToString());
                    }
                }
            }
            if (SaveOnConfigSet)
            {
                Save();
            }
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            lock (_ioLock)
            {
                return _entries.ToList().GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>How setting values are written to and read from the file.</summary>
    public static class TomlTypeConverter
    {
        /// <summary>
        /// Only this fixed set of types is accepted here. BepInEx's TomlTypeConverter also converts
        /// Unity's Color, Vector2, Vector3, Vector4 and Quaternion, and lets other types be
        /// registered through AddConverter.
        /// </summary>
        public static bool CanConvert(Type type) =>
            type == typeof(string) || type == typeof(KeyboardShortcut) || type.IsEnum
            || (type.IsPrimitive && type != typeof(IntPtr) && type != typeof(UIntPtr)) || type == typeof(decimal);

        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(string))
            {
                return Escape((string)value ?? "");
            }
            if (valueType == typeof(KeyboardShortcut))
            {
                return ((KeyboardShortcut)value).Serialize();
            }
            if (valueType == typeof(bool))
            {
                return (bool)value ? "true" : "false";
            }
            if (valueType.IsEnum)
            {
                return value.ToString();
            }
            if (CanConvert(valueType))
            {
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            throw new InvalidOperationException("Cannot convert from type " + valueType);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string))
            {
                return Unescape(value);
            }
            if (valueType == typeof(KeyboardShortcut))
            {
                return KeyboardShortcut.Deserialize(value);
            }
            if (valueType.IsEnum)
            {
                return Enum.Parse(valueType, value, true);
            }
            if (CanConvert(valueType))
            {
                return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
            }
            throw new InvalidOperationException("Cannot convert to type " + valueType);
        }

        public static T ConvertToValue<T>(string value) => (T)ConvertToValue(value, typeof(T));

        // Line breaks and backslashes are written as escapes, so a value stays on its line.
        private static string Escape(string text)
        {
            var sb = new StringBuilder(text.Length);
            foreach (var c in text)
            {
                switch (c)
                {
                    case '\\': sb.Append(@"\\"); break;
                    case '\n': sb.Append(@"\n"); break;
                    case '\r': sb.Append(@"\r"); break;
                    case '\t': sb.Append(@"\t"); break;
                    case '"': sb.Append("\\\""); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        private static string Unescape(string text)
        {
            var sb = new StringBuilder(text.Length);
            for (var i = 0; i < text.Length; i++)
            {
                if (text[i] != '\\' || i + 1 == text.Length)
                {
                    sb.Append(text[i]);
                    continue;
                }
                var c = text[++i];
                sb.Append(c == 'n' ? '\n' : c == 'r' ? '\r' : c == 't' ? '\t' : c);
            }
            return sb.ToString();
        }
    }
}
