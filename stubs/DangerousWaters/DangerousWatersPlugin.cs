// Stand-in for the Dangerous Waters mod's plugin class: loaded by BepInEx beside GalroLin, which finds its types by name.
using BepInEx;
using BepInEx.Logging;

namespace DangerousWaters
{
    [BepInPlugin(Guid, "Dangerous Waters", Version)]
    public class DangerousWatersPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.brinley.dangerouswaters";
        public const string Version = "1.0.0";

        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            Logger.LogInfo("Dangerous Waters " + Version + ": pirates sail these waters.");
        }
    }
}
