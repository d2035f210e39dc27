// Stand-in for BepInEx's ConfigEntry<T>: a typed setting that keeps to its acceptable values and tells when it changes.
using System;
using System.Collections.Generic;

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _typedValue = Clamp(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get
            {
                return _typedValue;
            }
            set
            {
                T clamped = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(clamped, _typedValue))
                {
                    return;
                }
                _typedValue = clamped;
                // Only the entry's own event is raised; BepInEx also raises the config file's
                // SettingChanged and, by default, saves the file.
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get
            {
                return Value;
            }
            set
            {
                Value = (T)value;
            }
        }

        private T Clamp(T value)
        {
            AcceptableValueBase acceptable = Description.AcceptableValues;
            return acceptable != null ? (T)acceptable.Clamp(value) : value;
        }
    }
}
