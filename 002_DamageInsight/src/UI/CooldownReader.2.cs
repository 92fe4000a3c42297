using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Characters.Abilities;

namespace DamageInsight.UI
{
    /// <summary>
    /// An ability's remaining cooldown, in the game's own counter.
    /// The time left is read from a float or double field of the ability whose
    /// name holds "remain", preferring one that also names the cooldown; the
    /// field is found once per type.
    /// </summary>
    public static class CooldownReader
    {
        private static readonly Dictionary<Type, FieldInfo> Fields = new Dictionary<Type, FieldInfo>();

        /// <summary>The cooldown left, or 0 when nothing is cooling.</summary>
        public static double Remaining(IAbilityInstance instance)
        {
            if (instance == null)
            {
                return 0;
            }
            // Only a partly filled icon counts as cooling; nearly empty or nearly full reads as
            // ready, and a NaN fill fails both tests.
            float fill = instance.iconFillAmount;
            if (!(fill > 0.001f) || !(fill < 0.999f))
            {
                return 0;
            }
            FieldInfo field = FieldFor(instance.GetType());
            // Without a matching field the ability's own remainTime is used.
            double remain = field != null ? Convert.ToDouble(field.GetValue(instance)) : instance.remainTime;
            // Negative or huge readings are taken as nothing cooling.
            return remain > 0 && remain < 100000 ? remain : 0;
        }

        private static FieldInfo FieldFor(Type type)
        {
            // A type with no matching field is cached as null too, so the search runs once per
            // type.
            if (Fields.TryGetValue(type, out FieldInfo found))
            {
                return found;
            }
            var candidates = new List<FieldInfo>();
            // Base classes are walked one by one, since DeclaredOnly skips inherited fields,
            // including private ones.
            for (Type current = type; current != null && current != typeof(object); current = current.BaseType)
            {
                candidates.AddRange(current.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(field => (field.FieldType == typeof(float) || field.FieldType == typeof(double))
                                 && field.Name.IndexOf("remain", StringComparison.OrdinalIgnoreCase) >= 0));
            }
            // A field also naming the cooldown wins; otherwise the first "remain" field, most
            // derived type first.
            FieldInfo chosen = candidates.FirstOrDefault(field => field.Name.IndexOf("cooldown", StringComparison.OrdinalIgnoreCase) >= 0)
                ?? candidates.FirstOrDefault();
            Fields[type] = chosen;
            return chosen;
        }
    }
}
