/*
 * Picks fallback fonts for CJK text. Ensure scans a string's characters for Hangul, Japanese kana
 * and CJK ideographs or punctuation, and calls FontFallback.For once for each script it finds.
 * EnsureAll requests all three languages in one go.
 */
using DamageInsight.Lang;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DamageInsight.UI;

internal static class ChatFonts
{
    /// <summary>
    /// Set on the first EnsureAll call, so later calls do nothing.
    /// </summary>
    private static bool _all;

    public static void Ensure(string text)
    {
        if (string.IsNullOrEmpty(text))
            return;
        bool hangul = false;
        bool kana = false;
        bool han = false;
        foreach (char c in text)
        {
            // The three ranges are Hangul syllables, Hangul Jamo and Hangul Compatibility Jamo.
            if (c >= 0xAC00 && c <= 0xD7A3 || c >= 0x1100 && c <= 0x11FF || c >= 0x3130 && c <= 0x318F)
                hangul = true;
            else if (c >= 0x3040 && c <= 0x30FF)
                kana = true;
            else if (c >= 0x4E00 && c <= 0x9FFF || c >= 0x3400 && c <= 0x4DBF || c >= 0x3000 && c <= 0x303F || c >= 0xFF00 && c <= 0xFFEF)
                han = true;
        }
        if (hangul)
            FontFallback.For("ko");
        if (kana)
            FontFallback.For("ja");
        if (han)
            FontFallback.For(Loc.Current == "zh-Hant" ? "zh-Hant" : Loc.Current == "ja" ? "ja" : "zh-Hans");
    }

    public static void EnsureAll()
    {
        if (_all)
            return;
        _all = true;
        FontFallback.For("zh-Hans");
        FontFallback.For("ja");
        FontFallback.For("ko");
    }
}
