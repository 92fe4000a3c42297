using System.Text.RegularExpressions;
using DamageInsight.Describe;

namespace DamageInsight.Codex
{
    /// <summary>Readable names for the game's object names, where the game has no text for them.</summary>
    public static class OwnerNames
    {
        private static readonly Regex Words = new Regex(@"(?<=\p{Ll})(?=\p{Lu})|(?<=\p{L})(?=\d)|(?<=\p{Lu})(?=\p{Lu}\p{Ll})");

        /// <summary>
        /// "FireRing_2(Clone)" reads "Fire Ring 2": a known summon by its name, anything else without
        /// "(Clone)", with its underscores as spaces and its words split where the case changes.
        /// </summary>
        public static string Humanize(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            string known = SummonNames.For(name);
            if (known.Length > 0) return known;
            string clean = name.Replace("(Clone)", "").Replace('_', ' ').Replace('-', ' ').Trim();
            return Regex.Replace(Words.Replace(clean, " "), @"\s+", " ");
        }
    }
}
