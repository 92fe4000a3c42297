using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Bootstrap;
using DamageInsight.Codex;
using DamageInsight.Coop;
using DamageInsight.Coop.Rules;
using DamageInsight.Coop.Testing;
using DamageInsight.Lang;
using DamageInsight.Patches;
using DamageInsight.UI;
using Services;
using Singletons;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Chapter = Level.Chapter;
using Outline = UnityEngine.UI.Outline;

namespace DamageInsight.Crash
{
    // At the end of every co-op run the run's logs (the co-op trace, the game log and the
    // session report) are zipped and sent to the mod's server, after asking once.
    //
    // A run: from the load (CoopWorld.Active) to the return to the castle, or to leaving
    // the co-op world.
    //
    // While the run lasts, what is needed to send it is kept in unfinished-run.json next to
    // the trace: if the game ends inside a run, it goes out as "crash" at the next start.
    public sealed class RunLogs : MonoBehaviour
    {
        // What is known of a run, and what to send.
        sealed class Run
        {
            public int Seed, Level, Rooms, Players, Slot, Rejoins;
            public string Balance = "", HostName = "";
            public ulong RunId;
            public bool Blind;
            public int MaxChapter;
            public float Multiplier;
            public int Seconds = -1;       // -1 while the run is live; set only for a run read back from the unfinished file
            public bool Host, DarkMirror, Paused;
            public uint FirstRoom, LastRoom;
            public string Trace;            // the full path of the CoopTrace file
            public long TraceFrom;
            public float Started;
            // the game's previous console log for a run read back from the unfinished file,
            // null when LogOutput.log is sent instead
            public string LogPath;
            public string ReportPath;
        }

        // The part of a run the server needs, saved for when the game ends without the
        // mod seeing how. It is rewritten for as long as the run lasts.
        [Serializable]
        sealed class Unfinished
        {
            public int Seed, Level, Rooms, Players, Slot, Rejoins, MaxChapter, Seconds;
            public bool Host, DarkMirror, Blind;
            public long TraceFrom, FirstRoom, LastRoom;
            public float Multiplier;
            // RunId as hex text since ulong is awkward in the JSON util
            public string RunId = "", Balance = "", HostName = "", Trace = "", Report = "";
        }

        static string UnfinishedPath => Path.Combine(ModData.Folder("CoopTrace"), "unfinished-run.json");

        void SaveUnfinished()
        {
            // The file is rewritten only when the room count or the run id changes, so Seconds in
            // it is the time at the last room change and a Balance or MaxChapter change alone
            // waits for the next room.
            if (_run == null || (_savedRooms == _run.Rooms && _savedId == _run.RunId)) return;
            _savedRooms = _run.Rooms;
            _savedId = _run.RunId;
            var u = new Unfinished
            {
                Seed = _run.Seed, Level = _run.Level, Rooms = _run.Rooms, Players = _run.Players,
                Slot = _run.Slot, Rejoins = _run.Rejoins, MaxChapter = _run.MaxChapter, Seconds = (int)(Time.realtimeSinceStartup - _run.Started),
                RunId = _run.RunId.ToString("x16"), Balance = _run.Balance, HostName = _run.HostName, Trace = _run.Trace ?? "",
                Report = CrashReporter.CurrentReportPath ?? "", Host = _run.Host, DarkMirror = _run.DarkMirror, Blind = _run.Blind,
                TraceFrom = _run.TraceFrom, FirstRoom = _run.FirstRoom, LastRoom = _run.LastRoom, Multiplier = _run.Multiplier
            };
            // Each write replaces the whole file; only the current run is ever kept. The trace
            // folder may not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(UnfinishedPath));
            File.WriteAllText(UnfinishedPath, JsonUtility.ToJson(u));
        }

        static void ForgetUnfinished()
        {
            if (File.Exists(UnfinishedPath)) File.Delete(UnfinishedPath);
        }

        bool _checkedUnfinished;

        /// <summary>
        /// Runs once per sitting, on the first Tick, before any new run can begin and overwrite the
        /// file.
        /// </summary>
        void CheckUnfinished()
        {
            // Set before reading, so a file that fails to read is not tried again this sitting.
            _checkedUnfinished = true;
            if (!File.Exists(UnfinishedPath)) return;
            Unfinished u;
            // The finally deletes the file even when reading or parsing throws, so a bad file is
            // met at most once.
            try { u = JsonUtility.FromJson<Unfinished>(File.ReadAllText(UnfinishedPath)); }
            finally { ForgetUnfinished(); }
            // A run that never reached a room is dropped here; End would drop it too.
            if (u == null || u.FirstRoom == 0) return;
            // Unity keeps the previous sitting's log as Player-prev.log beside the current console
            // log, and that is the log of the run that ended.
            var currentLog = Application.consoleLogPath;
            var run = new Run
            {
                Seed = u.Seed, Level = u.Level, Rooms = u.Rooms, Players = u.Players, Slot = u.Slot, Rejoins = u.Rejoins,
                MaxChapter = u.MaxChapter, Seconds = u.Seconds,
                Balance = u.Balance ?? "", HostName = u.HostName ?? "",
                Trace = string.IsNullOrEmpty(u.Trace) || !File.Exists(u.Trace) ? null : u.Trace,
                Host = u.Host, DarkMirror = u.DarkMirror, Blind = u.Blind,
                TraceFrom = u.TraceFrom, FirstRoom = (uint)u.FirstRoom, LastRoom = (uint)u.LastRoom, Multiplier = u.Multiplier,
                RunId = ulong.TryParse(u.RunId, NumberStyles.HexNumber, null, out var id) ? id : 0,
                LogPath = string.IsNullOrEmpty(currentLog) ? null : Path.Combine(Path.GetDirectoryName(currentLog) ?? "", "Player-prev.log"),
                ReportPath = string.IsNullOrEmpty(u.Report) ? null : u.Report
            };
            Plugin.Log.LogInfo(string.Format("[Coop] run logs: the last game ended inside a run ({0} rooms, key {1}): sent as \"crash\"", run.Rooms, KeyOf(run)));
            // A crashed run goes through End like any other: survey, then the player's choice.
            End(run, "crash");
        }

        // ========================================================= detection

        int _savedRooms = -1;                 // the rooms of the run an unfinished file was last written for
        ulong _savedId;                       // and its run id
        Run _run;
        readonly List<(Run, string)> _pending = new List<(Run, string)>(); // ended runs waiting for the player's answer, up to four

        const int MaxPending = 4;        // past this the oldest are let go
        const int UploadTries = 3;
        float _nextCheck;
        float _castleSince = -1;         // since when the castle has been free of other windows: the box comes 3 s after
        Canvas _ask;
        static RunLogs _instance;

        public static bool AskOpen { get; private set; }

        void Awake() => _instance = this;

        /// <summary>
        /// Only when no box is open, so a second one is never stacked.
        /// </summary>
        internal static void TestAsk() { if (_instance != null && _instance._ask == null) Guard.Run("Co-op run logs (test)", _instance.ShowAsk); }
        internal static void TestCloseAsk()
        {
            if (_instance != null && _instance._ask != null)
            {
                Destroy(_instance._ask.gameObject);
                _instance._ask = null;
                AskOpen = false;
            }
        }

        internal static readonly string[] ChoiceLabels = { Loc.N("Ask"), Loc.N("Yes"), Loc.N("No") };

        void Update()
        {
            // Unscaled time, so a game paused with timeScale 0 is still checked once a second.
            if (Time.unscaledTime < _nextCheck) return;
            _nextCheck = Time.unscaledTime + 1f;
            Guard.Run("Co-op run logs", Tick);
        }

        void Tick()
        {
            var world = CoopWorld.Current;
            bool active = world?.Active ?? false;
            var level = Singleton<Service>.Instance?.levelManager;
            var chapter = level?.currentChapter;
            // the game's chapter types 0 to 2 and 8 count as the castle
            bool castle = chapter == null || (int)chapter.type <= 2 || (int)chapter.type == 8;
            // a leftover from the previous sitting
            if (!_checkedUnfinished) CheckUnfinished();

            if (_run == null)
            {
                // World busy, no player yet, or still in the castle: no run begins, and the check
                // repeats next second.
                if (active && !castle && level?.player != null && !world.Busy)
                {
                    Begin(world, chapter);
                    // Written at once so a crash in the first room still leaves a file.
                    SaveUnfinished();
                }
            }
            else
            {
                // A rejoin in flight (CoopRuntime.Reconnecting or WaitingForRejoin) is the run paused,
                // not ended: the next load with the peer back carries on with the same _run
                bool rejoining = !castle && (CoopRuntime.Instance?.Reconnecting == true
                                             || CoopRuntime.Instance?.WaitingForRejoin == true);
                // Losing the world while a rejoin is tried keeps _run; the same loss without a
                // rejoin ends it below.
                if (!active && !castle && rejoining)
                {
                    if (!_run.Paused)
                    {
                        _run.Paused = true;
                        Plugin.Log.LogInfo("[Coop] run logs: run paused (a rejoin is tried)");
                    }
                }
                else if (!active || castle)
                {
                    // _run is cleared and the file removed before End, so a failure inside End
                    // cannot end the same run twice.
                    var ended = _run;
                    _run = null;
                    ForgetUnfinished();
                    // With -1 the next run's first save always writes, even with equal rooms and
                    // id.
                    _savedRooms = -1;
                    // "left" when the world is gone (also in the castle), "castle" when it is
                    // still active there.
                    End(ended, !active ? "left" : "castle");
                }
                else
                {
                    // Each pause followed by a return to the world counts as one rejoin.
                    if (_run.Paused) { _run.Paused = false; _run.Rejoins++; Plugin.Log.LogInfo(string.Format("[Coop] run logs: run goes on after rejoin {0}", _run.Rejoins)); }
                    // the shared run id, once it is known for this seed
                    if (CoopWorld.RunId != 0 && CoopWorld.RunIdSeed == Data.GameData.Save.instance.randomSeed) _run.RunId = CoopWorld.RunId;
                    // the rule numbers of this run, read again on every check
                    var hostRules = CoopHostRules.Current;
                    // A null chapter compares unequal to 1, so the rules are read then too.
                    if (hostRules != null && 1 != (int?)Singleton<Service>.Instance?.levelManager?.currentChapter?.type)
                    {
                        _run.Balance = hostRules.Balance.Mode;
                        _run.Blind = hostRules.Balance.Blind;
                        _run.Multiplier = hostRules.Balance.Get(2, EnemyCategory.Normal);
                        // the deepest chapter reached
                        if (Singleton<Service>.Instance?.levelManager?.currentChapter?.type is Chapter.Type chapterType) _run.MaxChapter = Math.Max(_run.MaxChapter, BalanceModes.ChapterOf((int)chapterType));
                    }
                    // a Dark Mirror run's level as the game counts it
                    if (_run.DarkMirror && Data.GameData.HardmodeProgress.hardmodeLevel > 0) _run.Level = Data.GameData.HardmodeProgress.hardmodeLevel;
                    var room = CoopWorld.CurrentRoom();
                    // Counts room changes, not distinct rooms: going back into an earlier room
                    // after another counts again.
                    if (room != 0 && room != _run.LastRoom)
                    {
                        // FirstRoom is set once and kept.
                        _run.FirstRoom = _run.FirstRoom != 0 ? _run.FirstRoom : room;
                        _run.LastRoom = room;
                        _run.Rooms++;
                    }
                    SaveUnfinished();
                }
            }

            // the question: only in the castle, so it does not come up over a run.
            if (_pending.Count > 0 && _ask == null && Plugin.CoopSendRunLogs?.Value == RunLogsChoice.Ask)
                MaybeAsk(castle && level?.player != null);
        }

        void Begin(CoopWorld world, Chapter chapter)
        {
            var session = CoopRuntime.Instance?.Session;
            // Without a session nothing starts; Tick tries again a second later.
            if (session == null) return;
            // flushed first, so the trace's length marks where this run begins
            CoopTrace.Flush();
            var trace = CoopTrace.BasePath != null ? CoopTrace.BasePath + ".jsonl" : null;
            _run = new Run
            {
                Seed = Data.GameData.Save.instance.randomSeed,
                Host = world.IsHost,
                Slot = Math.Max(0, session.LocalSlot),
                HostName = session.PlayerAt(0)?.Name ?? "",
                Players = session.Roster.Count,
                DarkMirror = (int)chapter.type >= 9,
                Level = Data.GameData.HardmodeProgress.hardmodeLevel,
                Trace = trace,
                TraceFrom = trace != null && File.Exists(trace) ? new FileInfo(trace).Length : 0,
                Started = Time.realtimeSinceStartup
            };
            var room = CoopWorld.CurrentRoom();
            // With no room yet, Rooms stays 0 and Tick sets FirstRoom when the first room appears.
            if (room != 0) { _run.FirstRoom = _run.LastRoom = room; _run.Rooms = 1; }
            Plugin.Log.LogInfo(string.Format("[Coop] run logs: run started ({0}, {1})", _run.Host ? "host" : "client", chapter.type));
        }

        // the shared run id when there is one, else the key built from (seed, first room, host)
        static string KeyOf(Run run)
        {
            return run.RunId != 0 ? ReportPayload.RunKeyOf(run.RunId) : ReportPayload.RunKey(run.Seed, run.FirstRoom, run.HostName);
        }

        // ========================================================= ending

        void End(Run run, string end)
        {
            // The survey is offered for any run with a known balance mode, before and whether or
            // not logs are sent.
            if (run.Balance.Length > 0)
                BalanceSurvey.Offer(new BalanceSurvey.RunFacts
                {
                    Key = KeyOf(run), Mode = run.Balance, Blind = run.Blind, DarkMirror = run.DarkMirror, MaxChapter = run.MaxChapter, Players = run.Players, Level = run.DarkMirror ? run.Level : 0, Rooms = run.Rooms, Multiplier = run.Multiplier
                });
            Plugin.Log.LogInfo(string.Format("[Coop] run logs: run ended ({0}, {1} rooms, key {2})", end, run.Rooms, KeyOf(run)));
            // Runs with no room and runs started from the launcher are never sent.
            if (run.FirstRoom == 0 || CoopLaunch.Current.FromLauncher) return;
            // Without the setting the player is asked.
            var choice = Plugin.CoopSendRunLogs?.Value ?? RunLogsChoice.Ask;
            if (choice == RunLogsChoice.No) return;
            if (choice == RunLogsChoice.Ask)
            {
                // The run waits for the player's answer; past MaxPending the oldest are let go
                _pending.Add((run, end));
                // With four waiting, a fifth run drops the oldest.
                if (_pending.Count > MaxPending) _pending.RemoveAt(0);
                return;
            }
            Send(run, end);
        }

        // Zips the run's logs in the background and uploads them
        void Send(Run run, string end)
        {
            // Flushed so the file on disk holds the run's last trace lines before it is read.
            CoopTrace.Flush();
            var key = KeyOf(run);
            var reportJson = ReportPayload.RunJson(key, run.Host, run.Slot, MyPluginInfo.PLUGIN_VERSION, Application.version,
                run.DarkMirror ? "darkmirror" : "normal", run.DarkMirror ? run.Level : 0, run.Rooms,
                run.Seconds >= 0 ? run.Seconds : (int)(Time.realtimeSinceStartup - run.Started), run.Players, end, run.Balance,
                run.Blind);
            var parts = new List<ZipPart> { new ZipPart { Name = "run.json", Data = Encoding.UTF8.GetBytes(reportJson) } };
            // Only this run's part of the trace, from TraceFrom on; Cuttable parts may be
            // shortened to fit the size limit.
            if (run.Trace != null) parts.Add(new ZipPart { Name = "CoopTrace/" + Path.GetFileName(run.Trace), Path = run.Trace, From = run.TraceFrom, Cuttable = true });
            var logPath = run.LogPath ?? Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
            // only the last 6 MB of the game log
            long logFrom = File.Exists(logPath) ? Math.Max(0, new FileInfo(logPath).Length - 6291456L) : 0;
            parts.Add(new ZipPart { Name = run.LogPath != null ? "Unity/Player-prev.log" : "BepInEx/LogOutput.log", Path = logPath, From = logFrom, Cuttable = true });
            // the run's own session report, else the newest one in SessionReports
            var reports = run.ReportPath != null && File.Exists(run.ReportPath)
                ? new List<string> { run.ReportPath }
                : ReportZip.Newest(CrashReporter.Folder, "*.txt", 1);
            foreach (var report in reports) parts.Add(new ZipPart { Name = "SessionReports/" + Path.GetFileName(report), Path = report, Cuttable = true });
            var summary = new StringBuilder()
                .AppendLine("SkulInsight co-op run logs, " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture))
                .Append(CrashReporter.Header())
                .AppendLine(string.Format("Run: key {0}, {1}, {2} rooms, end {3}, rejoins {4}, balance {5}{6}, trace from byte {7}",
                    key, run.Host ? "host" : "client " + run.Slot, run.Rooms, end, run.Rejoins, run.Balance.Length > 0 ? run.Balance : "?",
                    run.Blind ? " (blind)" : "", run.TraceFrom))
                .AppendLine("Mods: " + string.Join(", ", Chainloader.PluginInfos.Values.Select(p => p.Metadata.Name + " " + p.Metadata.Version)))
                .AppendLine("Co-op setup: " + CoopConflicts.Summary);
            parts.Add(new ZipPart { Name = "report.txt", Data = Encoding.UTF8.GetBytes(summary.ToString()) });
            var user = Environment.UserName; var now = DateTime.Now;
            // the zip is cut to fit under 8323072 bytes
            var pack = BackgroundWork.Track(Task.Run(() => ReportZip.Build(parts, 8323072L, user, now)));
            // The upload runs as a coroutine on the main thread, waiting for the background build.
            StartCoroutine(CSend(pack, key));
        }

        static IEnumerator CSend(Task<byte[]> pack, string key)
        {
            while (!pack.IsCompleted) yield return null;
            // A failed build is logged and dropped; it is not retried.
            if (pack.Status != TaskStatus.RanToCompletion || pack.Result == null) { Plugin.Log.LogWarning("[Coop] run logs: not packed: " + pack.Exception?.InnerException?.Message); yield break; }
            // Trailing slashes are trimmed so the path joins with a single slash.
            var server = (Plugin.DailyServer?.Value ?? "").TrimEnd('/');
            for (int attempt = 1; attempt <= UploadTries; attempt++)
            {
                // A new request each try, disposed at the end of it.
                using (var request = new UnityWebRequest(server + "/api/coop/runlogs", UnityWebRequest.kHttpVerbPOST))
                {
                    request.uploadHandler = new UploadHandlerRaw(pack.Result);
                    request.downloadHandler = new DownloadHandlerBuffer();
                    request.SetRequestHeader("Content-Type", "application/zip");
                    request.SetRequestHeader("User-Agent", "SkulInsight/" + MyPluginInfo.PLUGIN_VERSION);
                    request.timeout = 120;
                    yield return request.SendWebRequest();
                    // An HTTP error status still means the server answered, so its code is looked
                    // at below.
                    var success = request.result is UnityWebRequest.Result.Success or UnityWebRequest.Result.ProtocolError;
                    Plugin.Log.LogInfo($"[Coop] run logs: {key} sent ({pack.Result.Length / 1024} KB), answer "
                            + (success ? request.responseCode.ToString() : request.error) + (attempt > 1 ? $" (try {attempt})" : ""));
                    var code = request.responseCode;
                    // Done on any 2xx, and on any 4xx but 429 since sending again would not help;
                    // 429, 5xx and network errors are tried again.
                    if (success && ((code >= 200 && code < 300) || (code >= 400 && code < 500 && code != 429))) break;
                    // Waits of 60 s then 120 s; after the third failed try the logs are let go.
                    if (attempt < UploadTries) yield return new WaitForSecondsRealtime(60f * attempt);
                }
            }
        }

        // ========================================================= ask

        void MaybeAsk(bool inCastle)
        {
            // Not over another window: the box comes once the castle has been free of them for 3 s
            if (!inCastle || global::UI.Dialogue.anyDialogueOpened || WhatsNew.IsOpen || UpdateNotice.IsOpen || CoopConflictNotice.IsOpen
                || SettingsPage.IsOpen || CoopWindow.IsOpen || ReportWindow.IsOpen || CodexWindow.IsOpen)
            {
                // Any open window starts the 3 s count over.
                _castleSince = -1;
                return;
            }
            if (_castleSince < 0) _castleSince = Time.unscaledTime;
            if (Time.unscaledTime - _castleSince >= 3f) ShowAsk();
        }

        // The box: a panel on its own overlay canvas, the three answers as chips in a centered row
        void ShowAsk()
        {
            _ask = UiKit.OverlayCanvas("SkulInsight Co-op run logs", 2250);
            // The raycaster lets the chips take clicks on this canvas.
            _ask.gameObject.AddComponent<GraphicRaycaster>();
            ModEventSystem.Ensure();
            AskOpen = true;
            var panel = UiKit.Image("Panel", _ask.transform, new Color32(27, 18, 36, 242), null);
            var rect = panel.rectTransform;
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(800, 330);
            var outline = panel.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color32(90, 80, 200, 255);
            outline.effectDistance = new Vector2(2, -2);
            UiKit.Place(UiKit.Text("Title", rect, Loc.T("Send co-op run logs?"), 30, TextAlignmentOptions.Center, (Color)new Color32(242, 215, 139, 255)).rectTransform, 30, 20, 740, 44);
            var body = UiKit.Text("Body", rect, Loc.T("Co-op bugs are hard to find without both players' logs. After each co-op run, SkulInsight can send that run's logs to the developer: never public, Steam ids and your account name hidden.") + "\n\n"
                    + "<color=#A89F94>" + Loc.T("You can change it later: settings, Co-op, Send co-op run logs.") + "</color>", 20, TextAlignmentOptions.Top, null);
            UiKit.Place(body.rectTransform, 40, 76, 720, 170);
            // auto-size shrinks the copy so it stays inside its 170 px
            body.enableAutoSizing = true;
            body.fontSizeMin = 14;
            body.fontSizeMax = 20;
            var buttons = new (string Label, Action OnClick, Color Color)[]
            {
                (Loc.T("Yes, after every run"), () => Answer(RunLogsChoice.Yes), (Color)new Color32(61, 220, 151, 255)),
                (Loc.T("No"), () => Answer(RunLogsChoice.No), (Color)new Color32(229, 98, 106, 255)),
                (Loc.T("Not now"), () => Answer(RunLogsChoice.Ask), (Color)new Color32(74, 85, 200, 255))
            };
            float total = 0;
            // Each chip is its label width plus 30, followed by a 12 px gap.
            foreach (var button in buttons) total += UiKit.ChipWidth(button.Label) + 30 + 12;
            // The +12 takes back the last gap so the row is centered: three 100 px labels give
            // total 426 and x = 193, leaving 193 px on each side.
            float x = (800 - total + 12) / 2;
            foreach (var (label, onClick, color) in buttons)
            {
                float width = UiKit.ChipWidth(label) + 30;
                var chip = new UiKit.Chip(rect, label, x, 270, width, onClick, color);
                chip.Background.rectTransform.sizeDelta = new Vector2(width, 38);
                chip.SetOn(true);
                x += width + 12;
            }
            Plugin.Log.LogInfo("[Coop] run logs: asked");
        }

        void LateUpdate()
        {
            // Escape counts as "Not now".
            if (_ask != null && Input.GetKeyDown(KeyCode.Escape)) Answer(RunLogsChoice.Ask);
        }

        void Answer(RunLogsChoice choice)
        {
            if (_ask != null) Destroy(_ask.gameObject);
            _ask = null;
            AskOpen = false;
            MenuSounds.Play(MenuSounds.Kind.Close);
            // Copied and cleared before any send, so the waiting runs are answered once whatever
            // the choice.
            var pending = _pending.ToArray();
            _pending.Clear();
            if (choice == RunLogsChoice.Ask) return;                 // "not now": these runs are let go, the setting stays on asking
            // Storing Yes or No means End sends or drops later runs without asking.
            if (Plugin.CoopSendRunLogs != null) Plugin.CoopSendRunLogs.Value = choice;
            Plugin.Log.LogInfo("[Coop] run logs: the answer is " + choice);
            if (choice == RunLogsChoice.Yes)
                foreach (var (run, end) in pending) Guard.Run("Co-op run logs (send)", () => Send(run, end));
        }

    }
}
