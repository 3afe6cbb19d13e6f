/*
 * Constants giving the plugin's identifier, display name and version string.
 */
namespace DispenserEverywhere
{
    public static class PluginInfo
    {
        public const string PLUGIN_GUID = "DSP-DispenserEverywhere";
        public const string PLUGIN_NAME = "DSP-DispenserEverywhere";
        public const string PLUGIN_VERSION = "1.3.0";
    }
}
