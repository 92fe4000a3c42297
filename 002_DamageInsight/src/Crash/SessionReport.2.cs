using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace DamageInsight.Crash
{
    /// <summary>
    ///     The session file: one text file per started game, written while the game is running and flushed
    ///     regularly, so that the latest state reaches the disk even when the game never exits normally.
    ///     It collects timeline events, errors with their full stack trace (classified by whose code is in
    ///     them) and incidents, each incident with a verdict. A summary snapshot is kept beside the file.
    ///     The diagnostics a mod wants attached to a session that died are handed in at the next start
    ///     through the <c>extra</c> callback of <see cref="FinishPrevious"/>, as an <see cref="Extras"/>.
    /// </summary>
    public sealed class SessionReport
    {
        private const string IncidentMark = "!!! INCIDENT: ";
        private const string ResolvedMark = "INCIDENT RESOLVED (";

        /// <summary>The start of the line written when a session ends normally.</summary>
        public const string EndMarker = "=== Session end";

        /// <summary>The incident title for a screen that stayed black; the unresolved ones are counted per session.</summary>
        public const string StuckTitle = "the screen stayed black";

        /// <summary>Appended when the next start finds a session file that has no end marker (the game crashed or was killed).</summary>
        public const string UnexpectedMarker = "=== Session ended unexpectedly";

        public const int KeepReports = 20;
        private const int MaxDistinctErrors = 300;
        private const int LoggedOccurrences = 3;
        private const long MaxFileBytes = 5 * 1024 * 1024;
        private const int MaxFrames = 30;
        public static readonly TimeSpan IncidentWindow = TimeSpan.FromSeconds(60);

        private readonly ErrorClassifier _classifier;
        private readonly Func<DateTime> _clock;
        private readonly object _lock = new object();
        private readonly Dictionary<string, ErrorRecord> _errors = new Dictionary<string, ErrorRecord>();
        private readonly List<IncidentEntry> _incidents = new List<IncidentEntry>();

        private StreamWriter _writer;
        private long _written;
        private DateTime _lastSnapshot = DateTime.MinValue;
        private DateTime _lastFlush = DateTime.MinValue;
        private bool _snapshotDue;
        private int _skipped;

        /// <summary>The folder the session files go into.</summary>
        public string Folder { get; }

        /// <summary>The session file's full path. Changes on <see cref="Open"/> when a file with the same name already existed.</summary>
        public string FilePath { get; private set; }

        public DateTime Started { get; }
        public bool Ended { get; private set; }

        /// <summary>The name of the file a session that started at this time gets: one per started game, so sorting by name finds the latest one.</summary>
        public static string FileName(DateTime start)
        {
            return start.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture) + ".txt";
        }

        public static string SnapshotPath(string reportPath)
        {
            return Path.ChangeExtension(reportPath, ".summary.txt");
        }

        public SessionReport(string folder, ErrorClassifier classifier, Func<DateTime> clock = null)
        {
            Folder = folder;
            _classifier = classifier;
            _clock = clock ?? (() => DateTime.Now);
            Started = _clock();
        }

        /// <summary>Creates the file and writes the header (game and mod facts: <paramref name="header"/> is a finished text without a line ending).</summary>
        public void Open(string header)
        {
            lock (_lock)
            {
                Directory.CreateDirectory(Folder);
                Prune(Folder, KeepReports - 1);
                var name = FileName(Started);
                FilePath = Path.Combine(Folder, name);
                var number = 2;

                while (File.Exists(FilePath))
                {
                    FilePath = Path.Combine(Folder, Path.GetFileNameWithoutExtension(name) + "_" + number + ".txt");
                    number++;
                }

                _writer = new StreamWriter(FilePath, false, new UTF8Encoding(false));
                Write("SkulInsight QoL session report (started " + Started.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + ")");
                Write("Send this file with a bug report. The verdict (whose code the errors were in) is at the end.");
                Write("");
                Write(header.TrimEnd());
                Write("");
                Write("--- Timeline ---");
                Flush();
                WriteSnapshot();
            }
        }

        /// <summary>One line of the timeline (something done or seen, not an error).</summary>
        public void Event(string text)
        {
            lock (_lock)
            {
                if (_writer == null || Ended) return;
                Write(Stamp(_clock()) + "  " + text);
                FlushSoon();
            }
        }

        /// <summary>
        ///     Registers an error with its full stack trace, classifies the trace and writes it down
        ///     (the first occurrence always fully with its trace, a few repeats as short lines).
        ///     <paramref name="forced"/> overrides the classification, with <paramref name="forcedDetail"/>
        ///     as its detail.
        /// </summary>
        public ErrorRecord Error(string kind, string message, string stackTrace, Blame? forced = null, string forcedDetail = null)
        {
            lock (_lock)
            {
                if (_writer == null || Ended) return null;
                var now = _clock();
                var first = FirstLine(message);
                var frames = ErrorClassifier.Frames(stackTrace).Take(MaxFrames).ToList();
                // The dedup key is the kind, the message's first line and the top four frames, so
                // the same error from a different call path counts as a new distinct error while
                // deeper differences fold into one record.
                var key = kind + "|" + first + "|" + string.Join("|", frames.Take(4));
                var repeated = _errors.TryGetValue(key, out var error);

                if (!repeated)
                {
                    // Past 300 distinct errors a new kind is only counted in _skipped and null is
                    // returned; repeats of errors already kept are still counted.
                    if (_errors.Count >= MaxDistinctErrors)
                    {
                        _skipped++;
                        return null;
                    }

                    var classification = _classifier.Classify(stackTrace);
                    // A forced blame keeps the classifier's Where, and its Detail falls back to
                    // that Where when no forcedDetail is given.
                    if (forced != null) classification = new Classification(forced.Value, forcedDetail ?? classification.Where, classification.Where);

                    error = new ErrorRecord
                    {
                        Number = _errors.Count + 1,
                        Kind = kind,
                        Message = Truncate(first, 400),
                        Frames = frames,
                        Class = classification,
                        First = now
                    };
                    _errors[key] = error;
                }

                error.Count++;
                error.Last = now;
                error.Recent.Add(now);
                // Recent holds at most the last five occurrence times; HappenedBetween can only
                // see those, together with First and Last.
                if (error.Recent.Count > 5) error.Recent.RemoveAt(0);

                if (!repeated)
                {
                    Write(Stamp(now) + "  ERROR #" + error.Number + " [" + Label(error) + "] " + kind + ": " + error.Message);
                    foreach (var frame in frames) Write("              at " + frame);
                    if (error.Class.Blame != Blame.Unknown && error.Class.Detail.Length > 0) Write("              -> " + Explain(error));
                    Flush();
                    WriteSnapshot();
                }
                else if (error.Count <= LoggedOccurrences)
                {
                    Write(Stamp(now) + "  ERROR #" + error.Number + " again (x" + error.Count + ")");
                    FlushSoon();
                    _snapshotDue = true;
                }
                else
                {
                    _snapshotDue = true;
                }

                return error;
            }
        }

        /// <summary>
        ///     A freeze or other incident, right where it happens in the timeline, with the verdict over
        ///     the errors just before it (from ten seconds before <paramref name="since"/>, or else the last minute).
        /// </summary>
        public string Incident(string title, string details, DateTime? since = null)
        {
            lock (_lock)
            {
                var now = _clock();
                // With a since time the window opens ten seconds before it, so errors that led up
                // to the freeze are included; for example since 12:00:30 judges from 12:00:20 up
                // to now.
                var from = since != null ? since.Value - TimeSpan.FromSeconds(10) : now - IncidentWindow;
                // The incident is recorded even when the writer is closed or the session ended, so
                // OpenIncidents and later summaries still see it.
                _incidents.Add(new IncidentEntry { Time = now, Title = title, From = from });
                if (_writer == null || Ended) return "";
                var verdict = VerdictFor(from, now);
                Write("");
                Write(Stamp(now) + "  " + IncidentMark + title);
                foreach (var line in (details ?? "").TrimEnd().Split('\n')) Write("              " + line.TrimEnd());
                Write("              VERDICT (" + title + "): " + verdict.Text);
                Write("");
                Flush();
                WriteSnapshot();
                return verdict.Text;
            }
        }

        /// <summary>
        ///     Keeps the disk file current and the snapshot fresh: the snapshot is rewritten when one is due
        ///     (at most every two seconds) and at least every 30 seconds, the file is flushed every two seconds.
        /// </summary>
        public void Tick()
        {
            lock (_lock)
            {
                if (_writer == null || Ended) return;
                var now = _clock();
                // A due snapshot waits until two seconds have passed since the last one, which
                // caps rewrites at one per two seconds during error bursts; without anything due
                // it is still refreshed every 30 seconds.
                if ((_snapshotDue && now - _lastSnapshot > TimeSpan.FromSeconds(2)) || now - _lastSnapshot > TimeSpan.FromSeconds(30)) WriteSnapshot();
                if (now - _lastFlush > TimeSpan.FromSeconds(2)) Flush();
            }
        }

        /// <summary>Flushes the file and rewrites the snapshot right away.</summary>
        public void Save()
        {
            lock (_lock)
            {
                if (_writer == null || Ended) return;
                Flush();
                WriteSnapshot();
            }
        }

        /// <summary>The game is going down normally: the file becomes a finished report (the verdict and the final summary at the end, the snapshot is not needed any more).</summary>
        public void End()
        {
            lock (_lock)
            {
                if (_writer == null || Ended) return;
                // Ended is set before the closing lines so that any later Event, Error or Tick
                // returns at once instead of writing after the summary.
                Ended = true;
                var now = _clock();
                Write("");
                Write("=== Session end (normal) " + now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " ===");
                Write("");
                // The summary goes straight to the writer, bypassing Write, so the 5 MB cap never
                // cuts the final verdict.
                _writer.Write(Summary(now, true));
                _writer.Flush();
                _writer.Dispose();
                _writer = null;
                // With the end marker in the file, the snapshot is no longer needed at the next
                // start; deleting it also keeps the folder to one file per finished session.
                TryDelete(SnapshotPath(FilePath));
            }
        }

        /// <summary>Closes the writer without the end marker or the final summary (a session that ends here looks exactly like one that ended unexpectedly).</summary>
        internal void Abandon()
        {
            lock (_lock)
            {
                _writer?.Dispose();
                _writer = null;
            }
        }

        /// <summary>An incident recovered by itself: the last open incident with this title gets a resolved line, so the verdict no longer counts it.</summary>
        public void Resolve(string title, string how)
        {
            lock (_lock)
            {
                // Only the most recent open incident with this title is resolved; earlier open
                // ones with the same title stay counted.
                var incident = _incidents.LastOrDefault(i => i.Title == title && i.Resolved == null);
                if (incident == null) return;
                incident.Resolved = how;
                if (_writer == null || Ended) return;
                Write(Stamp(_clock()) + "  " + ResolvedMark + title + "): " + how);
                Flush();
                WriteSnapshot();
            }
        }

        /// <summary>How many incidents of this session have not recovered by themselves.</summary>
        public int OpenIncidents
        {
            get
            {
                lock (_lock) return _incidents.Count(i => i.Resolved == null);
            }
        }

        public Verdict VerdictFor(DateTime from, DateTime to)
        {
            // Errors marked Caught are left out, since the game went on without that feature and
            // they cannot explain a freeze.
            lock (_lock) return Judge(_errors.Values.Where(e => !e.Caught && e.HappenedBetween(from, to)).ToList());
        }

        /// <summary>The verdict for a set of errors: the error with the heaviest blame (the earliest of them) decides.</summary>
        public static Verdict Judge(IReadOnlyCollection<ErrorRecord> errors)
        {
            if (errors.Count == 0)
                return new Verdict(null, "NO ERROR right before it. Nothing points at a mod; the game may still be loading, or it waits for something that never came (a game bug without an error message, a slow disk, the PC).");

            // Blame's enum order decides: the highest value wins, and among equals the earliest
            // first occurrence is named.
            var culprit = errors.OrderByDescending(e => e.Class.Blame).ThenBy(e => e.First).First();
            var game = errors.Count(e => e.Class.Blame == Blame.Game);
            var note = errors.Count > 1 ? " (" + errors.Count + " distinct errors right before it, " + game + " only in game code)" : "";

            switch (culprit.Class.Blame)
            {
                case Blame.Mod:
                    return new Verdict(Blame.Mod, "LIKELY SKULINSIGHT: its own code is in error #" + culprit.Number + " (" + culprit.Class.Detail + ")" + note + ".");
                case Blame.Hooked:
                    return new Verdict(Blame.Hooked, "POSSIBLY SKULINSIGHT: error #" + culprit.Number + " passed through " + culprit.Class.Detail + ", a game method SkulInsight hooks into; SkulInsight's own code is not in it" + note + ".");
                case Blame.OtherMod:
                    return new Verdict(Blame.OtherMod, "LIKELY ANOTHER MOD: error #" + culprit.Number + " is in " + culprit.Class.Detail + note + ".");
                default:
                    return new Verdict(Blame.Game, "LIKELY THE GAME ITSELF: the errors right before it are only in the game's own code " +
                        "(first: #" + culprit.Number + ", " + (culprit.Class.Where.Length > 0 ? "at " + culprit.Class.Where : culprit.Message) + "); no mod code is in them" + note + ".");
            }
        }

        /// <summary>The whole session so far as a text: the verdict first, then every error. The snapshot file contains exactly this.</summary>
        public string Summary(DateTime now, bool ended)
        {
            lock (_lock)
            {
                var text = new StringBuilder();
                text.AppendLine("=== Verdict ===");
                if (_incidents.Count == 0 && ended) text.AppendLine("No freeze was noticed in this session.");

                foreach (var incident in _incidents)
                    text.AppendLine(incident.Resolved == null
                        ? "VERDICT (" + incident.Title + ", " + Stamp(incident.Time) + "): " + VerdictFor(incident.From, incident.Time).Text
                        : "Resolved by itself (" + incident.Title + ", " + Stamp(incident.Time) + "): " + incident.Resolved);
                // While the session runs, the snapshot carries a verdict for the last minute, so
                // that a session that dies without an incident still has one to read at the next
                // start.
                if (!ended) text.AppendLine("VERDICT (the last minute, if the game ends here without its normal end): " + VerdictFor(now - IncidentWindow, now).Text);

                var all = _errors.Values.ToList();
                text.AppendLine();
                text.AppendLine("Errors this session: " + all.Count + " distinct, " + all.Sum(e => e.Count) + " in all" + (_skipped > 0 ? " (" + _skipped + " more distinct ones not kept)" : "") + ".");
                foreach (var blame in new[] { Blame.Mod, Blame.Hooked, Blame.OtherMod, Blame.Game })
                {
                    var group = all.Where(e => e.Class.Blame == blame).ToList();
                    if (group.Count > 0) text.AppendLine("  " + Heading(blame) + ": " + group.Count + " distinct, " + group.Sum(e => e.Count) + " in all" + (blame == Blame.Mod && group.Any(e => e.Caught) ? " (" + group.Count(e => e.Caught) + " caught: the game went on without that feature)" : ""));
                }

                if (all.Count > 0)
                {
                    text.AppendLine();
                    text.AppendLine("=== Errors (most important first) ===");
                    // Ordered by blame (highest first), uncaught before caught, then by number, so
                    // the most likely culprits head the list.
                    foreach (var e in all.OrderByDescending(e => e.Class.Blame).ThenBy(e => e.Caught).ThenBy(e => e.Number))
                    {
                        text.AppendLine("#" + e.Number + " [" + Label(e) + "] x" + e.Count + "  first " + Stamp(e.First) + "  last " + Stamp(e.Last));
                        text.AppendLine("    " + e.Kind + ": " + e.Message);
                        text.AppendLine("    where: " + e.Class.Where);
                        if (e.Class.Blame != Blame.Unknown) text.AppendLine("    " + Explain(e));
                    }
                }

                if (!ended) text.AppendLine().AppendLine("(snapshot " + Stamp(now) + ")");
                return text.ToString();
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
                case Blame.Hooked: return "HOOKED";
                case Blame.OtherMod: return "OTHER MOD";
                default: return "GAME";
            }
        }

        private static string Explain(ErrorRecord e)
        {
            switch (e.Class.Blame)
            {
                case Blame.Mod: return e.Caught ? "SkulInsight caught this in its own code (" + e.Class.Detail + "); the game went on without that feature." : "SkulInsight's code: " + e.Class.Detail;
                case Blame.Hooked: return "passed through " + e.Class.Detail + ", a game method SkulInsight hooks into (its own code is not in the trace)";
                case Blame.OtherMod: return "another mod: " + e.Class.Detail;
                default: return "";
            }
        }

        /// <summary>The latest session file in the folder (snapshots left out).</summary>
        public static string NewestReport(string folder)
        {
            if (!Directory.Exists(folder)) return null;
            // Names start with the sortable start time, so the ordinal-greatest name is the latest
            // session; snapshot files share the .txt extension and are excluded by name.
            return new DirectoryInfo(folder).GetFiles("*.txt")
                .Where(f => !f.Name.EndsWith(".summary.txt", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(f => f.Name, StringComparer.Ordinal)
                .FirstOrDefault()?.FullName;
        }

        /// <summary>
        ///     The session before this one, called when the game starts again: counts its stuck-black incidents that
        ///     never resolved and reads its verdict. A session file without an end marker gets a footer: how it ended,
        ///     the crash verdict when <paramref name="extra"/> (called with the session's start) hands in a crash
        ///     stack, the last saved snapshot and the extra sections, one per entry.
        /// </summary>
        public static Previous FinishPrevious(string reportPath, DateTime now, ErrorClassifier classifier = null, Func<DateTime, Extras> extra = null)
        {
            if (string.IsNullOrEmpty(reportPath) || !File.Exists(reportPath)) return null;
            var info = new FileInfo(reportPath);
            var text = File.ReadAllText(info.FullName);
            var previous = new Previous
            {
                FilePath = info.FullName,
                StuckIncidents = Math.Max(0, CountOf(text, IncidentMark + StuckTitle) - CountOf(text, ResolvedMark + StuckTitle))
            };
            // An end marker means a normal end, and the unexpected marker means this footer was
            // already written at an earlier start; either way the file is left as it is.
            if (text.Contains(EndMarker) || text.Contains(UnexpectedMarker))
            {
                previous.Verdict = LastVerdict(text);
                return previous;
            }

            previous.EndedUnexpectedly = true;
            var snapshot = SnapshotPath(info.FullName);
            var summary = File.Exists(snapshot) ? File.ReadAllText(snapshot) : "(no summary was saved)";
            // A file renamed with a _2 suffix still parses, because only the first 19 characters
            // of the stem are read; otherwise the file's creation time stands in.
            var start = StartOf(info.Name) ?? info.CreationTime;
            var footer = new StringBuilder();
            footer.AppendLine();
            footer.AppendLine("=== Session ended unexpectedly (found at the next start, " + now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + ") ===");
            var doc = extra != null ? extra(start) : null;
            // Without a classifier, a new ErrorClassifier with an empty argument is used for the
            // crash stack.
            var crash = doc?.CrashStack != null ? JudgeCrash(classifier ?? new ErrorClassifier(""), doc.CrashStack) : (Verdict?)null;

            footer.AppendLine(crash != null ? "The game crashed (Unity wrote a crash report; its stack is below)." : "The game closed without its normal end: a crash without a crash report, a freeze that was force-closed, or the process was killed.");
            footer.AppendLine("Last file write: " + info.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + ".");
            if (crash != null) footer.AppendLine("VERDICT (the crash, from its stack): " + crash.Value.Text);

            footer.AppendLine();
            footer.Append(summary.TrimEnd()).AppendLine();
            foreach (var (heading, body) in doc?.Sections ?? new List<(string, string)>())
            {
                footer.AppendLine();
                footer.AppendLine("=== " + heading + " ===");
                footer.AppendLine((body ?? "").TrimEnd());
            }

            // The footer is appended before the snapshot is deleted, so a failure while writing
            // leaves the snapshot for the next attempt.
            File.AppendAllText(info.FullName, footer.ToString(), new UTF8Encoding(false));
            TryDelete(snapshot);
            // A crash verdict takes precedence; otherwise the last VERDICT line of the saved
            // snapshot is used, which is the last-minute verdict when nothing later followed it.
            previous.Verdict = crash?.Text ?? LastVerdict(summary);
            return previous;
        }

        /// <summary>
        ///     What a crash's stack says about whose code it ran through: the "(Mono JIT Code)" frames are
        ///     classified; a stack without them crashed in native code, and its first hex-addressed frame
        ///     names the module.
        /// </summary>
        public static Verdict JudgeCrash(ErrorClassifier classifier, string stack)
        {
            var managed = new List<string>();
            string module = null;

            foreach (var raw in (stack ?? "").Split('\n'))
            {
                var frame = raw.Trim();
                var mono = frame.IndexOf("(Mono JIT Code)", StringComparison.Ordinal);
                if (mono >= 0)
                    managed.Add(frame.Substring(mono + "(Mono JIT Code)".Length).Trim());
                else if (module == null && frame.StartsWith("0x", StringComparison.Ordinal))
                {
                    var open = frame.IndexOf(" (", StringComparison.Ordinal);
                    var close = open >= 0 ? frame.IndexOf(')', open) : -1;
                    // Only the first hex-addressed frame with a parenthesised part sets the
                    // module; for example "0x0 (mono) foo" gives "mono".
                    if (open > 0 && close > open) module = frame.Substring(open + 2, close - open - 2);
                }
            }

            if (managed.Count == 0)
            {
                var where = module == null ? "unknown module" : module;
                return new Verdict(Blame.Game, "LIKELY THE GAME OR THE PC: the crash is in native code (" + where + "); no game script and no mod code is on its stack.");
            }

            var classification = classifier.Classify(string.Join("\n", managed));

            switch (classification.Blame)
            {
                case Blame.Mod: return new Verdict(Blame.Mod, "LIKELY SKULINSIGHT: its own code is on the crash's stack (" + classification.Detail + ").");
                case Blame.Hooked: return new Verdict(Blame.Hooked, "POSSIBLY SKULINSIGHT: the crash's stack goes through " + classification.Detail + ", a game method SkulInsight hooks into; SkulInsight's own code is not on it.");
                case Blame.OtherMod: return new Verdict(Blame.OtherMod, "LIKELY ANOTHER MOD: " + classification.Detail + " is on the crash's stack.");
                default: return new Verdict(Blame.Game, "LIKELY THE GAME ITSELF: only the game's own code is on the crash's stack (first: " + classification.Where + ").");
            }
        }

        /// <summary>
        ///     The parts of Unity's Player.log worth a bug report: the lines from its first "OUTPUTTING STACK TRACE"
        ///     to "END OF STACKTRACE" (or 80 lines), every exception block, every "Crash!!!" line and the last 40
        ///     lines, at most 1500 in all. The native module lines are dropped. The stack trace itself comes back
        ///     separately (null when there was none).
        /// </summary>
        public static (string Tail, string Crash) ReadUnityLog(IReadOnlyList<string> lines)
        {
            // Symbol-loading and OS-version lines are treated as module lines: they are never
            // taken into the tail and do not count toward its last 40 lines.
            static bool Module(string s) => s.Contains("SymType:") || s.StartsWith("SymInit:", StringComparison.Ordinal) || s.StartsWith("OS-Version:", StringComparison.Ordinal);

            var keep = new HashSet<int>();
            var traceStart = -1;
            var traceEnd = -1;
            for (var i = 0; i < lines.Count; i++)
            {
                var l = lines[i];
                if (l.Contains("Exception"))
                    for (var k = i; k < Math.Min(lines.Count, i + 8); k++) keep.Add(k);
                if (l.StartsWith("Crash!!!", StringComparison.Ordinal)) keep.Add(i);
                if (traceStart < 0 && l.Contains("OUTPUTTING STACK TRACE")) traceStart = i;
                if (traceStart >= 0 && traceEnd < 0 && l.Contains("END OF STACKTRACE")) traceEnd = i;
            }

            string crash = null;
            if (traceStart >= 0)
            {
                // Without an end line the trace is cut at 80 lines after its start, or at the
                // log's end.
                var end = traceEnd >= 0 ? traceEnd : Math.Min(lines.Count - 1, traceStart + 80);
                for (var i = traceStart; i <= end; i++) keep.Add(i);
                // The crash text leaves out the start and end marker lines; for start 10 and end
                // 20 it is lines 11 to 19.
                crash = string.Join("\n", lines.Skip(traceStart + 1).Take(Math.Max(0, end - traceStart - 1)));
            }

            var taken = 0;
            for (var i = lines.Count - 1; i >= 0 && taken < 40; i--)
            {
                if (Module(lines[i])) continue;
                keep.Add(i);
                taken++;
            }

            // The kept lines in order, "..." where lines were left out, up to the cap.
            const int maxTail = 1500;
            var tail = new StringBuilder();
            var written = 0;
            // Starting at -2 keeps line 0 from looking like a continuation; together with written
            // > 0 no "..." leads the text.
            var previousKept = -2;
            foreach (var i in keep.OrderBy(i => i))
            {
                if (Module(lines[i])) continue;
                if (written >= maxTail) break;
                if (i != previousKept + 1 && written > 0) tail.AppendLine("...");
                tail.AppendLine(lines[i]);
                previousKept = i;
                written++;
            }

            return (tail.ToString(), crash);
        }

        /// <summary>The start of a session, read back from its file name (YYYY-MM-DD_HH-mm-ss).</summary>
        public static DateTime? StartOf(string fileName)
        {
            var stem = Path.GetFileNameWithoutExtension(fileName);
            // A stem shorter than 19 characters or a differently formatted one gives null rather
            // than throwing.
            return stem.Length >= 19 && DateTime.TryParseExact(stem.Substring(0, 19), "yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var when) ? when : (DateTime?)null;
        }

        public static string LastVerdict(string text)
        {
            var result = "";
            foreach (var raw in (text ?? "").Split('\n'))
            {
                var line = raw.Trim();
                if (!line.StartsWith("VERDICT (", StringComparison.Ordinal)) continue;
                var cut = line.IndexOf("): ", StringComparison.Ordinal);
                // The last VERDICT line in the text wins; an empty string comes back when there is
                // none.
                if (cut >= 0) result = line.Substring(cut + 3).Trim();
            }
            return result;
        }

        /// <summary>Who the verdict line of a finished session points at (null: nothing was wrong / unknown).</summary>
        public static Blame? BlameOf(string verdict)
        {
            // The order of checks matters: "LIKELY SKULINSIGHT" and "POSSIBLY SKULINSIGHT" must be
            // tested before the generic fallthrough, and any text that matches none counts as game
            // blame.
            if (string.IsNullOrEmpty(verdict) || verdict.Contains("NO ERROR")) return null;
            if (verdict.Contains("LIKELY SKULINSIGHT")) return Blame.Mod;
            if (verdict.Contains("POSSIBLY SKULINSIGHT")) return Blame.Hooked;
            if (verdict.Contains("ANOTHER MOD")) return Blame.OtherMod;
            return Blame.Game;
        }

        private static void Prune(string folder, int keep)
        {
            // Ordered newest first by name, so skipping keep files deletes the oldest; Open passes
            // KeepReports - 1 to leave room for the file it is about to create.
            var names = new DirectoryInfo(folder).GetFiles("*.txt")
                .Where(f => !f.Name.EndsWith(".summary.txt", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(f => f.Name, StringComparer.Ordinal);
            foreach (var file in names.Skip(Math.Max(0, keep)).ToList())
            {
                TryDelete(file.FullName);
                // A pruned session's snapshot is removed with it so that no orphan summary stays
                // behind.
                TryDelete(SnapshotPath(file.FullName));
            }
        }

        private void WriteSnapshot()
        {
            // The time is taken even if the write below fails, so Tick does not retry on every
            // call after a failure.
            _lastSnapshot = _clock();
            _snapshotDue = false;
            try
            {
                var path = SnapshotPath(FilePath);
                var temp = path + ".tmp";
                // The summary is written to a temporary file first and then moved over the old
                // one, so a crash mid-write leaves the previous snapshot intact.
                File.WriteAllText(temp, Summary(_lastSnapshot, false), new UTF8Encoding(false));
                if (File.Exists(path)) File.Delete(path);
                File.Move(temp, path);
            }
            catch (Exception)
            {
                // The snapshot is a convenience on top of the session file; a failed write never hurts the game.
            }
        }

        private void Write(string line)
        {
            if (_writer == null)
            {
                return;
            }

            // Beyond 5 MB only incident lines and lines starting with "=" (section and end
            // markers) are still written, so the verdict's markers survive a flooded file.
            if (_written > MaxFileBytes && !line.Contains("INCIDENT") && !line.StartsWith("=", StringComparison.Ordinal)) return;
            _writer.WriteLine(line);
            // The count is in characters plus a CRLF, an estimate rather than the exact UTF-8 byte
            // size.
            _written += line.Length + 2;
        }

        private void Flush()
        {
            _writer?.Flush();
            _lastFlush = _clock();
        }

        private void FlushSoon()
        {
            if (_clock() - _lastFlush > TimeSpan.FromSeconds(2)) Flush();
        }

        private string Stamp(DateTime time)
        {
            var span = time - Started;
            // A clock earlier than the start is shown as +0:00:00 rather than a negative offset.
            if (span < TimeSpan.Zero) span = TimeSpan.Zero;
            // Wall time and elapsed time since the start, hours not wrapped: for example 25 hours
            // 3 minutes 4 seconds reads "+25:03:04".
            return time.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " +" + (int)span.TotalHours + ":" + span.Minutes.ToString("00") + ":" + span.Seconds.ToString("00");
        }

        private static string FirstLine(string message)
        {
            var text = (message ?? "").Trim();
            var cut = text.IndexOf('\n');
            return (cut >= 0 ? text.Substring(0, cut) : text).Trim();
        }

        private static string Truncate(string s, int max)
        {
            return s.Length <= max ? s : s.Substring(0, max) + "...";
        }

        private static int CountOf(string text, string what)
        {
            var count = 0;
            // Matches are counted without overlap, searching on from the end of each match.
            for (var i = text.IndexOf(what, StringComparison.Ordinal); i >= 0; i = text.IndexOf(what, i + what.Length, StringComparison.Ordinal)) count++;
            return count;
        }

        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception)
            {
            }
        }

        public readonly struct Verdict
        {
            public readonly Blame? Blame;
            public readonly string Text;

            public Verdict(Blame? blame, string text)
            {
                Blame = blame;
                Text = text;
            }
        }

        private sealed class IncidentEntry
        {
            public DateTime Time;
            public DateTime From;
            public string Title;
            public string Resolved;
        }

        /// <summary>The session before this one, as the next start found it.</summary>
        public sealed class Previous
        {
            public string FilePath;
            public bool EndedUnexpectedly;
            public int StuckIncidents;
            public string Verdict = "";
        }

        /// <summary>
        ///     What a mod attaches to the previous session's file at the next start, for its own type of
        ///     diagnostics: <see cref="CrashStack"/> is a stack text the crash verdict is judged from, the
        ///     sections are copied to the file verbatim, each under its heading.
        /// </summary>
        public sealed class Extras
        {
            public string CrashStack;
            public readonly List<(string Heading, string Body)> Sections = new List<(string Heading, string Body)>();
        }
    }
}
