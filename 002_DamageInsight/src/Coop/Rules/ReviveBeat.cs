using System;

namespace DamageInsight.Coop.Rules
{
    /// <summary>
    /// Timing for the revive aura's heartbeat.
    /// <para>
    /// The aura beats at <see cref="ReviveBeat.IdleRate"/> while nobody holds. During a
    /// hold it ramps from <see cref="ReviveBeat.HoldStartRate"/> up to
    /// <see cref="ReviveBeat.HoldEndRate"/> as the press fills.
    /// </para>
    /// </summary>
    public static class ReviveBeat
    {
        /// <summary>Beats per second while nobody is holding.</summary>
        public const float IdleRate = 0.75f;

        /// <summary>Beats per second at the start and at the end of a hold.</summary>
        public const float HoldStartRate = 1.3f;
        public const float HoldEndRate = 2.8f;

        /// <summary>Seconds between the lub and the dub of a heartbeat.</summary>
        public const float DubSeconds = 0.15f;

        /// <summary>Per-beat rate: <see cref="IdleRate"/> when not holding; from <see cref="HoldStartRate"/> to <see cref="HoldEndRate"/> quadratically as the press fills, so it hustles at the end.</summary>
        public static float Rate(bool holding, float progress)
        {
            if (!holding) return IdleRate;
            float p = Math.Min(1f, Math.Max(0f, progress));
            // Example: p = 0.5 gives 1.3 + 1.5 × 0.25 = 1.675 beats per second, and p = 1 gives
            // 2.8.
            return HoldStartRate + (HoldEndRate - HoldStartRate) * p * p;
        }

        /// <summary>
        /// How hard the aura pulses <paramref name="secondsIntoBeat"/> after a beat lands, 0 to 1.
        /// <para>
        /// <b>The lub's attack is deliberately soft.</b> An instant attack reads as a flash.
        /// A ramp keeps the snap and drops the flash: a short linear rise, then the falloff. (A curve
        /// that stalls near zero before rising reads as a hitch, not a smoothing.)
        /// </para>
        /// </summary>
        public static float Pulse(float secondsIntoBeat)
        {
            // A beat time of negative infinity gives +infinity here. That reaches Math.Exp as
            // -infinity and returns 0, so "no beat yet" shows no pulse.
            if (float.IsNaN(secondsIntoBeat) || secondsIntoBeat < 0f) return 0f;

            // Taking the maximum rather than the sum keeps the result at or below 1. At 0.15 s the
            // lub has fallen to about 0.2, and the dub then peaks at 0.6 at 0.18 s.
            return Math.Max(Bump(secondsIntoBeat, LubDecay),
                            DubHeight * Bump(secondsIntoBeat - DubSeconds, DubDecay));
        }

        /// <summary>The shape of the lub and the dub: rise time, decay times, and the dub's
        /// height - the dub is most of what makes it read as a heartbeat rather than a blip.</summary>
        const float Attack = 0.03f;
        const float LubDecay = 0.075f;
        const float DubDecay = 0.06f;
        const float DubHeight = 0.6f;

        static float Bump(float t, float decay)
        {
            if (t < 0f) return 0f;
            // A linear rise to 1 over 0.03 s, which meets the decay exactly, since exp(0) = 1.
            if (t < Attack) return t / Attack;
            return (float)Math.Exp(-(t - Attack) / decay);
        }
    }
}
