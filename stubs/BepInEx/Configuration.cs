// Stand-in for BepInEx.Configuration: ConfigFile writing <GUID>.cfg with sections, descriptions and defaults and reading the user's values back.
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
    /// There is no check on the section or key here. BepInEx's ConfigDefinition throws on a null
    /// value and on characters such as =, [, ], quotes, backslash, tab or newline.
    /// </summary>
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section ?? "").GetHashCode() * 397 ^ (Key ?? "").GetHashCode();
        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !(a == b);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");

        /// <summary>
        /// This stub drops the tags and turns a null description into an empty one. BepInEx keeps
        /// the tags in ConfigDescription.Tags and throws ArgumentNullException on a null
        /// description.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type valueType) => ValueType = valueType;
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public virtual T MinValue { get; }
        public virtual T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            // Equal bounds are accepted here. BepInEx throws unless minValue is strictly lower
            // than maxValue, and it also throws on null bounds.
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("minValue must be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() => "# Acceptable value range: From "
            + TomlTypeConverter.ConvertToString(MinValue, typeof(T)) + " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
    }

    public class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = description ?? ConfigDescription.Empty;
            DefaultValue = defaultValue;
        }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
            }
            catch (Exception e)
            {
                Logging.Logger.Log(Logging.LogLevel.Warning, $"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
            }
        }

        protected T ClampValue<T>(T value)
        {
            if (Description.AcceptableValues != null) return (T)Description.AcceptableValues.Clamp(value);
            return value;
        }

        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);

        public void WriteDescription(StreamWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                foreach (var line in Description.Description.Replace("\r", "").Split('\n')) writer.WriteLine("## " + line);
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null) writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum)
            {
                writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
                if (SettingType.IsDefined(typeof(FlagsAttribute), false))
                    writer.WriteLine("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)");
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T typedValue;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            typedValue = ClampValue(defaultValue);
            configFile.SettingChanged += (sender, args) =>
            {
                if (args.ChangedSetting == this) SettingChanged?.Invoke(sender, args);
            };
        }

        public T Value
        {
            get => typedValue;
            set
            {
                value = ClampValue(value);
                if (Equals(typedValue, value)) return;
                typedValue = value;
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public class ConfigFile : IDictionary<ConfigDefinition, ConfigEntryBase>
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> orphaned = new Dictionary<ConfigDefinition, string>();
        readonly object ioLock = new object();
        readonly BepInPlugin ownerMetadata;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public bool GenerateSettingDescriptions { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;

        public static ConfigFile CoreConfig { get; } = new ConfigFile(Paths.BepInExConfigPath, false);

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            this.ownerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
            lock (ioLock)
            {
                if (entries.TryGetValue(configDefinition, out var existing))
                    return (ConfigEntry<T>)existing;
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                entries[configDefinition] = entry;
                if (orphaned.TryGetValue(configDefinition, out var saved))
                {
                    entry.SetSerializedValue(saved);
                    orphaned.Remove(configDefinition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public void Reload()
        {
            lock (ioLock)
            {
                orphaned.Clear();
                string section = "";
                foreach (var raw in File.ReadAllLines(ConfigFilePath))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2);
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    var value = line.Substring(eq + 1).Trim();
                    if (entries.TryGetValue(def, out var entry)) entry.SetSerializedValue(value);
                    else orphaned[def] = value;
                }
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        public void Save()
        {
            lock (ioLock)
            {
                var dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                using (var writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(true)))
                {
                    if (ownerMetadata != null)
                    {
                        writer.WriteLine($"## Settings file was created by plugin {ownerMetadata.Name} v{ownerMetadata.Version}");
                        writer.WriteLine($"## Plugin GUID: {ownerMetadata.GUID}");
                        writer.WriteLine();
                    }
                    var all = entries.Select(e => (def: e.Key, entry: e.Value, value: (string)null))
                        .Concat(orphaned.Select(o => (def: o.Key, entry: (ConfigEntryBase)null, value: o.Value)));
                    foreach (var group in all.GroupBy(x => x.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                    {
                        writer.WriteLine("[" + group.Key + "]");
                        foreach (var item in group.OrderBy(x => x.def.Key, StringComparer.Ordinal))
                        {
                            writer.WriteLine();
                            if (item.entry != null && GenerateSettingDescriptions) item.entry.WriteDescription(writer);
                            writer.WriteLine(item.def.Key + " = " + (item.entry != null ? item.entry.GetSerializedValue() : item.value));
                        }
                        writer.WriteLine();
                    }
                }
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
            if (SaveOnConfigSet) Save();
        }

        public ConfigEntryBase this[ConfigDefinition key]
        {
            get { lock (ioLock) return entries[key]; }
            set => throw new InvalidOperationException("Entries are added with Bind");
        }

        public ConfigEntryBase this[string section, string key] => this[new ConfigDefinition(section, key)];

        public ICollection<ConfigDefinition> Keys { get { lock (ioLock) return entries.Keys.ToList(); } }
        public ICollection<ConfigEntryBase> Values { get { lock (ioLock) return entries.Values.ToList(); } }
        public int Count { get { lock (ioLock) return entries.Count; } }
        public bool IsReadOnly => false;
        public bool ContainsKey(ConfigDefinition key) { lock (ioLock) return entries.ContainsKey(key); }
        public bool TryGetValue(ConfigDefinition key, out ConfigEntryBase value) { lock (ioLock) return entries.TryGetValue(key, out value); }
        public bool Remove(ConfigDefinition key) { lock (ioLock) return entries.Remove(key); }
        public void Clear() { lock (ioLock) entries.Clear(); }
        public void Add(ConfigDefinition key, ConfigEntryBase value) => throw new InvalidOperationException("Entries are added with Bind");
        public void Add(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) => Add(item.Key, item.Value);
        public bool Contains(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) { lock (ioLock) return ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)entries).Contains(item); }
        public bool Remove(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) { lock (ioLock) return ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)entries).Remove(item); }
        public void CopyTo(KeyValuePair<ConfigDefinition, ConfigEntryBase>[] array, int arrayIndex) { lock (ioLock) ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)entries).CopyTo(array, arrayIndex); }
        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() { lock (ioLock) return entries.ToList().GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();
        readonly KeyCode[] allKeys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            if (mainKey == KeyCode.None && modifiers != null && modifiers.Length > 0)
                throw new ArgumentException("Cannot set modifiers without a main key");
            allKeys = new[] { mainKey }.Concat((modifiers ?? new KeyCode[0]).Where(k => k != KeyCode.None && k != mainKey).Distinct().OrderBy(k => (int)k)).ToArray();
        }

        KeyboardShortcut(KeyCode[] keys) => allKeys = keys;

        public KeyCode MainKey => allKeys != null && allKeys.Length > 0 ? allKeys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => allKeys == null ? Enumerable.Empty<KeyCode>() : allKeys.Skip(1);

        public string Serialize() => allKeys == null || allKeys.Length == 0 ? "None" : string.Join(" + ", allKeys.Select(k => k.ToString()));

        public static KeyboardShortcut Deserialize(string str)
        {
            try
            {
                var keys = str.Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s, true)).ToArray();
                return keys.Length == 0 || keys[0] == KeyCode.None ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            }
            catch (Exception)
            {
                // Unparseable text silently gives Empty in this stub; BepInEx logs an error first.
                return Empty;
            }
        }

        public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", allKeys.Select(k => k.ToString()));

        public override bool Equals(object obj) => obj is KeyboardShortcut other && MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        public override int GetHashCode() => MainKey == KeyCode.None ? 0 : allKeys.Aggregate(17, (h, k) => h * 31 + (int)k);
    }

    public class TypeConverter
    {
        public Func<object, Type, string> ConvertToString { get; set; }
        public Func<string, Type, object> ConvertToObject { get; set; }
    }

    public static class TomlTypeConverter
    {
        static readonly Dictionary<Type, TypeConverter> converters = new Dictionary<Type, TypeConverter>();
        static readonly CultureInfo inv = CultureInfo.InvariantCulture;

        static TomlTypeConverter()
        {
            AddConverter(typeof(string), new TypeConverter { ConvertToString = (o, t) => Escape((string)o), ConvertToObject = (s, t) => Unescape(s) });
            AddConverter(typeof(bool), new TypeConverter { ConvertToString = (o, t) => ((bool)o).ToString().ToLowerInvariant(), ConvertToObject = (s, t) => bool.Parse(s) });
            foreach (var type in new[] { typeof(byte), typeof(sbyte), typeof(short), typeof(ushort), typeof(int), typeof(uint), typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal) })
            {
                var numberType = type;
                AddConverter(numberType, new TypeConverter
                {
                    ConvertToString = (o, t) => ((IFormattable)o).ToString(null, inv),
                    ConvertToObject = (s, t) => Convert.ChangeType(s, numberType, inv),
                });
            }
            AddConverter(typeof(Enum), new TypeConverter
            {
                ConvertToString = (o, t) => o.ToString(),
                ConvertToObject = (s, t) => Enum.Parse(t, s, true),
            });
            AddConverter(typeof(KeyboardShortcut), new TypeConverter
            {
                ConvertToString = (o, t) => ((KeyboardShortcut)o).Serialize(),
                ConvertToObject = (s, t) => KeyboardShortcut.Deserialize(s),
            });
            AddConverter(typeof(Color), new TypeConverter
            {
                ConvertToString = (o, t) =>
                {
                    var c = (Color)o;
                    int B(float f) => (int)Math.Round(Math.Max(0f, Math.Min(1f, f)) * 255f);
                    return $"{B(c.r):X2}{B(c.g):X2}{B(c.b):X2}{B(c.a):X2}";
                },
                ConvertToObject = (s, t) =>
                {
                    s = s.Trim().TrimStart('#');
                    float P(int i) => i + 2 <= s.Length ? int.Parse(s.Substring(i, 2), NumberStyles.HexNumber) / 255f : 1f;
                    return new Color(P(0), P(2), P(4), P(6));
                },
            });
            AddConverter(typeof(Vector2), new TypeConverter
            {
                ConvertToString = (o, t) => { var v = (Vector2)o; return Json(("x", v.x), ("y", v.y)); },
                ConvertToObject = (s, t) => { var f = ParseJson(s); return new Vector2(Get(f, "x"), Get(f, "y")); },
            });
            AddConverter(typeof(Vector3), new TypeConverter
            {
                ConvertToString = (o, t) => { var v = (Vector3)o; return Json(("x", v.x), ("y", v.y), ("z", v.z)); },
                ConvertToObject = (s, t) => { var f = ParseJson(s); return new Vector3(Get(f, "x"), Get(f, "y"), Get(f, "z")); },
            });
            AddConverter(typeof(Vector4), new TypeConverter
            {
                ConvertToString = (o, t) => { var v = (Vector4)o; return Json(("x", v.x), ("y", v.y), ("z", v.z), ("w", v.w)); },
                ConvertToObject = (s, t) => { var f = ParseJson(s); return new Vector4(Get(f, "x"), Get(f, "y"), Get(f, "z"), Get(f, "w")); },
            });
            AddConverter(typeof(Quaternion), new TypeConverter
            {
                ConvertToString = (o, t) => { var v = (Quaternion)o; return Json(("x", v.x), ("y", v.y), ("z", v.z), ("w", v.w)); },
                ConvertToObject = (s, t) => { var f = ParseJson(s); return new Quaternion(Get(f, "x"), Get(f, "y"), Get(f, "z"), Get(f, "w")); },
            });
        }

        static string Json(params (string name, float value)[] fields)
            => "{" + string.Join(",", fields.Select(f => "\"" + f.name + "\":" + f.value.ToString("R", inv))) + "}";

        static Dictionary<string, float> ParseJson(string s)
        {
            var result = new Dictionary<string, float>();
            foreach (var part in s.Trim().TrimStart('{').TrimEnd('}').Split(','))
            {
                var kv = part.Split(':');
                if (kv.Length == 2) result[kv[0].Trim().Trim('"')] = float.Parse(kv[1].Trim(), inv);
            }
            return result;
        }

        static float Get(Dictionary<string, float> fields, string name) => fields.TryGetValue(name, out var v) ? v : 0f;

        static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("\\", @"\\").Replace("\n", @"\n").Replace("\r", @"\r").Replace("\t", @"\t").Replace("\"", "\\\"");
        }

        static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                sb.Append(n switch { 'n' => '\n', 'r' => '\r', 't' => '\t', _ => n });
            }
            return sb.ToString();
        }

        public static bool AddConverter(Type type, TypeConverter converter)
        {
            if (converters.ContainsKey(type)) return false;
            converters[type] = converter;
            return true;
        }

        public static TypeConverter GetConverter(Type valueType)
        {
            if (valueType.IsEnum) return converters[typeof(Enum)];
            converters.TryGetValue(valueType, out var c);
            return c;
        }

        public static bool CanConvert(Type type) => GetConverter(type) != null;

        public static string ConvertToString(object value, Type valueType)
        {
            var c = GetConverter(valueType) ?? throw new InvalidOperationException("Cannot convert from type " + valueType);
            return c.ConvertToString(value, valueType);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            var c = GetConverter(valueType) ?? throw new InvalidOperationException("Cannot convert to type " + valueType.Name);
            return c.ConvertToObject(value, valueType);
        }
    }
}
