/*
 * Two Harmony prefixes on the game's gear code. The first skips Synergy.OnDestroy when the owning
 * character is a coop copy, so only a player's own synergy is torn down. The second replaces
 * Inscription.LoadReference when the inscription has no valid handle yet and its settings'
 * reference already holds a valid operation: it acquires that operation once more and stores it as
 * the inscription's handle. Any exception falls back to the game's own method.
 */
using System;
using Characters;
using Characters.Gear;
using Characters.Gear.Synergy;
using Characters.Gear.Synergy.Inscriptions;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace DamageInsight.Coop
{
    // A copy's synergy is not torn down when it is destroyed; a player's own is, as before.
    [HarmonyPatch(typeof(Synergy), "OnDestroy")]
    internal static class CopySynergyKeepsSave
    {
        /// <summary>
        /// Returning false skips the game's OnDestroy; true lets it run.
        /// </summary>
        static bool Prefix(Synergy __instance)
        {
            try
            {
                var owner = __instance.GetComponentInParent<Character>();
                if (owner == null)
                    return true;
                // A character counts as a copy if CoopCopies says so or its name carries the coop
                // prefix.
                return !(CoopCopies.IsCopy(owner) || owner.name.StartsWith("SkulInsightCoop_", StringComparison.Ordinal));
            }
            catch (Exception) { return true; }
        }
    }

    // If the settings' reference already holds a live load, the inscription takes that
    // handle and acquires it once more instead of loading its effect again.
    [HarmonyPatch(typeof(Inscription), "LoadReference")]
    internal static class InscriptionLiveLoad
    {
        internal static bool Enabled = true;
        internal static int Reused { get; private set; }
        static bool _failedLogged;

        static bool Prefix(Inscription __instance)
        {
            try
            {
                // An inscription that already holds a valid handle keeps the game's own path.
                if (!Enabled || __instance._handle.IsValid())
                    return true;
                var reference = __instance.settings?.reference;
                if (reference == null || !reference.IsValid())
                    return true;
                var shared = reference.OperationHandle;
                // Acquire adds one reference to the shared operation, for the one this
                // inscription's handle now holds.
                Addressables.ResourceManager.Acquire(shared);
                __instance._handle = shared.Convert<GameObject>();
                Reused++;
                // Only the first 20 reuses are logged, though the count keeps rising.
                if (Reused <= 20)
                    Plugin.Log.LogInfo($"[Coop] inscription {__instance.key}: its effect reuses the load that is already alive ({Reused})");
                if (CoopTrace.On)
                    CoopTrace.Write("inscription-reused", EnemySync.TraceRoom, -1, __instance.key.ToString(), null, Reused, double.NaN, double.NaN);
                return false;
            }
            catch (Exception e)
            {
                // The warning is written once per run, and every failure still returns true.
                if (!_failedLogged)
                {
                    _failedLogged = true;
                    Plugin.Log.LogWarning("[Coop] inscription load guard failed (" + e.Message + "); the game's own load runs");
                }
                return true;
            }
        }
    }
}
