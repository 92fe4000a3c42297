using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Characters;
using HarmonyLib;
using Services;
using Singletons;
using UnityEngine;

namespace DamageInsight.Patches
{
    /// <summary>
    /// The damage numbers the game shows: each one is counted (the performance log reports how
    /// many a second), a teammate copy's hits keep their numbers on the teammate's own screen,
    /// and a teammate's hit sent over the network is shown in that teammate's colour.
    /// </summary>
    [HarmonyPatch]
    public static class DamageNumberPatch
    {
        /// <summary>Running count of damage numbers shown since the start.</summary>
        public static long Started;

        /// <summary>
        /// Every spawn method of the game's floating text spawner that takes a Damage: those are
        /// the damage numbers. The spawner is found through the service's field, whatever its
        /// namespace.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            Type spawner = AccessTools.Field(typeof(Service), "floatingTextSpawner")?.FieldType
                ?? AccessTools.Property(typeof(Service), "floatingTextSpawner")?.PropertyType;
            if (spawner == null) return Enumerable.Empty<MethodBase>();
            return AccessTools.GetDeclaredMethods(spawner)
                .Where(m => m.Name.StartsWith("Spawn", StringComparison.Ordinal)
                    && m.GetParameters().Any(p => (p.ParameterType.IsByRef ? p.ParameterType.GetElementType() : p.ParameterType) == typeof(Damage)))
                .Cast<MethodBase>().ToList();
        }

        static bool Prefix(object[] __args)
        {
            try
            {
                foreach (object arg in __args)
                {
                    // A copy's hit shows its number on the teammate's screen, not here.
                    if (arg is Damage damage && Coop.CoopCopies.BelongsToCopy(damage.attacker.character)) return false;
                }
            }
            catch (Exception e) { Guard.Report("Damage numbers", e); }
            Started++;
            return true;
        }

        /// <summary>A teammate's hit, shown where it landed in the teammate's colour.</summary>
        public static void SpawnTeammate(in Damage damage, Color color)
        {
            var spawner = Singleton<Service>.Instance?.floatingTextSpawner;
            if (spawner == null) return;
            // Shown the way the game rounds a number up, with a crit marked.
            string text = Math.Ceiling(damage.amount).ToString("0", CultureInfo.InvariantCulture) + (damage.critical ? "!" : "");
            spawner.SpawnBuff(text, (Vector3)damage.hitPoint, Hex(color));
            Started++;
        }

        /// <summary>"#RRGGBB" for a colour, as SpawnBuff takes it.</summary>
        private static string Hex(Color c)
        {
            int Byte(float v) => (int)Math.Max(0, Math.Min(255, Math.Round(v * 255f)));
            return "#" + Byte(c.r).ToString("X2") + Byte(c.g).ToString("X2") + Byte(c.b).ToString("X2");
        }
    }
}
