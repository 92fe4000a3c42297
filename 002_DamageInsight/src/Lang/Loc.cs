using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace DamageInsight.Lang
{
    /// <summary>
    /// The mod's texts. They are written in English in the code; the language code follows the game's
    /// language setting (or the mod's own Language setting when it is set).
    /// </summary>
    public static class Loc
    {
        /// <summary>The languages the mod knows: code and the name the game's setting uses.</summary>
        public static readonly (string Code, string Name)[] Languages =
        {
            ("en", "English"),
            ("ko", "Korean"),
            ("ja", "Japanese"),
            ("zh-Hans", "Chinese (Simplified)"),
            ("zh-Hant", "Chinese (Traditional)"),
        };

        /// <summary>Language codes in the order of the columns of the game's string table.</summary>
        public static readonly string[] GameOrder = { "ko", "en", "ja", "zh-Hans", "zh-Hant" };

        private static string _current;

        /// <summary>The rows of the language in <see cref="_textsOf"/>, read from its file when first asked.</summary>
        private static Dictionary<string, string> _texts;
        private static string _textsOf;

        /// <summary>The language code in use, such as "en", "ja" or "zh-Hant".</summary>
        public static string Current => _current ?? (_current = Chosen());

        /// <summary>Goes up by one at every change of language, so built texts can tell they are old.</summary>
        public static int Version { get; private set; }

        /// <summary>Raised when the language changes.</summary>
        public static event Action Changed;

        /// <summary>Follows the language settings; called every frame.</summary>
        public static void Refresh()
        {
            var chosen = Chosen();
            if (_current == null) { _current = chosen; return; }
            if (chosen == _current) return;
            _current = chosen;
            Version++;
            Plugin.Log?.LogInfo("Language: " + chosen);
            Guard.Run("Language change", () => Changed?.Invoke());
        }

        /// <summary>A text of the mod, in the current language.</summary>
        public static string T(string text)
        {
            var code = Current;
            if (text == null || code == "en") return text;
            if (_textsOf != code)
            {
                _texts = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var (key, value) in Parse(Embedded(code))) _texts[key] = value;
                _textsOf = code;
            }
            return _texts.TryGetValue(text, out var translated) ? translated : text;
        }

        /// <summary>A text with its {0} … places filled in.</summary>
        public static string F(string format, params object[] args) =>
            string.Format(CultureInfo.InvariantCulture, T(format), args);

        /// <summary>Marks a text for translation where it is stored; it is translated where it is shown.</summary>
        public static string N(string text) => text;

        /// <summary>A name (of a section, a skill, a category) in the current language.</summary>
        public static string Name(string name) => T(name);

        /// <summary>"{0} hit" for one, "{0} hits" for any other count.</summary>
        public static string P(string one, string many, int n) => F(n == 1 ? one : many, n);

        /// <summary>The translation file built into the mod for a language, or null when there is none.</summary>
        public static string Embedded(string code)
        {
            using (var stream = typeof(Loc).Assembly.GetManifestResourceStream("DamageInsight.Lang." + code + ".txt"))
            {
                if (stream == null) return null;
                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>The rows of a translation file: "English text = translation", one a line; # starts a comment.</summary>
        public static IEnumerable<(string Key, string Value)> Parse(string text)
        {
            if (string.IsNullOrEmpty(text)) yield break;
            foreach (var line in text.Split('\n'))
            {
                var row = line.TrimEnd('\r');
                int at = row.IndexOf(" = ", StringComparison.Ordinal);
                if (row.StartsWith("#", StringComparison.Ordinal) || at <= 0) continue;
                yield return (row.Substring(0, at), row.Substring(at + 3).Replace("\\n", "\n"));
            }
        }

        /// <summary>The mod's Language setting when set, else the game's language; English when neither is known.</summary>
        private static string Chosen()
        {
            var own = Plugin.Language?.Value;
            if (!string.IsNullOrWhiteSpace(own)) return CodeOf(own.Trim()) ?? "en";
            string game = null;
            try { game = Data.GameData.Settings.language; }
            catch (Exception) { }
            return CodeOf(game) ?? "en";
        }

        private static string CodeOf(string language)
        {
            if (string.IsNullOrEmpty(language)) return null;
            foreach (var (code, name) in Languages)
                if (string.Equals(language, code, StringComparison.OrdinalIgnoreCase) || string.Equals(language, name, StringComparison.OrdinalIgnoreCase))
                    return code;
            return null;
        }
    }
}
