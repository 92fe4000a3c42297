/*
 * Builds the achievement chime in code and plays it through the game's sound manager. Play reads
 * the volume setting and builds a mono clip from Samples on first use, caching it, so later calls
 * only update the volume. Samples mixes the Notes table into one buffer, fades its tail and scales
 * it to a fixed peak.
 */
using System;
using DamageInsight.Patches;
using UnityEngine;

namespace DamageInsight.UI
{
    /// <summary>
    /// The short chime that plays when an achievement notice appears: two rising notes and a faint higher
    /// one, each a sine with weaker odd overtones. Nothing from the game is borrowed.
    /// </summary>
    internal static class AchievementSound
    {
        public const int Rate = 44100;
        private const float Length = 0.48f;
        private const float Gain = 0.42f;
        private const float Attack = 0.004f;

        /// <summary>
        /// Per note: frequency in Hz, start and hold in seconds, decay as the exponential time
        /// constant after the hold, and a relative level. The second and third notes both start at
        /// 0.075 s, so they sound together.
        /// </summary>
        private static readonly (float freq, float start, float hold, float decay, float level)[] Notes =
        {
            (987.77f, 0.000f, 0.070f, 0.030f, 1.0f),   // B6
            (1318.51f, 0.075f, 0.000f, 0.120f, 1.0f),  // E7: lands and rings out
            (1975.53f, 0.075f, 0.000f, 0.050f, 0.22f), // a faint B7, an octave above the first note
        };

        private static FX.SoundInfo _sound;

        public static void Play()
        {
            float volume = Plugin.AchievementSound?.Value ?? 0.5f;
            if (volume <= 0f) return;
            Guard.Run("Achievement sound", () =>
            {
                if (_sound == null)
                {
                    var clip = AudioClip.Create("SkulInsight_AchievementChime", (int)(Rate * Length), 1, Rate, false);
                    clip.SetData(Samples(), 0);
                    _sound = new FX.SoundInfo(clip) { _uniqueTime = 0.2f };
                }
                _sound._volume = Mathf.Clamp01(volume);
                Singletons.PersistentSingleton<SoundManager>.Instance?.PlaySound(_sound, Vector3.zero);
            });
        }

        internal static float[] Samples()
        {
            int n = (int)(Rate * Length);
            var samples = new float[n];
            foreach (var note in Notes)
            {
                int begin = (int)(Rate * note.start);
                for (int i = begin; i < n; i++)
                {
                    double t = i / (double)Rate - note.start;
                    double env = Math.Min(1, t / Attack) * (t < note.hold ? 1 : Math.Exp(-(t - note.hold) / note.decay));
                    // Past its hold, a note stops once it falls below 1e-4. The first note (hold
                    // 0.07, decay 0.03) ends near 0.07 + 0.03 × ln 10000 ≈ 0.35 s, while the other
                    // two still sound at the clip's end.
                    if (env < 1e-4 && t > note.hold) break;
                    double w = 2 * Math.PI * note.freq * t;
                    samples[i] += (float)(note.level * env * (Math.Sin(w) + 0.20 * Math.Sin(3 * w) + 0.08 * Math.Sin(5 * w)));
                }
            }
            int fade = Rate / 100;
            for (int i = 0; i < fade; i++) samples[n - 1 - i] *= (float)i / fade;
            float peak = 0f;
            foreach (var s in samples) peak = Math.Max(peak, Math.Abs(s));
            // Every sample is divided by the loudest one, so the peak always lands at exactly
            // Gain, whatever the notes add up to.
            for (int i = 0; i < n; i++) samples[i] = Gain * samples[i] / peak;
            return samples;
        }
    }
}
