using System;
using System.Collections.Generic;

namespace DamageInsight.Daily
{
    // The facts the daily save slot's profile is cooked to, read by the caller
    // from the game and kept apart from the cooking.
    public sealed class DailyProfileFacts
    {
        public readonly List<string> GearUnlockKeys = new List<string>();   // Unlockable/<gear>/unlocked
        public readonly Dictionary<string, int> WitchTop = new Dictionary<string, int>();  // DataKey -> top step
        public readonly List<string> Darktech = new List<string>();         // DarkMirrorSkillType names
        public int TopDarkMirrorLevel = 10;                                  // level the clear data claims
    }

    // Writes, against the save file's own keys: what the daily save slot shows
    // everyone the same - every gear unlocked, the Witch at her top, the Dark
    // Mirror machines and skills, the rescued characters and seen cutscenes -
    // and what players start a daily run with: 15000 dark quartz and the other
    // currencies empty. One try: Save/hasSave is off, so nothing continues it.
    public static class DailyProfile
    {
        public const int StartDarkQuartz = 15000;   // the daily run's start

        // Cooks a save file to the daily profile: the profile every daily run
        // starts from, and the whole content of the daily save slot.
        public static void Even(Platforms.SaveFileModel save, DailyProfileFacts facts)
        {
            // Keys are only ever set, never removed, so anything in the save not named here stays
            // as the player's game had it.
            foreach (var key in facts.GearUnlockKeys)
                save.SetBool(key, true);
            foreach (var kv in facts.WitchTop)
                save.SetInt(kv.Key, kv.Value);
            // The Dark Mirror machines and skills, unlocked and activated, and the
            // clear data up to the top level (at least one clear).
            foreach (var name in facts.Darktech)
            {
                save.SetBool("HardmodeProgress/_unlocked/" + name, true);
                save.SetBool("HardmodeProgress/_activated/" + name, true);
            }
            // The level is overwritten with the facts' value, even if the save holds a higher one.
            save.SetInt("HardmodeProgress/clearedLevel", facts.TopDarkMirrorLevel);
            // The clear count is kept if it is already one or more, and raised from 0 to 1.
            save.SetInt("HardmodeProgress/clearedCount",
                Math.Max(1, save.GetInt("HardmodeProgress/clearedCount", 0)));
            foreach (var flag in Rescued)
                save.SetBool(flag, true);
            // The story cutscenes count as seen: a daily run isn't the tutorial.
            foreach (var flag in SeenCutscenes)
                save.SetBool("BoolDataEnumArray/" + flag, true);
            // Every listed currency is set, so all players start equal: 15,000 dark quartz and
            // zero of the rest.
            foreach (var cur in Currencies)
                save.SetInt("Currency/" + cur + "/balance", cur == "darkQuartz" ? StartDarkQuartz : 0);
            // With no save flagged, the slot offers nothing to continue, which keeps a daily run
            // to one try.
            save.SetBool("Save/hasSave", false);
        }

        public static readonly string[] Rescued = { "Progress/foxRescued", "Progress/ogreRescued", "Progress/druidRescued", "Progress/deathknightRescued" };
        /// <summary>
        /// These entries are written under the "BoolDataEnumArray/" prefix, while the Rescued
        /// entries are full keys.
        /// </summary>
        public static readonly string[] SeenCutscenes = { "dwarfEngineer_First", "anotherWitch_Save", "darkMirror_FirstClear", "darkMirror_LevelTutorial", "supportingAdventurer_First", "DarkMirrorArachne_First", "DarkMirrorArachne_건강보조장치", "darkMirrorBlackMarket", "darkMirrorCollector_품목순환장치", "각인합성장치_Intro", "행운계측기_Intro", "강화두개골제조기_Intro" };
        public static readonly string[] Currencies = { "gold", "darkQuartz", "bone", "heartQuartz" };
    }
}
