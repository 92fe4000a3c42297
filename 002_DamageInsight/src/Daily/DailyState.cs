/*
 * Holds the player's daily-challenge state: identity, the counters the server reports, achievement
 * unlock times, and one attempt per date and board. UpdateCounters folds in fresh server totals
 * and unlocks any catalog achievement whose counter reaches its target. FollowServer and Trim
 * prune attempts, and ToJson and FromJson round-trip the whole state through a hand-built JSON
 * text. Load falls back to an empty state on any failure, while Save writes a temporary file
 * before replacing the real one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using DamageInsight.Achievements;
using DamageInsight.Describe;
using DamageInsight.Recording;

namespace DamageInsight.Daily
{
    /// <summary>Everything the user sees between dailies. One small file, owned by the mod.</summary>
    public sealed class DailyState
    {
        /// <summary>
        /// EnsurePlayer replaces any id shorter than eight characters with a fresh 32-hex-digit
        /// GUID.
        /// </summary>
        public string PlayerId = "";          // random, generated once; not tied to the game name
        public string Name = "";              // what the server may show
        /// <summary>
        /// FromJson raises any stored value below 1 to 1.
        /// </summary>
        public int Origin = 1;
        /// <summary>
        /// FromJson resets this to "normal" when DailyBoards.IsBoard rejects the stored value.
        /// </summary>
        public string Board = "normal";       // which leaderboard your result counts on
        /// <summary>
        /// Trim drops attempts dated more than this many days before today.
        /// </summary>
        public const int KeepDays = 60;

        // what others sent you, and how long things have gone well
        public int LikesReceived;
        public int Streak;
        public int BestStreak;
        public int DaysPlayed;

        /// <summary>
        /// Keyed by DailyBoards.Key(date, board), so one date holds at most one attempt per board.
        /// </summary>
        public readonly Dictionary<string, DailyTry> Tries = new Dictionary<string, DailyTry>();
        /// <summary>
        /// Achievement id mapped to its unlock time; an id already present is never unlocked again.
        /// </summary>
        public readonly Dictionary<string, DateTime> Achievements = new Dictionary<string, DateTime>();

        /// <summary>Refresh the cheering totals. Returns achievements that just unlocked, in catalog order.</summary>
        public List<string> UpdateCounters(int likes, int streak, int bestStreak, int daysPlayed, DateTime nowUtc)
        {
            // Negative inputs become zero. BestStreak can only grow: with a stored best of 7 and a
            // server streak of 3 and best of 5, it stays 7.
            LikesReceived = Math.Max(0, likes);
            Streak = Math.Max(0, streak);
            BestStreak = Math.Max(BestStreak, Math.Max(streak, bestStreak));
            DaysPlayed = Math.Max(0, daysPlayed);

            var unlocked = new List<string>();
            // Walks the catalog in order, so the returned ids follow catalog order.
            foreach (var a in AchievementCatalog.Daily)
            {
                if (Achievements.ContainsKey(a.Id)) continue;
                if (Counter(a.Counts) >= a.Target) { Achievements[a.Id] = nowUtc; unlocked.Add(a.Id); }
            }
            return unlocked;
        }

        /// <summary>
        /// Any counter name other than "likes" reads BestStreak.
        /// </summary>
        public int Counter(string counts) => counts == "likes" ? LikesReceived : BestStreak;

        /// <summary>
        /// A null key is looked up as the empty string.
        /// </summary>
        public DailyTry TryOf(string key) => Tries.TryGetValue(key ?? "", out var t) ? t : null;
        public DailyTry TryOf(string date, string board) => TryOf(DailyBoards.Key(date, board));
        public DailyTry Ensure(string date, string board = "normal")
        {
            var key = DailyBoards.Key(date, board);
            // A missing attempt is created, with a null or empty board stored as "normal".
            if (!Tries.TryGetValue(key, out var t)) Tries[key] = t = new DailyTry { Date = date, Board = string.IsNullOrEmpty(board) ? "normal" : board };
            return t;
        }

        /// <summary>The board the server has is the board. A settled attempt the server does not know
        /// would otherwise stay forever under a key nothing reads — dropped on any clean fetch. An
        /// unfinished or still unsent one is kept.
        /// Returns true when the local attempt must go.</summary>
        public bool FollowServer(string date, string serverState, string board = "normal")
        {
            var t = TryOf(date, board);
            // Only a server answer of exactly "none" can remove anything; with no local attempt
            // there is nothing to drop.
            if (t == null || serverState != "none") return false;
            // Unfinished attempts and those with unsent pending data stay.
            if (t.State != "finished" || t.Pending.Length > 0) return false;
            Tries.Remove(t.Key);
            return true;
        }

        public void EnsurePlayer()
        {
            // An existing id of eight or more characters is kept.
            if (PlayerId.Length >= 8) return;
            PlayerId = Guid.NewGuid().ToString("N");
        }

        /// <summary>Keep the last two months.</summary>
        public void Trim(string today)
        {
            // An unparseable date leaves every attempt in place.
            if (!DateTime.TryParseExact(today, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var now)) return;
            // Fixed-width yyyy-MM-dd text sorts in calendar order, so the ordinal comparison below
            // works; an attempt dated exactly on the cutoff is kept.
            var oldest = now.AddDays(-KeepDays).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Keys are copied with ToList first because the dictionary cannot be changed while it
            // is being enumerated.
            foreach (var k in Tries.Keys.Where(k => string.CompareOrdinal(DailyBoards.DateOf(k), oldest) < 0).ToList()) Tries.Remove(k);
        }

        // --- persistence ---------------------------------------------------------

        public string ToJson()
        {
            // Achievements and attempts are written in ordinal key order, so the same state always
            // yields the same text.
            var sb = new StringBuilder("{\n");
            sb.Append("\"player\":").Append(LogJson.Quote(PlayerId)).Append(",\n");
            sb.Append("\"name\":").Append(LogJson.Quote(Name)).Append(",\n");
            sb.Append("\"origin\":").Append(Origin).Append(",\n");
            sb.Append("\"board\":").Append(LogJson.Quote(Board)).Append(",\n");
            sb.Append("\"me\":{\"likes\":").Append(LikesReceived).Append(",\"streak\":").Append(Streak).Append(",");
            sb.Append("\"best\":").Append(BestStreak).Append(",\"days\":").Append(DaysPlayed).Append("},\n");
            sb.Append("\"achievements\":{").Append(string.Join(",", Achievements.OrderBy(a => a.Key, StringComparer.Ordinal)
                .Select(a => LogJson.Quote(a.Key) + ":" + LogJson.Quote(a.Value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture))))).Append("},\n");
            sb.Append("\"tries\":[");
            sb.Append(string.Join(",", Tries.Values.OrderBy(t => t.Key, StringComparer.Ordinal).Select(t =>
                "\n {\"date\":" + LogJson.Quote(t.Date) + ",\"board\":" + LogJson.Quote(t.Board) + ",\"state\":" + LogJson.Quote(t.State) + ",\"run\":" + LogJson.Quote(t.RunId) + ",\"result\":" + LogJson.Quote(t.Result)
                + ",\"points\":" + t.Points + ",\"rank\":" + t.Rank + ",\"of\":" + t.Of
                + ",\"seed\":" + t.Seed + ",\"mode\":" + LogJson.Quote(t.Mode) + ",\"level\":" + t.Level
                + ",\"numbers\":" + LogJson.Quote(t.Numbers) + ",\"record\":" + LogJson.Quote(t.Run) + ",\"pending\":" + LogJson.Quote(t.Pending)
                + ",\"achievements\":[" + string.Join(",", t.Achievements.Select(LogJson.Quote)) + "]}")));
            sb.Append("\n]\n}\n");
            return sb.ToString();
        }

        public static DailyState FromJson(string json)
        {
            var s = new DailyState();
            // Unparseable input gives a null root, and the fresh default state is returned.
            var root = DailyInfo.Parse(json);
            if (root.IsNull) return s;
            s.PlayerId = root.Str("player") ?? "";
            s.Name = root.Str("name") ?? "";
            s.Origin = Math.Max(1, (int)root.Num("origin", 1));
            s.Board = DailyBoards.IsBoard(root.Str("board")) ? root.Str("board") : "normal";
            var me = root.Child("me");
            // Missing counts read as zero; all four are cast to int.
            if (!me.IsNull) { s.LikesReceived = (int)me.Num("likes", 0); s.Streak = (int)me.Num("streak", 0); s.BestStreak = (int)me.Num("best", 0); s.DaysPlayed = (int)me.Num("days", 0); }

            if (root.Raw("achievements") is Dictionary<string, object> ach)
            {
                foreach (var kv in ach)
                {
                    // Entries that are not strings or do not parse as dates are skipped; times
                    // without a zone are taken as UTC.
                    if (kv.Value is string when && DateTime.TryParse(when, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t))
                        s.Achievements[kv.Key] = t;
                }
            }
            foreach (var n in root.List("tries"))
            {
                var date = n.Str("date") ?? "";
                // An attempt without a date cannot be keyed and is skipped.
                if (date.Length == 0) continue;
                // Files from before boards existed say nothing: they were all normal.
                var board = DailyBoards.IsBoard(n.Str("board")) ? n.Str("board") : "normal";
                // A later entry with the same date and board replaces an earlier one.
                s.Tries[DailyBoards.Key(date, board)] = new DailyTry
                {
                    Date = date,
                    Board = board,
                    State = n.Str("state") ?? "",
                    RunId = n.Str("run") ?? "",
                    Result = n.Str("result") ?? "",
                    Points = (int)n.Num("points", 0),
                    Rank = (int)n.Num("rank", 0),
                    Of = (int)n.Num("of", 0),
                    Pending = n.Str("pending") ?? "",
                    Seed = (int)n.Num("seed", 0),
                    Mode = n.Str("mode") ?? "normal",
                    Level = (int)n.Num("level", 0),
                    Numbers = n.Str("numbers") ?? "",
                    Run = n.Str("record") ?? "",
                };
                // Items of the achievements list that are not strings are ignored.
                if (n.Raw("achievements") is List<object> list) s.Tries[DailyBoards.Key(date, board)].Achievements.AddRange(list.OfType<string>());
            }
            return s;
        }

        public static DailyState Load(string path)
        {
            // A missing, unreadable or corrupt file yields a fresh state instead of an exception.
            try { return File.Exists(path) ? FromJson(File.ReadAllText(path, Encoding.UTF8)) : new DailyState(); }
            catch (Exception) { return new DailyState(); }
        }

        public void Save(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Writing to a side file first means a failed write leaves the previous save intact.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, ToJson(), new UTF8Encoding(false));
            // The old file is deleted first because File.Move fails when the target already
            // exists.
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }
    }
}
