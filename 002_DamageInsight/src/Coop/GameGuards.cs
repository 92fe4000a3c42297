using System;
using Characters;
using HarmonyLib;
using UnityEngine;
using DamageInsight.Recording;

namespace DamageInsight.Coop
{
    /// <summary>
    /// Game methods that can throw when a player is not simulated here, fixed
    /// by swallowing the exception; the first few are written to the trace.
    /// </summary>
    internal static class GameGuards
    {
        /// <summary>
        /// Placing something relative to the player while there is no ground
        /// under it: the null reference is swallowed.
        /// </summary>
        [HarmonyPatch(typeof(Characters.Operations.SetPosition.ToPlayerBased), nameof(Characters.Operations.SetPosition.ToPlayerBased.Clamp))]
        public static class PlayerBasedClamp
        {
            private static int _seen;

            private static Exception Finalizer(Exception __exception)
            {
                // Any other exception is passed on unchanged.
                if (__exception is not NullReferenceException) return __exception;

                // Only the first three are traced, though the counter keeps counting; NaN and -1
                // fill fields that have no value here.
                if (_seen++ < 3) CoopTrace.Write("guard-clamp", CoopWorld.CurrentRoom(), -1, null, "no ground under the player", double.NaN, double.NaN, double.NaN, -1);

                // Returning null swallows the exception, so the caller of Clamp carries on.
                return null;
            }
        }
    }
}
