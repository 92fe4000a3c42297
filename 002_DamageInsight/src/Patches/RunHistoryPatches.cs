/*
 * Hooks that feed the run journal and the reward ledger as a run plays out. Both end-screen
 * postfixes close the run for the rewards first and then report it to the journal, with a flag
 * that is true only for ShowEndingResult. Inventory hooks pass each old and new item or
 * quintessence to one shared journal call. For the ChangeAt variants, the old entry is read in a
 * prefix and carried to the postfix through Harmony's __state.
 */
using System;
using Characters;
using Characters.Gear;
using Characters.Player;
using DamageInsight.Coop;
using DamageInsight;
using HarmonyLib;
using UI;
using UnityEngine;
using DamageInsight.History;

namespace DamageInsight.Patches
{
    /// <summary>
    /// Run history: the end screens, the death picture and the carried gear.
    /// Each hook is on the game's own call and leaves its behaviour alone.
    /// </summary>
    public static class RunHistoryPatches
    {
        /// <summary>
        /// The end screens: the run ends for the reward ledger and the journal.
        /// </summary>
        [HarmonyPatch(typeof(GameResult), nameof(GameResult.Show))]
        public static class DeathResultPatch
        {
            /// <summary>
            /// Runs after the game has shown the result; the false marks this as the Show screen
            /// rather than ShowEndingResult.
            /// </summary>
            private static void Postfix()
            {
                Guard.Run("Rewards: run end", Rewards.RewardService.OnRunEnded);
                Guard.Run("Run history: end screen", () => RunJournal.OnGameResult(false));
            }
        }

        [HarmonyPatch(typeof(GameResult), nameof(GameResult.ShowEndingResult))]
        public static class EndingResultPatch
        {
            /// <summary>
            /// Same two calls as the Show hook, in the same order, but with true for the ending
            /// screen.
            /// </summary>
            private static void Postfix()
            {
                Guard.Run("Rewards: run end", Rewards.RewardService.OnRunEnded);
                Guard.Run("Run history: ending screen", () => RunJournal.OnGameResult(true));
            }
        }

        /// <summary>
        /// The death picture the player saw.
        /// </summary>
        [HarmonyPatch(typeof(PlayerCameraController), nameof(PlayerCameraController.RenderDeathCamera))]
        public static class PhotoPatch
        {
            /// <summary>
            /// A postfix, so the journal is told only after RenderDeathCamera has run.
            /// </summary>
            private static void Postfix()
            {
                Guard.Run("Run history: picture", RunJournal.OnPhoto);
            }
        }

        /// <summary>
        /// The gear, from the calls the game takes every inventory change
        /// through; for ChangeAt the old item is read first.
        /// </summary>
        [HarmonyPatch(typeof(ItemInventory), nameof(ItemInventory.Change))]
        public static class ItemChangePatch
        {
            /// <summary>
            /// Change receives the old item as a parameter, so no prefix is needed to capture it.
            /// </summary>
            private static void Postfix(Characters.Gear.Items.Item old, Characters.Gear.Items.Item @new)
            {
                Guard.Run("Run history: item change", () => RunJournal.OnGearChanged(old, @new));
            }
        }

        [HarmonyPatch(typeof(ItemInventory), nameof(ItemInventory.ChangeAt))]
        public static class ItemChangeAtPatch
        {
            /// <summary>
            /// Reads the slot before ChangeAt replaces it, since afterwards items[index] would hold
            /// the new item. An index outside 0..Count-1 gives null: with three items, index 2
            /// reads the third and index 3 reads nothing.
            /// </summary>
            private static void Prefix(ItemInventory __instance, int index, out Characters.Gear.Items.Item __state)
            {
                // The out parameter is set first, so it holds null even if the read below throws.
                __state = null;
                try { __state = index >= 0 && index < __instance.items.Count ? __instance.items[index] : null; }
                catch (Exception e) { Guard.Report("Run history: item change", e); }
            }

            /// <summary>
            /// Harmony passes the prefix's __state here, so the journal sees the replaced item
            /// beside the new one.
            /// </summary>
            private static void Postfix(Characters.Gear.Items.Item @new, Characters.Gear.Items.Item __state)
            {
                Guard.Run("Run history: item change", () => RunJournal.OnGearChanged(__state, @new));
            }
        }

        [HarmonyPatch(typeof(QuintessenceInventory), nameof(QuintessenceInventory.Change))]
        public static class EssenceChangePatch
        {
            private static void Postfix(Characters.Gear.Quintessences.Quintessence old, Characters.Gear.Quintessences.Quintessence @new)
            {
                Guard.Run("Run history: quintessence change", () => RunJournal.OnGearChanged(old, @new));
            }
        }

        [HarmonyPatch(typeof(QuintessenceInventory), nameof(QuintessenceInventory.ChangeAt))]
        public static class EssenceChangeAtPatch
        {
            /// <summary>
            /// Same capture as for items, but on the quintessence inventory's slots.
            /// </summary>
            private static void Prefix(QuintessenceInventory __instance, int index, out Characters.Gear.Quintessences.Quintessence __state)
            {
                __state = null;
                try { __state = index >= 0 && index < __instance.items.Count ? __instance.items[index] : null; }
                catch (Exception e) { Guard.Report("Run history: quintessence change", e); }
            }

            private static void Postfix(Characters.Gear.Quintessences.Quintessence @new, Characters.Gear.Quintessences.Quintessence __state)
            {
                Guard.Run("Run history: quintessence change", () => RunJournal.OnGearChanged(__state, @new));
            }
        }
    }
}
