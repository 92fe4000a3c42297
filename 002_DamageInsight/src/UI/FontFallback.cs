using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

namespace DamageInsight.Lang
{
    /// <summary>
    /// Makes the glyphs of a script drawable in every text: the game's font for that language
    /// joins TextMesh Pro's fallback fonts, once per language.
    /// </summary>
    public static class FontFallback
    {
        /// <summary>Parts of the names of the game's font assets, per language.</summary>
        private static readonly Dictionary<string, string[]> Names = new Dictionary<string, string[]>
        {
            ["ko"] = new[] { "KR", "Korean" },
            ["ja"] = new[] { "JP", "Japanese" },
            ["zh-Hans"] = new[] { "SC", "Simplified", "CN" },
            ["zh-Hant"] = new[] { "TC", "Traditional", "TW" },
        };

        private static readonly HashSet<string> Done = new HashSet<string>();

        /// <summary>Adds the fallback font of "ko", "ja", "zh-Hans" or "zh-Hant"; other codes need none.</summary>
        public static void For(string lang)
        {
            if (string.IsNullOrEmpty(lang) || !Names.TryGetValue(lang, out var parts) || Done.Contains(lang)) return;
            TMP_FontAsset font = Resources.FindObjectsOfTypeAll<TMP_FontAsset>()
                .FirstOrDefault(f => f != null && parts.Any(p => f.name.IndexOf(p, StringComparison.Ordinal) >= 0));
            // Not loaded yet: asked again next time.
            if (font == null) return;
            Done.Add(lang);
            if (!TMP_Settings.fallbackFontAssets.Contains(font)) TMP_Settings.fallbackFontAssets.Add(font);
            Plugin.Log?.LogInfo($"Fonts: {font.name} added for {lang}");
        }
    }
}
