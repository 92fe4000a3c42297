/*
 * Holds one set of survey answers plus facts about the run, and turns them into a compact JSON
 * object for the vote endpoint. Unanswered items are marked by sentinels: Rating -1, Feel.None per
 * chapter, and an empty Favourite and Comment. HasAnswer checks these sentinels, and Json writes
 * null or leaves out any item that is still unanswered. Json also bounds every value it writes by
 * cutting strings to fixed lengths, checking the mode and favourite against BalanceModes, and
 * clamping integers.
 */
using System;
using System.Globalization;
using System.Text;
using DamageInsight.Coop.Rules;
using DamageInsight.Recording;

namespace DamageInsight.Crash
{
    // The after run survey: how the run's balance mode felt. Serialized to JSON with the shared LogJson helpers.
    public sealed class BalanceVote
    {
        public const string Path = "/api/coop/balance-vote";
        public const int CommentMax = 300;

        public enum Feel : sbyte
        {
            /// <summary>
            /// None is the unanswered sentinel; the three real feelings run from -1 to 1.
            /// </summary>
            None = -2,
            TooEasy = -1,
            JustRight = 0,
            TooHard = 1
        }

        public string RunKey = "";
        public string Mode = "flat";
        public bool Blind;
        public bool DarkMirror;

        public int Rating = -1;
        /// <summary>
        /// Six entries, one per chapter index 0 to 5; Json numbers them from 1.
        /// </summary>
        public readonly Feel[] Chapters = { Feel.None, Feel.None, Feel.None, Feel.None, Feel.None, Feel.None };
        public string Favourite = "";
        public string Comment = "";

        public int Level, Players, Rooms;
        public float Multiplier;

        public bool HasAnswer()
        {
            // A comment made only of spaces does not count as an answer.
            if (Rating >= 0 || Favourite.Length > 0 || Comment.Trim().Length > 0) return true;
            foreach (var feel in Chapters)
                if (feel != Feel.None) return true;
            return false;
        }

        public static string FeelText(Feel feel)
        {
            return feel == Feel.TooEasy ? "easy" : feel == Feel.JustRight ? "right" : feel == Feel.TooHard ? "hard" : "";
        }

        public string Json(string mod, string game, string language)
        {
            var json = new StringBuilder(384);
            json.Append("{\"run\":").Append(LogJson.Quote(Cut(RunKey, 64)))
                .Append(",\"mode\":").Append(LogJson.Quote(BalanceModes.IsMode(Mode) ? Mode : "flat"))
                .Append(",\"blind\":").Append(Blind ? "true" : "false")
                .Append(",\"rating\":")
                .Append(Rating >= 0 && Rating <= 10
                    ? Rating.ToString(CultureInfo.InvariantCulture) : "null")
                .Append(",\"chapters\":{");
            var first = true;
            for (int n = 0; n < Chapters.Length; n++)
            {
                // Only answered chapters are written; for example, TooHard in slot 0 and JustRight
                // in slot 2 give {"1":"hard","3":"right"}.
                if (Chapters[n] == Feel.None) continue;
                if (!first) json.Append(',');
                first = false;
                json.Append('"').Append(n + 1).Append("\":").Append(LogJson.Quote(FeelText(Chapters[n])));
            }
            json.Append("},\"favourite\":")
                .Append(LogJson.Quote(BalanceModes.IsMode(Favourite) ? Favourite : ""))
                .Append(",\"comment\":").Append(LogJson.Quote(Cut(Comment.Trim(), CommentMax)))
                .Append(",\"darkMirror\":").Append(DarkMirror ? "true" : "false")
                .Append(",\"level\":").Append(Clamp(Level, 0, 10))
                .Append(",\"players\":").Append(Clamp(Players, 1, PartyState.MaxPlayers))
                .Append(",\"rooms\":").Append(Clamp(Rooms, 0, 1000))
                .Append(",\"multiplier\":")
                .Append(Multiplier.ToString("0.##", CultureInfo.InvariantCulture))
                .Append(",\"mod\":").Append(LogJson.Quote(Cut(mod, 32)))
                .Append(",\"game\":").Append(LogJson.Quote(Cut(game, 32)))
                .Append(",\"language\":").Append(LogJson.Quote(Cut(language, 16)))
                .Append('}');
            return json.ToString();
        }

        /// <summary>
        /// A null string becomes empty, and longer text keeps only its first most characters.
        /// </summary>
        private static string Cut(string text, int most) => text == null ? "" : text.Length <= most ? text : text.Substring(0, most);

        private static string Clamp(int value, int min, int max)
        {
            // Example: Level 12 is written as "10" and Players 0 as "1".
            return (value < min ? min : value > max ? max : value).ToString(CultureInfo.InvariantCulture);
        }
    }
}
