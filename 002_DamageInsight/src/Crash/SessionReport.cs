using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace DamageInsight.Crash
{
    /// <summary>
    /// One readable text file per run - for the player and for a diagnosis when the game dies.
    ///
    /// Two kinds of lines, stamped with the time and the distance into the run:
    /// what happened - every notable thing (stage loads, menus, death-saver, exclusive plugins),
    /// the long story of the session, so a crash can be read against it; and
    /// what went wrong - the game's and the mods' errors, each ONE time with its full stack,
    /// and later just counted - 2.65 million errors do not need 2.65 million lines.
    ///
    /// The file is opened when the run starts and flushed on a timer, so it survives a hard
    /// crash - the newest-started, unfinished one of them is reported as "ended unexpectedly".
    /// The newest files are kept (see <see cref="KeepReports" />); the rest are deleted.
    /// </summary>
    public sealed class SessionReport
    {
        /// <summary>
        /// FinishPrevious tests these as prefixes: End writes "=== Session end (normal) ...", and
        /// FinishPrevious itself writes "=== Session ended unexpectedly (found ...". Changing
        /// either text breaks the check for finished reports.
        /// </summary>
        public const string EndMarker = "=== Session end";
        public const string UnexpectedMarker = "=== Session ended unexpectedly";
        public const string StuckTitle = "the screen stayed black";
        private const string IncidentMark = "!!! INCIDENT: ";
        private const string ResolvedMark = "INCIDENT RESOLVED (";
        public const int KeepReports = 20;
        private const int MaxDistinctErrors = 300;
        private const int LoggedOccurrences = 3;
        private const long MaxFileBytes = 5 * 1024 * 1024;
        private const int MaxFrames = 30;

        private readonly ErrorClassifier _classifier;
        private readonly Func<DateTime> _clock;
        private readonly object _lock = new object();

        /// <summary>How long before an incident the errors still count towards its verdict, when
        /// no start is given (<see cref="Incident" />).</summary>
        public static readonly TimeSpan IncidentWindow = TimeSpan.FromSeconds(60);

        private readonly Dictionary<string, ErrorRecord> _errors =
            new Dictionary<string, ErrorRecord>();

        private readonly List<IncidentEntry> _incidents = new List<IncidentEntry>();

        /// <summary>
        /// MinValue makes the first Tick flush and snapshot at once.
        /// </summary>
        private DateTime _lastSnapshot = DateTime.MinValue;
        private DateTime _lastFlush = DateTime.MinValue;
        private StreamWriter _writer;
        private long _written;
        private bool _snapshotDue;
        private int _skipped;

        private sealed class IncidentEntry
        {
            public DateTime Time;
            public DateTime From;
            public string Title;
            public string Resolved;
            // A verdict given by the caller - without it the verdict is judged from the errors
            // between From and Time.
            public Verdict? Given;
        }

        public readonly struct Verdict
        {
            public readonly Blame? Blame;
            public readonly string Text;

            public Verdict(Blame? blame, string text)
            {
                this.Blame = blame;
                Text = text;
            }
        }

        public sealed class Extras
        {
            public string CrashStack;
            public readonly List<(string, string)> Sections = new List<(string, string)>();
        }

        public string Folder { get; }
        public string FilePath { get; private set; }
        public DateTime Started { get; }
        public bool Ended { get; private set; }

        public System.Func<string> PerformanceSummary;

        public SessionReport(string folder, ErrorClassifier classifier, Func<DateTime> clock = null)
        {
            Folder = folder;
            _classifier = classifier;
            _clock = clock ?? (() => DateTime.Now);
            Started = _clock();
        }

        public static string FileName(DateTime start)
        {
            return start.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture) + ".txt";
        }

        /// <summary>The summary that is kept next to the report - the cause at the top.</summary>
        public static string SnapshotPath(string reportPath)
        {
            return Path.ChangeExtension(reportPath, ".summary.txt");
        }

        public void Open(string header)
        {
            lock (_lock)
            {
                Directory.CreateDirectory(Folder);
                // The pruning runs before this run's file exists, so KeepReports - 1 old reports
                // remain. With the new one that makes KeepReports, and each pruned report's
                // summary goes with it.
                Prune(Folder, KeepReports - 1);

                string name = FileName(Started);
                FilePath = Path.Combine(Folder, name);
                int n = 2;
                // A second run in the same second gets "_2", "_3" and so on. '_' sorts above '.',
                // so ordinally "..._2.txt" follows the plain name and NewestReport still picks the
                // later run.
                while (File.Exists(FilePath))
                {
                    FilePath = Path.Combine(Folder, Path.GetFileNameWithoutExtension(name) + "_" + n + ".txt");
                    n++;
                }

                // The writer overwrites and uses UTF-8 without a byte order mark, as do all the
                // other writes here.
                _writer = new StreamWriter(FilePath, false, new UTF8Encoding(false));
                Write("SkulInsight QoL session report (started " + Started.ToString("yyyy-MM-dd HH:mm:ss",
                          CultureInfo.InvariantCulture) + ")");
                Write("Send this file with a bug report. The verdict (whose code the errors were in) is at the end.");
                Write("");
                Write(header.TrimEnd());
                Write("");
                Write("--- Timeline ---");
                Flush();
                WriteSnapshot();
            }
        }

        /// <summary>A decision or milestone worth reading next to the errors ("stage load:
        /// StageManager-Desktop_Dark ~1.50s, stage class", "death-saver: put back to 85%"). The
        /// full text goes into the file; long sessions may hold many of these.</summary>
        public void Event(string text)
        {
            lock (_lock)
            {
                // Once the report is ended or abandoned, calls are dropped silently.
                if (_writer == null || Ended)
                {
                    return;
                }
                Write(Stamp(_clock()) + "  " + text);
                FlushSoon();
            }
        }

        /// <summary>Logs an error its FIRST time, and quietly counts it from then on.</summary>
        public ErrorRecord Error(string kind, string message, string stackTrace,
            Blame? forced = null, string forcedDetail = null)
        {
            lock (_lock)
            {
                if (_writer == null || Ended)
                {
                    return null;
                }

                DateTime now = _clock();
                string firstLine = FirstLine(message);
                List<string> frames = ErrorClassifier.Frames(stackTrace).Take(MaxFrames).ToList();
                // The message is always part of the key: the frames can coincide across different
                // exceptions raised at the same point, and two different facts must not merge.
                string key = kind + "|" + firstLine + "|" + string.Join("|", frames.Take(4));
                bool isNew = !_errors.TryGetValue(key, out ErrorRecord record);
                if (isNew)
                {
                    // Past MaxDistinctErrors, new kinds are only counted in _skipped and get null
                    // back. Already-known errors keep counting.
                    if (_errors.Count >= MaxDistinctErrors)
                    {
                        _skipped++;
                        return null;
                    }
                    Classification classification = _classifier.Classify(stackTrace);
                    if (forced.HasValue)
                    {
                        // A forced blame replaces the classifier's blame. The detail falls back to
                        // its Where, and Where is kept.
                        classification = new Classification(forced.Value,
                            forcedDetail ?? classification.Where, classification.Where);
                    }
                    // This is numbered before insertion, so numbers run 1, 2, 3... in order of
                    // first sighting and match the "#n" references in verdicts.
                    record = new ErrorRecord
                    {
                        Number = _errors.Count + 1,
                        Kind = kind,
                        Message = Truncate(firstLine, 400),
                        Frames = frames,
                        Class = classification,
                        First = now,
                    };
                    _errors[key] = record;
                }
                record.Count++;
                record.Last = now;
                record.Recent.Add(now);
                if (record.Recent.Count > 5)
                {
                    record.Recent.RemoveAt(0);
                }

                if (isNew)
                {
                    Write(Stamp(now) + "  ERROR #" + record.Number + " [" + Label(record) + "] " + kind + ": "
                          + record.Message);
                    foreach (string frame in frames)
                    {
                        Write("              at " + frame);
                    }
                    if (record.Class.Blame != Blame.None && record.Class.Detail.Length > 0)
                    {
                        Write("              -> " + Explain(record));
                    }
                    Flush();
                    WriteSnapshot();
                }
                else if (record.Count <= LoggedOccurrences)
                {
                    Write(Stamp(now) + "  ERROR #" + record.Number + " again (x" + record.Count + ")");
                    FlushSoon();
                    _snapshotDue = true;
                }
                else
                {
                    _snapshotDue = true;
                }
                return record;
            }
        }

        /// <summary>Records a game incident with its verdict and returns the verdict's text, so
        /// the caller can act on it.</summary>
        public string Incident(string title, string details, DateTime? since = null, Verdict? given = null)
        {
            lock (_lock)
            {
                DateTime now = _clock();
                // With a start given, the window opens 10 s before it to catch errors that led up
                // to it. Example: since 12:00:30 gives from 12:00:20. Without a start it covers
                // the last 60 s.
                DateTime from = since.HasValue ? since.Value - TimeSpan.FromSeconds(10) : now - IncidentWindow;
                // The incident is recorded even after the report has closed, so Summary and
                // OpenIncidents still see it. The caller then gets "".
                _incidents.Add(new IncidentEntry { Time = now, Title = title, From = from, Given = given });
                if (_writer == null || Ended)
                {
                    return "";
                }
                Verdict verdict = given ?? VerdictFor(from, now);
                Write("");
                // IncidentMark + title is what FinishPrevious counts for StuckTitle. Keep this
                // exact form.
                Write(Stamp(now) + "  " + IncidentMark + title);
                // Each line of the details gets its own indented line.
                foreach (string line in (details ?? "").TrimEnd().Split('\n'))
                {
                    Write("              " + line.TrimEnd());
                }
                Write("              VERDICT (" + title + "): " + verdict.Text);
                Write("");
                Flush();
                WriteSnapshot();
                return verdict.Text;
            }
        }

        /// <summary>Called on a timer: refreshes the summary when it is due and flushes the file,
        /// so the report survives a hard crash.</summary>
        public void Tick()
        {
            lock (_lock)
            {
                if (_writer == null || Ended)
                {
                    return;
                }
                DateTime now = _clock();
                // && binds tighter than ||, so this reads as "due and more than 2 s since the last
                // snapshot, or more than 30 s since the last one either way". Repeated errors
                // therefore refresh the summary at most every 2 s.
                if (_snapshotDue && now - _lastSnapshot > TimeSpan.FromSeconds(2)
                    || now - _lastSnapshot > TimeSpan.FromSeconds(30))
                {
                    WriteSnapshot();
                }
                if (now - _lastFlush > TimeSpan.FromSeconds(2))
                {
                    Flush();
                }
            }
        }

        /// <summary>
        /// Marks an incident as over on its own - the black screen ended after all - so the
        /// summary says it resolved itself.
        /// </summary>
        public void Resolve(string title, string how)
        {
            lock (_lock)
            {
                // This resolves the newest open incident with that title. Older open ones with the
                // same title stay open.
                IncidentEntry incident = _incidents.LastOrDefault(i => i.Title == title && i.Resolved == null);
                if (incident == null)
                {
                    return;
                }
                incident.Resolved = how;
                if (_writer == null || Ended)
                {
                    return;
                }
                // The text "INCIDENT RESOLVED (<title>): " must stay in step with ResolvedMark +
                // StuckTitle as counted in FinishPrevious.
                Write(Stamp(_clock()) + "  " + ResolvedMark + title + "): " + how);
                Flush();
                WriteSnapshot();
            }
        }

        public int OpenIncidents
        {
            get
            {
                lock (_lock)
                {
                    return _incidents.Count(i => i.Resolved == null);
                }
            }
        }

        public Verdict VerdictFor(DateTime from, DateTime to)
        {
            lock (_lock)
            {
                // Errors that were caught do not count towards the verdict.
                return Judge(_errors.Values.Where(e => !e.Caught && e.HappenedBetween(from, to)).ToList());
            }
        }

        public static Verdict Judge(IReadOnlyCollection<ErrorRecord> errors)
        {
            if (errors.Count == 0)
            {
                return new Verdict(null, "NO ERROR right before it. Nothing points at a mod; the "
                    + "game may still be loading, or it waits for something that never came (a game "
                    + "bug without an error message, a slow disk, the PC).");
            }
            // This relies on Blame's numeric order putting the most telling kind highest. Within
            // one kind the earliest first sighting is named.
            ErrorRecord first = errors.OrderByDescending(e => e.Class.Blame).ThenBy(e => e.First).First();
            int gameOnly = errors.Count(e => e.Class.Blame == Blame.Game);
            string distinct = errors.Count > 1
                ? " (" + errors.Count + " distinct errors right before it, " + gameOnly + " only in game code)"
                : "";
            switch (first.Class.Blame)
            {
                case Blame.Mod:
                    return new Verdict(Blame.Mod,
                        "LIKELY SKULINSIGHT: its own code is in error #" + first.Number
                        + " (" + first.Class.Detail + ")" + distinct + ".");
                case Blame.Hooked:
                    // Deliberately NOT "SkulInsight broke the game": the throw went through a
                    // method it hooks, but its own code is not on the stack.
                    return new Verdict(Blame.Hooked,
                        "POSSIBLY SKULINSIGHT: error #" + first.Number + " passed through "
                        + first.Class.Detail + ", a game method SkulInsight hooks into; SkulInsight's "
                        + "own code is not in it" + distinct + ".");
                case Blame.OtherMod:
                    return new Verdict(Blame.OtherMod,
                        "LIKELY ANOTHER MOD: error #" + first.Number + " is in " + first.Class.Detail + distinct + ".");
                default:
                    return new Verdict(Blame.Game,
                        "LIKELY THE GAME ITSELF: the errors right before it are only in the game's own code"
                        + " (first: #" + first.Number + ", " + (first.Class.Where.Length > 0
                        ? "at " + first.Class.Where : first.Message) + "); no mod code is in them" + distinct + ".");
            }
        }

        /// <summary>
        /// Everything learned this run, in a few screens: the incidents with their verdicts, and
        /// the distinct errors grouped by whose code they were in. Rebuilt in place while the
        /// game runs, so a player who kills it still has an answer for SkulInsight's author.
        /// </summary>
        public string Summary(DateTime now, bool ended)
        {
            lock (_lock)
            {
                var sb = new StringBuilder();
                sb.AppendLine("=== Verdict ===");
                // "No freeze" is only claimed at a normal end. A live snapshot may still gain
                // incidents.
                if (_incidents.Count == 0 && ended)
                {
                    sb.AppendLine("No freeze was noticed in this session.");
                }
                foreach (IncidentEntry incident in _incidents)
                {
                    sb.AppendLine(incident.Resolved != null
                        ? "Resolved by itself (" + incident.Title + ", " + Stamp(incident.Time) + "): " + incident.Resolved
                        : "VERDICT (" + incident.Title + ", " + Stamp(incident.Time) + "): "
                            + (incident.Given ?? VerdictFor(incident.From, incident.Time)).Text);
                }
                // An open incident whose verdict came from the caller is the best guess for a
                // crash that follows. Otherwise the last minute's errors are judged.
                IncidentEntry unresolved = _incidents.LastOrDefault(i => i.Resolved == null && i.Given != null);
                if (!ended && unresolved != null)
                {
                    sb.AppendLine("VERDICT (if the game ends here without its normal end: "
                        + unresolved.Title + " at " + Stamp(unresolved.Time) + "): "
                        + unresolved.Given.Value.Text);
                }
                else if (!ended)
                {
                    sb.AppendLine("VERDICT (the last minute, if the game ends here without its normal end): "
                        + VerdictFor(now - IncidentWindow, now).Text);
                }

                List<ErrorRecord> errors = _errors.Values.ToList();
                sb.AppendLine();
                sb.AppendLine("Errors this session: " + errors.Count + " distinct, "
                    + errors.Sum(e => e.Count) + " in all"
                    + (_skipped > 0 ? " (" + _skipped + " more distinct ones not kept)" : "") + ".");
                foreach (Blame blame in new[] { Blame.Mod, Blame.Hooked, Blame.OtherMod, Blame.Game })
                {
                    List<ErrorRecord> group = errors.Where(e => e.Class.Blame == blame).ToList();
                    if (group.Count > 0)
                    {
                        sb.AppendLine("  " + Heading(blame) + ": " + group.Count + " distinct, "
                            + group.Sum(e => e.Count) + " in all"
                            + (blame == Blame.Mod && group.Any(e => e.Caught)
                                ? " (" + group.Count(e => e.Caught)
                                  + " caught: the game went on without that feature)" : ""));
                    }
                }

                if (errors.Count > 0)
                {
                    sb.AppendLine();
                    sb.AppendLine("=== Errors (most important first) ===");
                    foreach (ErrorRecord record in errors
                        .OrderByDescending(e => e.Class.Blame).ThenBy(e => e.Caught).ThenBy(e => e.Number))
                    {
                        sb.AppendLine("#" + record.Number + " [" + Label(record) + "] x" + record.Count
                            + "  first " + Stamp(record.First) + "  last " + Stamp(record.Last));
                        sb.AppendLine("    " + record.Kind + ": " + record.Message);
                        sb.AppendLine("    where: " + record.Class.Where);
                        if (record.Class.Blame != Blame.None)
                        {
                            sb.AppendLine("    " + Explain(record));
                        }
                    }
                }

                string performance = null;
                try
                {
                    // A failing performance summary must not stop the summary from being written.
                    performance = PerformanceSummary?.Invoke();
                }
                catch (Exception)
                {
                    // Observability only.
                }
                if (!string.IsNullOrEmpty(performance))
                {
                    sb.AppendLine().Append(performance.TrimEnd()).AppendLine();
                }

                if (!ended)
                {
                    sb.AppendLine().AppendLine("(snapshot " + Stamp(now) + ")");
                }
                return sb.ToString();
            }
        }

        private static string Heading(Blame blame)
        {
            switch (blame)
            {
                case Blame.Mod: return "SkulInsight's own code";
                case Blame.Hooked: return "game code SkulInsight hooks into";
                case Blame.OtherMod: return "other mods";
                default: return "game code only";
            }
        }

        private static string Label(ErrorRecord e)
        {
            switch (e.Class.Blame)
            {
                case Blame.Mod: return e.Caught ? "MOD, caught" : "MOD";
                // Not "SkulInsight": a hooked method on the stack is no proof; see the VERDICT
                // wording in Judge.
                case Blame.Hooked: return "HOOKED";
                case Blame.OtherMod: return "OTHER MOD";
                default: return "GAME";
            }
        }

        private static string Explain(ErrorRecord e)
        {
            switch (e.Class.Blame)
            {
                case Blame.Mod:
                    return (e.Caught ? "SkulInsight caught this in its own code (" : "SkulInsight's code: ")
                        + e.Class.Detail + (e.Caught
                            ? "); the game went on without that feature." : "");
                case Blame.Hooked:
                    return "passed through " + e.Class.Detail
                        + ", a game method SkulInsight hooks into (its own code is not in the trace)";
                case Blame.OtherMod:
                    return "another mod: " + e.Class.Detail;
                default:
                    return "";
            }
        }

        /// <summary>The most recently started report file, if any.</summary>
        public static string NewestReport(string folder)
        {
            if (!Directory.Exists(folder))
            {
                return null;
            }
            // The file name starts with a fixed-width yyyy-MM-dd_HH-mm-ss stamp, so ordinal name
            // order is start order. Summary files share the folder and are left out.
            return new DirectoryInfo(folder).GetFiles("*.txt")
                .Where(f => !f.Name.EndsWith(".summary.txt", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(f => f.Name, StringComparer.Ordinal)
                .FirstOrDefault()?.FullName;
        }

        public sealed class Previous
        {
            public string FilePath;
            public string Verdict = "";
            public bool EndedUnexpectedly;
            public int StuckIncidents;
        }

        /// <summary>
        /// Completes an unfinished report from an earlier run: adds the snapshot that was already
        /// saved and, when there is one, the game's own crash report (from a crash that took the
        /// whole game down). Returns what was found, or null when there is nothing to report.
        ///
        /// A report that ended with its own end marker is left alone; unresolved "stuck on the
        /// black screen" incidents are counted so the main menu can remind the player to tell us
        /// if it happens again.
        /// </summary>
        public static Previous FinishPrevious(string reportPath, DateTime now,
            ErrorClassifier classifier = null, Func<DateTime, SessionReport.Extras> extra = null)
        {
            if (string.IsNullOrEmpty(reportPath) || !File.Exists(reportPath))
            {
                return null;
            }
            var file = new FileInfo(reportPath);
            string text = File.ReadAllText(file.FullName);

            var found = new Previous
            {
                FilePath = file.FullName,
                StuckIncidents = Math.Max(0,
                    CountOf(text, IncidentMark + StuckTitle) - CountOf(text, ResolvedMark + StuckTitle)),
            };
            // Either marker means the report was already finished. The heading appended below
            // begins with UnexpectedMarker, so a second call on the same file leaves it alone.
            if (text.Contains(EndMarker) || text.Contains(UnexpectedMarker))
            {
                found.Verdict = LastVerdict(text);
                return found;
            }

            found.EndedUnexpectedly = true;
            string snapshotPath = SnapshotPath(file.FullName);
            string snapshot = File.Exists(snapshotPath) ? File.ReadAllText(snapshotPath) : "(no summary was saved)";
            // StartOf reads only the first 19 characters, so "_2" names still parse. Otherwise the
            // file's creation time is used.
            DateTime start = StartOf(file.Name) ?? file.CreationTime;
            var sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine("=== Session ended unexpectedly (found at the next start, " + now.ToString(
                "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + ") ===");
            // The extras provider gets the start time, so it can look for a crash report from that
            // run.
            Extras extras = extra != null ? extra(start) : null;
            Verdict? crash = extras?.CrashStack != null
                ? JudgeCrash(classifier ?? new ErrorClassifier(""), extras.CrashStack) : (Verdict?)null;
            sb.AppendLine(crash != null
                ? "The game crashed (Unity wrote a crash report; its stack is below)."
                : "The game closed without its normal end: a crash without a crash report, a freeze "
                  + "that was force-closed, or the process was killed.");
            sb.AppendLine("Last file write: " + file.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss",
                CultureInfo.InvariantCulture) + ".");
            if (crash != null)
            {
                sb.AppendLine("VERDICT (the crash, from its stack): " + crash.Value.Text);
            }
            sb.AppendLine();
            sb.Append(snapshot.TrimEnd()).AppendLine();
            // Whatever else the previous run left behind, such as the game's own log.
            foreach ((string name, string body) in extras?.Sections ?? new List<(string, string)>())
            {
                sb.AppendLine();
                sb.AppendLine("=== " + name + " ===");
                sb.AppendLine((body ?? "").TrimEnd());
            }
            File.AppendAllText(file.FullName, sb.ToString(), new UTF8Encoding(false));
            // The snapshot has now been copied into the report, so it is removed.
            TryDelete(snapshotPath);
            // Without a crash stack, the verdict is the last VERDICT line of the saved snapshot,
            // or "" when none was saved.
            found.Verdict = crash?.Text ?? LastVerdict(snapshot);
            return found;
        }

        /// <summary>A crash's stack, judged like any other stack - "LIKELY THE GAME OR THE PC"
        /// when only native code is on it.</summary>
        public static Verdict JudgeCrash(ErrorClassifier classifier, string stack)
        {
            var managed = new List<string>();
            string module = null;
            foreach (string raw in (stack ?? "").Split('\n'))
            {
                string line = raw.Trim();
                // Only managed frames are classified. A stack made of native frames alone ends in
                // the "GAME OR THE PC" verdict below.
                int mono = line.IndexOf("(Mono JIT Code)", StringComparison.Ordinal);
                if (mono >= 0)
                {
                    // "(Mono JIT Code) [Assembly-CSharp] Namespace.Type:Method ()" - the most
                    // informative line in a native crash: the managed frame that handed off.
                    managed.Add(line.Substring(mono + "(Mono JIT Code)".Length).Trim());
                    continue;
                }
                int open = line.IndexOf(" (", StringComparison.Ordinal);
                int close = open < 0 ? -1 : line.IndexOf(')', open);
                // The module is the text between the first " (" and ")" of the first native
                // "0x..." line. For example, "0x1234 (SomeModule) fn" gives "SomeModule".
                if (module == null && line.StartsWith("0x", StringComparison.Ordinal) && close > open)
                {
                    module = line.Substring(open + 2, close - open - 2);
                }
            }
            // With no managed frame, the classifier is never called.
            if (managed.Count == 0)
            {
                return new Verdict(Blame.Game, "LIKELY THE GAME OR THE PC: the crash is in native code ("
                    + (module ?? "unknown module") + "); no game script and no mod code is on its stack.");
            }
            Classification classification = classifier.Classify(string.Join("\n", managed));
            switch (classification.Blame)
            {
                case Blame.Mod:
                    return new Verdict(Blame.Mod, "LIKELY SKULINSIGHT: its own code is on the crash's "
                        + "stack (" + classification.Detail + ").");
                case Blame.Hooked:
                    return new Verdict(Blame.Hooked, "POSSIBLY SKULINSIGHT: the crash's stack goes through "
                        + classification.Detail + ", a game method SkulInsight hooks into; SkulInsight's "
                        + "own code is not on it.");
                case Blame.OtherMod:
                    return new Verdict(Blame.OtherMod, "LIKELY ANOTHER MOD: " + classification.Detail
                        + " is on the crash's stack.");
                default:
                    return new Verdict(Blame.Game, "LIKELY THE GAME ITSELF: only the game's own code is on "
                        + "the crash's stack (first: " + classification.Where + ").");
            }
        }

        /// <summary>
        /// The exception and crash lines of the game's own log and its last lines, without the
        /// module table, plus the native stack trace when the log holds one.
        /// </summary>
        public static (string game, string trace) ReadUnityLog(IReadOnlyList<string> lines)
        {
            bool Module(string s) =>
                s.Contains("SymType:") || s.StartsWith("SymInit:", StringComparison.Ordinal)
                || s.StartsWith("OS-Version:", StringComparison.Ordinal);
            var keep = new HashSet<int>();
            int traceStart = -1, traceEnd = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                string l = lines[i];
                if (l.Contains("Exception"))
                {
                    // Name, message and at-lines together: the lines after the exception's type
                    // hold its message and stack.
                    for (int j = i; j < System.Math.Min(lines.Count, i + 8); j++)
                    {
                        keep.Add(j);
                    }
                }
                // The managed crash summary Unity writes.
                if (l.StartsWith("Crash!!!", StringComparison.Ordinal))
                {
                    keep.Add(i);
                }
                if (traceStart < 0 && l.Contains("OUTPUTTING STACK TRACE"))
                {
                    traceStart = i;
                }
                if (traceStart >= 0 && traceEnd < 0 && l.Contains("END OF STACKTRACE"))
                {
                    traceEnd = i;
                }
            }
            string trace = null;
            if (traceStart >= 0)
            {
                // Without an end line, the trace is cut to 80 lines after its start.
                int end = traceEnd >= 0 ? traceEnd : System.Math.Min(lines.Count - 1, traceStart + 80);
                for (int i = traceStart; i <= end; i++)
                {
                    keep.Add(i);
                }
                trace = string.Join("\n", lines.Skip(traceStart + 1).Take(System.Math.Max(0, end - traceStart - 1)));
            }
            // The last lines of the log, without the module table.
            int tail = 0;
            // The last 40 lines that are not module-table lines are kept, however far back they
            // reach.
            for (int i = lines.Count - 1; i >= 0 && tail < 40; i--)
            {
                if (!Module(lines[i]))
                {
                    keep.Add(i);
                    tail++;
                }
            }
            var sb = new StringBuilder();
            int kept = 0;
            // Starting at -2 means the first kept line never counts as following a previous one.
            // "..." then marks every gap in the kept line numbers.
            int last = -2;
            foreach (int i in keep.OrderBy(k => k))
            {
                // Module-table lines are dropped even inside exception windows, and the output
                // stops at 1500 lines.
                if (Module(lines[i]) || kept >= 1500)
                {
                    continue;
                }
                if (i != last + 1 && kept > 0)
                {
                    sb.AppendLine("...");
                }
                sb.AppendLine(lines[i]);
                last = i;
                kept++;
            }
            return (sb.ToString(), trace);
        }

        public static DateTime? StartOf(string fileName)
        {
            string stem = Path.GetFileNameWithoutExtension(fileName);
            return stem.Length >= 19 && DateTime.TryParseExact(stem.Substring(0, 19), "yyyy-MM-dd_HH-mm-ss",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime start) ? start : (DateTime?)null;
        }

        /// <summary>The blame verdict last written in a report's text, or "".</summary>
        public static string LastVerdict(string text)
        {
            string verdict = "";
            foreach (string raw in (text ?? "").Split('\n'))
            {
                string line = raw.Trim();
                if (line.StartsWith("VERDICT (", StringComparison.Ordinal))
                {
                    int colon = line.IndexOf("): ", StringComparison.Ordinal);
                    if (colon >= 0)
                    {
                        // The last VERDICT line in the text wins. The text is taken after the
                        // first "): ", so a title containing "): " would shift it.
                        verdict = line.Substring(colon + 3).Trim();
                    }
                }
            }
            return verdict;
        }

        /// <summary>The Blame a verdict sentence points at, for the menu's reminder.</summary>
        public static Blame? BlameOf(string verdict)
        {
            // The order matters: "NO ERROR" yields null, the two SKULINSIGHT wordings are told
            // apart, and any other verdict, including "THE GAME OR THE PC", falls to Game.
            if (string.IsNullOrEmpty(verdict) || verdict.Contains("NO ERROR"))
            {
                return null;
            }
            if (verdict.Contains("LIKELY SKULINSIGHT"))
            {
                return Blame.Mod;
            }
            if (verdict.Contains("POSSIBLY SKULINSIGHT"))
            {
                return Blame.Hooked;
            }
            return verdict.Contains("ANOTHER MOD") ? Blame.OtherMod : Blame.Game;
        }

        // ----- internals ----------------------------------------------------

        private static void Prune(string folder, int keep)
        {
            foreach (FileInfo old in new DirectoryInfo(folder).GetFiles("*.txt")
                .Where(f => !f.Name.EndsWith(".summary.txt", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(f => f.Name, StringComparer.Ordinal).ToList().Skip(Math.Max(0, keep)))
            {
                TryDelete(old.FullName);
                TryDelete(SnapshotPath(old.FullName));
            }
        }

        private void WriteSnapshot()
        {
            // The times are set before the write, so a failing write is not retried until the next
            // interval.
            _lastSnapshot = _clock();
            _snapshotDue = false;
            try
            {
                string path = SnapshotPath(FilePath);
                string tmp = path + ".tmp";
                // The summary is written to a temporary file and then moved into place, so the
                // summary path never holds a half-written text.
                File.WriteAllText(tmp, Summary(_lastSnapshot, false), new UTF8Encoding(false));
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                File.Move(tmp, path);
            }
            catch (Exception)
            {
                // Observability only.
            }
        }

        public void Save()
        {
            lock (_lock)
            {
                if (_writer == null || Ended)
                {
                    return;
                }
                Flush();
                WriteSnapshot();
            }
        }

        public void End()
        {
            lock (_lock)
            {
                if (_writer == null || Ended)
                {
                    return;
                }
                // Ended is set first so other calls stop. Write checks only _writer, so the
                // closing lines below still go out.
                Ended = true;
                DateTime now = _clock();
                Write("");
                Write("=== Session end (normal) " + now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " ===");
                Write("");
                // The end summary goes straight to the writer, bypassing Write. It is always
                // written whole, even past the size cap.
                _writer.Write(Summary(now, true));
                _writer.Flush();
                _writer.Dispose();
                _writer = null;
                TryDelete(SnapshotPath(FilePath));
            }
        }

        /// <summary>Closes the file without an end marker, so the next start reports this
        /// session as ended unexpectedly.</summary>
        internal void Abandon()
        {
            lock (_lock)
            {
                // Ended stays false. Later calls stop because _writer is null, and no end marker
                // is written.
                _writer?.Dispose();
                _writer = null;
            }
        }

        private void Write(string line)
        {
            if (_writer == null)
            {
                return;
            }
            // Past the size cap only incidents and section markers are still written.
            if (_written > MaxFileBytes && !line.Contains("INCIDENT") && !line.StartsWith("=", StringComparison.Ordinal))
            {
                return;
            }
            _writer.WriteLine(line);
            // This counts characters plus 2 for CRLF, not UTF-8 bytes, so the cap is approximate.
            // Non-ASCII text can push the file somewhat past MaxFileBytes.
            _written += line.Length + 2;
        }

        private void Flush()
        {
            _writer?.Flush();
            _lastFlush = _clock();
        }

        private void FlushSoon()
        {
            // This flushes at most once per 2 s. Tick flushes whatever is left pending.
            if (_clock() - _lastFlush > TimeSpan.FromSeconds(2))
            {
                Flush();
            }
        }

        /// <summary>"12:01:44 +0:00:24" - the time of day and the distance into the run.</summary>
        private string Stamp(DateTime time)
        {
            // The elapsed time is clamped at zero for a clock earlier than Started. Hours are not
            // wrapped: 25 h 5 m 3 s prints "+25:05:03".
            TimeSpan elapsed = time - Started;
            if (elapsed < TimeSpan.Zero)
            {
                elapsed = TimeSpan.Zero;
            }
            return string.Format("{0} +{1}:{2:00}:{3:00}",
                time.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
                (int)elapsed.TotalHours, elapsed.Minutes, elapsed.Seconds);
        }

        private static string FirstLine(string message)
        {
            string text = (message ?? "").Trim();
            int newline = text.IndexOf('\n');
            // Only the first line is kept. Trimming also drops a trailing '\r'.
            return (newline >= 0 ? text.Substring(0, newline) : text).Trim();
        }

        private static string Truncate(string s, int max)
        {
            // The "..." makes the result up to max + 3 characters long.
            return s.Length > max ? s.Substring(0, max) + "..." : s;
        }

        private static int CountOf(string text, string what)
        {
            int count = 0;
            for (int at = text.IndexOf(what, StringComparison.Ordinal); at >= 0;
                at = text.IndexOf(what, at + what.Length, StringComparison.Ordinal))
            {
                count++;
            }
            return count;
        }

        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception)
            {
                // Observability only.
            }
        }
    }
}
