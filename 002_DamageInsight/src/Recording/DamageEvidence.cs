using System;

namespace DamageInsight.Recording
{
    // One combat room, with names already resolved.
    public readonly struct RoomInfo
    {
        public readonly int Index;
        public readonly string Label;
        public readonly float StartTime;
        public RoomInfo(int index, string label, float startTime)
        {
            Index = index; Label = label; StartTime = startTime;
        }
    }

    // One row of the stage instrument: each named stage, its own net contribution, and its
    // running total.
    public readonly struct TraceRow
    {
        public readonly string Label;     // the stage's own name
        public readonly string Effect;    // this stage's net effect
        public readonly double Total;     // number after this stage
        public readonly object Icon;      // optional icon for this stage
        public TraceRow(string label, string effect, double total, object icon = null)
        { Label = label; Effect = effect; Total = total; Icon = icon; }
    }

    // A snapshot of the damage arithmetic; SameAs compares every field exactly.
    public struct DamageState
    {
        public double Base, Multiplier, PercentMultiplier, CritMultiplier, ExtraFixed;
        public bool Fixed, Null;

        // What this packet would deal now, at this critical setting.
        public double Amount(bool critical)
        {
            if (Null) return 0;
            if (Fixed) return Math.Ceiling(Base);
            double total = Base * Multiplier * PercentMultiplier;
            // ExtraFixed is added after the crit factor, so it is never multiplied. Base 10,
            // Multiplier 1.5, PercentMultiplier 1.2 and CritMultiplier 2 with ExtraFixed 3 give
            // 21, or 39 on a crit.
            if (critical) total *= CritMultiplier;
            return total + ExtraFixed;
        }

        public bool SameAs(DamageState o)
        {
            // Exact double comparison. A state holding NaN is never SameAs even itself.
            return Base == o.Base && Multiplier == o.Multiplier && PercentMultiplier == o.PercentMultiplier
                && CritMultiplier == o.CritMultiplier && ExtraFixed == o.ExtraFixed
                && Null == o.Null && Fixed == o.Fixed;
        }
    }

    // One step of the fold with its arithmetic written down.
    public sealed class TraceStep
    {
        public DamageState After;
        public string Label = "";
        public string Stage = "";
        public object Icon;
    }
}
