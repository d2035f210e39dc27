// Stand-in for BepInEx's ConfigEntryBase: one setting of a config file, untyped, and its value read from text as a .cfg line holds it.
using System;
using System.Globalization;
using UnityEngine;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            // Any setting type is taken; BepInEx throws here for a type that its text converter
            // cannot read or write.
            SettingType = settingType;
            Description = configDescription ?? new ConfigDescription("");
            if (Description.AcceptableValues != null && Description.AcceptableValues.ValueType != settingType)
            {
                throw new ArgumentException("The acceptable values of " + definition + " are not of its type " + settingType.Name + ".");
            }
            DefaultValue = defaultValue;
        }

        public ConfigFile ConfigFile { get; }

        public ConfigDefinition Definition { get; }

        public ConfigDescription Description { get; }

        public Type SettingType { get; }

        public object DefaultValue { get; }

        public abstract object BoxedValue { get; set; }

        /// <summary>Sets the value from its text in a .cfg file: true/false, numbers, text, enum names,
        /// a colour as hex (#RRGGBB or #RRGGBBAA) or "r g b a" (0 to 1), a shortcut as "H + LeftAlt".</summary>
        public void SetSerializedValue(string value)
        {
            // Text that cannot be read throws here; BepInEx logs a warning, ignores the value and
            // keeps the old one.
            BoxedValue = Parse(value ?? "", SettingType);
        }

        private static object Parse(string text, Type type)
        {
            text = text.Trim();
            if (type == typeof(string))
            {
                return text;
            }
            if (type == typeof(bool))
            {
                return bool.Parse(text);
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, text, true);
            }
            if (type == typeof(Color))
            {
                return ParseColor(text);
            }
            if (type == typeof(KeyboardShortcut))
            {
                return KeyboardShortcut.Deserialize(text);
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private static Color ParseColor(string text)
        {
            string[] parts = text.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 3)
            {
                float[] c = new float[] { 0f, 0f, 0f, 1f };
                for (int i = 0; i < parts.Length && i < 4; i++)
                {
                    c[i] = float.Parse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture);
                }
                return new Color(c[0], c[1], c[2], c[3]);
            }
            string hex = text.Trim('#', ' ');
            if (hex.Length != 6 && hex.Length != 8)
            {
                throw new FormatException("'" + text + "' is not a colour: write #RRGGBB, #RRGGBBAA or r g b a.");
            }
            Func<int, float> channel = at => int.Parse(hex.Substring(at, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture) / 255f;
            return new Color(channel(0), channel(2), channel(4), hex.Length == 8 ? channel(6) : 1f);
        }
    }
}
