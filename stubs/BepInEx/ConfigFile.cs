// Stand-in for the BepInEx loader's config system (BepInEx.Configuration): entries bound to a
// plain-text .cfg file that the user can edit and the plug-in can reload. Not the loader; just
// enough for the plug-in to run.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        // Bound entries in bind order, and the same entries by section + key.
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _byDefinition = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file that no entry has claimed yet, in file order.
        private List<KeyValuePair<ConfigDefinition, string>> _orphans;

        public string ConfigFilePath { get; private set; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            _orphans = ReadFile();
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        // The first bind of a section + key takes the file's value if it has one, then writes the
        // file so every bound setting appears in it; later binds return the same entry.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigDefinition def = new ConfigDefinition(section, key);
            ConfigEntryBase found;
            if (_byDefinition.TryGetValue(def, out found)) return (ConfigEntry<T>)found;

            ConfigEntry<T> entry = new ConfigEntry<T>(def, defaultValue, configDescription);
            int i = IndexOf(_orphans, def);
            if (i >= 0)
            {
                entry.SetSerializedValue(_orphans[i].Value);
                _orphans.RemoveAt(i);
            }
            _entries.Add(entry);
            _byDefinition.Add(def, entry);
            Save();
            return entry;
        }

        // Reads the file again; each bound entry found there takes its value (raising
        // SettingChanged when it changes); the rest of the file is kept as orphans.
        public void Reload()
        {
            List<KeyValuePair<ConfigDefinition, string>> values = ReadFile();
            int count = _entries.Count;
            for (int e = 0; e < count; e++)
            {
                int i = IndexOf(values, _entries[e].Definition);
                if (i < 0) continue;
                string text = values[i].Value;
                values.RemoveAt(i);
                _entries[e].SetSerializedValue(text);
            }
            _orphans = values;
        }

        // Sections sorted by ordinal name; bound entries in bind order, then unclaimed file values.
        public void Save()
        {
            List<string> sections = new List<string>();
            foreach (ConfigEntryBase e in _entries)
                if (!sections.Contains(e.Definition.Section)) sections.Add(e.Definition.Section);
            foreach (KeyValuePair<ConfigDefinition, string> o in _orphans)
                if (!sections.Contains(o.Key.Section)) sections.Add(o.Key.Section);
            sections.Sort(StringComparer.Ordinal);

            StringBuilder sb = new StringBuilder();
            foreach (string section in sections)
            {
                sb.AppendLine("[" + section + "]");
                sb.AppendLine();
                foreach (ConfigEntryBase e in _entries)
                    if (e.Definition.Section == section) e.WriteTo(sb);
                foreach (KeyValuePair<ConfigDefinition, string> o in _orphans)
                {
                    if (o.Key.Section != section) continue;
                    sb.AppendLine(o.Key.Key + " = " + o.Value);
                    sb.AppendLine();
                }
            }

            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        // "[section]" starts a section, "key = value" is a value, "#" lines are comments; a key
        // given twice keeps its last value. A missing file reads as empty.
        private List<KeyValuePair<ConfigDefinition, string>> ReadFile()
        {
            List<KeyValuePair<ConfigDefinition, string>> list = new List<KeyValuePair<ConfigDefinition, string>>();
            if (!File.Exists(ConfigFilePath)) return list;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                if (line[0] == '[' && line[line.Length - 1] == ']')
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                ConfigDefinition def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                int old = IndexOf(list, def);
                if (old >= 0) list.RemoveAt(old);
                list.Add(new KeyValuePair<ConfigDefinition, string>(def, line.Substring(eq + 1).Trim()));
            }
            return list;
        }

        private static int IndexOf(List<KeyValuePair<ConfigDefinition, string>> list, ConfigDefinition def)
        {
            for (int i = 0; i < list.Count; i++)
                if (list[i].Key.Equals(def)) return i;
            return -1;
        }
    }

    public sealed class ConfigDefinition
    {
        public string Section { get; private set; }
        public string Key { get; private set; }

        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public override bool Equals(object obj)
        {
            ConfigDefinition other = obj as ConfigDefinition;
            return other != null && other.Section == Section && other.Key == Key;
        }

        public override int GetHashCode()
        {
            return Section.GetHashCode() ^ Key.GetHashCode();
        }

        public override string ToString()
        {
            return Section + "." + Key;
        }
    }

    public class ConfigDescription
    {
        public string Description { get; private set; }
        public AcceptableValueBase AcceptableValues { get; private set; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    // The untyped part of an entry: what the file needs to write and read it.
    public abstract class ConfigEntryBase
    {
        private readonly object _defaultBoxed;

        public ConfigDefinition Definition { get; private set; }
        public ConfigDescription Description { get; private set; }
        public Type SettingType { get; private set; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            Definition = definition;
            SettingType = settingType;
            Description = description ?? new ConfigDescription("");
            _defaultBoxed = defaultValue;
        }

        // Text that does not parse as the setting's type leaves the value as it is.
        internal void SetSerializedValue(string text)
        {
            object value;
            if (ValueText.TryParse(text, SettingType, out value)) BoxedValue = value;
        }

        internal void WriteTo(StringBuilder sb)
        {
            string desc = Description.Description;
            if (!string.IsNullOrEmpty(desc))
                sb.AppendLine("## " + desc.Replace("\r\n", "\n").Replace("\n", Environment.NewLine + "## "));
            sb.AppendLine("# Setting type: " + SettingType.Name);
            sb.AppendLine("# Default value: " + ValueText.Format(_defaultBoxed));
            if (Description.AcceptableValues != null)
                sb.AppendLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum)
                sb.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
            sb.AppendLine(Definition.Key + " = " + ValueText.Format(BoxedValue));
            sb.AppendLine();
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(definition, typeof(T), defaultValue, description)
        {
            _value = defaultValue;
        }

        // A set goes through the acceptable-value clamp; SettingChanged fires only on a change.
        public T Value
        {
            get { return _value; }
            set
            {
                AcceptableValueBase acceptable = Description.AcceptableValues;
                T v = acceptable != null ? (T)acceptable.Clamp(value) : value;
                if (Equals(v, _value)) return;
                _value = v;
                EventHandler handler = SettingChanged;
                if (handler != null) handler(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get { return _value; }
            set { Value = (T)value; }
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);

        // The comment line written above the entry in the file.
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; private set; }
        public T MaxValue { get; private set; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + ValueText.Format(MinValue) + " to " + ValueText.Format(MaxValue);
        }
    }

    // Values as file text, in the invariant culture.
    internal static class ValueText
    {
        public static string Format(object value)
        {
            if (value is bool) return (bool)value ? "true" : "false";
            if (value is float) return ((float)value).ToString("R", CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            try
            {
                if (type.IsEnum)
                {
                    value = Enum.Parse(type, text.Trim(), true);
                    return Enum.IsDefined(type, value);
                }
                value = Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
