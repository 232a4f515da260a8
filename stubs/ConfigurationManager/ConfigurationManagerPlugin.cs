// Stand-in for the ConfigurationManager mod (the F1 settings window): a plug-in whose
// DisplayingWindow says whether the window is open; the host's part opens and shuts it.
using BepInEx;

namespace ConfigurationManager
{
    [BepInPlugin("com.bepis.bepinex.configurationmanager", "Configuration Manager", "1.0.0")]
    public class ConfigurationManagerPlugin : BaseUnityPlugin
    {
        public bool DisplayingWindow { get; set; }
    }
}
