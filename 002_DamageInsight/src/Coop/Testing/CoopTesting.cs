using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using DamageInsight.Patches;

namespace DamageInsight.Coop.Testing
{
    /// <summary>
    /// Everything that makes testing possible without editing the user's files:
    /// which data folder this copy uses and that the real save is off-limits.
    /// </summary>
    public static class CoopTesting
    {
        /// <summary>
        /// Held in a static field for the life of the process. If the handle were collected, the
        /// name would be freed and a second copy could take it.
        /// </summary>
        private static Mutex _realSaveLock;

        internal static void Start(ConfigFile config)
        {
            CoopLaunch launch = CoopLaunch.Current;
            // The data folder is chosen first, before anything reads ModData.
            ModData.Use(launch.Instance);
            // Only normal copies compete for the lock; test copies always skip it.
            if (!launch.IsTestCopy && !TakeRealSaveLock())
            {
                // Several Skuls hooked at once almost corrupt the real save: a
                // player who starts two by mistake, or two launcher clicks.
                ModData.Use(1, "duplicate"); // never this copy's test folder
                SaveIsolation.Block(new Harmony(MyPluginInfo.PLUGIN_GUID + ".cooptest"),
                    "another normal Skul is already running and owns the real save");
                try
                {
                    // The duplicate must not write the shared config file either. A failure here
                    // is ignored.
                    config.SaveOnConfigSet = false;
                }
                catch (Exception)
                {
                }
                return;
            }
            if (!launch.FromLauncher)
            {
                return;
            }
            Plugin.Log.LogInfo($"[CoopTest] Start options: {launch}; data folder {ModData.Root}");
            if (launch.IsTestCopy)
            {
                var harmony = new Harmony(MyPluginInfo.PLUGIN_GUID + ".cooptest");
                SaveIsolation.Install(harmony, launch.Instance, ModData.Root);
                try
                {
                    // Belt alongside the guard: this copy never writes the mod's
                    // own BepInEx\config file either.
                    config.SaveOnConfigSet = false;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"[CoopTest] config: {e.Message}");
                }
            }
            int released = SingleInstance.Release();
            try
            {
                // Leaves the count from SingleInstance.Release in a temp file named after this
                // process, e.g. SkulInsight-released-1234.
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "SkulInsight-released-" +
                    Process.GetCurrentProcess().Id.ToString()), released.ToString());
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[CoopTest] the lock's marker file: {e.Message}");
            }
        }

        private static bool TakeRealSaveLock()
        {
            try
            {
                bool ours;
                _realSaveLock = new Mutex(false, "SkulInsight-RealSaveLock", out ours);
                return ours;
            }
            catch (Exception)
            {
                // If the mutex cannot be made, this copy counts as the owner, so such a failure
                // never blocks the real save.
                return true;
            }
        }

    }
}
