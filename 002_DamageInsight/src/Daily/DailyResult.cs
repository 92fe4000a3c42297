/*
 * Collects the numbers a daily run ends with and writes them by hand as one JSON object, and lists
 * the other loaded plugins so a run can be marked as not counting. NumbersJson writes its keys in
 * a fixed order. Every string goes through LogJson.Quote, while numbers and booleans are written
 * bare. DailyMods.Others reads the BepInEx chainloader and returns the other plugins sorted by
 * GUID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DamageInsight.Recording;

namespace DamageInsight.Daily
{
    /// <summary>What the game ended a daily run with. Its numbers travel to the server next to the log of
    /// the run, so the month board can sum them up without the server knowing the game.</summary> 
    public sealed class DailyResult
    {
        /// <summary>
        /// Starts as "death", so a result the game never sets is sent as a death.
        /// </summary>
        public string Result = "death";
        public int PlaySeconds;
        public int Kills;
        public int BossKills;
        public int StagesReached;
        public int Maps;
        public long TotalDamage;
        public long DamageTaken;
        public long GoldLeft;
        public readonly List<string> EndBosses = new List<string>();
        public string Skull = "";
        public readonly List<string> Mods = new List<string>(); // mods other than SkulInsight loaded during the run
        public bool UnknownGear;
        public string HeldSkull = "";
        public int FightRooms;
        public int FlawlessRooms;
        public readonly List<int> FlawlessChapters = new List<int>();
        public long BonesLeft;
        public int RoomRestarts;
        public readonly List<string> Achievements = new List<string>();
        /// <summary>
        /// Each boss room holds the health lost in it, its length in seconds and whether it was
        /// tracked. Each one becomes its own object inside the bossRooms array.
        /// </summary>
        public readonly List<(string Id, long DamageTaken, int Seconds, bool Tracked)> BossRooms = new List<(string, long, int, bool)>();

        /// <summary>
        /// Lists become JSON arrays joined by commas, and an empty list gives []. For example, no
        /// EndBosses and FlawlessChapters {1, 3} give "endBosses":[] and "flawlessChapters":[1,3].
        /// </summary>
        public string NumbersJson()
        {
            StringBuilder sb = new StringBuilder("{");
            sb.Append("\"result\":").Append(LogJson.Quote(Result))
                .Append(",\"playSeconds\":").Append(PlaySeconds)
                .Append(",\"kills\":").Append(Kills)
                .Append(",\"bossKills\":").Append(BossKills)
                .Append(",\"stagesReached\":").Append(StagesReached)
                .Append(",\"totalDamage\":").Append(TotalDamage)
                .Append(",\"damageTaken\":").Append(DamageTaken)
                .Append(",\"goldLeft\":").Append(GoldLeft)
                .Append(",\"maps\":").Append(Maps)
                .Append(",\"endBosses\":[").Append(string.Join(",", EndBosses.Select(LogJson.Quote))).Append(']')
                .Append(",\"skull\":").Append(LogJson.Quote(Skull))
                .Append(",\"mods\":[").Append(string.Join(",", Mods.Select(LogJson.Quote))).Append(']')
                .Append(",\"unknownGear\":").Append(UnknownGear ? "true" : "false")
                .Append(",\"fightRooms\":").Append(FightRooms)
                .Append(",\"flawlessRooms\":").Append(FlawlessRooms)
                .Append(",\"roomRestarts\":").Append(RoomRestarts)
                .Append(",\"bonesLeft\":").Append(BonesLeft)
                .Append(",\"heldSkull\":").Append(LogJson.Quote(HeldSkull))
                .Append(",\"flawlessChapters\":[").Append(string.Join(",", FlawlessChapters)).Append(']')
                .Append(",\"achievements\":[").Append(string.Join(",", Achievements.Select(LogJson.Quote))).Append(']')
                .Append(",\"bossRooms\":[").Append(string.Join(",", BossRooms.Select(b =>
                    "{\"id\":" + LogJson.Quote(b.Id) + ",\"lost\":" + b.DamageTaken
                    + ",\"seconds\":" + b.Seconds + ",\"tracked\":" + (b.Tracked ? "true" : "false") + "}"))).Append(']');
            return sb.Append('}').ToString();
        }
    }

    /// <summary>The other mod GUIDs loaded in this game: a daily run only counts when SkulInsight is alone.</summary>
    public static class DailyMods
    {
        /// <summary>
        /// An exception while reading the plugin list is logged, and whatever was found before it
        /// is still returned. The ordinal sort by GUID makes the same set of plugins always give
        /// the same list order.
        /// </summary>
        public static List<(string Guid, string Name)> Others()
        {
            List<(string Guid, string Name)> found = new List<(string Guid, string Name)>();
            try
            {
                foreach (BepInEx.PluginInfo info in BepInEx.Bootstrap.Chainloader.PluginInfos.Values)
                {
                    string guid = info.Metadata?.GUID ?? "";
                    // Plugins without a GUID, and the one fixed GUID in this check, are left out.
                    if (guid.Length == 0 || guid == "midetro.skulinsight_qol")
                        continue;
                    // When the metadata has no name, the GUID is used as the name.
                    found.Add((guid, info.Metadata?.Name ?? guid));
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Daily run: the other mods could not be listed: " + e.Message);
            }
            return found.OrderBy(m => m.Guid, System.StringComparer.Ordinal).ToList();
        }
    }
}
