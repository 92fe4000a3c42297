/*
 * Works out how many leftover heals, largest first, it would take to fill the gap from hp to max,
 * and how much health they would give, capped at that gap.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DamageInsight.History;

public static class HealOrbMath
{
    // The biggest heal taken first.
    public static (int N, double Hp) Missed(IEnumerable<double> leftHeals, double hp, double max)
    {
        var need = Math.Max(0, max - Math.Max(0, hp));
        if (need < 0.5) return (0, 0);
        int n = 0;
        double hp2 = 0;
        foreach (var h in leftHeals.Where(h => h > 0).OrderByDescending(h => h))
        {
            if (hp2 >= need) break;
            n++;
            hp2 = Math.Min(need, hp2 + h);
        }
        return (n, hp2);
    }
}
