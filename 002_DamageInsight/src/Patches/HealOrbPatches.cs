using System;
using Characters;
using Characters.Gear;
using HarmonyLib;
using Level;
using DamageInsight.Crash;
using LevelManager = Level.LevelManager;
using DamageInsight.History;
using UnityEngine;

namespace DamageInsight.Patches
{
    /// <summary>
    /// The orbs a fallen enemy leaves behind, when they drop and when they are
    /// touched. Both hooks keep the game's behaviour and only read what is
    /// already there.
    /// </summary>
    public static class HealOrbPatches
    {
        /// <summary>
        /// The overload taking a Potion and a position; __result is the orb the game dropped.
        /// </summary>
        [HarmonyPatch(typeof(LevelManager), nameof(LevelManager.DropPotion), typeof(Potion), typeof(Vector3))]
        public static class OrbDropped
        {
            private static void Postfix(Potion __result)
            {
                using var perf = Perf.Measure("Heal orbs");
                // The failure is reported and swallowed, so the drop itself goes ahead unchanged.
                try { HealOrbs.Dropped(__result); }
                catch (Exception e) { Guard.Report("Heal orbs (dropped)", e); }
            }
        }

        [HarmonyPatch(typeof(Potion), nameof(Potion.InteractWith))]
        public static class OrbTouched
        {
            /// <summary>
            /// A prefix, so the orb is read before InteractWith acts on it.
            /// </summary>
            private static void Prefix(Potion __instance, Character character)
            {
                using var perf = Perf.Measure("Heal orbs");
                try { HealOrbs.Touched(__instance, character); }
                catch (Exception e) { Guard.Report("Heal orbs (taken)", e); }
            }
        }
    }

    /// <summary>
    /// Credits gear discarded through the game to the reward ledger.
    /// </summary>
    public static class RewardPatches
    {
        /// <summary>
        /// Subscribes every gear to the reward ledger's discard handler;
        /// removing it first keeps it to one subscription.
        /// </summary>
        [HarmonyPatch(typeof(Gear), nameof(Gear.Awake))]
        public static class GearAwake
        {
            private static void Postfix(Gear __instance)
            {
                using var perf = Perf.Measure("Rewards (gear)");
                try
                {
                    // Removing a handler that was never added does nothing, so this is fine on the
                    // first Awake too; the pair leaves exactly one subscription however often
                    // Awake runs.
                    __instance.onDiscard -= Rewards.RewardService.OnGearDiscarded;
                    __instance.onDiscard += Rewards.RewardService.OnGearDiscarded;
                }
                catch (Exception e) { Guard.Report("Rewards (gear)", e); }
            }
        }
    }
}
