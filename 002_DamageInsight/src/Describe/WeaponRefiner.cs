using System.Text;

namespace DamageInsight.Describe
{
    /// <summary>Turns the game's keys and object names into words for the descriptions.</summary>
    public static class WeaponRefiner
    {
        /// <summary>
        /// Spaces an identifier out: "FireBall_2" becomes "Fire Ball 2", "skull_throw" becomes
        /// "Skull throw". Unity's "(Clone)" goes; null gives "".
        /// </summary>
        public static string Humanize(string key)
        {
            if (string.IsNullOrEmpty(key)) return "";
            string s = key.Replace("(Clone)", "").Trim();
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '_' || c == '-' || c == ' ')
                {
                    if (sb.Length > 0 && sb[sb.Length - 1] != ' ') sb.Append(' ');
                    continue;
                }
                char before = i > 0 ? s[i - 1] : ' ';
                // A word starts at a capital after a small letter, and at a number after a letter.
                bool starts = i > 0 && sb.Length > 0 && sb[sb.Length - 1] != ' '
                    && ((char.IsUpper(c) && char.IsLower(before)) || (char.IsDigit(c) && char.IsLetter(before)));
                if (starts) sb.Append(' ');
                sb.Append(c);
            }
            string words = sb.ToString().Trim();
            return words.Length > 0 ? char.ToUpperInvariant(words[0]) + words.Substring(1) : words;
        }
    }
}
