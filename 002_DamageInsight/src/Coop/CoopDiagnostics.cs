using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using BepInEx.Logging;
using DamageInsight.Coop.Net;
using DamageInsight.Crash;

namespace DamageInsight.Coop
{
    /// <summary>
    /// The glue between co-op and the crash reporter: on every warning / error / fatal severity log the mod writes with
    /// the co-op tag, while a report is open, it appends a one-line marker to the session log. It also samples the
    /// connection every half second while a session is up, so a bundle shows what the network looked like before
    /// something went wrong.
    /// </summary>
    internal sealed class CoopDiagnostics
    {
        private const double SampleSeconds = 0.5;

        /// <summary>
        /// The listener is registered once per process; later instances only replace Current, and
        /// the one listener reports to whichever instance is current.
        /// </summary>
        private static bool _listening;
        /// <summary>
        /// Per-thread flag: a warning or error logged on this thread while the listener is writing
        /// is dropped instead of being handled again, so the listener cannot feed itself.
        /// </summary>
        [ThreadStatic] private static bool _inside;
        private readonly CoopDiagLog _log;
        /// <summary>
        /// Every call into _log happens under this lock, whether it comes from the frame tick, the
        /// session events, the transport, the input layer or the log listener.
        /// </summary>
        private readonly object _lock = new object();
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private CoopSession _session;
        private double _nextSample;
        private string _endDetail = "";
        private string _transportName = "";

        /// <summary>The live instance, so the transport and the input layer can report too.</summary>
        public static CoopDiagnostics Current { get; private set; }

        public CoopDiagnostics()
        {
            _log = new CoopDiagLog(line => CrashReporter.Note("co-op: " + line));
            Current = this;
            if (_listening) return;
            _listening = true;
            try
            {
                BepInEx.Logging.Logger.Listeners.Add(new Listener());
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("co-op diagnostics: no log listener: " + ex.Message);
            }
        }

        private double Now => _clock.Elapsed.TotalSeconds;

        /// <summary>Called every frame from the co-op bridge, while a session is up or ending.</summary>
        public void Tick(CoopSession session, ITransport transport)
        {
            if (CrashReporter.Report == null) return;   // no session to append to
            lock (_lock)
            {
                // A changed session, including a change to null, unsubscribes from the old one
                // before any sampling.
                if (!ReferenceEquals(session, _session)) Attach(session, transport);
                if (_session == null || _session.State != SessionState.Active) return;
                double now = Now;
                if (now >= _nextSample)
                {
                    // The next deadline counts from now, not from the missed one, so a long frame
                    // gives one sample and no burst. A tick at 0.9 s after a 0.5 s deadline moves
                    // the next sample to 1.4 s.
                    _nextSample = now + SampleSeconds;
                    foreach (RosterEntry entry in _session.Roster)
                    {
                        // The local player and empty roster entries have no connection to sample.
                        if (entry == null || entry.Slot == _session.LocalSlot) continue;
                        ConnectionQuality quality = _session.QualityOf(entry.Slot);
                        _log.Sample(now, entry.Slot, entry.Name,
                            _session.PingMs(entry.Slot), _session.JitterMs(entry.Slot),
                            quality.LossPercent, _session.SilenceSeconds(entry.Slot));
                    }
                }
                _log.Tick(now);
            }
        }

        /// <summary>Traffic counts for one player's slot over the given number of seconds.</summary>
        public void Traffic(int slot, int states, int snaps, int rewinds, double seconds)
        {
            lock (_lock) _log.Traffic(slot, states, snaps, rewinds, seconds);
        }

        /// <summary>A bounded wait finished, either in time or by running out.</summary>
        public void Barrier(double waitedSeconds, bool timedOut)
        {
            lock (_lock) _log.Barrier(Now, waitedSeconds, timedOut);
        }

        // ---------------- session attach ----------------

        private void Attach(CoopSession session, ITransport transport)
        {
            if (_session != null)
            {
                _session.Started -= OnStarted;
                _session.PlayerJoined -= OnJoined;
                _session.PlayerLeft -= OnLeft;
                _session.SessionEnded -= OnEnded;
                _session.Log -= OnSessionLine;
            }
            _session = session;
            _endDetail = "";
            // Zero makes the first active tick after an attach sample at once.
            _nextSample = 0;
            if (session == null) return;
            _transportName = TransportName(transport);
            session.Started += OnStarted;
            session.PlayerJoined += OnJoined;
            session.PlayerLeft += OnLeft;
            session.SessionEnded += OnEnded;
            session.Log += OnSessionLine;
            // A host that is already active when attached gets its start record written here,
            // because its Started event may not come again. The nested lock in OnStarted is fine:
            // the same thread can re-enter a C# lock.
            if (session.IsHost && session.State == SessionState.Active) OnStarted();
        }

        private void OnStarted()
        {
            lock (_lock)
            {
                CoopSession session = _session;
                if (session == null) return;
                var roster = session.Roster.Where(p => p != null)
                    .Select(p => $"P{p.Slot + 1} {p.Name}");
                string path = CoopTrace.On && CoopTrace.BasePath != null ? CoopTrace.BasePath + ".jsonl" : null;
                _log.SessionStarted(Now, session.IsHost ? "host" : "client", _transportName,
                    MyPluginInfo.PLUGIN_VERSION,
                    session.LocalPlayer?.Name ?? session.Options?.PlayerName ?? "",
                    Math.Max(0, session.LocalSlot), roster, path);
            }
        }

        private void OnJoined(RosterEntry p)
        {
            lock (_lock) _log.Joined(Now, p.Slot, p.Name);
        }

        private void OnLeft(RosterEntry p, LeaveReason why)
        {
            lock (_lock) _log.Left(Now, p.Slot, p.Name, why);
        }

        private void OnEnded(LeaveReason why)
        {
            lock (_lock) _log.SessionEnded(Now, why, _endDetail);
        }

        /// <summary>Keeps the detail of a "session ended" line for the end record, and copies every session line to the log.</summary>
        private void OnSessionLine(string text)
        {
            lock (_lock)
            {
                if (text != null && text.StartsWith("session ended: ", StringComparison.Ordinal))
                {
                    // Keep the text inside the first " (" after the prefix up to the closing parenthesis; a line
                    // with no detail in it leaves nothing behind.
                    int open = text.IndexOf(" (", "session ended: ".Length, StringComparison.Ordinal);
                    // "session ended: host left (timeout)" keeps "timeout". The search begins
                    // after the prefix, so open is never 0 or less when found.
                    _endDetail = open > 0 && text.EndsWith(")", StringComparison.Ordinal)
                        ? text.Substring(open + 2, text.Length - open - 3)
                        : "";
                }
                _log.SessionLine(Now, text);
            }
        }

        private static string TransportName(ITransport transport)
        {
            bool lagged = false;
            // Any number of lag wrappers is unwrapped, and the name gets the suffix only once.
            while (transport is LagSimulator lag) { lagged = true; transport = lag.Inner; }
            string name = transport switch
            {
                UdpTransport _ => "UDP",
                SteamTransport _ => "Steam",
                null => "nothing",
                _ => transport.GetType().Name,
            };
            return lagged ? name + " + simulated lag" : name;
        }

        // ---------------- log listener ----------------

        /// <summary>
        /// Watches the mod's own log: anything at severity warning, error or fatal is copied into the session log while
        /// a report is open. Other mods' lines are ignored; only lines that start with the co-op tag come across, so
        /// the file stays about one thing.
        /// </summary>
        private sealed class Listener : ILogListener
        {
            public void LogEvent(object sender, LogEventArgs e)
            {
                // The level is a flag set, so a line counts if it carries any of these three
                // flags.
                if ((e.Level & (LogLevel.Fatal | LogLevel.Error | LogLevel.Warning)) == 0 || _inside) return;
                CoopDiagnostics diag = Current;
                if (diag == null || e.Source?.SourceName != MyPluginInfo.PLUGIN_NAME) return;
                if (CrashReporter.Report == null) return;   // the listener outlives sessions
                // Null data becomes an empty string, which then fails the tag check.
                string text = Convert.ToString(e.Data, CultureInfo.InvariantCulture) ?? "";
                if (!text.StartsWith("[Coop] ", StringComparison.Ordinal)) return;
                // A multi-line message keeps only its first line here.
                int cut = text.IndexOf('\n');
                if (cut >= 0) text = text.Substring(0, cut).TrimEnd('\r');
                _inside = true;
                try
                {
                    lock (diag._lock)
                    {
                        // A level that carries the warning flag is recorded as a warning; error
                        // and fatal lines are recorded as errors.
                        if ((e.Level & LogLevel.Warning) != 0) diag._log.Warning(diag.Now, text);
                        else diag._log.Error(diag.Now, text);
                    }
                }
                catch (Exception) { /* never take logging down over this */ }
                finally { _inside = false; }
            }

            public void Dispose() { }
        }
    }
}
