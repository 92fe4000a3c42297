/*
 * Labels status damage by source. Each patch sets the shared DamageSources.CurrentStatus before
 * one status type's GiveDamage runs and resets it to null when that call ends, so any hit recorded
 * during the call can be attributed to that status. The game's Wound maps to Bleed and Discharge
 * maps to Shock.
 */
using Characters.Abilities;
using DamageInsight;
using HarmonyLib;

namespace DamageInsight.Patches
{
    /// <summary>
    /// Pins a status-inflicted hit to its DamageSource: the status context is
    /// set around the GiveDamage of each status type and cleared afterwards,
    /// and the damage hook reads it.
    /// </summary>
    public static class StatusContextPatch
    {
        [HarmonyPatch(typeof(Characters.Abilities.Statuses.Poison), nameof(Characters.Abilities.Statuses.Poison.GiveDamage))]
        public static class PoisonPatch
        {
            /// <summary>
            /// Set on entry, so hits that land inside this GiveDamage read Poison.
            /// </summary>
            private static void Prefix() { DamageSources.CurrentStatus = DamageSource.Poison; }
            /// <summary>
            /// A Harmony finalizer runs whether GiveDamage returns or throws, so the context is
            /// cleared on both paths and later hits are not tagged with this status.
            /// </summary>
            private static void Finalizer() { DamageSources.CurrentStatus = null; }
        }

        [HarmonyPatch(typeof(Characters.Abilities.Statuses.Burn), nameof(Characters.Abilities.Statuses.Burn.GiveDamage))]
        public static class BurnPatch
        {
            private static void Prefix() { DamageSources.CurrentStatus = DamageSource.Burn; }
            /// <summary>
            /// Same set-and-clear pair as Poison; each status type needs its own patch class.
            /// </summary>
            private static void Finalizer() { DamageSources.CurrentStatus = null; }
        }

        [HarmonyPatch(typeof(Characters.Abilities.Statuses.Wound), nameof(Characters.Abilities.Statuses.Wound.GiveDamage))]
        public static class BleedPatch
        {
            private static void Prefix() { DamageSources.CurrentStatus = DamageSource.Bleed; }
            private static void Finalizer() { DamageSources.CurrentStatus = null; }
        }

        [HarmonyPatch(typeof(Characters.Abilities.Statuses.Discharge), nameof(Characters.Abilities.Statuses.Discharge.GiveDamage))]
        public static class ShockPatch
        {
            private static void Prefix() { DamageSources.CurrentStatus = DamageSource.Shock; }
            private static void Finalizer() { DamageSources.CurrentStatus = null; }
        }

        [HarmonyPatch(typeof(Characters.Abilities.Statuses.Ember), nameof(Characters.Abilities.Statuses.Ember.GiveDamage))]
        public static class EmberPatch
        {
            private static void Prefix() { DamageSources.CurrentStatus = DamageSource.Ember; }
            private static void Finalizer() { DamageSources.CurrentStatus = null; }
        }
    }
}
