/*
 * Holds a player's daily-challenge record in memory and round-trips it through a hand-built JSON
 * file. UpdateCounters brings in the counters and stamps any achievements newly reached. Per-day
 * tries are keyed by date and board: Ensure creates them, while FollowServer and Trim remove them.
 * ToJson writes entries in ordinal key order, and FromJson reads them back with defaults for
 * missing fields. Load falls back to an empty state on any failure, and Save writes a temporary
 * file before moving it over the target.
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
    // Three things live here: rolls in flight (pending / leaderboard id), per-player counters,
    // and a by-day memory of how each daily turned out.
    public sealed class DailyState
    {
        /// <summary>
        /// Trim drops tries dated before today minus this many days, so a try exactly 60 days old
        /// survives and one 61 days old is removed.
        /// </summary>
        public const int KeepDays = 60;

        public string PlayerId = "";
        public string Name = "";
        public int Origin = 1;                    // first play day
        public string Board = "normal";           // normal or challenge
        public int LikesReceived;
        public int Streak;
        public int BestStreak;
        public int DaysPlayed;
        public readonly Dictionary<string, DailyTry> Tries = new Dictionary<string, DailyTry>();
        public readonly Dictionary<string, DateTime> Achievements = new Dictionary<string, DateTime>();

        // Counters rose (or the server corrected upwards): award what was earned, stamped with
        // the given time. Returns what unlocked, in catalogue order.
        public List<string> UpdateCounters(int likes, int streak, int bestStreak, int daysPlayed, DateTime nowUtc)
        {
            // Likes, streak and days take the given values clamped at zero, so they can go down.
            // BestStreak never shrinks: with a stored 5, a streak of 3 and a best of 4, it stays
            // 5.
            LikesReceived = Math.Max(0, likes);
            Streak = Math.Max(0, streak);
            BestStreak = Math.Max(BestStreak, Math.Max(streak, bestStreak));
            DaysPlayed = Math.Max(0, daysPlayed);
            var unlocked = new List<string>();
            // Ids already in Achievements keep their first timestamp and are never reported again,
            // so calling this repeatedly with the same counters unlocks nothing new.
            foreach (var a in AchievementCatalog.Daily)
                if (!Achievements.ContainsKey(a.Id) && Counter(a.Counts) >= a.Target)
                {
                    Achievements[a.Id] = nowUtc;
                    unlocked.Add(a.Id);
                }
            return unlocked;
        }

        /// <summary>
        /// Any counts value other than "likes" reads BestStreak, so streak targets compare against
        /// the best streak, not the current one.
        /// </summary>
        public int Counter(string counts) { return counts == "likes" ? LikesReceived : BestStreak; }
        /// <summary>
        /// A null key is looked up as the empty string instead of throwing, and a missing record
        /// yields null.
        /// </summary>
        public DailyTry TryOf(string key) { DailyTry t; return Tries.TryGetValue(key ?? "", out t) ? t : null; }
        public DailyTry TryOf(string date, string board) { return TryOf(DailyBoards.Key(date, board)); }

        // Returns the day's record, creating it on first sight.
        public DailyTry Ensure(string date, string board = DailyBoards.Normal)
        {
            var key = DailyBoards.Key(date, board);
            DailyTry t;
            if (!Tries.TryGetValue(key, out t))
                Tries[key] = t = new DailyTry { Date = date, Board = string.IsNullOrEmpty(board) ? DailyBoards.Normal : board };
            return t;
        }

        // The server knows nothing of a day recorded here as finished: drop the record,
        // unless a roll is still pending for it.
        public bool FollowServer(string date, string serverState, string board = DailyBoards.Normal)
        {
            var db = TryOf(date, board);
            // A record is removed only when the server reports "none", the local state is
            // "finished" and Pending is empty. Every other combination leaves it and returns
            // false.
            if (db == null || serverState != "none" || db.State != "finished" || db.Pending.Length > 0)
                return false;
            Tries.Remove(db.Key);
            return true;
        }

        // The id rolls are recorded under.
        public void EnsurePlayer()
        {
            // Any id shorter than eight characters, including the default empty string, is
            // replaced with a 32-hex-digit GUID. Longer ids are kept as they are.
            if (PlayerId.Length < 8) PlayerId = Guid.NewGuid().ToString("N");
        }

        public void Trim(string today)
        {
            DateTime d;
            // If today can't be parsed, no tries are removed.
            if (!DateTime.TryParseExact(today, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return;
            var oldest = d.AddDays(-KeepDays).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Ordinal comparison of yyyy-MM-dd strings orders them like dates. ToList snapshots
            // the keys because the dictionary can't be changed while it is being enumerated.
            foreach (var k in Tries.Keys.Where(k => string.CompareOrdinal(DailyBoards.DateOf(k), oldest) < 0).ToList()) Tries.Remove(k);
        }

        public string ToJson()
        {
            var sb = new StringBuilder("{\n");
            sb.Append("\"player\":").Append(LogJson.Quote(PlayerId)).Append(",\n")
              .Append("\"name\":").Append(LogJson.Quote(Name)).Append(",\n")
              .Append("\"origin\":").Append(Origin).Append(",\n")
              .Append("\"board\":").Append(LogJson.Quote(Board)).Append(",\n")
              .Append("\"me\":{\"likes\":").Append(LikesReceived).Append(",\"streak\":").Append(Streak)
              .Append(",\"best\":").Append(BestStreak).Append(",\"days\":").Append(DaysPlayed).Append("},\n");
            // Timestamps are written in UTC to whole seconds, which FromJson reads back assuming
            // UTC.
            sb.Append("\"achievements\":{").Append(string.Join(",",
                Achievements.OrderBy(a => a.Key, StringComparer.Ordinal)
                    .Select(a => LogJson.Quote(a.Key) + ":" + LogJson.Quote(a.Value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture))))).Append("},\n");
            sb.Append("\"tries\":[");
            // Sorting by key keeps the output identical between saves when nothing has changed.
            // Every field is written even when it is empty or zero.
            sb.Append(string.Join(",", Tries.Values.OrderBy(t => t.Key, StringComparer.Ordinal).Select(t =>
                "\n " + "{\"date\":" + LogJson.Quote(t.Date) + ",\"board\":" + LogJson.Quote(t.Board) + ",\"state\":" + LogJson.Quote(t.State) +
                ",\"run\":" + LogJson.Quote(t.RunId) + ",\"result\":" + LogJson.Quote(t.Result) +
                ",\"points\":" + t.Points + ",\"rank\":" + t.Rank + ",\"of\":" + t.Of +
                ",\"seed\":" + t.Seed + ",\"mode\":" + LogJson.Quote(t.Mode) + ",\"level\":" + t.Level +
                ",\"numbers\":" + LogJson.Quote(t.Numbers) + ",\"record\":" + LogJson.Quote(t.Run) + ",\"pending\":" + LogJson.Quote(t.Pending) + "}")));
            sb.Append("\n]\n}\n");
            return sb.ToString();
        }

        public static DailyState FromJson(string json)
        {
            var s = new DailyState();
            var root = DailyInfo.Parse(json);
            // If parsing yields nothing, a default state is returned.
            if (root.IsNull) return s;
            s.PlayerId = root.Str("player") ?? "";
            s.Name = root.Str("name") ?? "";
            // Origin values below 1 are raised to 1.
            s.Origin = Math.Max(1, (int)root.Num("origin", 1));
            // Unknown or missing boards fall back to Normal, and tries below do the same.
            s.Board = DailyBoards.IsBoard(root.Str("board")) ? root.Str("board") : DailyBoards.Normal;
            var me = root.Child("me"); if (!me.IsNull) { s.LikesReceived = (int)me.Num("likes", 0); s.Streak = (int)me.Num("streak", 0); s.BestStreak = (int)me.Num("best", 0); s.DaysPlayed = (int)me.Num("days", 0); }
            var ach = root.Raw("achievements") as Dictionary<string, object>;
            if (ach != null) foreach (var kv in ach)
            {
                var v = kv.Value as string; DateTime t;
                // Values that are not strings or don't parse as times are dropped without error.
                if (v != null && DateTime.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out t)) s.Achievements[kv.Key] = t;
            }
            foreach (var t in root.List("tries"))
            {
                // Tries without a date are skipped. A later entry with the same date and board
                // overwrites an earlier one.
                var d = t.Str("date") ?? ""; if (d.Length == 0) continue;
                var board = DailyBoards.IsBoard(t.Str("board")) ? t.Str("board") : DailyBoards.Normal;
                s.Tries[DailyBoards.Key(d, board)] = new DailyTry
                {
                    Date = d, Board = board, State = t.Str("state") ?? "", RunId = t.Str("run") ?? "", Result = t.Str("result") ?? "",
                    Points = (int)t.Num("points", 0), Rank = (int)t.Num("rank", 0), Of = (int)t.Num("of", 0),
                    Pending = t.Str("pending") ?? "", Seed = (int)t.Num("seed", 0), Mode = t.Str("mode") ?? DailyBoards.Normal,
                    Level = (int)t.Num("level", 0), Numbers = t.Str("numbers") ?? "", Run = t.Str("record") ?? ""
                };
            }
            return s;
        }

        public static DailyState Load(string path)
        {
            // Any exception while reading or parsing yields an empty state, so the next Save
            // replaces the unreadable file.
            try { return File.Exists(path) ? FromJson(File.ReadAllText(path, Encoding.UTF8)) : new DailyState(); }
            catch (Exception) { return new DailyState(); }
        }

        public void Save(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var tmp = path + ".tmp";
            // Writes UTF-8 without a byte-order mark.
            File.WriteAllText(tmp, ToJson(), new UTF8Encoding(false));
            // File.Move here fails if the destination exists, hence the delete first. Between the
            // two calls, only the .tmp file holds the data.
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }
    }
}
