// Stand-in for BepInEx's configuration (BepInEx.Configuration: ConfigFile, ConfigEntry, ConfigDefinition,
// ConfigDescription, acceptable values, KeyboardShortcut, TomlTypeConverter), for building and running WeatherOverhaul
// off the game's BepInEx. The file is a real .cfg: written by Save, read back by Reload.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Check(section, nameof(section));
            Check(key, nameof(key));
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        // Names that would not read back from the file are refused.
        private static void Check(string name, string what)
        {
            if (name == null)
            {
                throw new ArgumentNullException(what);
            }
            if (name.Trim() != name || name.Any(c => char.IsControl(c) || "=\\\"'[]".IndexOf(c) >= 0))
            {
                throw new ArgumentException($"\"{name}\" cannot be a {what}: no = \\ \" ' [ ], control characters or spaces at the ends", what);
            }
        }

        public bool Equals(ConfigDefinition other) =>
            other != null && string.Equals(Section, other.Section, StringComparison.Ordinal) && string.Equals(Key, other.Key, StringComparison.Ordinal);

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !(a == b);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        internal static readonly ConfigDescription Empty = new ConfigDescription("");

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (minValue == null) throw new ArgumentNullException(nameof(minValue));
            if (maxValue == null) throw new ArgumentNullException(nameof(maxValue));
            if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue is above maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            var v = (T)value;
            if (MinValue.CompareTo(v) > 0) return MinValue;
            if (MaxValue.CompareTo(v) < 0) return MaxValue;
            return v;
        }

        public override bool IsValid(object value) => value is T v && MinValue.CompareTo(v) <= 0 && MaxValue.CompareTo(v) >= 0;

        public override string ToDescriptionString() =>
            string.Format(CultureInfo.InvariantCulture, "# Acceptable value range: From {0} to {1}", MinValue, MaxValue);
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null) throw new ArgumentNullException(nameof(acceptableValues));
            if (acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed", nameof(acceptableValues));
            AcceptableValues = acceptableValues;
        }

        public T[] AcceptableValues { get; }

        // A value off the list becomes the first one.
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];

        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(a => a.Equals(v));

        public override string ToDescriptionString() =>
            "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(a => TomlTypeConverter.ConvertToString(a, typeof(T))));
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile ?? throw new ArgumentNullException(nameof(configFile));
            Definition = definition ?? throw new ArgumentNullException(nameof(definition));
            SettingType = settingType ?? throw new ArgumentNullException(nameof(settingType));
            Description = configDescription ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !SettingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
            {
                throw new ArgumentException($"{definition}: the acceptable values are for {Description.AcceptableValues.ValueType.Name}, the setting is {SettingType.Name}");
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

        // Text that does not convert is reported and leaves the value as it was.
        public void SetSerializedValue(string value)
        {
            if (TryRead(value, out object v))
            {
                BoxedValue = v;
            }
        }

        // The value read from the file as the entry is bound: taken without raising SettingChanged.
        internal void Take(string value)
        {
            if (TryRead(value, out object v))
            {
                TakeQuietly(v);
            }
        }

        private protected abstract void TakeQuietly(object value);

        private bool TryRead(string value, out object v)
        {
            try
            {
                v = TomlTypeConverter.ConvertToValue(value, SettingType);
                return true;
            }
            catch (Exception e)
            {
                ConfigFile.Log.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
                v = null;
                return false;
            }
        }

        internal void WriteDescription(TextWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description))
            {
                foreach (string line in Description.Description.Replace("\r\n", "\n").Split('\n'))
                {
                    writer.WriteLine("## " + line);
                }
            }
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null)
            {
                writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            }
            else if (SettingType.IsEnum)
            {
                writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
                if (SettingType.IsDefined(typeof(FlagsAttribute), false))
                {
                    writer.WriteLine("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)");
                }
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _value = Clamp(defaultValue);
        }

        // Raised with the entry as sender.
        public event EventHandler SettingChanged;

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
                // Handlers of the entry's own event get EventArgs.Empty in this stub. In BepInEx
                // that event is passed on from the file's SettingChanged and carries its
                // SettingChangedEventArgs.
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        private protected override void TakeQuietly(object value) => _value = Clamp((T)value);

        private T Clamp(T value) => Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }

    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        internal static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("BepInEx");

        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly BepInPlugin _owner;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null)
        {
        }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
            _owner = ownerMetadata;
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

        // Whether every change of a value (and every Bind) writes the file.
        public bool SaveOnConfigSet { get; set; } = true;

        // Values read from the file that no entry is bound to yet, by section and key, as text.
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public int Count => _entries.Count;

        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];

        public bool ContainsKey(ConfigDefinition key) => _entries.ContainsKey(key);

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = _entries.TryGetValue(new ConfigDefinition(section, key), out var found) ? found as ConfigEntry<T> : null;
            return entry != null;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        // A second Bind of the same section and key gives the entry made by the first.
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
            {
                throw new ArgumentException($"{configDefinition}: settings of type {typeof(T).Name} cannot be written to a config file");
            }
            if (_entries.TryGetValue(configDefinition, out var bound))
            {
                return bound as ConfigEntry<T>
                    ?? throw new ArgumentException($"{configDefinition} is already bound as {bound.SettingType.Name}, not {typeof(T).Name}");
            }
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            _entries[configDefinition] = entry;
            if (OrphanedEntries.TryGetValue(configDefinition, out string saved))
            {
                OrphanedEntries.Remove(configDefinition);
                entry.Take(saved);
            }
            if (SaveOnConfigSet)
            {
                Save();
            }
            return entry;
        }

        // Reads the file again: values of bound entries are set (raising SettingChanged), the rest kept as orphaned.
        public void Reload()
        {
            string[] lines = File.ReadAllLines(ConfigFilePath);
            OrphanedEntries.Clear();
            bool saving = SaveOnConfigSet;
            SaveOnConfigSet = false;
            try
            {
                string section = "";
                foreach (string raw in lines)
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    if (eq < 0)
                    {
                        continue;
                    }
                    ConfigDefinition definition;
                    try
                    {
                        definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    }
                    catch (ArgumentException e)
                    {
                        Log.LogWarning($"{ConfigFilePath}: line \"{line}\" skipped: {e.Message}");
                        continue;
                    }
                    string value = line.Substring(eq + 1).Trim();
                    if (_entries.TryGetValue(definition, out var entry))
                    {
                        entry.SetSerializedValue(value);
                    }
                    else
                    {
                        OrphanedEntries[definition] = value;
                    }
                }
            }
            finally
            {
                SaveOnConfigSet = saving;
            }
        }

        // Writes every bound entry with its description, and every orphaned value, by section.
        public void Save()
        {
            string folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }
            var writer = new StringWriter(CultureInfo.InvariantCulture);
            if (_owner != null)
            {
                writer.WriteLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                writer.WriteLine($"## Plugin GUID: {_owner.GUID}");
                writer.WriteLine();
            }
            var rows = _entries.Select(kv => (Definition: kv.Key, Entry: kv.Value, Text: kv.Value.GetSerializedValue()))
                .Concat(OrphanedEntries.Select(kv => (Definition: kv.Key, Entry: (ConfigEntryBase)null, Text: kv.Value)));
            foreach (var section in rows.GroupBy(r => r.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                writer.WriteLine($"[{section.Key}]");
                foreach (var row in section)
                {
                    writer.WriteLine();
                    row.Entry?.WriteDescription(writer);
                    writer.WriteLine($"{row.Definition.Key} = {row.Text}");
                }
                writer.WriteLine();
            }
            File.WriteAllText(ConfigFilePath, writer.ToString());
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(entry, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet)
            {
                Save();
            }
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => _entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public readonly struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            // No key, no modifiers; the main key is not its own modifier; the order they were held in does not matter.
            _modifiers = mainKey == KeyCode.None || modifiers == null
                ? new KeyCode[0]
                : modifiers.Where(k => k != KeyCode.None && k != mainKey).Distinct().OrderBy(k => k).ToArray();
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? new KeyCode[0];

        // The main key went down this frame with every modifier held.
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(k => Input.GetKey(k));

        // The main key first, then the modifiers: "F10 + LeftControl"; no key is "None".
        public string Serialize() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        public static KeyboardShortcut Deserialize(string str)
        {
            string[] names = (str ?? "").Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries);
            if (names.Length == 0)
            {
                return Empty;
            }
            var keys = new KeyCode[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                if (!Enum.TryParse(names[i], true, out keys[i]))
                {
                    // A word that is not a key name throws here, so SetSerializedValue logs a
                    // warning and keeps the old value. BepInEx's KeyboardShortcut.Deserialize
                    // catches this itself, logs an error and gives Empty.
                    throw new FormatException($"\"{names[i]}\" is not a key");
                }
            }
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        // The modifiers first, as a person reads it: "LeftControl + F10".
        public override string ToString() => string.Join(" + ", Modifiers.Append(MainKey));

        public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);

        public override int GetHashCode()
        {
            var hash = new HashCode();
            hash.Add(MainKey);
            foreach (KeyCode k in Modifiers)
            {
                hash.Add(k);
            }
            return hash.ToHashCode();
        }
    }

    // How each type of setting is written to the file and read back.
    public static class TomlTypeConverter
    {
        /// <summary>
        /// Only string, bool, int, float, double, Color, KeyboardShortcut and enums can be
        /// converted in this stub. BepInEx also converts the other number types, such as byte, long
        /// and decimal, and Unity's vectors and quaternions.
        /// </summary>
        private static readonly Dictionary<Type, (Func<object, Type, string> ToText, Func<string, Type, object> ToValue)> Converters =
            new Dictionary<Type, (Func<object, Type, string>, Func<string, Type, object>)>
            {
                [typeof(string)] = ((o, t) => Escape((string)o), (s, t) => Unescape(s)),
                [typeof(bool)] = ((o, t) => (bool)o ? "true" : "false", (s, t) => bool.Parse(s)),
                [typeof(int)] = ((o, t) => ((int)o).ToString(CultureInfo.InvariantCulture),
                    (s, t) => int.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture)),
                [typeof(float)] = ((o, t) => ((float)o).ToString(CultureInfo.InvariantCulture),
                    (s, t) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture)),
                [typeof(double)] = ((o, t) => ((double)o).ToString(CultureInfo.InvariantCulture),
                    (s, t) => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture)),
                [typeof(Color)] = ((o, t) => ColorText((Color)o), (s, t) => ReadColor(s)),
                [typeof(KeyboardShortcut)] = ((o, t) => ((KeyboardShortcut)o).Serialize(), (s, t) => KeyboardShortcut.Deserialize(s)),
            };

        private static readonly (Func<object, Type, string> ToText, Func<string, Type, object> ToValue) Enums =
            ((o, t) => o.ToString(), (s, t) => Enum.Parse(t, s, true));

        public static bool CanConvert(Type type) => type.IsEnum || Converters.ContainsKey(type);

        public static string ConvertToString(object value, Type valueType) => Of(valueType).ToText(value, valueType);

        public static object ConvertToValue(string value, Type valueType) => Of(valueType).ToValue(value, valueType);

        private static (Func<object, Type, string> ToText, Func<string, Type, object> ToValue) Of(Type type)
        {
            if (type.IsEnum)
            {
                return Enums;
            }
            return Converters.TryGetValue(type, out var converter)
                ? converter
                : throw new InvalidOperationException($"No converter for settings of type {type.Name}");
        }

        // Backslashes, line breaks and tabs are written as \\, \n, \r and \t, so a value stays on its line.
        private static string Escape(string text)
        {
            var sb = new StringBuilder();
            foreach (char c in text ?? "")
            {
                switch (c)
                {
                    case '\\': sb.Append(@"\\"); break;
                    case '\n': sb.Append(@"\n"); break;
                    case '\r': sb.Append(@"\r"); break;
                    case '\t': sb.Append(@"\t"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        // Any other backslash is kept as written (a Windows path reads back unchanged).
        private static string Unescape(string text)
        {
            text ??= "";
            var sb = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\\' && i + 1 < text.Length)
                {
                    char next = text[i + 1];
                    char? plain = next switch { '\\' => '\\', 'n' => '\n', 'r' => '\r', 't' => '\t', _ => null };
                    if (plain.HasValue)
                    {
                        sb.Append(plain.Value);
                        i++;
                        continue;
                    }
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        // RRGGBBAA in hex, each channel clamped to 0..1 and rounded to a byte.
        private static string ColorText(Color c)
        {
            static int Byte(float v) => (int)Math.Round(Math.Clamp(v, 0f, 1f) * 255f);
            return $"{Byte(c.r):X2}{Byte(c.g):X2}{Byte(c.b):X2}{Byte(c.a):X2}";
        }

        // RRGGBB or RRGGBBAA, with or without a leading #.
        private static Color ReadColor(string text)
        {
            string hex = (text ?? "").Trim().TrimStart('#');
            // Only six or eight hex digits are read in this stub. BepInEx reads colours through
            // Unity's ColorUtility.TryParseHtmlString, which also takes the short three- and
            // four-digit forms and colour names.
            if ((hex.Length != 6 && hex.Length != 8) || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint bits))
            {
                throw new FormatException($"\"{text}\" is not a colour (RRGGBB or RRGGBBAA in hex)");
            }
            if (hex.Length == 6)
            {
                bits = (bits << 8) | 0xFF;
            }
            return new Color((bits >> 24 & 0xFF) / 255f, (bits >> 16 & 0xFF) / 255f, (bits >> 8 & 0xFF) / 255f, (bits & 0xFF) / 255f);
        }
    }
}
