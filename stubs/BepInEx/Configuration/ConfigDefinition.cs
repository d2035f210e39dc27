// Stand-in for BepInEx's ConfigDefinition: the section and key that name a setting.
using System;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            // Only null is refused here; BepInEx also refuses a section or key with characters
            // that a .cfg line cannot hold.
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public string Section { get; }

        public string Key { get; }

        public bool Equals(ConfigDefinition other)
        {
            return other != null && Section == other.Section && Key == other.Key;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ConfigDefinition);
        }

        public override int GetHashCode()
        {
            return Section.GetHashCode() * 31 + Key.GetHashCode();
        }

        public override string ToString()
        {
            return Section + "." + Key;
        }
    }
}
