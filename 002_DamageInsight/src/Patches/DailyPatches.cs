using System;
using Characters;
using Characters.Abilities;
using Characters.Gear;
using CutScenes.Shots.Events.Customs;
using static Data.GameData;
using GameResources;
using HarmonyLib;
using Platforms;
using Runnables.Triggers;
using UnityEngine;
using DamageInsight.Crash;
using DamageInsight.Daily;
using Level;

namespace DamageInsight.Patches
{
    /// <summary>
    /// The daily dungeon's own doors. Inside the daily slot no achievement is
    /// sent, DLC events and DLC gear stay off unless the day's board allows
    /// them, the seed and the blessing come from the day, and a saved run is
    /// not continued.
    /// </summary>
    public static class DailyPatches
    {
        /// <summary>
        /// Achievements: none are passed on from the daily slot, however they
        /// are earned.
        /// </summary>
        [HarmonyPatch(typeof(PlatformManager), nameof(PlatformManager.SetAchievement))]
        public static class NoAchievementsInTheDailySlot
        {
            /// <summary>
            /// Static, so the line below is written once per game session however many achievements
            /// are held back.
            /// </summary>
            private static bool _said;

            /// <param name="achievementType">the achievement whose stat is set</param>
            /// <returns>true lets the game send it</returns>
            private static bool Prefix(global::Platforms.Achievement.Type achievementType)
            {
                try
                {
                    // Outside the daily slot the game's own call runs untouched.
                    if (!DailyRun.InDailySlot) return true;

                    // the enum's own name, so one patch covers every one of them
                    string id = Enum.GetName(typeof(global::Platforms.Achievement.Type), achievementType) ?? "";
                    // The daily run still hears of the achievement, by its enum name, even though
                    // the send is withheld.
                    Guard.Run("Daily run (achievement)", () => DailyRun.OnAchievement(id));

                    if (!_said)
                    {
                        _said = true;
                        Plugin.Log.LogInfo($"Daily run: Steam achievements are not sent from the daily slot ({achievementType} and later ones)");
                    }

                    // False skips the original, so nothing reaches the platform.
                    return false;
                }
                catch (Exception e)
                {
                    Guard.Report("Daily run (achievements)", e);
                    // If this check itself fails, the achievement goes through as normal.
                    return true;
                }
            }
        }

        /// <summary>
        /// A DLC check in the daily slot answers as if the DLC were missing,
        /// unless the day's board is a DLC one.
        /// </summary>
        [HarmonyPatch(typeof(CheckDLC), nameof(CheckDLC.Check))]
        public static class NoDlcEventsInTheDailySlot
        {
            private static bool Prefix(CheckDLC __instance, ref bool __result)
            {
                try
                {
                    // Outside the daily slot, or on a DLC board, the game's own check decides.
                    if (!DailyRun.InDailySlot || DailyRun.DlcBoard) return true;
                    // Gives the answer the check would give with the DLC absent: a check whose
                    // condition is true now answers false, and one whose condition is false
                    // answers true.
                    __result = !__instance._condition;
                    return false;
                }
                catch (Exception e)
                {
                    Guard.Report("Daily run (DLC events)", e);
                    // On an error the original check runs.
                    return true;
                }
            }
        }

        /// <summary>
        /// Every save reset is where the day's seed goes in.
        /// </summary>
        [HarmonyPatch(typeof(Save), nameof(Save.ResetAll))]
        public static class DaySeedAtTheCastle
        {
            private static void Postfix(Save __instance)
            {
                // A postfix, so the seed goes in after ResetAll has finished; set before it, the
                // reset could write over it.
                Guard.Run("Daily run (seed)", () => DailyRun.KeepSeed(__instance));
            }
        }

        /// <summary>
        /// The day's blessing replaces the random draw wherever the game
        /// makes one.
        /// </summary>
        [HarmonyPatch(typeof(ApplyBlessing), nameof(ApplyBlessing.Run))]
        public static class DayBlessing
        {
            private static bool Prefix(ApplyBlessing __instance)
            {
                try
                {
                    // True from SeededBlessing means the day's blessing was applied, so the random
                    // draw is skipped; false lets the game draw.
                    return !DailyRun.SeededBlessing(__instance);
                }
                catch (Exception e)
                {
                    Guard.Report("Daily run (blessing)", e);
                    // On an error the game draws as usual, so a blessing is still given.
                    return true;
                }
            }
        }

        /// <summary>
        /// Loading a saved game: a daily run is not continued.
        /// </summary>
        [HarmonyPatch(typeof(LevelManager), nameof(LevelManager.LoadGame))]
        public static class NoContinuingADailyRun
        {
            /// <summary>
            /// A prefix, so RefuseContinue acts before any of LoadGame runs.
            /// </summary>
            private static void Prefix() { Guard.Run("Daily run (no continuing)", DailyRun.RefuseContinue); }
        }

        /// <summary>
        /// DLC gear counts as not purchased while the daily slot is playing,
        /// unless the day's board is a DLC one.
        /// </summary>
        [HarmonyPatch(typeof(GearReference), nameof(GearReference.dlcPurchased), MethodType.Getter)]
        public static class NoDlcGearInTheDailySlot
        {
            private static void Postfix(GearReference __instance, ref bool __result)
            {
                try
                {
                    // Only ever turns true into false: gear with no DLC title, or any gear outside
                    // the daily slot, keeps the game's answer.
                    if (__result && DailyRun.InDailySlot && !DailyRun.DlcBoard && __instance.dlcTitle != Title.None)
                        __result = false;
                }
                catch (Exception e)
                {
                    // On an error the game's answer stands.
                    Guard.Report("Daily run (DLC gear)", e);
                }
            }
        }
    }

    /// <summary>
    /// Records every hit that lands — the combat log a player reads to find
    /// out what happened.
    /// </summary>
    public static class DamageRecordPatch
    {
        /// <summary>
        /// Naming both by-ref argument types picks this overload out from any other TakeDamage.
        /// </summary>
        [HarmonyPatch(typeof(Health), nameof(Health.TakeDamage),
            new[] { typeof(Damage), typeof(double) },
            new[] { ArgumentType.Ref, ArgumentType.Ref })]
        public static class TakeDamagePatch
        {
            private static void Postfix(Health __instance, bool __result, ref Damage damage, ref double dealtDamage)
            {
                using var perf = Crash.Perf.Measure("Combat log (hits)");
                // Skipped when TakeDamage returned true, or when the hit dealt zero or less.
                if (__result || dealtDamage <= 0) return;
                // Without an owner there is no character to file the hit under.
                if (__instance.owner == null) return;
                try
                {
                    // a copy's hits, and hits dealt by one, are not recorded
                    // here, so none count twice
                    if (!Coop.CoopCopies.IsCopy(__instance.owner) && !Coop.CoopCopies.BelongsToCopy(damage.attacker.character))
                        Recording.DamageLog.Add(__instance.owner, in damage, dealtDamage);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"Could not record damage: {e}");
                }
                // Each consumer has its own try, so a failure in the combat log does not keep the
                // codex, the run history or the rewards from seeing the hit.
                try { Codex.CodexTracker.OnHit(__instance.owner, in damage, dealtDamage); }
                catch (Exception e) { Plugin.Log.LogWarning("Codex: could not record a hit: " + e.Message); }
                try { History.RunJournal.OnHit(__instance.owner, in damage, dealtDamage); }
                catch (Exception e) { Plugin.Log.LogWarning("Run history: could not record a hit: " + e.Message); }
                try { Rewards.RewardService.OnHit(__instance.owner, in damage); }
                catch (Exception e) { Plugin.Log.LogWarning("Rewards: could not count a kill: " + e.Message); }
            }
        }

        /// <summary>
        /// Starts a new room in the damage record at every map change.
        /// </summary>
        [HarmonyPatch(typeof(LevelManager), nameof(LevelManager.InvokeOnMapChanged))]
        public static class MapChangedPatch
        {
            private static void Postfix()
            {
                // A postfix, so the new room starts once the map change has been announced.
                Guard.Run("Combat log room change", Recording.DamageLog.StartRoom);
            }
        }
    }

}
