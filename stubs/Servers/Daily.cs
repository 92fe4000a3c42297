// Stands in for the daily-run routes of the mod's own server (under its DailyServer base URL): not the real server.
// The day is today's UTC date; each board's seed, mode, level and achievements are derived from the date. It keeps
// the runs that are started and finished, and answers the boards, the run details, the likes, the player's counters
// and yesterday's winners from them. Points follow the day's rules (formula 3), which it also sends.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Servers
{
    public static partial class Server
    {
        /// <summary>The boards of a day: three runs, each without and with the DLC.</summary>
        static readonly string[] DailyBoards = { "normal", "dm", "dm10", "normal+dlc", "dm+dlc", "dm10+dlc" };
        /// <summary>The point table the day's runs are counted with (sent as the detail's rules).</summary>
        static readonly Dictionary<string, long> DailyRules = new Dictionary<string, long>
        {
            ["win"] = 20000, ["speed"] = 5, ["stage"] = 1000, ["boss"] = 1000, ["extraBoss"] = 3000,
            ["flawlessRoom"] = 150, ["flawlessBoss"] = 1000, ["taken"] = 2, ["goldPerPoint"] = 10, ["bone"] = 2,
        };
        const int DailyFormula = 3;
        /// <summary>The game's achievements a day may ask for; the Dark Mirror's boards add their own.</summary>
        static readonly string[] DailyGameAchievements = { "SavedElderEnt", "TheendofGoldManeKnights", "FakeGoddessGone", "LeoniasFall", "FirstHeroLastBattle", "HeroSlayer" };
        static readonly string[] DailyDarkMirrorAchievements = { "TheWarBegins", "TruePeace" };

        /// <summary>Board names ("dm+dlc") and player names are written as they are, not as \u escapes.</summary>
        static readonly JsonSerializerOptions DailyJsonOptions = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        static Answer DailyJson(object body) => Answer.Json(JsonSerializer.Serialize(body, DailyJsonOptions));

        /// <summary>The server's clock (UTC); a test may replace it.</summary>
        public static Func<DateTime> DailyClock = () => DateTime.UtcNow;

        sealed class DailyDay
        {
            public string Date, Board, Mode;
            public int Seed, Level;
            public bool Dlc;
            public double Factor;
            public readonly List<(string Id, int Points)> Achievements = new List<(string Id, int Points)>();
        }

        /// <summary>One player's try of one day's board.</summary>
        sealed class DailyKept
        {
            public string Id, Date, Board, Player, Name = "", FinishBody = "";
            public bool Finished, Modded;
            public int Order;
            public JsonElement Numbers;
            public JsonElement? Run;
            public readonly HashSet<string> LikedBy = new HashSet<string>();
        }

        /// <summary>The tries by date, board and player.</summary>
        static readonly Dictionary<string, DailyKept> DailyRuns = new Dictionary<string, DailyKept>();
        static int _dailyOrder;

        static partial void MapDaily()
        {
            Route("GET", "/api/dailies", DailyDays);
            Route("GET", "/api/daily", DailyOne);
            Route("GET", "/api/me", DailyMe);
            Route("GET", "/api/board", req => DailyBoardAnswer(req, false));
            Route("GET", "/api/board/month", req => DailyBoardAnswer(req, true));
            Route("POST", "/api/runs/start", DailyStart);
            Route("POST", "/api/runs/finish", DailyFinish);
            Route("GET", "/api/runs/detail", DailyDetail);
            Route("POST", "/api/runs/like", DailyLike);
            Route("GET", "/api/champions", DailyChampions);
        }

        static string DailyToday => DailyClock().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        static bool DailyIsDate(string date) =>
            DateTime.TryParseExact(date ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);

        /// <summary>A fixed number from a text (FNV-1a), so a date gives the same seed on every run of the server.</summary>
        static int DailyHash(string text)
        {
            uint h = 2166136261;
            foreach (char c in text) h = (h ^ c) * 16777619;
            return (int)(h & 0x7FFFFFFF);
        }

        static DailyDay DailyDayOf(string date, string board)
        {
            string baseName = board.Split('+')[0];
            var day = new DailyDay { Date = date, Board = board, Dlc = board.EndsWith("+dlc", StringComparison.Ordinal) };
            day.Seed = DailyHash(date + "|" + board);
            day.Mode = baseName == "normal" ? "normal" : "darkmirror";
            // "dm" is the Dark Mirror at a level drawn for the day (the same with and without the DLC).
            day.Level = baseName == "dm10" ? 10 : baseName == "dm" ? 1 + DailyHash(date + "|dm") % 9 : 0;
            day.Factor = 1 + 0.15 * day.Level;
            // Two of the game's achievements and a flawless chapter, each worth 300 to 1,500.
            var pool = day.Mode == "darkmirror" ? DailyGameAchievements.Concat(DailyDarkMirrorAchievements).ToArray() : DailyGameAchievements;
            int first = DailyHash(date + "|" + baseName + "|a") % pool.Length;
            int second = (first + 1 + DailyHash(date + "|" + baseName + "|b") % (pool.Length - 1)) % pool.Length;
            day.Achievements.Add((pool[first], 300 * (1 + DailyHash(date + "|" + baseName + "|pa") % 5)));
            day.Achievements.Add((pool[second], 300 * (1 + DailyHash(date + "|" + baseName + "|pb") % 5)));
            day.Achievements.Add(("chapter:" + (1 + DailyHash(date + "|" + baseName + "|c") % 5), 1000));
            return day;
        }

        static int DailySecondsLeft()
        {
            var now = DailyClock();
            return (int)Math.Ceiling((now.Date.AddDays(1) - now).TotalSeconds);
        }

        static Dictionary<string, object> DailyDayJson(DailyDay day) => new Dictionary<string, object>
        {
            ["board"] = day.Board,
            ["dlc"] = day.Dlc,
            ["seed"] = day.Seed,
            ["mode"] = day.Mode,
            ["level"] = day.Level,
            ["achievements"] = day.Achievements.Select(a => new Dictionary<string, object> { ["id"] = a.Id, ["points"] = a.Points }).ToList(),
        };

        /// <summary>GET /api/dailies: today's boards.</summary>
        static Answer DailyDays(Req req)
        {
            string today = DailyToday;
            var body = new Dictionary<string, object>
            {
                ["date"] = today,
                ["formula"] = DailyFormula,
                ["secondsLeft"] = DailySecondsLeft(),
                ["boards"] = DailyBoards.Select(b => DailyDayJson(DailyDayOf(today, b))).ToList(),
            };
            return DailyJson(body);
        }

        /// <summary>GET /api/daily: today's normal board alone, for a client without boards.</summary>
        static Answer DailyOne(Req req)
        {
            var body = DailyDayJson(DailyDayOf(DailyToday, "normal"));
            body.Remove("achievements");
            body["date"] = DailyToday;
            body["formula"] = DailyFormula;
            body["secondsLeft"] = DailySecondsLeft();
            return DailyJson(body);
        }

        static JsonElement? DailyBody(Req req)
        {
            try
            {
                var root = JsonDocument.Parse(req.Text).RootElement;
                return root.ValueKind == JsonValueKind.Object ? root.Clone() : (JsonElement?)null;
            }
            catch (JsonException) { return null; }
        }

        static long DailyLong(JsonElement e, string key) =>
            e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number
                ? (v.TryGetInt64(out long n) ? n : (long)v.GetDouble()) : 0;

        static IEnumerable<JsonElement> DailyList(JsonElement e, string key) =>
            e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Array
                ? v.EnumerateArray() : Enumerable.Empty<JsonElement>();

        static string DailyKey(string date, string board, string player) => date + "|" + board + "|" + player;

        /// <summary>What a start or a finish must name: a player, one of the boards, and a day that has begun.</summary>
        static string DailyRefusal(string date, string board, string player)
        {
            if (player.Length == 0) return "player";
            if (!DailyBoards.Contains(board)) return "board";
            if (!DailyIsDate(date) || string.CompareOrdinal(date, DailyToday) > 0) return "date";
            return null;
        }

        /// <summary>POST /api/runs/start {"date","board","player","mod","mods"}: one try per player, day and board.</summary>
        static Answer DailyStart(Req req)
        {
            var body = DailyBody(req);
            if (body == null) return Answer.Error(400, "body");
            string date = Str(body.Value, "date"), board = Str(body.Value, "board"), player = Str(body.Value, "player");
            string refusal = DailyRefusal(date, board, player);
            if (refusal != null) return Answer.Error(422, refusal);
            lock (State)
            {
                string key = DailyKey(date, board, player);
                if (DailyRuns.ContainsKey(key)) return Answer.Error(409, "this day's board was already played");
                DailyRuns[key] = new DailyKept
                {
                    Id = Guid.NewGuid().ToString("N").Substring(0, 12),
                    Date = date,
                    Board = board,
                    Player = player,
                    Order = ++_dailyOrder,
                    Modded = DailyList(body.Value, "mods").Any(),
                };
                return DailyJson(new Dictionary<string, object> { ["ok"] = true, ["id"] = DailyRuns[key].Id });
            }
        }

        /// <summary>POST /api/runs/finish: the result of a started try; the same finish again gets the same answer.</summary>
        static Answer DailyFinish(Req req)
        {
            var body = DailyBody(req);
            if (body == null) return Answer.Error(400, "body");
            var b = body.Value;
            string date = Str(b, "date"), board = Str(b, "board"), player = Str(b, "player");
            string refusal = DailyRefusal(date, board, player);
            if (refusal != null) return Answer.Error(422, refusal);
            if (DailyLong(b, "seed") != DailyDayOf(date, board).Seed) return Answer.Error(422, "seed");
            if (!b.TryGetProperty("numbers", out var numbers) || numbers.ValueKind != JsonValueKind.Object) return Answer.Error(422, "numbers");
            lock (State)
            {
                if (!DailyRuns.TryGetValue(DailyKey(date, board, player), out var run)) return Answer.Error(409, "not started");
                if (run.Finished && run.FinishBody != req.Text) return Answer.Error(409, "already finished");
                if (!run.Finished)
                {
                    string name = new string(Str(b, "name").Where(c => c != '<' && c != '>').ToArray()).Trim();
                    run.Name = name.Length > 12 ? name.Substring(0, 12).TrimEnd() : name;
                    run.Numbers = numbers.Clone();
                    run.Run = b.TryGetProperty("run", out var record) && record.ValueKind == JsonValueKind.Object ? record.Clone() : (JsonElement?)null;
                    run.Modded |= DailyList(numbers, "mods").Any();
                    run.FinishBody = req.Text;
                    run.Finished = true;
                }
                var ranked = DailyRanked(date, board);
                int rank = ranked.IndexOf(run) + 1;
                return DailyJson(new Dictionary<string, object>
                {
                    ["ok"] = true,
                    ["name"] = run.Name,
                    ["points"] = DailyBase(run),
                    ["rank"] = rank,
                    ["of"] = ranked.Count,
                    ["modded"] = run.Modded,
                });
            }
        }

        /// <summary>The finished runs of a day's board that count, best first: wins, then points, then time.</summary>
        static List<DailyKept> DailyRanked(string date, string board) =>
            DailyRuns.Values.Where(r => r.Finished && !r.Modded && r.Date == date && r.Board == board)
                .OrderByDescending(r => Str(r.Numbers, "result") == "win")
                .ThenByDescending(DailyBase)
                .ThenBy(r => DailyLong(r.Numbers, "playSeconds"))
                .ThenBy(r => r.Order)
                .ToList();

        /// <summary>A run's points part by part (key, value, points), before the day's factor.</summary>
        static List<(string Key, long Value, long Points)> DailyBreakdown(DailyKept run)
        {
            var n = run.Numbers;
            var day = DailyDayOf(run.Date, run.Board);
            var r = DailyRules;
            bool win = Str(n, "result") == "win";
            long seconds = DailyLong(n, "playSeconds"), bossKills = DailyLong(n, "bossKills");
            var parts = new List<(string Key, long Value, long Points)>();
            if (win) parts.Add(("win", 1, r["win"]));
            if (win && seconds < 3600) parts.Add(("speed", seconds, r["speed"] * (3600 - seconds)));
            if (!win) parts.Add(("progress", DailyLong(n, "stagesReached"), r["stage"] * DailyLong(n, "stagesReached")));
            // A win counts all five boss fights; the Dark Mirror's fights past them are its optional ones.
            long bosses = win ? 5 : Math.Min(5, bossKills);
            parts.Add(("bosses", bosses, r["boss"] * bosses));
            long extra = day.Mode == "darkmirror" ? Math.Max(0, bossKills - 5) : 0;
            if (extra > 0) parts.Add(("extraBosses", extra, r["extraBoss"] * extra));
            long rooms = DailyLong(n, "flawlessRooms");
            if (rooms > 0) parts.Add(("flawlessRooms", rooms, r["flawlessRoom"] * rooms));
            long flawlessBosses = DailyList(n, "bossRooms").Count(x => x.TryGetProperty("tracked", out var t) && t.ValueKind == JsonValueKind.True && DailyLong(x, "lost") <= 0);
            if (flawlessBosses > 0) parts.Add(("flawlessBosses", flawlessBosses, r["flawlessBoss"] * flawlessBosses));
            long taken = DailyLong(n, "damageTaken");
            if (taken > 0) parts.Add(("taken", taken, -r["taken"] * taken));
            long gold = DailyLong(n, "goldLeft");
            if (gold / r["goldPerPoint"] > 0) parts.Add(("gold", gold, gold / r["goldPerPoint"]));
            long bones = DailyLong(n, "bonesLeft");
            if (bones > 0) parts.Add(("bones", bones, r["bone"] * bones));
            // The day's achievements: the game's by id, a flawless chapter by its number.
            var earned = new HashSet<string>(DailyList(n, "achievements").Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()));
            foreach (var c in DailyList(n, "flawlessChapters").Where(x => x.ValueKind == JsonValueKind.Number))
                earned.Add("chapter:" + c.GetInt64().ToString(CultureInfo.InvariantCulture));
            var got = day.Achievements.Where(a => earned.Contains(a.Id)).ToList();
            if (got.Count > 0) parts.Add(("achievements", got.Count, got.Sum(a => (long)a.Points)));
            return parts;
        }

        /// <summary>A run's points on the day's board: the parts times the day's factor.</summary>
        static long DailyBase(DailyKept run) =>
            (long)Math.Round(DailyBreakdown(run).Sum(p => p.Points) * DailyDayOf(run.Date, run.Board).Factor);

        /// <summary>The days in a row, up to and with this date, on which the player finished a run.</summary>
        static int DailyStreak(string player, string date)
        {
            var days = new HashSet<string>(DailyRuns.Values.Where(r => r.Finished && r.Player == player).Select(r => r.Date));
            var day = DateTime.ParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            int streak = 0;
            while (days.Contains(day.AddDays(-streak).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))) streak++;
            return streak;
        }

        /// <summary>The month board's streak points of a run's day: 100 per day in a row (from the second, up to 30), times the day's factor.</summary>
        static long DailyMonthBonus(DailyKept run)
        {
            int streak = DailyStreak(run.Player, run.Date);
            return streak < 2 ? 0 : (long)Math.Round(100 * Math.Min(30, streak) * DailyDayOf(run.Date, run.Board).Factor);
        }

        /// <summary>A board row of one run, as the player asking sees it.</summary>
        static Dictionary<string, object> DailyEntry(DailyKept run, int rank, string viewer)
        {
            var n = run.Numbers;
            long points = DailyBase(run);
            return new Dictionary<string, object>
            {
                ["rank"] = rank,
                ["points"] = points,
                ["base"] = points,
                ["playSeconds"] = DailyLong(n, "playSeconds"),
                ["stagesReached"] = DailyLong(n, "stagesReached"),
                ["bossKills"] = DailyLong(n, "bossKills"),
                ["kills"] = DailyLong(n, "kills"),
                ["days"] = 1,
                ["wins"] = Str(n, "result") == "win" ? 1 : 0,
                ["name"] = run.Name,
                ["result"] = Str(n, "result"),
                ["skull"] = Str(n, "skull"),
                ["endBosses"] = DailyList(n, "endBosses").Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()).ToList(),
                ["you"] = run.Player == viewer,
                ["id"] = run.Id,
                ["hasRun"] = run.Run != null,
                ["likes"] = run.LikedBy.Count,
                ["liked"] = viewer != null && run.LikedBy.Contains(viewer),
                ["streak"] = DailyStreak(run.Player, run.Date),
                ["monthBonus"] = DailyMonthBonus(run),
                ["bonuses"] = new List<object>(),
            };
        }

        /// <summary>GET /api/board and /api/board/month ?limit&amp;player[&amp;board]: today's or this month's board.</summary>
        static Answer DailyBoardAnswer(Req req, bool month)
        {
            string board = string.IsNullOrEmpty(req.Q("board")) ? "normal" : req.Q("board");
            if (!DailyBoards.Contains(board)) return Answer.Error(422, "board");
            int limit = int.TryParse(req.Q("limit"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int l) ? Math.Max(1, Math.Min(100, l)) : 100;
            string viewer = req.Q("player") ?? "";
            string today = DailyToday;
            var day = DailyDayOf(today, board);
            lock (State)
            {
                var rows = new List<Dictionary<string, object>>();
                if (!month)
                {
                    var ranked = DailyRanked(today, board);
                    for (int i = 0; i < ranked.Count; i++) rows.Add(DailyEntry(ranked[i], i + 1, viewer));
                }
                else
                {
                    // One row per player: the month's days on this board summed, with their streak points.
                    string prefix = today.Substring(0, 8);
                    foreach (var runs in DailyRuns.Values.Where(r => r.Finished && !r.Modded && r.Board == board && r.Date.StartsWith(prefix, StringComparison.Ordinal))
                                 .GroupBy(r => r.Player))
                    {
                        var best = runs.OrderByDescending(DailyBase).First();
                        var latest = runs.OrderByDescending(r => r.Date, StringComparer.Ordinal).First();
                        var row = DailyEntry(best, 0, viewer);
                        long bonus = runs.Sum(DailyMonthBonus);
                        row["points"] = runs.Sum(DailyBase) + bonus;
                        row["monthBonus"] = bonus;
                        row["days"] = runs.Count();
                        row["wins"] = runs.Count(r => Str(r.Numbers, "result") == "win");
                        row["streak"] = DailyStreak(latest.Player, latest.Date);
                        row["name"] = latest.Name;
                        rows.Add(row);
                    }
                    rows = rows.OrderByDescending(r => (long)r["points"]).ToList();
                    for (int i = 0; i < rows.Count; i++) rows[i]["rank"] = i + 1;
                }
                var body = new Dictionary<string, object>
                {
                    ["date"] = today,
                    ["month"] = today.Substring(0, 7),
                    ["mode"] = day.Mode,
                    ["board"] = board,
                    ["level"] = day.Level,
                    ["count"] = rows.Count,
                    ["factor"] = day.Factor,
                    ["entries"] = rows.Take(limit).ToList(),
                };
                var you = rows.FirstOrDefault(r => (bool)r["you"]);
                if (you != null) body["you"] = you;
                return DailyJson(body);
            }
        }

        static DailyKept DailyRunOf(string id) => DailyRuns.Values.FirstOrDefault(r => r.Finished && r.Id == id);

        /// <summary>GET /api/runs/detail ?date&amp;id&amp;player[&amp;board]: a run's points part by part, and its record.</summary>
        static Answer DailyDetail(Req req)
        {
            lock (State)
            {
                var run = DailyRunOf(req.Q("id") ?? "");
                if (run == null || (req.Q("date") != null && req.Q("date") != run.Date)) return Answer.Error(404, "no such run");
                var day = DailyDayOf(run.Date, run.Board);
                var ranked = DailyRanked(run.Date, run.Board);
                var body = new Dictionary<string, object>
                {
                    ["date"] = run.Date,
                    ["mode"] = day.Mode,
                    ["level"] = day.Level,
                    ["factor"] = day.Factor,
                    ["formula"] = DailyFormula,
                    ["entry"] = DailyEntry(run, ranked.IndexOf(run) + 1, req.Q("player")),
                    ["breakdown"] = DailyBreakdown(run).Select(p => new Dictionary<string, object> { ["key"] = p.Key, ["value"] = p.Value, ["points"] = p.Points }).ToList(),
                    ["rules"] = DailyRules,
                };
                if (run.Run != null) body["run"] = run.Run.Value;
                return DailyJson(body);
            }
        }

        /// <summary>POST /api/runs/like {"date","board","id","player"}: one thumb per player, never on one's own run.</summary>
        static Answer DailyLike(Req req)
        {
            var body = DailyBody(req);
            if (body == null) return Answer.Error(400, "body");
            string player = Str(body.Value, "player");
            if (player.Length == 0) return Answer.Error(422, "player");
            lock (State)
            {
                var run = DailyRunOf(Str(body.Value, "id"));
                if (run == null) return Answer.Error(404, "no such run");
                if (run.Player == player) return Answer.Error(403, "your own run");
                run.LikedBy.Add(player);
                return DailyJson(new Dictionary<string, object> { ["likes"] = run.LikedBy.Count });
            }
        }

        /// <summary>GET /api/me?player: today's state on each board, and the player's counters.</summary>
        static Answer DailyMe(Req req)
        {
            string player = req.Q("player") ?? "";
            string today = DailyToday;
            lock (State)
            {
                var boards = new Dictionary<string, string>();
                foreach (var board in DailyBoards)
                    boards[board] = DailyRuns.TryGetValue(DailyKey(today, board, player), out var run) ? (run.Finished ? "finished" : "started") : "none";
                var mine = DailyRuns.Values.Where(r => r.Player == player && r.Finished).ToList();
                // The streak still stands on a day not played yet, from yesterday back.
                string yesterday = DailyClock().AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                int streak = Math.Max(DailyStreak(player, today), DailyStreak(player, yesterday));
                int best = mine.Select(r => r.Date).Distinct().Select(d => DailyStreak(player, d)).DefaultIfEmpty(0).Max();
                var body = new Dictionary<string, object>
                {
                    ["today"] = new Dictionary<string, object> { ["date"] = today, ["state"] = boards["normal"], ["boards"] = boards },
                    ["likesReceived"] = mine.Sum(r => r.LikedBy.Count),
                    ["streak"] = streak,
                    ["bestStreak"] = best,
                    ["daysPlayed"] = mine.Select(r => r.Date).Distinct().Count(),
                };
                return DailyJson(body);
            }
        }

        /// <summary>GET /api/champions: yesterday's winner of each board (the top of its day board).</summary>
        static Answer DailyChampions(Req req)
        {
            string yesterday = DailyClock().AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            lock (State)
            {
                var champions = new List<object>();
                foreach (var board in DailyBoards)
                {
                    var top = DailyRanked(yesterday, board).FirstOrDefault();
                    if (top != null && top.Name.Length > 0)
                        champions.Add(new Dictionary<string, object> { ["board"] = board, ["name"] = top.Name });
                }
                return DailyJson(new Dictionary<string, object> { ["champions"] = champions });
            }
        }
    }
}
