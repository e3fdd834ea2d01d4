// Stand-in for the BepInEx loader: a small working replacement, not BepInEx.
// A plug-in's settings, kept in one .cfg file: read back at start, written when a value changes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private static readonly ManualLogSource s_log = new ManualLogSource("BepInEx");
        private readonly Dictionary<string, ConfigEntryBase> m_entries = new Dictionary<string, ConfigEntryBase>();
        // Values read from the file, by "section\nkey", bound or not.
        private readonly Dictionary<string, string> m_read = new Dictionary<string, string>();
        private readonly BepInPlugin m_owner;
        private bool m_loading;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            m_owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Read();
            else if (saveOnInit) Save();
        }

        private static string Id(string section, string key) => section + "\n" + key;

        /// <summary>
        /// The entry of that section and key; binding it again returns the same entry.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (m_entries.TryGetValue(Id(section, key), out var old))
            {
                return old as ConfigEntry<T> ?? throw new ArgumentException("Setting " + section + "." + key + " is bound with another type.");
            }
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
            m_entries[Id(section, key)] = entry;
            if (m_read.TryGetValue(Id(section, key), out var text)) Load(entry, text);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>
        /// Reads the file again into the bound entries (raising no SettingChanged), then ConfigReloaded.
        /// </summary>
        public void Reload()
        {
            Read();
            foreach (var e in m_entries.Values)
            {
                if (m_read.TryGetValue(Id(e.Definition.Section, e.Definition.Key), out var text)) Load(e, text);
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        private void Load(ConfigEntryBase entry, string text)
        {
            m_loading = true;
            try
            {
                entry.SetSerializedValue(text);
            }
            catch (Exception ex)
            {
                s_log.LogWarning("Config value " + entry.Definition + " = \"" + text + "\" in " + ConfigFilePath + " is not valid, the default is kept: " + ex.Message);
            }
            finally
            {
                m_loading = false;
            }
        }

        private void Read()
        {
            m_read.Clear();
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (line.IndexOf('=') > 0) m_read[Id(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        /// <summary>
        /// Writes every bound entry, and values read from the file that nothing bound.
        /// </summary>
        public void Save()
        {
            var sb = new StringBuilder();
            if (m_owner != null) sb.Append("## Settings file was created by plugin " + m_owner.Name + " v" + m_owner.Version + "\n## Plugin GUID: " + m_owner.GUID + "\n");
            var ids = m_entries.Keys.Union(m_read.Keys).OrderBy(i => i, StringComparer.Ordinal);
            string section = null;
            foreach (var id in ids)
            {
                var parts = id.Split('\n');
                if (parts[0] != section) sb.Append("\n[" + (section = parts[0]) + "]\n");
                if (m_entries.TryGetValue(id, out var e))
                {
                    sb.Append("\n## " + e.Description.Description.Replace("\n", "\n## ") + "\n# Setting type: " + e.SettingType.Name
                        + "\n# Default value: " + ConfigEntryBase.Write(e.DefaultValue) + "\n" + parts[1] + " = " + e.GetSerializedValue() + "\n");
                }
                else sb.Append("\n" + parts[1] + " = " + m_read[id] + "\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        // False while a value is loaded from the file: then nothing is raised or saved.
        internal bool OnSettingChanged(ConfigEntryBase entry)
        {
            if (m_loading) return false;
            if (SaveOnConfigSet) Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs());
            return true;
        }
    }

    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }

        public ConfigDescription(string description)
        {
            Description = description ?? "";
        }
    }

    /// <summary>
    /// Carries no ChangedSetting, unlike BepInEx's event arguments, so a ConfigFile.SettingChanged
    /// handler here cannot tell which entry changed.
    /// </summary>
    public sealed class SettingChangedEventArgs : EventArgs
    {
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public string GetSerializedValue() => Write(BoxedValue);

        public void SetSerializedValue(string value)
        {
            BoxedValue = SettingType == typeof(string) ? value
                : SettingType.IsEnum ? Enum.Parse(SettingType, value, true)
                : SettingType == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(value)
                : Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture);
        }

        internal static string Write(object value) =>
            value is bool b ? (b ? "true" : "false")
            : value is KeyboardShortcut k ? k.Serialize()
            : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            m_value = defaultValue;
        }

        public T Value
        {
            get => m_value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(m_value, value)) return;
                m_value = value;
                if (ConfigFile.OnSettingChanged(this)) SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    /// <summary>
    /// A main key with modifier keys held. Saved as "Main + Mod1 + Mod2".
    /// </summary>
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();
        private readonly KeyCode[] m_modifiers;

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => m_modifiers ?? Array.Empty<KeyCode>();

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            m_modifiers = (modifiers ?? Array.Empty<KeyCode>()).Distinct().OrderBy(k => k).ToArray();
        }

        /// <summary>
        /// Only the listed modifiers must be held here, and other modifier keys held at the same
        /// time do not block it. BepInEx's KeyboardShortcut returns false when an unlisted modifier
        /// is down.
        /// </summary>
        public bool IsDown() => MainKey != default(KeyCode) && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        public string Serialize() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        /// <summary>
        /// Text that is not a KeyCode makes Enum.Parse throw here, and ConfigFile.Load catches that
        /// and keeps the default. BepInEx's Deserialize logs the error and returns Empty instead.
        /// </summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            var keys = text.Split('+').Select(s => s.Trim()).Where(s => s.Length > 0)
                .Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s, true)).ToArray();
            return keys.Length == 0 || keys[0] == default(KeyCode) ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        public override bool Equals(object obj) => obj is KeyboardShortcut k && Equals(k);
        public override int GetHashCode() => Modifiers.Aggregate((int)MainKey, (h, k) => h * 31 + (int)k);
        public override string ToString() => MainKey == default(KeyCode) ? "Not set" : Serialize();
    }
}
