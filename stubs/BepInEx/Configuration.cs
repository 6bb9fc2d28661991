// Stand-in for BepInEx.Configuration: ConfigFile and ConfigEntry<T>, kept as "[Section]" / "Key = Value" lines in
// BepInEx/config/<guid>.cfg (read when the file is opened, rewritten whenever a value changes).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; protected set; }
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public string Description { get; protected set; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);

        public void SetSerializedValue(string text)
        {
            try
            {
                object v = SettingType.IsEnum ? Enum.Parse(SettingType, text.Trim(), true)
                    : TypeDescriptor.GetConverter(SettingType).ConvertFromInvariantString(text.Trim());
                BoxedValue = v;
            }
            catch (Exception) { }   // a value the type can't read keeps the default, as BepInEx does
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        public T DefaultValue { get; }
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
        {
            ConfigFile = file; Section = section; Key = key; Description = description;
            DefaultValue = defaultValue;
            value = defaultValue;
        }

        public T Value
        {
            get => value;
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override Type SettingType => typeof(T);

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public class ConfigFile
    {
        readonly Dictionary<string, ConfigEntryBase> entries = new Dictionary<string, ConfigEntryBase>();
        readonly Dictionary<string, string> orphans = new Dictionary<string, string>();
        bool loading;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            Reload();
            if (saveOnInit) Save();
        }

        static string Id(string section, string key) => section + "\n" + key;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            if (entries.TryGetValue(Id(section, key), out ConfigEntryBase old)) return (ConfigEntry<T>)old;
            var e = new ConfigEntry<T>(this, section, key, defaultValue, description);
            entries[Id(section, key)] = e;
            if (orphans.TryGetValue(Id(section, key), out string text))
            {
                loading = true;
                e.SetSerializedValue(text);
                loading = false;
                orphans.Remove(Id(section, key));
            }
            Save();
            return e;
        }

        public void Reload()
        {
            orphans.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string key = line.Substring(0, eq).Trim(), text = line.Substring(eq + 1).Trim();
                if (entries.TryGetValue(Id(section, key), out ConfigEntryBase e))
                {
                    loading = true;
                    e.SetSerializedValue(text);
                    loading = false;
                }
                else orphans[Id(section, key)] = text;
            }
        }

        public void Save()
        {
            // This stub returns without writing whenever SaveOnConfigSet is false, even when Save
            // is called directly. BepInEx's own ConfigFile.Save always writes the file.
            if (loading || !SaveOnConfigSet) return;
            var bySection = new SortedDictionary<string, List<ConfigEntryBase>>(StringComparer.Ordinal);
            foreach (ConfigEntryBase e in entries.Values)
            {
                if (!bySection.TryGetValue(e.Section, out var list)) bySection[e.Section] = list = new List<ConfigEntryBase>();
                list.Add(e);
            }
            var sb = new StringBuilder();
            foreach (var pair in bySection)
            {
                sb.Append('[').Append(pair.Key).Append("]\n\n");
                foreach (ConfigEntryBase e in pair.Value)
                {
                    if (!string.IsNullOrEmpty(e.Description)) sb.Append("## ").Append(e.Description).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
