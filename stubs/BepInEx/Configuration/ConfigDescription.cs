// Stand-in for BepInEx's ConfigDescription: a setting's help text and the values it accepts.
namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            // A null description becomes empty here; BepInEx itself throws ArgumentNullException.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }

        public AcceptableValueBase AcceptableValues { get; }
    }
}
