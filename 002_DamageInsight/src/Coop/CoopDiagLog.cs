using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using DamageInsight.Coop.Net;

namespace DamageInsight.Coop
{
    /// <summary>
    /// Decides what of the co-op diagnostics goes into BepInEx's LogOutput.log, and how much.
    ///
    /// <para>LogOutput.log is the file nobody looks at until something is wrong, and a co-op
    /// session writes to it continuously. None of that is a problem and none of it gets read;
    /// what matters is that the file stays small, so that when a log is asked for it is
    /// small enough to be read, and that the lines which say something — somebody joined, somebody
    /// left, what the connection looked like — are still there.</para>
    ///
    /// <para>The rules this holds to:</para>
    /// <list type="bullet">
    /// <item><description>The first <see cref="MaxLines"/> co-op lines a game writes are written
    /// as they happen. When they are gone, a summary is written at most once per
    /// <see cref="Period"/>, and the important lines (somebody joins or leaves, the session ends)
    /// still get theirs, up to <see cref="MaxVitalExtra"/> of them over the whole session. After
    /// that, nothing at all is written: LogOutput.log stays below
    /// <see cref="MaxLines"/> + <see cref="MaxSummaryLines"/> + <see cref="MaxVitalExtra"/>
    /// co-op lines for every game that plays, however long that game stays.</description></item>
    /// <item><description>The summaries carry what matters: a line for every other player with
    /// their ping, jitter, loss, traffic and silences, and how many lines were left
    /// out.</description></item>
    /// <item><description>A lot of the same lines — retrying a connection, a position that has
    /// arrived too late — are written a few times and then only counted: in the next line of
    /// their kind, and in one line when the session ends.</description></item>
    /// </list>
    /// </summary>
    public sealed class CoopDiagLog
    {
        /// <summary>The first lines written in full, as they happen.</summary>
        public const int MaxLines = 200;

        /// <summary>The most summary lines written after <see cref="MaxLines"/>; after that
        /// nothing, so the log has a bound the day somebody leaves the game running for a
        /// week.</summary>
        public const int MaxSummaryLines = 100;

        /// <summary>The most joins, leaves and session ends written after
        /// <see cref="MaxLines"/>.</summary>
        public const int MaxVitalExtra = 50;

        /// <summary>The period while the lines in full last.</summary>
        public const double Minute = 60.0;

        /// <summary>The longer period, once the lines in full are used up.</summary>
        public const double QuietPeriod = 300.0;

        /// <summary>How long a key is only counted after having written <see cref="Burst"/> lines
        /// — so that a new event after a pause is said as it happens, while an hour of the same
        /// retry is still saved as one number.</summary>
        public const double KeySeconds = 60.0;

        /// <summary>The longest silence that will be called unremarkable in a summary: a second
        /// and a bit is normal, as much as a couple of seconds, and said more is news.</summary>
        public const double SilenceLimit = 2.0;

        /// <summary>A loading barrier that took longer than this was long on everyone's watch;
        /// one that finished inside it is not news.</summary>
        public const double BarrierLimit = 3.0;

        /// <summary>How many times a line may be written as its own line, before it is only
        /// counted.</summary>
        public const int Burst = 3;

        /// <summary>The longest a co-op line may be, in the log. A line that would be longer is a
        /// runaway message, not a line that was written on purpose, and is cut.</summary>
        public const int MaxLineLength = 300;

        private readonly Action<string> _write;
        private int _normal;
        private int _summaries;
        private int _vital;
        private int _leftOutSinceSummary;
        private int _joins;
        private int _leaves;
        private int _barrierWaits;

        /// <summary>Which of the other players' connections are seen, by the slot they are
        /// in.</summary>
        private readonly SortedDictionary<int, Mate> _mates = new SortedDictionary<int, Mate>();

        /// <summary>Every kind of line that is written more than once, by its key.</summary>
        private readonly Dictionary<string, KeyState> _keys = new Dictionary<string, KeyState>();

        private readonly Dictionary<string, int> _errors = new Dictionary<string, int>();

        private double _periodStart = double.NaN;
        private double _sessionStart = double.NaN;

        /// <param name="write">Sends one line to BepInEx's log (Info level).</param>
        public CoopDiagLog(Action<string> write)
        {
            // A null writer makes every line go nowhere while the counting still happens.
            _write = write ?? (_ => { });
        }

        /// <summary>Lines written in all, across the full lines, the summaries and the vital
        /// ones.</summary>
        public int Written => _normal + _summaries + _vital;

        /// <summary>Co-op lines that were written neither in full nor as a summary — they are
        /// counted in the summary they fell into, and in the last line of the session.</summary>
        public int LeftOut { get; private set; }

        /// <summary>True once the lines in full are used up: from then on a summary is written at
        /// most once per <see cref="QuietPeriod"/>.</summary>
        public bool Quiet => _normal >= MaxLines;

        /// <summary>How long from one summary of the log to the next.</summary>
        public double Period => Quiet ? QuietPeriod : Minute;

        /// <summary>The session has begun: how it connected, who is in it.</summary>
        /// <param name="detailedLog">Where the unthrottled log is, or null when the mod has none.</param>
        public void SessionStarted(double now, string role, string transport, string version,
                                   string localName, int localSlot, IEnumerable<string> players,
                                   string detailedLog = null)
        {
            _sessionStart = now;
            _periodStart = now;
            // Only the per-session counts start again: the line budgets run over the whole game,
            // across sessions.
            _joins = _leaves = _barrierWaits = 0;

            string line = FormattableString.Invariant(
                $"session started as {role} over {transport} (mod {version}, protocol {Protocol.WireVersion}): this game is P{localSlot + 1} {localName}");
            List<string> names = players?.ToList();
            if (names != null && names.Count > 0) line += "; players: " + string.Join(", ", names);
            if (!string.IsNullOrEmpty(detailedLog)) line += "; detailed co-op log: " + detailedLog;
            Emit(line, Kind.Vital);
        }

        /// <summary>Somebody has joined the session: the line naming them, counted in the next summary.</summary>
        public void Joined(double now, int slot, string name)
        {
            _joins++;
            MateAt(slot, name);
            Emit(FormattableString.Invariant($"P{slot + 1} {name} joined"), Kind.Vital);
        }

        /// <summary>Somebody has left the session and why.</summary>
        public void Left(double now, int slot, string name, LeaveReason reason)
        {
            _leaves++;
            // The leaving player's numbers are written before their record is removed, as a Normal
            // line, so they count against the full lines.
            if (_mates.TryGetValue(slot, out Mate mate))
            {
                // Their part of the session, said now rather than left out of the last line.
                FlushMate(now, slot, mate, Kind.Normal);
                _mates.Remove(slot);
            }
            Emit(FormattableString.Invariant($"P{slot + 1} {name} left: {Explain(reason)} ({reason})"), Kind.Vital);
        }

        /// <summary>The session has ended: the last line of it, with what matters about it.</summary>
        public void SessionEnded(double now, LeaveReason reason, string detail)
        {
            // True only between a SessionStarted and the SessionEnded after it.
            bool connected = !double.IsNaN(_sessionStart);

            // The players who are left in it.
            foreach (KeyValuePair<int, Mate> pair in _mates)
                FlushMate(now, pair.Key, pair.Value, Kind.Normal);
            _mates.Clear();

            string how = Explain(reason) + " (" + reason + (string.IsNullOrEmpty(detail) ? "" : ": " + detail) + ")";
            if (!connected)
            {
                // A game that gave up before somebody answered.
                Keyed(now, "session not started", "the session ended before it started: " + how);
                return;
            }

            var line = new StringBuilder(FormattableString.Invariant(
                $"session ended after {Span(now - _sessionStart)}: {how}; {_joins} joined, {_leaves} left"));
            if (_barrierWaits > 0) line.Append(FormattableString.Invariant($", {_barrierWaits} long loading waits"));

            List<KeyValuePair<string, KeyState>> warnings =
                _keys.Where(k => k.Key.StartsWith("w:", StringComparison.Ordinal)).ToList();
            if (warnings.Count > 0)
                line.Append(FormattableString.Invariant(
                    $", warnings: {Top(warnings.Select(k => (k.Key.Substring(2), k.Value.Total)))}"));

            if (_errors.Count > 0)
                line.Append(FormattableString.Invariant(
                    $", co-op errors logged: {Top(_errors.Select(k => (k.Key, k.Value)))} (see the ERROR lines)"));

            if (LeftOut > 0)
                line.Append(FormattableString.Invariant($", {LeftOut} co-op lines left out so far"));

            Emit(line.ToString(), Kind.Vital);
            // A second SessionEnded without a new start takes the not-started path.
            _sessionStart = double.NaN;
        }

        /// <summary>A line the session wrote about its network.</summary>
        public void SessionLine(double now, string text)
        {
            if (string.IsNullOrEmpty(text)) return;

            // Everything that has an event and a player behind it already has its own line.
            if (text.StartsWith("session ended: ", StringComparison.Ordinal) ||
                text.Contains(" joined in slot ") || text.StartsWith("joined the host ", StringComparison.Ordinal) ||
                text.Contains(") left: "))
                return;

            // The prefix keeps a network line and a warning with the same text under different
            // keys.
            Keyed(now, "n:" + KeyOf(text), "network: " + text);
        }

        /// <summary>A co-op warning: written while it is news, counted after that.</summary>
        public void Warning(double now, string text)
        {
            text = Strip(text);
            Keyed(now, "w:" + KeyOf(text), "warning: " + text);
        }

        /// <summary>A co-op error: counted by its kind, and named in the last line of the
        /// session.</summary>
        public void Error(double now, string text)
        {
            string key = KeyOf(Strip(text));
            // Errors are never written as lines here; they are only counted, and named in the
            // session's last line.
            _errors[key] = _errors.TryGetValue(key, out int n) ? n + 1 : 1;
        }

        /// <summary>A loading barrier a game waited for the others at: the long ones are news.</summary>
        public void Barrier(double now, double waitedSeconds, bool timedOut)
        {
            // Waits that timed out, and those of BarrierLimit or less, are neither counted nor
            // written.
            if (timedOut || waitedSeconds <= BarrierLimit) return;
            _barrierWaits++;
            Keyed(now, "barrier", FormattableString.Invariant(
                $"loading barrier: waited {waitedSeconds:0.0} s for everyone"));
        }

        /// <summary>Every other player's connection as the session sees it now: how long it takes
        /// for them to answer, and how long it has been since they last said anything — which is
        /// what turns a dropped connection into something in the log before it has given up on
        /// them.</summary>
        public void Sample(double now, int slot, string name,
                           double pingMs, double jitterMs, double lossPercent, double silenceSeconds)
        {
            Mate mate = MateAt(slot, name);

            // A negative value means no measurement and stays out of the averages.
            if (pingMs >= 0) { mate.PingSum += pingMs; mate.PingCount++; mate.PingMax = Math.Max(mate.PingMax, pingMs); }
            if (jitterMs >= 0) { mate.JitterSum += jitterMs; mate.JitterCount++; }
            if (lossPercent >= 0) { mate.LossSum += lossPercent; mate.LossCount++; }

            // A silence is counted once however many samples it lasts: samples of 3, 4, 1 and 5 s
            // give 2 silences, the longest 5 s.
            if (silenceSeconds > SilenceLimit)
            {
                if (!mate.InSilence) mate.Silences++;
                mate.InSilence = true;
                mate.SilenceMax = Math.Max(mate.SilenceMax, silenceSeconds);
            }
            else mate.InSilence = false;
        }

        /// <summary>How much one other player's states, snaps and rewinds have been since the last
        /// time this was counted.</summary>
        public void Traffic(int slot, int states, int snaps, int rewinds, double seconds)
        {
            // Traffic for a slot that has no record yet is dropped.
            if (!_mates.TryGetValue(slot, out Mate mate)) return;
            mate.States += states;
            mate.Snaps += snaps;
            mate.Rewinds += rewinds;
            mate.TrafficSeconds += seconds;
        }

        /// <summary>Called every frame, after the co-op and the overlay have been: when the period
        /// is up it writes what happened in it — each player's in a line of its own — and starts
        /// the next one.</summary>
        /// <remarks>A period in which nothing was written and nothing happened says nothing:
        /// fourteen hours of a session that went quiet would otherwise be 840 summaries of "a
        /// quiet minute", which is the size of the file this exists to keep small.</remarks>
        public void Tick(double now)
        {
            // A Tick before SessionStarted starts the period at its first call.
            if (double.IsNaN(_periodStart)) _periodStart = now;
            if (now - _periodStart < Period) return;

            // While full lines remain, player lines use up MaxLines; after that they draw on the
            // summary budget.
            Kind kind = Quiet ? Kind.Summary : Kind.Normal;
            foreach (KeyValuePair<int, Mate> pair in _mates) FlushMate(now, pair.Key, pair.Value, kind);

            // Left-out lines are only reported once quiet; before that nothing can be left out
            // except by the key throttle.
            if (Quiet && _leftOutSinceSummary > 0)
            {
                int n = _leftOutSinceSummary;
                Emit(FormattableString.Invariant(
                    $"{n} co-op lines left out in the last {Span(now - _periodStart)} ({LeftOut} in all)"), Kind.Summary);
                _leftOutSinceSummary = 0;
            }

            _periodStart = now;
        }

        /// <summary>The one line a period has to say about one other player — their own, so that
        /// every line can start with who it is about.</summary>
        /// <param name="pingAvg">The round trip as the session measures it: from the host always,
        /// and between two players when they see each other; below zero when there is no
        /// measurement at all.</param>
        public static string MateLine(int slot, string name, double seconds,
                                      double pingAvg, double pingMax, double jitter, double loss,
                                      double statesPerSecond, int snaps, int rewinds,
                                      int silences, double longestSilence)
        {
            // Slots are zero-based; slot 0 reads as P1.
            var line = new StringBuilder(FormattableString.Invariant($"P{slot + 1} {name} (last {Span(seconds)}): "));
            line.Append(pingAvg >= 0
                ? FormattableString.Invariant($"ping {pingAvg:0} ms avg / {pingMax:0} max")
                : "ping not measured");
            if (jitter >= 0) line.Append(FormattableString.Invariant($", jitter {jitter:0} ms"));
            if (loss >= 0) line.Append(FormattableString.Invariant($", loss {loss:0.#}%"));
            if (statesPerSecond >= 0) line.Append(FormattableString.Invariant($", {statesPerSecond:0.#} states/s"));
            line.Append(FormattableString.Invariant($", {snaps} snaps, {rewinds} rewinds"));
            if (silences > 0)
                line.Append(FormattableString.Invariant(
                    $", {silences} silence{(silences == 1 ? "" : "s")} over {SilenceLimit:0} s (longest {longestSilence:0.0} s)"));
            return line.ToString();
        }

        private void FlushMate(double now, int slot, Mate mate, Kind kind)
        {
            // Seconds since the period began, 0 if there is no period yet and never below 0.
            double seconds = Math.Max(0, now - (double.IsNaN(_periodStart) ? now : _periodStart));
            // A player with no samples and no traffic writes nothing, but the counts are still
            // reset below.
            if (mate.PingCount > 0 || mate.JitterCount > 0 || mate.TrafficSeconds > 0)
                Emit(MateLine(slot, mate.Name, seconds,
                              mate.PingCount > 0 ? mate.PingSum / mate.PingCount : -1,
                              mate.PingMax,
                              mate.JitterCount > 0 ? mate.JitterSum / mate.JitterCount : -1,
                              mate.LossCount > 0 ? mate.LossSum / mate.LossCount : -1,
                              mate.TrafficSeconds > 0 ? mate.States / mate.TrafficSeconds : -1,
                              mate.Snaps, mate.Rewinds, mate.Silences, mate.SilenceMax), kind);
            // Name and InSilence are kept, so a silence that lasts across two periods is not
            // counted twice.
            mate.PingSum = mate.PingMax = mate.JitterSum = mate.LossSum = mate.SilenceMax = mate.TrafficSeconds = 0;
            mate.PingCount = mate.JitterCount = mate.LossCount = mate.Silences = 0;
            mate.States = mate.Snaps = mate.Rewinds = 0;
        }

        /// <summary>The running record of one other player, with the slot's name as they gave it.</summary>
        private Mate MateAt(int slot, string name)
        {
            if (!_mates.TryGetValue(slot, out Mate mate)) _mates[slot] = mate = new Mate();
            // An empty name never overwrites a name already known.
            if (!string.IsNullOrEmpty(name)) mate.Name = name;
            return mate;
        }

        private sealed class Mate
        {
            public double PingSum, PingMax, JitterSum, LossSum, SilenceMax, TrafficSeconds;
            public int PingCount, JitterCount, LossCount, Silences, States, Snaps, Rewinds;
            public bool InSilence;
            public string Name = "";
        }

        /// <summary>One line of a kind that may be written again and again: in full while it is
        /// still news, and once a minute after that — in which case the ones in between are
        /// counted in the next line of its kind, and all of them in the last line of the
        /// session.</summary>
        private void Keyed(double now, string key, string line)
        {
            if (!_keys.TryGetValue(key, out KeyState state)) _keys[key] = state = new KeyState();
            state.Total++;
            // After Burst writes, a key stays counted-only until KeySeconds have passed since the
            // last written line. Last moves only on a write, so a retry every second, after its
            // first three lines, gets one line a minute: at 0, 1, 2 s written, 3 to 59 s counted,
            // 60 s written with "+57 more".
            if (state.Written >= Burst && now - state.Last < KeySeconds) { state.Suppressed++; return; }
            if (state.Suppressed > 0)
                line += FormattableString.Invariant($" (+{state.Suppressed} more like it since the last one)");
            state.Suppressed = 0;
            state.Written++;
            state.Last = now;
            Emit(line, Kind.Normal);
        }

        private void Emit(string line, Kind kind)
        {
            // A line that long has gone wrong, and is in the log because it went wrong.
            if (line.Length > MaxLineLength) line = line.Substring(0, MaxLineLength - 3) + "...";

            switch (kind)
            {
                // The notice after the 200th line is written on top and counted in no budget.
                case Kind.Normal when _normal < MaxLines:
                    _normal++;
                    _write(line);
                    if (_normal == MaxLines)
                        _write(FormattableString.Invariant(
                            $"{MaxLines} co-op lines written: from now on a summary every {QuietPeriod / 60:0} minutes, joins, leaves and the end"));
                    return;

                case Kind.Summary when _summaries < MaxSummaryLines:
                    _summaries++;
                    _write(line);
                    return;

                // The order of these cases matters: vital lines spend the full-line budget first,
                // and the extra MaxVitalExtra only once that is gone.
                case Kind.Vital when _normal < MaxLines:
                    _normal++;
                    _write(line);
                    return;

                case Kind.Vital when _vital < MaxVitalExtra:
                    _vital++;
                    _write(line);
                    return;
            }

            // Everything that found no budget left ends here, a summary and a vital line included.
            LeftOut++;
            _leftOutSinceSummary++;
        }

        private enum Kind { Normal, Summary, Vital }

        /// <summary>Why somebody's session ended, in the words the player would use.</summary>
        public static string Explain(LeaveReason reason)
        {
            switch (reason)
            {
                case LeaveReason.Goodbye: return "left on purpose";
                case LeaveReason.Timeout: return "nothing heard for too long";
                case LeaveReason.ConnectionLost: return "the connection was lost";
                case LeaveReason.ProtocolError: return "sent data that made no sense";
                case LeaveReason.Kicked: return "kicked by the host";
                case LeaveReason.HostLeft: return "the host ended the session";
                case LeaveReason.Rejected: return "the host refused to let this game in";
                case LeaveReason.LocalLeave: return "this game left";
                default: return "unknown reason";
            }
        }

        private static string Strip(string text)
            => (text ?? "").StartsWith("[Coop] ", StringComparison.Ordinal) ? text.Substring(7) : (text ?? "");

        /// <summary>The part of a line that does not change from one occurrence to the next: what
        /// is cut off at the first ':' — which is where every repeated line here ends — with its
        /// numbers taken out, so that the slot and the counter of a line are part of what is the
        /// same line.</summary>
        public static string KeyOf(string text)
        {
            text = text ?? "";
            // A colon at position 0 leaves the whole text as the head.
            int colon = text.IndexOf(':');
            string head = colon > 0 ? text.Substring(0, colon) : text;
            if (head.Length > 40) head = head.Substring(0, 40);

            var key = new StringBuilder(head.Length);
            foreach (char c in head)
            {
                // Each run of digits becomes a single '#': "retry 12 of slot 3" gives "retry # of
                // slot #".
                if (!char.IsDigit(c)) key.Append(c);
                else if (key.Length == 0 || key[key.Length - 1] != '#') key.Append('#');
            }
            return key.ToString().Trim();
        }

        /// <summary>
        /// Only the four largest counts are named, the rest dropped from the line.
        /// </summary>
        private static string Top(IEnumerable<(string what, int count)> counts)
            => string.Join(", ", counts.OrderByDescending(c => c.count)
                                       .Take(4)
                                       .Select(c => FormattableString.Invariant($"{c.what} x{c.count}")));

        /// <summary>How a length of time reads in a sentence: the seconds while there are fewer
        /// than a minute of them, then minutes, and hours and minutes past that.</summary>
        public static string Span(double seconds)
        {
            // Seconds are rounded and lost past a minute: 59.6 reads "1 min", 3725 reads "1 h 2
            // min".
            int s = (int)Math.Round(Math.Max(0, seconds));
            if (s < 60) return FormattableString.Invariant($"{s} s");
            int m = s / 60;
            if (m >= 60) return FormattableString.Invariant($"{m / 60} h {(m % 60)} min");
            return FormattableString.Invariant($"{m} min");
        }

        private static string Inv(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);

        private sealed class KeyState
        {
            public int Written;
            public int Suppressed;
            public int Total;
            /// <summary>
            /// Minus infinity makes the first line of a key fall outside any KeySeconds window.
            /// </summary>
            public double Last = double.NegativeInfinity;
        }
    }
}
