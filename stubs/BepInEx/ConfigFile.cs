// Stand-in for BepInEx's ConfigFile: binds entries and reads/writes the plugin's .cfg file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        private readonly object _lock = new object();
        private readonly BepInPlugin _owner;
        private readonly OrderedDictionary<ConfigDefinition, ConfigEntryBase> _entries = new OrderedDictionary<ConfigDefinition, ConfigEntryBase>();
        // Keys read from the file that nothing has bound yet; written back unchanged on Save.
        private readonly OrderedDictionary<ConfigDefinition, string> _orphans = new OrderedDictionary<ConfigDefinition, string>();
        private bool _reloading;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null)
        {
            if (!ConfigValueText.Supports(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system");
            var definition = new ConfigDefinition(section, key);
            lock (_lock)
            {
                if (_entries.TryGetValue(definition, out ConfigEntryBase existing))
                    return existing as ConfigEntry<T> ?? throw new ArgumentException(
                        "Setting " + definition + " is already bound with type " + existing.SettingType.Name);
                var entry = new ConfigEntry<T>(this, definition, defaultValue, description);
                if (_orphans.Remove(definition, out string saved)) entry.Load(saved, false);
                _entries.Add(definition, entry);
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        /// <summary>Drops the entry (bound or still unbound) so that Save no longer writes it.</summary>
        public bool Remove(ConfigDefinition key)
        {
            lock (_lock)
            {
                bool bound = _entries.Remove(key);
                bool orphan = _orphans.Remove(key);
                return bound || orphan;
            }
        }

        /// <summary>
        /// After reading the file this stub raises no event; BepInEx raises its ConfigReloaded
        /// event once a reload finishes.
        /// </summary>
        public void Reload()
        {
            lock (_lock)
            {
                _orphans.Clear();
                if (!File.Exists(ConfigFilePath)) return;
                string section = "";
                _reloading = true;
                try
                {
                    foreach (string raw in File.ReadAllLines(ConfigFilePath))
                    {
                        string line = raw.Trim();
                        if (line.Length == 0 || line[0] == '#') continue;
                        if (line[0] == '[' && line[line.Length - 1] == ']') { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                        int equals = line.IndexOf('=');
                        if (equals <= 0) continue;
                        var definition = new ConfigDefinition(section, line.Substring(0, equals));
                        string value = line.Substring(equals + 1).Trim();
                        if (_entries.TryGetValue(definition, out ConfigEntryBase entry)) entry.Load(value, true);
                        else _orphans[definition] = value;
                    }
                }
                finally { _reloading = false; }
            }
        }

        public void Save()
        {
            lock (_lock)
            {
                string nl = Environment.NewLine;
                var text = new StringBuilder();
                if (_owner != null)
                {
                    text.Append("## Settings file was created by plugin ").Append(_owner.Name).Append(" v").Append(_owner.Version).Append(nl);
                    text.Append("## Plugin GUID: ").Append(_owner.GUID).Append(nl).Append(nl);
                }
                var sections = _entries.Keys.Select(d => d.Section).Concat(_orphans.Keys.Select(d => d.Section))
                    .Distinct().OrderBy(s => s, StringComparer.Ordinal);
                foreach (string section in sections)
                {
                    text.Append('[').Append(section).Append(']').Append(nl).Append(nl);
                    foreach (var pair in _entries.Where(p => p.Key.Section == section))
                    {
                        pair.Value.WriteDescription(text);
                        text.Append(pair.Key.Key).Append(" = ").Append(pair.Value.GetSerializedValue()).Append(nl).Append(nl);
                    }
                    foreach (var pair in _orphans.Where(p => p.Key.Section == section))
                        text.Append(pair.Key.Key).Append(" = ").Append(pair.Value).Append(nl).Append(nl);
                }
                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
            }
        }

        /// <summary>
        /// A change here only leads to a save; the BepInEx ConfigFile also raises its own
        /// SettingChanged event naming the changed entry, which this stub has no counterpart for.
        /// </summary>
        internal void OnEntryChanged()
        {
            if (SaveOnConfigSet && !_reloading) Save();
        }

        internal static void Warn(string message) => Log.LogWarning(message);
    }
}
