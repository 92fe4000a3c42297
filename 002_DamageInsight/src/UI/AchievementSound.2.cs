using System;
using DamageInsight.Patches;
using FX;
using UnityEngine;

namespace DamageInsight.UI;

// Synthesises the achievement chime: no media asset, so no asset-pipeline change.
// The notes are static data, rendered once into an AudioClip and played through
// the game's SoundManager.
internal static class AchievementSound
{
    public const int Rate = 44_100;
    private const float Length = 0.48f;
    private const float Gain = 0.42f;
    private const float Attack = 0.004f;

    // (frequency Hz, onset s, sustain-until s, decay tau s, amplitude), each voiced
    // as a sine with weak third and fifth harmonics.
    private static readonly (float f, float t0, float hold, float tau, float amp)[] Notes = new[]
    {
        (987.77f, 0f, 0.07f, 0.030f, 1.00f), // B5
        (1318.51f, 0.075f, 0f, 0.120f, 1.00f), // E6
        (1975.53f, 0.075f, 0f, 0.050f, 0.22f), // B6
    };

    private static SoundInfo _sound;

    public static void Play()
    {
        // Falls back to 0.5 when the config entry is absent; zero or below returns before any clip
        // is built.
        float volume = Plugin.AchievementSound?.Value ?? 0.5f;
        if (volume <= 0f)
            return;
        Guard.Run("Achievement sound", () =>
        {
            if (_sound == null)
            {
                var clip = AudioClip.Create("SkulInsight_AchievementChime", (int)(Rate * Length), 1, Rate, false);
                clip.SetData(Samples(), 0);
                _sound = new SoundInfo(clip) { _uniqueTime = 0.2f };
            }
            _sound._volume = Mathf.Clamp01(volume);
            Singletons.PersistentSingleton<SoundManager>.Instance?.PlaySound(_sound, Vector3.zero);
        });
    }

    internal static float[] Samples()
    {
        int n = (int)(Rate * Length);
        var buf = new float[n];
        foreach ((float f, float t0, float hold, float tau, float amp) in Notes)
        {
            for (int i = (int)(Rate * t0); i < n; i++)
            {
                double t = (double)i / Rate - t0;
                // Linear rise over the 4 ms attack, flat until hold, then exponential decay; one
                // tau past hold leaves about 37%.
                double env = Math.Min(1.0, t / Attack) * (t < hold ? 1.0 : Math.Exp(-(t - hold) / tau));
                // Once a note has passed its hold and decayed below 1e-4, later samples add
                // nothing audible, so its loop stops early.
                if (env < 1e-4 && t > hold)
                    break;
                double p = 2 * Math.PI * f * t;
                buf[i] += (float)(amp * env * (Math.Sin(p) + 0.2 * Math.Sin(3 * p) + 0.08 * Math.Sin(5 * p)));
            }
        }
        {
            // 441 samples is 10 ms at 44.1 kHz.
            int fade = 441;
            for (int i = 0; i < fade; i++)
                buf[n - 1 - i] *= (float)i / fade; // cut crackle at the clip seam
        }
        float peak = 0f;
        foreach (float v in buf)
            peak = Math.Max(peak, Math.Abs(v));
        for (int i = 0; i < n; i++)
            buf[i] = Gain * buf[i] / peak;
        return buf;
    }
}
