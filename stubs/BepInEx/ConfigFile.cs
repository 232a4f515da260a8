// Stand-in for BepInEx's config file (BepInEx.Configuration.ConfigFile, ConfigDefinition,
// ConfigDescription): entries bound by section and key, kept in a BepInEx-style .cfg text file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly Dictionary<(string, string), ConfigEntryBase> _entries = new Dictionary<(string, string), ConfigEntryBase>();
        // Values read from the file whose entries are not bound (yet); kept, and written back.
        readonly Dictionary<(string, string), string> _unbound = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Read();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        // A value already in the file wins over the default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigEntryBase had;
            if (_entries.TryGetValue((section, key), out had)) return (ConfigEntry<T>)had;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            _entries[(section, key)] = entry;
            string text;
            if (_unbound.Remove((section, key), out text)) entry.SetSerializedValue(text);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        internal void Changed()
        {
            if (SaveOnConfigSet) Save();
        }

        void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _unbound[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public void Save()
        {
            var keys = new List<(string, string)>(_entries.Keys);
            keys.AddRange(_unbound.Keys);
            keys.Sort((a, b) => a.Item1 != b.Item1 ? string.CompareOrdinal(a.Item1, b.Item1) : string.CompareOrdinal(a.Item2, b.Item2));
            var text = new StringBuilder();
            string section = null;
            foreach (var at in keys)
            {
                if (at.Item1 != section) { section = at.Item1; text.Append('[').Append(section).Append("]\n\n"); }
                ConfigEntryBase e;
                string value;
                if (_entries.TryGetValue(at, out e))
                {
                    foreach (string line in e.Description.Description.Split('\n'))
                        if (line.Length > 0) text.Append("## ").Append(line).Append('\n');
                    text.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    text.Append("# Default value: ").Append(TomlTypeConverter.ConvertToString(e.DefaultValue, e.SettingType)).Append('\n');
                    if (e.Description.AcceptableValues != null) text.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    value = e.GetSerializedValue();
                }
                else value = _unbound[at];
                text.Append(at.Item2).Append(" = ").Append(value).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    public sealed class ConfigDefinition
    {
        /// <summary>
        /// Section and key are taken as given, where BepInEx throws an ArgumentException for
        /// characters it cannot write to the file, such as '=', '[', ']', quotes, a backslash, a
        /// tab or a line break.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            // A null description becomes empty text here, where BepInEx throws an
            // ArgumentNullException.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }
}
