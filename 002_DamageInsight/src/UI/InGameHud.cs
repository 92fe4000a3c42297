namespace DamageInsight.UI
{
    /// <summary>What the mod shows of itself in the game.</summary>
    public static class InGameHud
    {
        /// <summary>The mod's version.</summary>
        public static string Version => MyPluginInfo.PLUGIN_VERSION;
    }
}
