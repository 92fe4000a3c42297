using System.Collections.Generic;
using System.Linq;

namespace DamageInsight.Recording
{
    /// <summary>One room of a recorded run.</summary>
    public readonly struct RoomInfo
    {
        /// <summary>Where in the log the room's first record is.</summary>
        public readonly int Index;
        /// <summary>The room's name, as the game gives it — "Starter_1_Boss".</summary>
        public readonly string Label;
        /// <summary>The run's clock at the room, seconds.</summary>
        public readonly float StartTime;

        public RoomInfo(int index, string label, float startTime)
        {
            Index = index;
            Label = label;
            StartTime = startTime;
        }
    }

    /// <summary>A key's share of a whole.</summary>
    public readonly struct Slice<TKey>
    {
        /// <summary>What the slice is.</summary>
        public readonly TKey Key;
        /// <summary>Its amount.</summary>
        public readonly double Value;
        /// <summary>Its share of the whole, 0-100.</summary>
        public readonly double Percent;

        public Slice(TKey key, double value, double percent)
        {
            Key = key;
            Value = value;
            Percent = percent;
        }
    }

    /// <summary>
    /// The run's shares — damage records totalled by a key and split into slices.
    /// </summary>
    public static class DamageStats
    {
        /// <summary>Totals the records' amounts by the key the caller names, then slices them — biggest first.</summary>
        public static List<Slice<TKey>> Shares<TKey>(IEnumerable<DamageRecord> records, System.Func<DamageRecord, TKey> keyOf) =>
            FromTotals(records.GroupBy(keyOf).ToDictionary(g => g.Key, g => g.Sum(r => r.Amount)));

        /// <summary>The slices of a set of totals — positive ones only, biggest first, each with its percentage of the whole.</summary>
        public static List<Slice<TKey>> FromTotals<TKey>(IDictionary<TKey, double> totals)
        {
            // The total includes zero and negative values, so with a negative total the positive
            // percents exceed 100. For {a: 30, b: 10}, a is 75 and b is 25; for {a: 30, b: -10}, a
            // is 150.
            double total = totals.Values.Sum();
            // Keys at zero or below get no slice.
            return totals.Where(t => t.Value > 0)
                .OrderByDescending(t => t.Value)
                .Select(t => new Slice<TKey>(t.Key, t.Value, total > 0 ? t.Value / total * 100 : 0))
                .ToList();
        }
    }

    /// <summary>The figures that make up one damage amount.</summary>
    public struct DamageState
    {
        /// <summary>The base amount.</summary>
        public double Base;
        /// <summary>Scale factors.</summary>
        public double Multiplier, PercentMultiplier;
        /// <summary>Applied on a critical strike only.</summary>
        public double CritMultiplier;
        /// <summary>A flat addition, on top.</summary>
        public double ExtraFixed;
        /// <summary>Fixed: the base rounded up, taken as is; Null: no damage at all.</summary>
        public bool Fixed, Null;

        /// <summary>The amount — the scales first, the crit scale on a critical, the flat addition last.</summary>
        public double Amount(bool critical)
        {
            // Null wins over Fixed.
            if (Null) return 0;
            // Fixed skips every scale, the crit scale and ExtraFixed. A base of 4.2 gives 5.
            if (Fixed) return System.Math.Ceiling(Base);
            // A default state has every scale at 0, so its amount is ExtraFixed alone.
            double value = Base * Multiplier * PercentMultiplier;
            if (critical) value *= CritMultiplier;
            // ExtraFixed is not scaled by a critical. With Base 10, Multiplier 1.5 and
            // PercentMultiplier 1.2 the amount is 18; a crit scale of 2 makes it 36, and
            // ExtraFixed 5 then gives 41.
            return value + ExtraFixed;
        }

        /// <summary>Whether every figure of the two matches.</summary>
        public bool SameAs(DamageState o) =>
            Base == o.Base && Multiplier == o.Multiplier && PercentMultiplier == o.PercentMultiplier &&
            CritMultiplier == o.CritMultiplier && ExtraFixed == o.ExtraFixed && Null == o.Null && Fixed == o.Fixed;
    }

    /// <summary>One line of a damage record's course — what a modifier did to the total.</summary>
    public sealed class TraceStep
    {
        /// <summary>The damage figures after this step ran.</summary>
        public DamageState After;
        /// <summary>What did the step, and at which stage.</summary>
        public string Label = "", Stage = "";
        /// <summary>Its icon, if any.</summary>
        public object Icon;
    }

    /// <summary>One line of an attack's course — what the damage became.</summary>
    public readonly struct TraceRow
    {
        /// <summary>What did the change.</summary>
        public readonly string Label;
        /// <summary>What the change was.</summary>
        public readonly string Effect;
        /// <summary>How much was left here.</summary>
        public readonly double Total;
        /// <summary>The icon for it, or null when there is none.</summary>
        public readonly object Icon;

        public TraceRow(string label, string effect, double total, object icon = null)
        {
            Label = label;
            Effect = effect;
            Total = total;
            Icon = icon;
        }
    }
}
