// Stand-in for the BepInEx mod loader (BepInEx.Configuration): a plugin's settings, kept by section
// and key and stored in a plain "Key = Value" .cfg file with [Section] headers, read when the file
// is opened and written on every change.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Keeps a plugin's settings as typed entries keyed by section and key. ConfigFile.Bind creates
    /// an entry or returns the one already bound, and takes in any value read earlier from the
    /// file. Each change to ConfigEntry.Value is clamped and raises SettingChanged, and while
    /// SaveOnConfigSet holds it rewrites the whole file. ConfigValues turns values to and from the
    /// file's text. Keys read from the file before they are bound are held as text and written back
    /// on every save.
    /// </summary>
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            // Section and key are taken as given. BepInEx also rejects names containing characters
            // such as '=', '[' or a newline, and this stub doesn't check for them.
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) =>
            other != null && Section == other.Section && Key == other.Key;

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => Section.GetHashCode() ^ (Key.GetHashCode() * 31);
        public override string ToString() => Section + "." + Key;
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            // A null description becomes empty text here, where BepInEx throws
            // ArgumentNullException. This stub also takes no tags.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public static ConfigDescription Empty { get; } = new ConfigDescription("");

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        // The nearest acceptable value.
        public abstract object Clamp(object value);

        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue.CompareTo(minValue) < 0)
            {
                throw new ArgumentException("maxValue has to be at least minValue.");
            }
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
            "# Acceptable value range: From " + ConfigValues.ToText(MinValue, typeof(T)) + " to " +
            ConfigValues.ToText(MaxValue, typeof(T));
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription configDescription)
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

        public string GetSerializedValue() => ConfigValues.ToText(BoxedValue, SettingType);

        // Text that doesn't parse as the setting's type leaves the value as it is.
        public void SetSerializedValue(string value)
        {
            object parsed;
            try
            {
                parsed = ConfigValues.FromText(value, SettingType);
            }
            catch (Exception exception) when (exception is FormatException || exception is ArgumentException ||
                exception is OverflowException)
            {
                // BepInEx logs a warning for unparsable text before ignoring it, but this stub
                // returns silently.
                return;
            }
            BoxedValue = parsed;
        }

        protected T ClampValue<T>(T value) =>
            Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue,
            ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            typedValue = ClampValue(defaultValue);
        }

        // Raised after the value changed; setting the value it already has raises nothing.
        public event EventHandler SettingChanged;

        // Kept within the acceptable values; a change is saved to the file.
        public T Value
        {
            get => typedValue;
            set
            {
                T clamped = ClampValue(value);
                if (Equals(typedValue, clamped))
                {
                    return;
                }
                typedValue = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public class ConfigFile
    {
        private readonly object fileLock = new object();
        private readonly BepInPlugin owner;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly List<ConfigDefinition> bindOrder = new List<ConfigDefinition>();

        // Values read from the file whose keys are not bound yet, in file order.
        private readonly Dictionary<ConfigDefinition, string> unbound = new Dictionary<ConfigDefinition, string>();
        private readonly List<ConfigDefinition> unboundOrder = new List<ConfigDefinition>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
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

        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        // Binding a key again gives back the same entry. A value for the key in the file is taken
        // in at once.
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            // Only bool, int, long, float, double, string, enums and KeyboardShortcut convert
            // here. Bind therefore throws for types BepInEx can store, such as the other integer
            // types, decimal, Color or Vector3.
            if (!ConfigValues.CanConvert(typeof(T)))
            {
                throw new ArgumentException("Settings of type " + typeof(T) + " can't be kept in a config file.");
            }
            lock (fileLock)
            {
                if (entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
                {
                    return existing as ConfigEntry<T> ?? throw new ArgumentException(
                        "The setting " + configDefinition + " is already bound as " + existing.SettingType + ".");
                }
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                entries[configDefinition] = entry;
                bindOrder.Add(configDefinition);
                if (unbound.TryGetValue(configDefinition, out string text))
                {
                    unbound.Remove(configDefinition);
                    unboundOrder.Remove(configDefinition);
                    entry.SetSerializedValue(text);
                }
                if (SaveOnConfigSet)
                {
                    Save();
                }
                return entry;
            }
        }

        // Reads the file again: bound settings take its values, the others are kept for later.
        public void Reload()
        {
            lock (fileLock)
            {
                string section = "";
                foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
                {
                    string line = rawLine.Trim();
                    if (line.Length == 0 || line.StartsWith("#"))
                    {
                        continue;
                    }
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    int equals = line.IndexOf('=');
                    if (equals < 0)
                    {
                        continue;
                    }
                    var definition = new ConfigDefinition(section, line.Substring(0, equals).Trim());
                    string value = line.Substring(equals + 1).Trim();
                    if (entries.TryGetValue(definition, out ConfigEntryBase entry))
                    {
                        entry.SetSerializedValue(value);
                    }
                    else
                    {
                        if (!unbound.ContainsKey(definition))
                        {
                            unboundOrder.Add(definition);
                        }
                        unbound[definition] = value;
                    }
                }
            }
        }

        // Writes every setting, bound ones with their description, under its section.
        public void Save()
        {
            lock (fileLock)
            {
                var text = new StringBuilder();
                if (owner != null)
                {
                    text.AppendLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
                    text.AppendLine("## Plugin GUID: " + owner.GUID);
                    text.AppendLine();
                }
                var sections = new List<string>();
                // Sections come out in bind order, then file order, where BepInEx writes them
                // sorted by section name.
                foreach (ConfigDefinition definition in bindOrder.Concat(unboundOrder))
                {
                    if (!sections.Contains(definition.Section))
                    {
                        sections.Add(definition.Section);
                    }
                }
                foreach (string section in sections)
                {
                    text.AppendLine("[" + section + "]");
                    text.AppendLine();
                    foreach (ConfigDefinition definition in bindOrder.Where(d => d.Section == section))
                    {
                        AppendEntry(text, entries[definition]);
                    }
                    foreach (ConfigDefinition definition in unboundOrder.Where(d => d.Section == section))
                    {
                        text.AppendLine(definition.Key + " = " + unbound[definition]);
                        text.AppendLine();
                    }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, text.ToString());
            }
        }

        private static void AppendEntry(StringBuilder text, ConfigEntryBase entry)
        {
            string description = entry.Description.Description;
            if (description.Length > 0)
            {
                foreach (string line in description.Split('\n'))
                {
                    text.AppendLine("## " + line.TrimEnd('\r'));
                }
            }
            text.AppendLine("# Setting type: " + entry.SettingType.Name);
            text.AppendLine("# Default value: " + ConfigValues.ToText(entry.DefaultValue, entry.SettingType));
            if (entry.Description.AcceptableValues != null)
            {
                text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
            }
            text.AppendLine(entry.Definition.Key + " = " + entry.GetSerializedValue());
            text.AppendLine();
        }

        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet)
            {
                Save();
            }
        }
    }

    // A key with any modifier keys held with it.
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        // The main key first, then the modifiers.
        private readonly KeyCode[] keys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            var all = new List<KeyCode> { mainKey };
            if (mainKey != KeyCode.None)
            {
                foreach (KeyCode modifier in modifiers ?? new KeyCode[0])
                {
                    if (modifier != KeyCode.None && !all.Contains(modifier))
                    {
                        all.Add(modifier);
                    }
                }
            }
            keys = all.ToArray();
        }

        public KeyCode MainKey => keys != null && keys.Length > 0 ? keys[0] : KeyCode.None;

        public IEnumerable<KeyCode> Modifiers => keys?.Skip(1) ?? Enumerable.Empty<KeyCode>();

        // The main key went down this frame with every modifier held.
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        // Such as "F7", or "F7 + LeftShift".
        public string Serialize() => MainKey == KeyCode.None ? "None" : string.Join(" + ", keys);

        // Reads Serialize's or ToString's form; anything else gives Empty.
        public static KeyboardShortcut Deserialize(string str)
        {
            var parsed = new List<KeyCode>();
            foreach (string part in (str ?? "").Split('+'))
            {
                if (!Enum.TryParse(part.Trim(), true, out KeyCode key) || !Enum.IsDefined(typeof(KeyCode), key))
                {
                    return Empty;
                }
                parsed.Add(key);
            }
            return parsed.Count == 0 ? Empty : new KeyboardShortcut(parsed[0], parsed.Skip(1).ToArray());
        }

        public override string ToString() => MainKey == KeyCode.None ? "Not set" : Serialize();

        // The same main key and the same modifiers, in any order.
        public bool Equals(KeyboardShortcut other) =>
            MainKey == other.MainKey && new HashSet<KeyCode>(Modifiers).SetEquals(other.Modifiers);

        public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);

        public override int GetHashCode() => (int)MainKey ^ (Modifiers.Count() << 16);
    }

    // The text a setting of each supported type is kept as in the file.
    internal static class ConfigValues
    {
        internal static bool CanConvert(Type type) =>
            type == typeof(bool) || type == typeof(int) || type == typeof(long) || type == typeof(float) ||
            type == typeof(double) || type == typeof(string) || type.IsEnum || type == typeof(KeyboardShortcut);

        internal static string ToText(object value, Type type)
        {
            if (value == null)
            {
                return "";
            }
            if (type == typeof(bool))
            {
                return (bool)value ? "true" : "false";
            }
            if (type == typeof(KeyboardShortcut))
            {
                return ((KeyboardShortcut)value).Serialize();
            }
            if (value is IFormattable formattable && !type.IsEnum)
            {
                return formattable.ToString(null, CultureInfo.InvariantCulture);
            }
            return value.ToString();
        }

        internal static object FromText(string text, Type type)
        {
            if (type == typeof(string))
            {
                // Strings are stored and read back verbatim. BepInEx escapes backslashes, quotes
                // and newlines in string values, so such text is written differently there.
                return text;
            }
            if (type == typeof(bool))
            {
                return bool.Parse(text);
            }
            if (type == typeof(int))
            {
                return int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
            }
            if (type == typeof(long))
            {
                return long.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
            }
            if (type == typeof(float))
            {
                return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            if (type == typeof(double))
            {
                return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, text, true);
            }
            if (type == typeof(KeyboardShortcut))
            {
                return KeyboardShortcut.Deserialize(text);
            }
            throw new ArgumentException("Settings of type " + type + " can't be kept in a config file.");
        }
    }
}
