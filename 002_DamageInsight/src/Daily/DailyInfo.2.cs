/*
 * Turns the server's JSON answers about daily challenges into plain objects, and turns a finished
 * daily run back into JSON. Every reader sends its text through DailyInfo.Parse and returns null
 * when the parsed node is null or a field it cannot do without is absent. Missing strings then
 * fall back to "" or "normal". Board, RunDetail and FinishAnswer read the answers to a board view,
 * one row's run and a submitted finish. BoardEntry.FromNode builds the rows that both Board and
 * RunDetail hold. DailyResult is the one type that writes, producing the totals a daily run sends.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DamageInsight.Describe;
using DamageInsight.History;
using DamageInsight.Recording;

namespace DamageInsight.Daily {
    /// <summary>
    /// One day's challenge as the server defined it: what every player on this board faces.
    /// </summary>
    public sealed class DailyInfo {
        public string Date = "";
        public string Board = "normal";
        /// <summary>normal / rhard / lhard / darkmirror / duel.</summary>
        public string Mode = "normal";
        /// <summary>Whether the challenge is played with the DLC.</summary>
        public bool Dlc;
        public bool DarkMirror => Mode == "darkmirror";
        public int Seed;
        /// <summary>1, or 10 on dm10.</summary>
        public int Level;
        public int Formula;
        public int SecondsLeft;

        /// <summary>
        /// The date is the only field required; without it the answer counts as no challenge and
        /// null comes back.
        /// </summary>
        public static DailyInfo FromJson(string json) {
            Node n = Parse(json);
            if (n.IsNull || string.IsNullOrEmpty(n.Str("date"))) return null;
            var d = new DailyInfo {
                Date = n.Str("date"), Seed = (int)n.Num("seed"),
            };
            d.Mode = n.Str("mode") ?? "normal";
            d.Level = (int)n.Num("level");
            d.Formula = (int)n.Num("formula");
            d.SecondsLeft = (int)n.Num("secondsLeft");
            // An absent or empty board falls back to "normal", the board whose settle key carries
            // no board suffix.
            string b = n.Str("board"); d.Board = string.IsNullOrEmpty(b) ? "normal" : b;
            d.Dlc = n.Bool("dlc");
            return d;
        }

        /// <summary>
        /// Every board's day, in one answer — shaped like a <see cref="FromJson"/> answer, only with a
        /// <c>boards</c> array. One entry per known board, in the server's order.
        /// </summary>
        public static List<DailyInfo> ListFromJson(string json) {
            // Date, formula and seconds left are read once from the top level and shared by every
            // entry, while board, dlc, seed, mode and level come from each element of "boards".
            Node n = Parse(json);
            if (n.IsNull || string.IsNullOrEmpty(n.Str("date")) || !n.Has("boards")) return null;
            var list = new List<DailyInfo>();
            foreach (Node b in n.List("boards")) {
                string board = b.Str("board") ?? "";
                // Only the six names DailyBoards.IsBoard accepts survive, so "dm+dlc" is kept
                // while an empty name or an unlisted one such as "dm20" is dropped without error.
                if (!DailyBoards.IsBoard(board)) continue;
                list.Add(new DailyInfo {
                    Date = n.Str("date"), Board = board, Dlc = b.Bool("dlc"),
                    Seed = (int)b.Num("seed"), Mode = b.Str("mode") ?? "normal",
                    Level = (int)b.Num("level"), Formula = (int)n.Num("formula"),
                    SecondsLeft = (int)n.Num("secondsLeft"),
                });
            }
            // An answer whose boards were all dropped gives null, not an empty list, so callers
            // meet the same result as for an unreadable answer.
            return list.Count > 0 ? list : null;
        }

        /// <summary>
        /// Blank text skips parsing, and any exception from GearDoc.ParseNode is caught; both give
        /// default(Node), which every caller in this file tests with IsNull before reading fields.
        /// </summary>
        internal static Node Parse(string json) {
            try { return string.IsNullOrWhiteSpace(json) ? default : GearDoc.ParseNode(json); }
            catch (Exception) { return default; }
        }
    }

    /// <summary>One ranked finish on a board.</summary>
    public sealed class BoardEntry {
        public int Rank;
        public int Points;
        public int PlaySeconds;
        public int StagesReached;
        public int BossKills;
        public int Kills;
        public int Days;
        public int Wins;
        /// <summary>
        /// The comparison is ordinal and case-sensitive, so only the exact result "win" counts.
        /// </summary>
        public bool Won => Result == "win";
        public string Name = "";
        public string Result = "";
        public string Skull = "";
        public readonly List<string> EndBosses = new List<string>();

        public string Id = "";
        // The entry's own bonus breakdown (key/points/value).
        public readonly List<(string key, int points, int value)> Bonuses = new List<(string key, int points, int value)>();
        public int Base;
        public bool You;
        public int Likes;
        public int Streak;
        public bool Liked;
        public bool HasRun;

        /// <summary>
        /// Callers pass a node already taken from the answer; the node itself is not checked for
        /// null here.
        /// </summary>
        internal static BoardEntry FromNode(Node n) {
            var e = new BoardEntry {
                Rank = (int)n.Num("rank"), Points = (int)n.Num("points"),
                PlaySeconds = (int)n.Num("playSeconds"), StagesReached = (int)n.Num("stagesReached"),
                BossKills = (int)n.Num("bossKills"), Kills = (int)n.Num("kills"),
                Days = (int)n.Num("days"), Wins = (int)n.Num("wins"),
                Name = n.Str("name") ?? "", Result = n.Str("result") ?? "",
                Skull = n.Str("skull") ?? "", You = n.Bool("you"), Id = n.Str("id") ?? "",
                HasRun = n.Bool("hasRun"), Base = (int)n.Num("base"),
                Likes = (int)n.Num("likes"), Streak = (int)n.Num("streak"), Liked = n.Bool("liked"),
            };
            // Only a raw list is read, and only its string elements are kept; any other value
            // leaves EndBosses empty.
            if (n.Raw("endBosses") is List<object> raw) e.EndBosses.AddRange(raw.OfType<string>());
            foreach (Node b in n.List("bonuses"))
                e.Bonuses.Add((b.Str("key") ?? "", (int)b.Num("points"), (int)b.Num("value")));
            return e;
        }
    }

    public sealed class Board {
        public string Date = "";
        public string Month = "";
        public string Mode = "";
        /// <summary>
        /// The level arrives as a number and is kept as invariant-culture text, so level 10 becomes
        /// "10" under every locale.
        /// </summary>
        public string Level = "";
        /// <summary>normal / dm / dm10, optionally with +dlc.</summary>
        public string Name = "normal";
        /// <summary>
        /// Without a "factor" field the factor falls back to 1 through the default passed to Num,
        /// and points stay unscaled.
        /// </summary>
        public double Factor = 1;
        public int Count;
        public readonly List<BoardEntry> Entries = new List<BoardEntry>();
        public BoardEntry You;

        public static Board FromJson(string json) {
            Node n = DailyInfo.Parse(json);
            // The "entries" key has to be present; an answer that has it with an empty array still
            // gives a Board with no rows.
            if (n.IsNull || !n.Has("entries")) return null;
            var b = new Board {
                Date = n.Str("date") ?? "", Month = n.Str("month") ?? "", Mode = n.Str("mode") ?? "",
                Name = n.Str("board") is string bn && bn.Length > 0 ? bn : "normal",
                Level = ((int)n.Num("level")).ToString(CultureInfo.InvariantCulture), Count = (int)n.Num("count"),
                Factor = n.Num("factor", 1),
            };
            foreach (Node row in n.List("entries")) b.Entries.Add(BoardEntry.FromNode(row));
            Node you = n.Child("you");
            // You is filled only when the answer has a "you" object, and otherwise stays null.
            if (!you.IsNull) b.You = BoardEntry.FromNode(you);
            return b;
        }
    }

    /// <summary>One run behind a board row: the board stats plus its breakdown.</summary>
    public sealed class RunDetail {
        public string Date = "";
        public string Mode = "normal";
        public int Level;
        /// <summary>The multiplier the row's points were multiplied by.</summary>
        public double Factor = 1;
        public BoardEntry Entry;
        /// <summary>(key, value, points) — what the row's points total.</summary>
        public readonly List<(string key, long value, int points)> Breakdown = new List<(string, long, int)>();
        /// <summary>The finisher's run record; favourite and picture flags are cleared.</summary>
        public RunRecord Run;

        public static RunDetail FromJson(string json) {
            Node n = DailyInfo.Parse(json);
            // The "entry" object is required, while "breakdown" and "run" are optional.
            if (n.IsNull || n.Child("entry").IsNull) return null;
            var d = new RunDetail {
                Date = n.Str("date") ?? "", Mode = n.Str("mode") ?? "normal",
                Level = (int)n.Num("level"), Factor = n.Num("factor", 1),
                Entry = BoardEntry.FromNode(n.Child("entry")),
            };
            foreach (Node b in n.List("breakdown"))
                d.Breakdown.Add((b.Str("key") ?? "", (long)b.Num("value"), (int)b.Num("points")));
            Node run = n.Child("run");
            if (!run.IsNull) {
                // A run that RunRecord.FromNode cannot read leaves Run null, and the detail is
                // still returned with its entry and breakdown.
                var r = RunRecord.FromNode(run);
                if (r != null) {
                    r.Picture = false;
                    r.Favourite = false;
                    d.Run = r;
                }
            }
            return d;
        }
    }

    public sealed class FinishAnswer {
        public string Name = "";
        public int Points;
        public int Rank;
        public int Of;
        public bool Modded;

        public static FinishAnswer FromJson(string json) {
            Node n = DailyInfo.Parse(json);
            // An answer is accepted only when "ok" is true; Of holds the count that Rank is out
            // of.
            if (n.IsNull || !n.Bool("ok")) return null;
            return new FinishAnswer {
                Name = n.Str("name") ?? "", Points = (int)n.Num("points"),
                Rank = (int)n.Num("rank"), Of = (int)n.Num("of"), Modded = n.Bool("modded"),
            };
        }
    }

    /// <summary>
    /// What a daily run sends in place of the ordinary recording: the outcome and the totals.
    /// </summary>
    public sealed class DailyResult {
        /// <summary>
        /// The default is "death", so a result whose outcome is never set is sent as a loss.
        /// </summary>
        public string Result = "death"; // win / death
        public int PlaySeconds;
        public int Kills;
        public int BossKills;
        public int StagesReached;
        public int Maps;
        public long TotalDamage;
        public long DamageTaken;
        public long GoldLeft;
        public readonly List<string> EndBosses = new List<string>();
        public string Skull = "";
        // Every mod loaded beside DamageInsight, by plugin guid.
        public readonly List<string> Mods = new List<string>();
        public bool UnknownGear;

        /// <summary>
        /// Writes one flat JSON object in a fixed key order, with maps after goldLeft. Strings and
        /// each list item pass through LogJson.Quote, and an empty list writes "[]". Example: a win
        /// with no bosses and no mods gives
        /// {"result":"win",...,"endBosses":[],"skull":"",...,"mods":[],"unknownGear":false}.
        /// </summary>
        public string NumbersJson() {
            var sb = new System.Text.StringBuilder("{");
            sb.Append("\"result\":").Append(LogJson.Quote(Result))
              .Append(",\"playSeconds\":").Append(PlaySeconds)
              .Append(",\"kills\":").Append(Kills)
              .Append(",\"bossKills\":").Append(BossKills)
              .Append(",\"stagesReached\":").Append(StagesReached)
              .Append(",\"totalDamage\":").Append(TotalDamage)
              .Append(",\"damageTaken\":").Append(DamageTaken)
              .Append(",\"goldLeft\":").Append(GoldLeft)
              .Append(",\"maps\":").Append(Maps)
              .Append(",\"endBosses\":[").Append(string.Join(",", System.Linq.Enumerable.Select(EndBosses, LogJson.Quote))).Append(']')
              .Append(",\"skull\":").Append(LogJson.Quote(Skull))
              .Append(",\"mods\":[").Append(string.Join(",", System.Linq.Enumerable.Select(Mods, LogJson.Quote))).Append(']')
              .Append(",\"unknownGear\":").Append(UnknownGear ? "true" : "false")
              .Append('}');
            // The boolean is written as literal text because bool.ToString gives "True" and
            // "False", which JSON does not accept.
            return sb.ToString();
        }
    }
}
