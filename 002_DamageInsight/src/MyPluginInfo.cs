/*
 * Compile-time identity strings for the plugin: its id, display name and version.
 */
namespace DamageInsight
{
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "midetro.skulinsight_qol";
        public const string PLUGIN_NAME = "SkulInsight QoL";
        public const string PLUGIN_VERSION = "0.18.1";
    }
}
