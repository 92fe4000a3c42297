using Data;
using HarmonyLib;
using Level;

namespace DamageInsight.Coop.Testing
{
    /// <summary>
    /// Runs before LoadGame reads the save.
    /// </summary>
    [HarmonyPatch(typeof(LevelManager), nameof(LevelManager.LoadGame))]
    public static class CastleStart
    {
        private static void Prefix()
        {
            // Nothing changes unless this is a test copy on an isolated save path.
            if (!CoopLaunch.Current.IsTestCopy || !SaveIsolation.IsSafe || SaveIsolation.IsolatedPath == null) return;
            if (CoopLaunch.Current.TestFreshWorld)
            {
                // A test whose answer turns on a game switch (a boss on / off, a scene that either gates the
                // run or not) needs that switch off. Cleared on the isolated save only - never the hero's own
                int cleared = 0;
                // Only flags that are set are cleared; the count is just for the log.
                foreach (var flag in HostWorld.Flags())
                {
                    var data = flag.Item2;
                    if (data != null && data.value) { data.value = false; cleared++; }
                }
                Plugin.Log.LogInfo($"[CoopTest] fresh world: {cleared} flag(s) of this copy's save cleared");
            }
            var save = GameData.Save.instance;
            if (save == null || !save.hasSave) return;
            // Cleared before LoadGame runs, so the copy starts in the castle rather than resuming
            // the saved run.
            save.hasSave = false;
            Plugin.Log.LogInfo("[CoopTest] this test copy starts in the castle (the run in its save is left)");
        }
    }
}
