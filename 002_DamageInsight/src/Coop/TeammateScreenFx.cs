/*
 * Screen, camera, vibration and music operations started by a teammate's copy are skipped unless
 * the CoopTeammateScreenEffects setting is on. Two groups of Harmony prefixes cover Run methods
 * with and without an owner. With no copies present nothing is skipped, and each skipped operation
 * type is traced once.
 */
using Characters;
using HarmonyLib;
using System;

namespace DamageInsight.Coop
{
    // Screen and sound effects started by a teammate's copy only run when the setting allows them.
    internal static class TeammateScreenFx
    {
        /// <summary>
        /// A missing setting counts as off.
        /// </summary>
        private static bool Allowed =>
            Plugin.CoopTeammateScreenEffects?.Value ?? false;

        /// <summary>
        /// A null owner always runs, since it cannot be tied to a copy.
        /// </summary>
        private static bool Runs(Character owner) =>
            owner == null || Allowed || !CoopCopies.BelongsToCopy(owner);

        /// <summary>
        /// Returns true when the operation should be skipped.
        /// </summary>
        private static bool Skip(Character owner, object operation)
        {
            if (CoopCopies.Count == 0 || Runs(owner))
                return false;
            string name = operation.GetType().Name;
            // Counted holds type names, so only the first skip of each operation type is traced.
            if (Counted.Add(name))
                CoopTrace.Write("teammate-screen-fx", CoopWorld.CurrentRoom(), -1, null, name, double.NaN, double.NaN, double.NaN, -1);
            return true;
        }

        private static readonly System.Collections.Generic.HashSet<string> Counted =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);

        [HarmonyPatch]
        public static class WithOwner
        {
            /// <summary>
            /// Only operations that declare Run(Character) are patched; the rest are left out.
            /// </summary>
            static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                foreach (var m in new[] { typeof(Characters.Operations.Fx.CameraShake), typeof(Characters.Operations.Fx.CameraShakeCurve),
                    typeof(Characters.Operations.Fx.CameraZoom), typeof(Characters.Operations.Fx.ScreenFlash),
                    typeof(Characters.Operations.Fx.Vignette), typeof(Characters.Operations.Fx.Vibration),
                    typeof(Characters.Operations.Fx.PlayMusic), typeof(Characters.Operations.Fx.PlayMusicAtPoint), typeof(Characters.Operations.Fx.StopMusic) })
                    if (AccessTools.DeclaredMethod(m, "Run", new[] { typeof(Character) }) is System.Reflection.MethodBase b)
                        yield return b;
            }

            static bool Prefix(object __instance, Character owner)
            {
                // Any error lets the original Run go ahead.
                try { return !Skip(owner, __instance); }
                catch (System.Exception) { return true; }
            }
        }

        // These take no owner.
        [HarmonyPatch]
        public static class WithoutOwner
        {
            /// <summary>
            /// Only operations declaring a parameterless Run are patched.
            /// </summary>
            static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                foreach (var m in new[] { typeof(Characters.Operations.Fx.SpawnEffectOnScreen), typeof(Characters.Operations.Fx.PauseBackgroundMusic), typeof(Characters.Operations.Fx.SetInternalMusicVolume), typeof(Characters.Operations.Fx.PlayChapterMusic) })
                    if (AccessTools.DeclaredMethod(m, "Run", System.Type.EmptyTypes) is System.Reflection.MethodBase b)
                        yield return b;
            }

            static bool Prefix(object __instance)
            {
                // The decision uses Codex.FilmClutter.Actor as owner; when that is null, Runs
                // passes and the effect plays.
                try { return !Skip(Codex.FilmClutter.Actor, __instance); }
                catch (System.Exception) { return true; }
            }
        }
    }
}
