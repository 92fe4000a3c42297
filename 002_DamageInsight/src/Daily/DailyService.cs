using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using DamageInsight.Patches;
using DamageInsight.Recording;
using UnityEngine;
using UnityEngine.Networking;

namespace DamageInsight.Daily
{
    // Talks to the daily run server: the day's seeds, the boards, the player's counters, and the
    // runs to start and finish. What the server sends is only shown.
    public sealed class DailyService : MonoBehaviour
    {
        public static DailyService Instance { get; private set; }
        public static DailyState State { get; private set; } = new DailyState();
        public static List<DailyInfo> Days { get; private set; } = new List<DailyInfo>();
        public static Board DayBoard { get; private set; }
        public static Board MonthBoard { get; private set; }
        // The last problem talking to the server, "" when the last request went through.
        public static string Problem { get; private set; } = "";
        public static int Version { get; private set; }
        // Yesterday's winners of each board, whose names the adventurers carry.
        public static List<(string Board, string Name)> Champions { get; private set; } = new List<(string Board, string Name)>();

        // Run details, fetched only when asked for, and when each was last asked for.
        static readonly Dictionary<string, RunDetail> Details = new Dictionary<string, RunDetail>();
        static readonly Dictionary<string, float> Asked = new Dictionary<string, float>();

        // Where the state goes: under BepInEx's root, next to the rest of the mod.
        public static string Folder
        {
            get { return Path.Combine(BepInEx.Paths.BepInExRootPath, "DamageInsight", "Daily"); }
        }
        static string StatePath
        {
            get { return Path.Combine(Folder, "state.json"); }
        }

        // Off unless DailyEnabled.
        public static bool Enabled
        {
            get { return Plugin.DailyEnabled?.Value ?? false; }
        }
        static string Server
        {
            get { return (Plugin.DailyServer?.Value ?? "").TrimEnd('/'); }
        }

        void Awake()
        {
            Instance = this;
            State = DailyState.Load(StatePath);
            State.EnsurePlayer();
            SaveState();
        }

        public static void SaveState()
        {
            try { State.Save(StatePath); }
            catch (Exception e) { Plugin.Log.LogWarning("Daily run: state not saved: " + e.Message); }
        }

        static void Changed()
        {
            Version++;
        }

        float _nextInfo, _nextBoards, _nextPending;
        bool _busyInfo, _busyBoards, _busyPending, _boardsAgain;

        // The board of a given name among the days already known.
        public static DailyInfo InfoOf(string board)
        {
            return Days.FirstOrDefault(d => d.Board == board);
        }

        public static DailyInfo Today
        {
            get { return Days.FirstOrDefault(d => d.Board == State.Board); }
        }

        void Update()
        {
            if (!Enabled) return;
            float now = Time.unscaledTime;
            // The days are asked for every ten minutes, or every half minute while there are none
            // or the first of them is no longer today.
            DailyInfo first = Days.FirstOrDefault();
            // The date is compared as UTC in the same yyyy-MM-dd form, so the days are asked for
            // again as soon as the UTC day turns, without waiting out the ten minutes.
            bool stale = first != null && first.Date != DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            if (!_busyInfo && (now >= _nextInfo || stale && _nextInfo - now > 30f))
            {
                // The next time is set before the coroutine starts, so a failing server is asked
                // again only after the wait, not every frame; _busyInfo keeps two loads from
                // overlapping.
                _nextInfo = now + (first == null || stale ? 30f : 600f);
                StartCoroutine(LoadToday());
            }
            if (!_busyPending && now >= _nextPending)
            {
                _nextPending = now + 60f;
                StartCoroutine(SendPending());
            }
        }

        // Once a minute at most; with force, right away, for opening the screen.
        public static void RequestBoards(bool force = false)
        {
            if (!Enabled || Instance == null) return;
            // Asked with force while a load runs: the boards are asked again when it ends.
            if (Instance._busyBoards) { Instance._boardsAgain |= force; return; }
            if (!force && Time.unscaledTime < Instance._nextBoards) return;
            Instance._nextBoards = Time.unscaledTime + 60f;
            Instance.StartCoroutine(Instance.LoadBoards());
        }

        // Switches to another board, drops the boards shown and asks for the new ones.
        public static void SelectBoard(string board)
        {
            if (!DailyBoards.IsBoard(board) || board == State.Board) return;
            State.Board = board;
            SaveState();
            MonthBoard = null;
            DayBoard = null;
            Changed();
            RequestBoards(true);
        }

        // Asks again right away instead of at the next ten minutes.
        public static void RefreshNow()
        {
            if (Instance == null || !Enabled) return;
            Instance._nextInfo = 0f;
            RequestBoards(true);
        }

        IEnumerator LoadToday()
        {
            _busyInfo = true;
            bool boards = false;
            yield return Get("/api/dailies", delegate (string json)
            {
                List<DailyInfo> days = DailyInfo.ListFromJson(json);
                if (days != null)
                {
                    boards = true;
                    Days = days;
                    // Trim is given the date of the first day in the list, which is taken as
                    // today.
                    State.Trim(days[0].Date);
                    Problem = "";
                    Changed();
                }
            });
            // A server without boards still gives a single day.
            if (!boards) yield return Get("/api/daily", delegate (string json)
            {
                DailyInfo info = DailyInfo.FromJson(json);
                if (info != null)
                {
                    Days = new List<DailyInfo> { info };
                    State.Trim(info.Date);
                    Problem = "";
                    Changed();
                }
            });
            // Yesterday's winners, for the adventurers' names.
            yield return Get("/api/champions", delegate (string json)
            {
                Champions = DailyInfo.ChampionsFromJson(json);
            });
            // The player's state is asked for even when neither day request succeeded.
            yield return LoadMe();
            _busyInfo = false;
        }

        // What the server knows of the player: today's state per board and the counters.
        IEnumerator LoadMe()
        {
            yield return Get("/api/me?player=" + Uri.EscapeDataString(State.PlayerId), delegate (string json)
            {
                Describe.Node answer = DailyInfo.Parse(json);
                Describe.Node today = answer.Child("today");
                string date = today.Str("date") ?? "";
                string current = today.Str("state") ?? "";
                // A server without boards gives a single state.
                List<(string, string)> boards = new List<(string, string)> { ("normal", current) };
                Dictionary<string, object> raw = today.Raw("boards") as Dictionary<string, object>;
                if (raw != null)
                    boards = raw.Where(p => DailyBoards.IsBoard(p.Key)).Select(p => (p.Key, p.Value as string ?? "")).ToList();
                foreach ((string board, string st) in boards)
                {
                    // An empty date leaves the local state untouched, so an answer without today's
                    // date never frees a run for replay.
                    if (date.Length > 0 && State.FollowServer(date, st, board))
                    {
                        Plugin.Log.LogInfo("Daily run: the server has no run of yours for " + date
                            + " (" + board + ", removed): it can be played again");
                        SaveState();
                        Changed();
                    }
                }
                // The counters the server works out.
                (int, int, int, int) before = (State.LikesReceived, State.Streak, State.BestStreak, State.DaysPlayed);
                List<string> unlocked = State.UpdateCounters((int)answer.Num("likesReceived"), (int)answer.Num("streak"),
                    (int)answer.Num("bestStreak"), (int)answer.Num("daysPlayed"), DateTime.UtcNow);
                if (unlocked.Count > 0 || before != (State.LikesReceived, State.Streak, State.BestStreak, State.DaysPlayed))
                {
                    SaveState();
                    Changed();
                }
                foreach (string id in unlocked)
                {
                    Plugin.Log.LogInfo(string.Format("Daily run: SkulInsight achievement {0} ({1} thumbs up, best streak {2})",
                        id, State.LikesReceived, State.BestStreak));
                    // The toast shows unless the setting is turned off; an unset setting counts as
                    // on.
                    if (Plugin.AchievementNotice?.Value ?? true)
                        DamageInsight.UI.AchievementToast.Show(DamageInsight.Achievements.AchievementCatalog.Get(id));
                }
            });
        }

        // Both boards, the day's and the month's, one after the other.
        IEnumerator LoadBoards()
        {
            _busyBoards = true;
            string player = Uri.EscapeDataString(State.PlayerId);
            // An answer for a board that is no longer the chosen one is not shown.
            string wanted = State.Board;
            // The "normal" board is sent with no board parameter, which is what a server without
            // boards expects.
            string board = wanted == "normal" ? "" : "&board=" + Uri.EscapeDataString(wanted);
            yield return Get("/api/board?limit=100&player=" + player + board, delegate (string json)
            {
                Board parsed = Board.FromJson(json);
                if (parsed != null && wanted == State.Board)
                    DayBoard = parsed;
                // Version is bumped even when the answer was dropped or did not parse.
                Changed();
            });
            yield return Get("/api/board/month?limit=100&player=" + player + board, delegate (string json)
            {
                Board parsed = Board.FromJson(json);
                if (parsed != null && wanted == State.Board)
                    MonthBoard = parsed;
                Changed();
            });
            // Loading the boards also refreshes the player's counters, so likes received show up
            // when the screen opens.
            yield return LoadMe();
            _busyBoards = false;
            // Another board was chosen meanwhile, or the boards were asked for again.
            if (_boardsAgain || wanted != State.Board) { _boardsAgain = false; RequestBoards(true); }
        }

        // When the run begins, once. Nothing of it is needed for the run to go on.
        public static void SendStart(DailyTry t)
        {
            if (Instance == null || !Enabled) return;
            string body = "{\"date\":" + LogJson.Quote(t.Date)
                + ",\"board\":" + LogJson.Quote(t.Board)
                + ",\"player\":" + LogJson.Quote(State.PlayerId)
                + ",\"mod\":" + LogJson.Quote(MyPluginInfo.PLUGIN_VERSION)
                + ",\"mods\":[" + string.Join(",", DailyMods.Others().Select(m => LogJson.Quote(m.Name))) + "]}";
            // Success only bumps Version; a refusal is logged and never retried, and a network
            // failure is not reported at all.
            Instance.StartCoroutine(Instance.Post("/api/runs/start", body, delegate (string _)
            {
                Changed();
            }, delegate (long code, string text)
            {
                Plugin.Log.LogWarning(string.Format("Daily run: start not counted ({0}): {1}", code, text));
            }));
        }

        // When the run ends: the result is kept as pending and sent by SendPending.
        public static void QueueFinish(DailyTry t, string name)
        {
            string body = "{\"date\":" + LogJson.Quote(t.Date)
                + ",\"board\":" + LogJson.Quote(t.Board)
                + ",\"player\":" + LogJson.Quote(State.PlayerId)
                + ",\"name\":" + LogJson.Quote(name)
                + ",\"seed\":" + t.Seed
                + ",\"mode\":" + LogJson.Quote(t.Mode)
                + ",\"level\":" + t.Level
                + ",\"numbers\":" + (t.Numbers.Length > 0 ? t.Numbers : "{}");
            if (t.Run.Length > 0) body += ",\"run\":" + t.Run;
            body += ",\"mod\":" + LogJson.Quote(MyPluginInfo.PLUGIN_VERSION) + "}";
            // The whole finish body is kept on the record and saved before anything is sent, so a
            // result survives a crash or a lost connection.
            t.Pending = body;
            t.State = "finished";
            SaveState();
            // Setting the timer to zero makes the next Update send it right away instead of up to
            // a minute later.
            if (Instance != null) { Instance._nextPending = 0f; Changed(); }
        }

        // The results not yet sent, in order. What is not answered is sent again a minute later.
        IEnumerator SendPending()
        {
            _busyPending = true;
            // A copy of the tries is walked, since Play, Trim and FollowServer may add or remove
            // tries while this loop waits on a request.
            foreach (DailyTry t in State.Tries.Values.ToList())
            {
                if (string.IsNullOrEmpty(t.Pending)) continue;
                DailyTry current = t;
                string start = "{\"date\":" + LogJson.Quote(current.Date)
                    + ",\"board\":" + LogJson.Quote(current.Board)
                    + ",\"player\":" + LogJson.Quote(State.PlayerId)
                    + ",\"mod\":" + LogJson.Quote(MyPluginInfo.PLUGIN_VERSION) + "}";
                // The start is sent again before each finish, in case the first one never arrived;
                // its answer and failure are both ignored.
                yield return Post("/api/runs/start", start, delegate (string _) { }, delegate (long _, string _) { });
                yield return Post("/api/runs/finish", current.Pending, delegate (string json)
                {
                    FinishAnswer answer = FinishAnswer.FromJson(json);
                    if (answer != null)
                    {
                        // A run played with other mods is kept as rank -3 instead of the server's
                        // place.
                        current.Points = answer.Points; current.Rank = answer.Modded ? -3 : answer.Rank;
                        // Run is cleared with Pending, once the server has it, so the record sent
                        // with the finish is no longer kept.
                        current.Of = answer.Of; current.Pending = ""; current.Run = "";
                        if (answer.Name.Length > 0) State.Name = answer.Name;
                        SaveState();
                        RequestBoards(true);
                        Changed();
                    }
                }, delegate (long code, string text)
                {
                    // Refused outright, not for too many requests: the result is dropped.
                    if (code >= 400 && code < 500 && code != 429)
                    {
                        Plugin.Log.LogWarning("Daily run: result refused (" + code + "): " + text);
                        current.Pending = ""; current.Rank = -1;
                        SaveState(); Changed();
                    }
                });
            }
            _busyPending = false;
        }

        // The details of a run, once fetched; asked for at most every thirty seconds until then.
        public static RunDetail Detail(string date, string id, string board = "normal")
        {
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(date)) return null;
            // Details are cached by run id alone, so the same id on another date or board reuses
            // the first answer.
            if (Details.TryGetValue(id, out RunDetail found)) return found;
            if (Instance == null || !Enabled) return null;
            // Only a request started within the last thirty seconds holds back another; a failed
            // one can be retried after that.
            if (Asked.TryGetValue(id, out float when) && Time.unscaledTime < when + 30f) return null;
            Asked[id] = Time.unscaledTime;
            string b = board == "normal" ? "" : "&board=" + Uri.EscapeDataString(board);
            Instance.StartCoroutine(Instance.Get("/api/runs/detail?date=" + Uri.EscapeDataString(date)
                + "&id=" + Uri.EscapeDataString(id) + "&player=" + Uri.EscapeDataString(State.PlayerId) + b, delegate (string json)
            {
                RunDetail parsed = RunDetail.FromJson(json);
                if (parsed != null) { Details[id] = parsed; Changed(); }
            }));
            return null;
        }

        // The thumb. The pressed row goes up at once; the server's count is then given to every
        // shown entry of the same run.
        public static void Like(string date, BoardEntry entry, string board = "normal")
        {
            // Players cannot like their own run or like one twice from this client.
            if (Instance == null || !Enabled || entry == null || entry.You || entry.Liked) return;
            // The row changes before the server answers and is not rolled back if the like fails.
            entry.Liked = true; entry.Likes++;
            Changed();
            string body = "{\"date\":" + LogJson.Quote(date) + ",\"board\":" + LogJson.Quote(board) + ",\"id\":" + LogJson.Quote(entry.Id)
                + ",\"player\":" + LogJson.Quote(State.PlayerId) + "}";
            Instance.StartCoroutine(Instance.Post("/api/runs/like", body, delegate (string json)
            {
                // An answer without a count keeps the local count just raised.
                int likes = (int)DailyInfo.Parse(json).Num("likes", entry.Likes);
                // The pressed entry comes first, then copies of the same run on the day board and
                // in fetched details, all set to the server's count.
                foreach (BoardEntry same in new[] { entry }.Concat(DayBoard?.Entries.Where(x => x.Id == entry.Id) ?? Enumerable.Empty<BoardEntry>())
                    .Concat(Details.Values.Select(d => d.Entry).Where(x => x.Id == entry.Id)))
                { same.Likes = likes; same.Liked = true; }
                Changed();
            }, delegate (long _, string _) { }));
        }

        IEnumerator Get(string path, Action<string> done)
        {
            // Both the request and its handlers are disposed when the coroutine ends, including
            // when it is stopped.
            using (UnityWebRequest request = UnityWebRequest.Get(Server + path))
                yield return Send(request, done, null);
        }

        IEnumerator Post(string path, string body, Action<string> done, Action<long, string> refused)
        {
            using (UnityWebRequest request = new UnityWebRequest(Server + path, "POST"))
            {
                request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));
                request.downloadHandler = new DownloadHandlerBuffer();
                request.SetRequestHeader("Content-Type", "application/json");
                yield return Send(request, done, refused);
            }
        }

        // Requests are given up after ten seconds.
        const int Seconds = 10;

        static IEnumerator Send(UnityWebRequest request, Action<string> done, Action<long, string> refused)
        {
            request.timeout = Seconds;
            request.SetRequestHeader("User-Agent", "SkulInsight/" + MyPluginInfo.PLUGIN_VERSION);
            yield return request.SendWebRequest();
            // The body is read for failures too, so the refusal callback gets the server's text.
            string text = request.downloadHandler?.text ?? "";
            if (request.result == UnityWebRequest.Result.Success)
            {
                Problem = "";
                // The handler runs under Guard, so a bad answer is contained and does not stop the
                // coroutine.
                Guard.Run("Daily run (answer)", () => done(text));
            }
            else
            {
                if (request.result == UnityWebRequest.Result.ProtocolError)
                {
                    // A 4xx leaves Problem as it was; only server faults and network failures are
                    // shown.
                    if (request.responseCode >= 500) Problem = "server " + request.responseCode;
                    refused?.Invoke(request.responseCode, text);
                }
                // The game goes on the same without the boards.
                else Problem = "offline";
                Changed();
            }
        }
    }
}
