using System;

namespace DamageInsight.UI
{
    /// <summary>How a skill's remaining cooldown reads.</summary>
    public static class CooldownFormat
    {
        /// <summary>The real seconds left: the game counter runs faster at high attack speed.</summary>
        public static double RealSeconds(double remain, double speed)
        {
            // A NaN remain or speed fails these tests too, so it reads as nothing cooling; speeds
            // at or below 0.01 are refused so the division cannot blow up.
            if (!(remain > 0) || !(speed > 0.01))
            {
                return 0;
            }
            // For example 6 counter seconds at speed 1.5 are 4 real seconds.
            return remain / speed;
        }

        public static string Format(double seconds)
        {
            if (Double.IsNaN(seconds) || Double.IsInfinity(seconds) || seconds <= 0)
            {
                return "";
            }
            // The small nudge keeps a value just over a whole second from rounding up: 3.00001
            // shows as 3, 3.2 as 4.
            long shown = (long)Math.Ceiling(seconds - 0.0001);
            if (shown < 100)
            {
                return Lang.Loc.F("{0}s", shown);
            }
            // From 100 seconds on, whole minutes: 120 reads "2m", 125 reads "2m+".
            long minutes = shown / 60;
            return shown % 60 == 0 ? Lang.Loc.F("{0}m", minutes) : Lang.Loc.F("{0}m+", minutes);
        }
    }
}
