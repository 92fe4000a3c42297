using System;
using System.Collections.Generic;
using Platforms;

namespace DamageInsight.Daily
{
    /// <summary>What a daily run saw of the player's game, read on the main thread (the save model reads
    /// can only run there).</summary> 
    public sealed class DailyProfileFacts
    {
        public readonly List<string> GearUnlockKeys = new List<string>();
        public readonly Dictionary<string, int> WitchTop = new Dictionary<string, int>();
        public readonly List<string> Darktech = new List<string>();
        /// <summary>
        /// Unless it is read otherwise, the daily slot counts Dark Mirror level 10 as cleared.
        /// </summary>
        public int TopDarkMirrorLevel = 10;
    }

    /// <summary>The daily save slot's own life: a profile that is every gear unlocked with the Witch, the
    /// Dark Mirror and its machines at their top, the monument chapters seen, the cutscenes marked as
    /// shown and the currencies reset.</summary> 
    public static class DailyProfile
    {
        // The monument-fragment Rescued flags (Progress/foxRescued, ogreRescued, druidRescued,
        // deathknightRescued).
        public static readonly string[] Rescued = { "Progress/foxRescued", "Progress/ogreRescued",
                                                  "Progress/druidRescued", "Progress/deathknightRescued" };

        // The cutscene flags marked as already shown in the daily slot.
        public static readonly string[] SeenCutscenes = { "dwarfEngineer_First", "anotherWitch_Save", "darkMirror_FirstClear",
                                                          "darkMirror_LevelTutorial", "supportingAdventurer_First",
                                                          "DarkMirrorArachne_First", "DarkMirrorArachne_건강보조장치",
                                                          "darkMirrorBlackMarket", "darkMirrorCollector_품목순환장치",
                                                          "각인합성장치_Intro", "행운계측기_Intro", "강화두개골제조기_Intro" };

        /// <summary>
        /// Writes the daily profile over the given save. Keys and cutscene ids must match the
        /// game's save keys exactly, so they are copied as they stand.
        /// </summary>
        public static void Even(SaveFileModel save, DailyProfileFacts facts)
        {
            foreach (string key in facts.GearUnlockKeys)
                save.SetBool(key, true);
            foreach (KeyValuePair<string, int> top in facts.WitchTop)
                save.SetInt(top.Key, top.Value);
            foreach (string id in facts.Darktech)
            {
                // Each machine is both unlocked and switched on.
                save.SetBool("HardmodeProgress/_unlocked/" + id, true);
                save.SetBool("HardmodeProgress/_activated/" + id, true);
            }
            save.SetInt("HardmodeProgress/clearedLevel", facts.TopDarkMirrorLevel);
            // A cleared count already above 1 is kept. Otherwise it becomes 1.
            save.SetInt("HardmodeProgress/clearedCount", Math.Max(1, save.GetInt("HardmodeProgress/clearedCount", 0)));
            foreach (string key in Rescued)
                save.SetBool(key, true);
            foreach (string id in SeenCutscenes)
                save.SetBool("BoolDataEnumArray/" + id, true);
            foreach (string currency in Currencies)
                save.SetInt("Currency/" + currency + "/balance", currency == "darkQuartz" ? StartDarkQuartz : 0);
            save.SetBool("Save/hasSave", false);
        }

        public const int StartDarkQuartz = 15000;
        public static readonly string[] Currencies = { "gold", "darkQuartz", "bone", "heartQuartz" };
    }
}
