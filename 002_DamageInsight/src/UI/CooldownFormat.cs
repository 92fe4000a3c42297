/*
 * Turns a game-time cooldown into real seconds by dividing by a speed factor. It then formats the
 * result as a short label: whole seconds below 100, otherwise whole minutes, with a "+" when there
 * is a remainder.
 */
using System;
using System.Globalization;
using DamageInsight.Lang;

namespace DamageInsight.UI;

public static class CooldownFormat
{
    public static double RealSeconds(double remain, double speed)
    {
        if (!(remain > 0) || !(speed > 0.01))
            return 0;
        return remain / speed;
    }

    public static string Format(double seconds, bool unit = true)
    {
        if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds <= 0)
            return "";
        // The 0.0001 nudge keeps 5.00001 at 5, while 4.2 still rounds up to 5.
        long value = (long)Math.Ceiling(seconds - 0.0001);
        if (value < 100)
            return unit ? Loc.F("{0}s", value) : value.ToString(CultureInfo.InvariantCulture);
        long minutes = value / 60;
        // Example: 150 s gives 2 with a remainder of 30, so "2m+"; 120 s gives "2m".
        return value % 60 == 0 ? Loc.F("{0}m", minutes) : Loc.F("{0}m+", minutes);
    }
}
