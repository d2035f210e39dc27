// Stand-in for BepInEx's ConfigFile: a plugin's settings, bound, kept and found by section and key (held in memory, never written).
using System;
using System.Collections.Generic;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            // saveOnInit is ignored and no file is read or written; BepInEx loads an existing file
            // here and by default saves it as settings are bound or set.
            ConfigFilePath = configPath;
        }

        public string ConfigFilePath { get; }

        /// <summary>Every setting bound so far, in the order bound.</summary>
        public ICollection<ConfigDefinition> Keys
        {
            get { return _entries.Keys; }
        }

        public ConfigEntryBase this[string section, string key]
        {
            get { return _entries[new ConfigDefinition(section, key)]; }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigDefinition definition = new ConfigDefinition(section, key);
            ConfigEntryBase found;
            if (_entries.TryGetValue(definition, out found))
            {
                ConfigEntry<T> typed = found as ConfigEntry<T>;
                if (typed == null)
                {
                    throw new ArgumentException("The setting " + definition + " is bound already as " + found.SettingType.Name + ".");
                }
                return typed;
            }
            ConfigEntry<T> entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            _entries[definition] = entry;
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            ConfigEntryBase found;
            _entries.TryGetValue(new ConfigDefinition(section, key), out found);
            entry = found as ConfigEntry<T>;
            return entry != null;
        }
    }
}
