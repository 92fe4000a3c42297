/*
 * Turns damage records into ranked percentage shares. Shares groups the records by a caller-chosen
 * key and sums each group's Amount. FromTotals then keeps only positive totals, sorts them largest
 * first, and expresses each as a percentage of the grand total.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DamageInsight.Recording
{
    // One entry's share: its value over the sum of all totals, as a percentage.
    public readonly struct Slice<TKey>
    {
        public readonly TKey Key;
        public readonly double Value;
        public readonly double Percent;
        public Slice(TKey key, double value, double percent) { Key = key; Value = value; Percent = percent; }
    }

    public static class DamageStats
    {
        public static List<Slice<TKey>> Shares<TKey>(IEnumerable<DamageRecord> records, Func<DamageRecord, TKey> keyOf)
        {
            return FromTotals(records.GroupBy(keyOf).ToDictionary(g => g.Key, g => g.Sum(r => r.Amount)));
        }

        public static List<Slice<TKey>> FromTotals<TKey>(IDictionary<TKey, double> totals)
        {
            // The denominator sums every entry, including those the filter drops. For example, {a:
            // 30, b: 10} gives a at 75% and b at 25%. A total of zero or less gives every slice
            // 0%.
            var total = totals.Values.Sum();
            return totals.Where(t => t.Value > 0).OrderByDescending(t => t.Value)
                .Select(t => new Slice<TKey>(t.Key, t.Value, total > 0 ? t.Value / total * 100.0 : 0.0))
                .ToList();
        }
    }
}
