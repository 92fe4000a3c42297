using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DamageInsight.History
{
    // Your records as the game's own save keeps them.
    public sealed class GameRecords
    {
        public sealed class StageTime
        {
            public string Chapter = "";
            public int Stage;
            public string Name = "";
            public int Seconds;
            public bool DarkMirror => Chapter.StartsWith("Hardmode", StringComparison.Ordinal);
        }

        public int Deaths = -1;           // -1: the game never wrote it
        public int ClearedLevel = -1;
        public bool EmperorCleared;
        public int ClearedCount;
        public int HiddenBossLevel = -1;
        public readonly List<StageTime> BestTimes = new List<StageTime>();

        public const string BestTimePrefix = "Record/bestTime/";

        // One stage's time off its save key; it replaces any time already held for that stage.
        public bool AddBestTime(string key, int seconds)
        {
            // Zero, negative and int.MaxValue times are rejected and never stored.
            if (key == null || !key.StartsWith(BestTimePrefix, StringComparison.Ordinal)
                || seconds <= 0 || seconds == int.MaxValue) return false;
            // For example, "Record/bestTime/Chapter1/2" gives chapter "Chapter1" and stage 2. Keys
            // with more or fewer slashes are rejected.
            var parts = key.Substring(BestTimePrefix.Length).Split('/');
            if (parts.Length != 2 || parts[0].Length == 0
                || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var stage))
                return false;
            // Each chapter and stage holds at most one time.
            BestTimes.RemoveAll(t => t.Chapter == parts[0] && t.Stage == stage);
            BestTimes.Add(new StageTime { Chapter = parts[0], Stage = stage, Seconds = seconds });
            // Normal stages first, then the Dark Mirror, each by chapter and stage.
            BestTimes.Sort((a, b) => Order(a).CompareTo(Order(b)));
            return true;
        }

        /// <summary>
        /// For example, HardmodeChapter3 at stage 2 gives 1000 + 300 + 2 = 1302. The bands stay
        /// apart only while stages stay below 100 and chapter numbers below 10.
        /// </summary>
        static int Order(StageTime t) => (t.DarkMirror ? 1000 : 0) + ChapterNumber(t.Chapter) * 100 + t.Stage;

        // The digits in a chapter's name, or 0 if there are none.
        public static int ChapterNumber(string chapter)
            => int.TryParse(new string(chapter.Where(char.IsDigit).ToArray()), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;

        /// <summary>
        /// "Hardmode" is stripped from the front, so "HardmodeChapter4" becomes "Chapter4".
        /// HardmodeChapter6 is kept as it stands.
        /// </summary>
        public static string NormalChapter(string chapter)
            => chapter.StartsWith("Hardmode", StringComparison.Ordinal) && chapter != "HardmodeChapter6"
                ? chapter.Substring("Hardmode".Length) : chapter;

        // The key a stage's name is looked up by; HardmodeChapter6 has one name for all its stages.
        public static string StageNameKey(string chapter, int stage)
            => chapter == "HardmodeChapter6" ? "map/chapter6/0"
                : "map/" + NormalChapter(chapter) + "/" + stage.ToString(CultureInfo.InvariantCulture);
    }
}
