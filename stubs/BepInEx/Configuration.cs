// Stand-in for BepInEx.Configuration: a config file that binds entries, keeps unbound values and writes a real .cfg.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        /// <summary>
        /// Section and key take any text in this stub, unlike BepInEx, which throws an
        /// ArgumentException for names holding characters such as '=', newlines, quotes or square
        /// brackets.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public bool Equals(ConfigDefinition o) => o != null && o.Section == Section && o.Key == Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }

        public ConfigDescription(string description) => Description = description ?? "";
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition def, Type type, object defaultValue, ConfigDescription desc)
        {
            ConfigFile = file;
            Definition = def;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = desc ?? new ConfigDescription("");
        }

        public string GetSerializedValue() => Toml.ToText(BoxedValue, SettingType);

        public void SetSerializedValue(string text)
        {
            try { BoxedValue = Toml.FromText(text, SettingType); }
            catch (Exception e) { ConfigFile.Log("Config value of " + Definition + " could not be read (" + e.Message + "), default kept"); }
        }

        internal void WriteDescription(StreamWriter w)
        {
            if (Description.Description.Length > 0) w.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
            w.WriteLine("# Setting type: " + SettingType.Name);
            w.WriteLine("# Default value: " + Toml.ToText(DefaultValue, SettingType));
            // BepInEx writes one more line here for a Flags enum, saying that several values can
            // be given separated by commas; this stub writes only the list of names.
            if (SettingType.IsEnum) w.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T defaultValue, ConfigDescription desc)
            : base(file, def, typeof(T), defaultValue, desc)
        {
            _value = defaultValue;
        }

        public T Value
        {
            get => _value;
            set
            {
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

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file that no one has bound (yet): kept and written back.
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _owner;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public ICollection<ConfigDefinition> Keys { get { lock (_entries) return _entries.Keys.ToList(); } }
        public ConfigEntryBase this[ConfigDefinition key] { get { lock (_entries) return _entries[key]; } }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Read();
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Any T is accepted here and falls back to ToString and Convert.ChangeType; BepInEx's Bind
        /// throws an ArgumentException for a type that its TomlTypeConverter cannot convert.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var def = new ConfigDefinition(section, key);
            lock (_entries)
            {
                if (_entries.TryGetValue(def, out var old)) return (ConfigEntry<T>)old;
                var e = new ConfigEntry<T>(this, def, defaultValue, configDescription);
                _entries[def] = e;
                if (_orphans.TryGetValue(def, out var text))
                {
                    _orphans.Remove(def);
                    bool save = SaveOnConfigSet;
                    SaveOnConfigSet = false;
                    e.SetSerializedValue(text);
                    SaveOnConfigSet = save;
                }
            }
            if (SaveOnConfigSet) Save();
            return (ConfigEntry<T>)_entries[def];
        }

        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                _orphans[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public void Save()
        {
            lock (_entries)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                var all = _entries.Select(kv => (kv.Key, kv.Value, Text: kv.Value.GetSerializedValue()))
                    .Concat(_orphans.Select(kv => (kv.Key, (ConfigEntryBase)null, Text: kv.Value)));
                using (var w = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(true)))
                {
                    if (_owner != null)
                    {
                        w.WriteLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
                        w.WriteLine("## Plugin GUID: " + _owner.GUID);
                        w.WriteLine();
                    }
                    foreach (var section in all.GroupBy(x => x.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                    {
                        w.WriteLine("[" + section.Key + "]");
                        foreach (var x in section)
                        {
                            w.WriteLine();
                            x.Item2?.WriteDescription(w);
                            w.WriteLine(x.Key.Key + " = " + x.Text);
                        }
                        w.WriteLine();
                    }
                }
            }
        }

        internal void Log(string text) => Logging.Logger.CreateLogSource("Config").LogWarning(text);
    }

    /// <summary>How values are written in the file (BepInEx's TomlTypeConverter for the types used).</summary>
    internal static class Toml
    {
        public static string ToText(object v, Type t)
        {
            if (v == null) return "";
            if (t == typeof(string)) return Escape((string)v);
            if (t == typeof(bool)) return (bool)v ? "true" : "false";
            if (v is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return v.ToString();
        }

        public static object FromText(string s, Type t)
        {
            if (t == typeof(string)) return Unescape(s);
            if (t.IsEnum) return Enum.Parse(t, s, true);
            if (t == typeof(bool)) return bool.Parse(s);
            return Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
        }

        private static string Escape(string s)
            => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");

        private static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
                char c = s[++i];
                sb.Append(c == 'n' ? '\n' : c == 'r' ? '\r' : c == 't' ? '\t' : c);
            }
            return sb.ToString();
        }
    }
}
