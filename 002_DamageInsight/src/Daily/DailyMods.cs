using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using DamageInsight.Recording;

namespace DamageInsight.Daily {
    /// <summary>
    /// Which other mods the game loaded, listed for a daily run.
    /// </summary>
    public static class DailyMods {
        /// <summary>This plugin's own guid, left out of the list: every daily run carries it.</summary>
        public const string OwnGuid = "midetro.skulinsight_qol";

        /// <summary>
        /// Every other mod loaded beside DamageInsight, by plugin guid and name, sorted by guid.
        /// </summary>
        public static List<(string guid, string name)> Others() {
            var list = new List<(string guid, string name)>();
            // If reading the chainloader fails, a warning is logged and whatever was gathered
            // before the failure is still returned.
            try {
                foreach (BepInEx.PluginInfo info in Chainloader.PluginInfos.Values) {
                    string guid = info.Metadata?.GUID ?? "";
                    // Plugins without a guid are skipped, as is this plugin itself.
                    if (guid.Length == 0 || guid == OwnGuid) continue;
                    // The name falls back to the guid when metadata gives none.
                    list.Add((guid, info.Metadata?.Name ?? guid));
                }
            } catch (Exception e) {
                Plugin.Log.LogWarning("Daily run: the other mods could not be listed: " + e.Message);
            }
            // An ordinal sort makes the same set of mods always produce the same list, whatever
            // the load order or culture.
            return list.OrderBy(m => m.guid, StringComparer.Ordinal).ToList();
        }
    }
}
