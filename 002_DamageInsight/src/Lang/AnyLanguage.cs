using System;
using System.Collections.Generic;
using System.Linq;

namespace DamageInsight.Lang
{
    /// <summary>
    /// Puts texts into the chosen language: the game's string table keeps every language side by side in a row, and
    /// the mod's own translation files are read backwards so that a text written in any of them finds its key.
    /// </summary>
    public static class AnyLanguage
    {
        /// <summary>
        /// Replaceable source of the rows. If it returns null or throws, the game map stays
        /// unbuilt.
        /// </summary>
        public static Func<IReadOnlyList<string[]>> GameRows = ReadGameRows;

        private static Dictionary<string, string[]> _game;
        private static Dictionary<string, string> _mod;
        private static readonly string[] Separators = { " : ", "：", ": " };
        /// <summary>
        /// Texts longer than this are never indexed in either map.
        /// </summary>
        private const int Longest = 80;

        /// <summary>The text in the chosen language - the game's own wording where its tables hold the text, the mod's
        /// translation where one of its files does, and the original otherwise.</summary>
        public static string Here(string text)
        {
            // Null comes back as "", and empty comes back as itself.
            if (string.IsNullOrEmpty(text)) return text ?? "";
            Ensure();
            return Translate(text, 0);
        }

        /// <summary>Joined parts and "name: value" pairs are translated part by part when the whole text is not known.</summary>
        private static string Translate(string text, int depth)
        {
            // The cap bounds recursion on text with many separators. Parts deeper than that come
            // back untranslated.
            if (depth > 4) return text;
            if (text.Contains(" · "))
                return string.Join(" · ", text.Split(new[] { " · " }, StringSplitOptions.None).Select(p => Translate(p, depth + 1)));
            // The whole text is tried before any split, so a known text containing a colon keeps
            // its own translation.
            var whole = Whole(text);
            if (whole != null) return whole;
            // " : " is tried before ": " so that "HP : 10" splits without leaving a trailing space
            // on "HP ".
            foreach (var separator in Separators)
            {
                var index = text.IndexOf(separator, StringComparison.Ordinal);
                // Both sides must be non-empty. The pair is rebuilt with the "{0}: {1}" pattern
                // whichever separator was found.
                if (index > 0 && index + separator.Length < text.Length)
                    return Loc.F("{0}: {1}", Translate(text.Substring(0, index), depth + 1), Translate(text.Substring(index + separator.Length), depth + 1));
            }
            return text;
        }

        static string Whole(string text)
        {
            if (_game != null && _game.TryGetValue(text, out var row))
            {
                // The row has one cell per language in Loc.GameOrder order. A missing or blank
                // cell falls through to the mod map.
                var position = Array.IndexOf(Loc.GameOrder, Loc.Current);
                if (position >= 0 && position < row.Length && !string.IsNullOrWhiteSpace(row[position])) return row[position];
            }
            // Null means neither map knows the text, which tells Translate to try splitting.
            return _mod != null && _mod.TryGetValue(text, out var key) ? Loc.T(key) : null;
        }

        /// <summary>
        /// Clears both maps so the next call rebuilds them.
        /// </summary>
        public static void Reset() { _game = null; _mod = null; }

        private static void Ensure()
        {
            if (_mod == null)
            {
                var map = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var (code, _) in Loc.Languages)
                {
                    if (code == "en") continue;
                    try
                    {
                        foreach (var row in Loc.Parse(Loc.Embedded(code)))
                        {
                            // Each translated line maps back to its key, and each key maps to itself.
                            if (row.Value is string value && value.Length > 0 && value.Length <= Longest && !map.ContainsKey(value)) map[value] = row.Key;
                            // Keys containing "{" are format patterns and are left out. When two
                            // entries share a text, the first language read keeps it.
                            if (row.Key.Length <= Longest && !map.ContainsKey(row.Key) && !row.Key.Contains("{")) map[row.Key] = row.Key;
                        }
                    }
                    catch (Exception e) { Plugin.Log?.LogWarning("Run texts: the " + code + " texts could not be read (" + e.Message + ")"); }
                }
                // Set even when a language failed, so a bad file is logged once and not retried.
                _mod = map;
            }
            if (_game == null)
            {
                IReadOnlyList<string[]> rows = null;
                try { rows = GameRows?.Invoke(); }
                catch (Exception e) { Plugin.Log?.LogWarning("Run texts: the game's string table could not be read: " + e.Message); }
                // Without rows _game stays null, so the next call tries the table again.
                if (rows == null) return;
                var map = new Dictionary<string, string[]>(StringComparer.Ordinal);
                foreach (var row in rows)
                {
                    if (row == null) continue;
                    // Each language's cell keys the whole row, so text in any language leads to
                    // the chosen one. The first row holding a text wins.
                    foreach (var text in row)
                        if (!string.IsNullOrWhiteSpace(text) && text.Length <= Longest && !map.ContainsKey(text)) map[text] = row;
                }
                _game = map;
            }
        }

        /// <summary>Every row of the game's string table, one text per language.</summary>
        static IReadOnlyList<string[]> ReadGameRows()
        {
            var resource = GameResources.LocalizationStringResource.instance;
            return resource == null || resource.stringsByLanguage == null
                ? null
                : resource.stringsByLanguage.Select(r => r.strings).ToList();
        }
    }
}
