using System;
using Characters;
using Characters.Projectiles;
using DamageInsight.UI;
using HarmonyLib;

namespace DamageInsight.Patches
{
    public static class ClearViewPatches
    {
        /// <summary>
        /// Tells the clear view about each projectile once it has been fired, with its owner.
        /// </summary>
        [HarmonyPatch(typeof(Projectile), nameof(Projectile.Fire))]
        public static class ProjectileFired
        {
            private static void Postfix(Projectile __instance, Character owner)
            {
                // A failure in the view is swallowed so that firing itself is never broken.
                try { ClearView.Fired(__instance, owner); }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Tells the clear view about a projectile before it despawns, while it is still alive.
        /// </summary>
        [HarmonyPatch(typeof(Projectile), nameof(Projectile.Despawn))]
        public static class ProjectileDespawned
        {
            /// <summary>
            /// A prefix, because after Despawn the projectile is no longer alive for the view to
            /// read.
            /// </summary>
            private static void Prefix(Projectile __instance)
            {
                // Swallowed like Fired, so despawning always goes ahead.
                try { ClearView.Despawned(__instance); }
                catch (Exception) { }
            }
        }
    }
}
