// Stand-in for the mod loader's configuration: config files of sections and keys kept in a ".cfg" text file, typed entries, value ranges and keyboard shortcuts.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// Unlike BepInEx, this stub trims section and key names and accepts any characters in
        /// them. BepInEx throws when a name starts or ends with whitespace, or contains any of = \n
        /// \t \ " ' [ ].
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            if (string.IsNullOrWhiteSpace(section) || string.IsNullOrWhiteSpace(key)) throw new ArgumentException("Section and key must not be empty");
            Section = section.Trim(); Key = key.Trim();
        }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) => a?.Equals(b) ?? b is null;
        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !(a == b);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? ""; AcceptableValues = acceptableValues; Tags = tags ?? Array.Empty<object>();
        }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    /// <summary>Values from MinValue to MaxValue; others are clamped into the range.</summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// This stub accepts a range whose minimum equals its maximum, so every value clamps to
        /// that one value. BepInEx throws unless minValue is strictly lower than maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue has to be larger than minValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString() => "# Acceptable value range: From " + TomlValues.Write(MinValue) + " to " + TomlValues.Write(MaxValue);
    }

    /// <summary>One of the listed values; others become the first of them.</summary>
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed");
            AcceptableValues = acceptableValues;
        }
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
        public override bool IsValid(object value) => value is T t && AcceptableValues.Any(v => v.Equals(t));
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(v => TomlValues.Write(v)));
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile; Definition = definition; SettingType = settingType;
            Description = configDescription ?? ConfigDescription.Empty;
            DefaultValue = defaultValue;
        }
        protected T ClampValue<T>(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        public string GetSerializedValue() => TomlValues.Write(BoxedValue);
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlValues.Read(value, SettingType); }
            catch (Exception e) { Console.Error.WriteLine("[config] Value \"" + value + "\" of " + Definition + " could not be read: " + e.Message); }
        }
        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);
        public void WriteDescription(StringBuilder sb)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                foreach (var line in Description.Description.Split('\n')) sb.Append("## ").AppendLine(line.TrimEnd('\r'));
            sb.Append("# Setting type: ").AppendLine(SettingType.Name);
            sb.Append("# Default value: ").AppendLine(TomlValues.Write(DefaultValue));
            if (Description.AcceptableValues != null) sb.AppendLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum) sb.Append("# Acceptable values: ").AppendLine(string.Join(", ", Enum.GetNames(SettingType)));
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T m_Value;
        /// <summary>Raised when Value changes (and the file has been saved, if the file saves on set).</summary>
        public event EventHandler SettingChanged;
        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            m_Value = ClampValue(defaultValue);
        }
        public T Value
        {
            get => m_Value;
            set
            {
                value = ClampValue(value);
                if (Equals(m_Value, value)) return;
                m_Value = value;
                OnSettingChanged(this);
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
        internal void SetQuietly(T value) => m_Value = ClampValue(value);
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
    }

    /// <summary>
    /// A config file: entries by section and key. Bind gives the entry, reading its value from the file when the file has
    /// one; the file is written when an entry is bound or changed (SaveOnConfigSet) and by Save(). File format:
    /// "[Section]" lines, then "Key = value" lines, each after "## description" and "# ..." comment lines; values of keys
    /// no entry has bound yet are kept and written back.
    /// </summary>
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> m_Entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> m_Orphans = new Dictionary<ConfigDefinition, string>();
        readonly object m_Lock = new object();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public BepInPlugin OwnerMetadata { get; }
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            OwnerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public int Count => m_Entries.Count;
        public ICollection<ConfigDefinition> Keys => m_Entries.Keys;
        public ConfigEntryBase this[ConfigDefinition key] => m_Entries[key];
        public ConfigEntryBase this[string section, string key] => m_Entries[new ConfigDefinition(section, key)];
        public bool ContainsKey(ConfigDefinition key) => m_Entries.ContainsKey(key);
        public bool TryGetEntry<T>(ConfigDefinition key, out ConfigEntry<T> entry)
        {
            entry = m_Entries.TryGetValue(key, out var e) ? e as ConfigEntry<T> : null;
            return entry != null;
        }
        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry) => TryGetEntry(new ConfigDefinition(section, key), out entry);
        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => m_Entries.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlValues.CanRead(typeof(T))) throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system");
            lock (m_Lock)
            {
                if (m_Entries.TryGetValue(configDefinition, out var existing))
                    return existing as ConfigEntry<T> ?? throw new InvalidOperationException("The setting " + configDefinition + " is already bound with type " + existing.SettingType);
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                if (m_Orphans.TryGetValue(configDefinition, out var text))
                {
                    try { entry.SetQuietly((T)TomlValues.Read(text, typeof(T))); }
                    catch (Exception e) { Console.Error.WriteLine("[config] Value \"" + text + "\" of " + configDefinition + " could not be read, default kept: " + e.Message); }
                    m_Orphans.Remove(configDefinition);
                }
                m_Entries[configDefinition] = entry;
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        /// <summary>Reads the file again: bound entries take the values in it, other keys are kept for later binds.</summary>
        public void Reload()
        {
            lock (m_Lock)
            {
                m_Orphans.Clear();
                string section = "";
                foreach (var raw in File.ReadAllLines(ConfigFilePath))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    int eq = line.IndexOf('=');
                    if (eq <= 0 || section.Length == 0) continue;
                    var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    var value = line.Substring(eq + 1).Trim();
                    if (m_Entries.TryGetValue(def, out var entry)) entry.SetSerializedValue(value);
                    else m_Orphans[def] = value;
                }
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Writes every entry (and the kept values of unbound keys), section by section.</summary>
        public void Save()
        {
            lock (m_Lock)
            {
                var dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var sb = new StringBuilder();
                if (OwnerMetadata != null)
                    sb.AppendLine("## Settings file was created by plugin " + OwnerMetadata.Name + " v" + OwnerMetadata.Version).AppendLine("## Plugin GUID: " + OwnerMetadata.GUID).AppendLine();
                var all = m_Entries.Select(kv => (def: kv.Key, entry: kv.Value, text: kv.Value.GetSerializedValue()))
                    .Concat(m_Orphans.Select(kv => (def: kv.Key, entry: (ConfigEntryBase)null, text: kv.Value)));
                foreach (var group in all.GroupBy(x => x.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    sb.Append('[').Append(group.Key).AppendLine("]").AppendLine();
                    foreach (var (def, entry, text) in group)
                    {
                        entry?.WriteDescription(sb);
                        sb.Append(def.Key).Append(" = ").AppendLine(text).AppendLine();
                    }
                }
                File.WriteAllText(ConfigFilePath, sb.ToString());
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntryBase)
        {
            if (SaveOnConfigSet) Save();
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntryBase));
        }
    }

    /// <summary>Text form of config values: invariant numbers, true/false, enum names, shortcuts as "Main + Modifier", strings as they are (newlines escaped).</summary>
    internal static class TomlValues
    {
        /// <summary>
        /// This stub rejects Vector4 and Quaternion, so binding one throws here. BepInEx's
        /// converter supports both types.
        /// </summary>
        public static bool CanRead(Type t) =>
            t == typeof(string) || t == typeof(bool) || t.IsEnum || t == typeof(KeyboardShortcut) || t == typeof(KeyCode) || t.IsPrimitive || t == typeof(decimal)
            || t == typeof(Color) || t == typeof(Vector2) || t == typeof(Vector3);
        public static string Write(object value)
        {
            switch (value)
            {
                case null: return "";
                case string s: return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r");
                case bool b: return b ? "true" : "false";
                case KeyboardShortcut k: return k.Serialize();
                case Enum e: return e.ToString();
                case float f: return f.ToString("R", CultureInfo.InvariantCulture);
                case double d: return d.ToString("R", CultureInfo.InvariantCulture);
                // This stub writes a Color as four comma-separated invariant floats, for example
                // "1,0.5,0,1". BepInEx writes it as an RRGGBBAA hex string through ColorUtility,
                // so the two file formats do not match.
                case Color c: return string.Join(",", new[] { c.r, c.g, c.b, c.a }.Select(x => x.ToString("R", CultureInfo.InvariantCulture)));
                // This stub writes vectors as comma-separated floats. BepInEx writes Vector2 and
                // Vector3 as JSON through JsonUtility.
                case Vector2 v: return string.Join(",", new[] { v.x, v.y }.Select(x => x.ToString("R", CultureInfo.InvariantCulture)));
                case Vector3 v: return string.Join(",", new[] { v.x, v.y, v.z }.Select(x => x.ToString("R", CultureInfo.InvariantCulture)));
                case IFormattable fmt: return fmt.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }
        public static object Read(string text, Type t)
        {
            text ??= "";
            if (t == typeof(string)) return text.Replace("\\r", "\r").Replace("\\n", "\n").Replace("\\\\", "\\");
            if (t == typeof(bool)) return bool.Parse(text);
            if (t == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (t.IsEnum) return Enum.Parse(t, text, true);
            float[] F() => text.Split(',').Select(x => float.Parse(x.Trim(), CultureInfo.InvariantCulture)).ToArray();
            // This stub reads a Color only from comma-separated floats, with alpha defaulting to 1
            // when only three are given. A hex colour as BepInEx writes it fails float.Parse here,
            // and the value is logged and left unchanged.
            if (t == typeof(Color)) { var f = F(); return new Color(f[0], f[1], f[2], f.Length > 3 ? f[3] : 1f); }
            if (t == typeof(Vector2)) { var f = F(); return new Vector2(f[0], f[1]); }
            if (t == typeof(Vector3)) { var f = F(); return new Vector3(f[0], f[1], f[2]); }
            return Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>A main key with modifier keys held, read from the engine's Input.</summary>
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        readonly KeyCode[] m_AllKeys;
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            if (mainKey == KeyCode.None && modifiers != null && modifiers.Any(m => m != KeyCode.None))
                throw new ArgumentException("Can't set a modifier without a main key");
            m_AllKeys = new[] { mainKey }.Concat((modifiers ?? Array.Empty<KeyCode>()).Where(m => m != KeyCode.None && m != mainKey).Distinct().OrderBy(m => m)).ToArray();
        }
        public KeyCode MainKey => m_AllKeys != null && m_AllKeys.Length > 0 ? m_AllKeys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => m_AllKeys?.Skip(1) ?? Enumerable.Empty<KeyCode>();

        /// <summary>
        /// This stub checks only that the shortcut's own modifiers are held. BepInEx also requires
        /// that no other modifier key outside the shortcut is held, so Ctrl+Shift+K does not match
        /// a Ctrl+K shortcut there, but does here.
        /// </summary>
        bool ModifiersHeld() => Modifiers.All(Input.GetKey);
        /// <summary>The main key went down this frame with every modifier held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld();
        /// <summary>The main key and every modifier are held.</summary>
        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && ModifiersHeld();
        /// <summary>The main key went up this frame with every modifier held.</summary>
        public bool IsUp() => MainKey != KeyCode.None && Input.GetKeyUp(MainKey) && ModifiersHeld();

        public string Serialize() => MainKey == KeyCode.None ? "None" : string.Join(" + ", m_AllKeys.Select(k => k.ToString()));
        public static KeyboardShortcut Deserialize(string str)
        {
            try
            {
                var keys = (str ?? "").Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s, true)).ToArray();
                return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("[config] Failed to read keyboard shortcut \"" + str + "\": " + e.Message);
                return Empty;
            }
        }
        public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", m_AllKeys.Select(k => k.ToString()));
        public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        public override bool Equals(object obj) => obj is KeyboardShortcut k && Equals(k);
        public override int GetHashCode() => MainKey == KeyCode.None ? 0 : m_AllKeys.Aggregate(17, (h, k) => h * 31 + (int)k);
        public static bool operator ==(KeyboardShortcut a, KeyboardShortcut b) => a.Equals(b);
        public static bool operator !=(KeyboardShortcut a, KeyboardShortcut b) => !a.Equals(b);
    }
}
