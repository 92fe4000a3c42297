/*
 * Reads an ability's remaining cooldown. It returns 0 unless the icon fill is partway between
 * 0.001 and 0.999. The value comes from a float or double field whose name contains "remain",
 * found by reflection and cached per runtime type; otherwise it falls back to remainTime.
 */
using Characters.Abilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace DamageInsight.UI;

public static class CooldownReader
{
    /// <summary>
    /// Null results are cached too, so a type without a matching field is scanned only once.
    /// </summary>
    private static readonly Dictionary<Type, FieldInfo> Fields = new Dictionary<Type, FieldInfo>();

    public static double Remaining(IAbilityInstance instance)
    {
        if (instance == null)
            return 0;
        float fill = instance.iconFillAmount;
        if (!(fill > 0.001f && fill < 0.999f))
            return 0;

        FieldInfo field = FieldFor(instance.GetType());
        double value = field != null ? Convert.ToDouble(field.GetValue(instance)) : instance.remainTime;
        // Values at or below 0, or of 100000 and above, count as no cooldown.
        return value > 0 && value < 100000 ? value : 0;
    }

    private static FieldInfo FieldFor(Type type)
    {
        if (Fields.TryGetValue(type, out FieldInfo cached))
            return cached;

        var fields = new List<FieldInfo>();
        // Walks from the runtime type up to object. DeclaredOnly collects each level's own fields,
        // most-derived first.
        for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            fields.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                .Where(f => (f.FieldType == typeof(float) || f.FieldType == typeof(double))
                    && f.Name.IndexOf("remain", StringComparison.OrdinalIgnoreCase) >= 0));

        // Prefer cooldown-themed names, then the most-derived timer seen.
        FieldInfo pick = fields.FirstOrDefault(f => f.Name.IndexOf("cooldown", StringComparison.OrdinalIgnoreCase) >= 0)
            ?? fields.FirstOrDefault();
        Fields[type] = pick;
        return pick;
    }
}
