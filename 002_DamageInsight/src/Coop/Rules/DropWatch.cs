using System;
using System.Collections.Generic;
using DamageInsight.Coop.Net;

namespace DamageInsight.Coop.Rules
{
    /// <summary>Tunable times, in seconds. Mildly forgiving defaults.</summary>
    public sealed class DropSettings
    {
        public const double DefaultProblemSeconds = 3;
        public const double DefaultDropSeconds = 20;

        /// <summary>0 means go solo the moment the host drops, with no retrying.</summary>
        public const double DefaultRejoinWindowSeconds = 120;
        public const double DefaultRetrySeconds = 3;

        public double ProblemSeconds { get; set; } = DefaultProblemSeconds;
        public double DropSeconds { get; set; } = DefaultDropSeconds;
        public double RejoinWindowSeconds { get; set; } = DefaultRejoinWindowSeconds;
        public double RetrySeconds { get; set; } = DefaultRetrySeconds;
        public double MessageSeconds { get; set; } = 8;

        /// Never trust a number sent by the other lot. Round them up and you have
        /// a mod that keeps a dead mate on screen for an hour.
        public DropSettings Clamped()
        {
            // NaN falls back to the default. Infinities are clamped to the nearest bound like any
            // other out-of-range value.
            double DefaultTo(double value, double min, double max, double fallback)
            {
                value = Clamp(value, min, max, fallback);
                return value;
            }

            // Problem is settled first because the drop time is built from it. With problem at 30
            // and drop asked for at 5, drop comes out 31, even though 5 was within its own range.
            double problem = DefaultTo(ProblemSeconds, 1, 30, DefaultProblemSeconds);
            return new DropSettings
            {
                ProblemSeconds = problem,

                // It has to outlast the warning.
                DropSeconds = Math.Max(problem + 1, DefaultTo(DropSeconds, 5, 120, DefaultDropSeconds)),
                RejoinWindowSeconds = DefaultTo(RejoinWindowSeconds, 0, 600, DefaultRejoinWindowSeconds),
                RetrySeconds = DefaultTo(RetrySeconds, 1, 30, DefaultRetrySeconds),
                MessageSeconds = DefaultTo(MessageSeconds, 1, 30, 8),
            };
        }

        /// <summary>
        /// The NaN test is needed because Math.Max and Math.Min return NaN when either argument is
        /// NaN, so a NaN would otherwise pass straight through.
        /// </summary>
        private static double Clamp(double value, double min, double max, double fallback)
            => double.IsNaN(value) ? fallback : Math.Max(min, Math.Min(max, value));
    }

    /// <summary>What <see cref="DropWatch"/> wants the UI to know about.</summary>
    public readonly struct DropNote
    {
        public readonly DropNoteKind Kind;
        public readonly int Slot;

        /// Their name when they were dropped, or the host's name. "" when unknown.
        public readonly string Name;

        /// For <see cref="DropNoteKind.Dropped"/> and <see cref="DropNoteKind.RetryNow"/>:
        /// seconds left to get back before going solo. For <see cref="DropNoteKind.Solo"/>:
        /// the number of tries. For the others: how long it had been going on.
        public readonly double Seconds;

        public DropNote(DropNoteKind kind, int slot, string name, double seconds)
        {
            Kind = kind;
            Slot = slot;
            Name = name ?? "";
            Seconds = seconds;
        }

        /// <summary>
        /// Invariant culture keeps the decimal point the same on every machine. "0.#" shows at most
        /// one decimal: 2.46 prints as 2.5 and 3 prints as 3.
        /// </summary>
        public override string ToString()
            => FormattableString.Invariant($"{Kind} {Slot} {Name} {Seconds:0.#}");
    }

    /// <summary>One line the overlay wants to show. <see cref="Seconds"/> is whole;
    /// the caller turns it into whatever text the player's language uses.</summary>
    public readonly struct DropLine
    {
        public readonly DropLineKind Kind;
        public readonly string Name;
        public readonly int Seconds;

        public DropLine(DropLineKind kind, string name, int seconds)
        {
            Kind = kind;
            Name = name ?? "";
            Seconds = seconds;
        }

        public override string ToString()
            => FormattableString.Invariant($"{Kind} {Name} {Seconds}");
    }

    /// <summary>
    /// What to do when someone drops out.
    ///
    /// A drop looks exactly like a bad line: both just stop. A bad line is only
    /// reported; a dropped mate is waited for a while; losing the host means
    /// trying to reconnect until the rejoin window runs out, then going solo.
    /// </summary>
    public sealed class DropWatch
    {
        /// <summary>One teammate being watched.</summary>
        private sealed class Mate
        {
            public int Slot;
            public ulong PlayerId;
            public LinkState State;
            public double Since;
            public double Until;
            public string Name = "";
        }

        public DropSettings Settings { get; private set; }

        public DropWatch(DropSettings settings = null)
        {
            // A clamped copy is kept, so later edits to the caller's object have no effect. Null
            // gives the defaults.
            Settings = (settings ?? new DropSettings()).Clamped();
        }

        public void Apply(DropSettings settings)
        {
            // Already scheduled times (a dropped mate's Until, the next retry, the solo time) keep
            // the values they got under the old settings.
            Settings = (settings ?? new DropSettings()).Clamped();
        }

        /// <summary>
        /// Keyed by slot; a different player id in the same slot starts a fresh record.
        /// </summary>
        private readonly Dictionary<int, Mate> _mates = new Dictionary<int, Mate>();
        private readonly List<Mate> _dropped = new List<Mate>();
        private readonly List<DropNote> _notes = new List<DropNote>();

        public bool Reconnecting { get; private set; }
        public bool IsSolo { get; private set; }

        /// How many reconnects it has had a go at during the current spell.
        public int Tries { get; private set; }

        /// The link state of a slot: a watched mate's own, Dropped while they are
        /// waited for, otherwise Ok.
        public LinkState StateOf(int slot)
        {
            // A watched mate in the slot outranks a dropped record in the same slot.
            if (_mates.TryGetValue(slot, out Mate held)) return held.State;
            foreach (Mate d in _dropped)
                if (d.Slot == slot) return LinkState.Dropped;
            return LinkState.Ok;
        }
        public bool IsDropped(int slot) => StateOf(slot) == LinkState.Dropped;

        public double SoloAt => _soloAt;
        public List<DropNote> Notes => _notes;

        private string _hostName = "";
        private DropLine? _message;
        private double _messageUntil;
        private double _retryAt;
        private double _soloAt;

        #region Mates

        /// <summary>A data update from a named mate: their current silence.</summary>
        public void Heard(int slot, string name, ulong playerId, double silence, double now)
        {
            // A new player id in a known slot discards the old record along with its Problem
            // state, and no ProblemOver note is added for it.
            if (!_mates.TryGetValue(slot, out Mate m) || m.PlayerId != playerId)
            {
                m = _mates[slot] = new Mate
                {
                    Slot = slot, Name = name ?? "", PlayerId = playerId,
                    State = LinkState.Ok, Since = now,
                };
            }
            // A null name keeps the name already held.
            m.Name = name ?? m.Name;

            // Silence exactly equal to ProblemSeconds counts as quiet. Notes are added only when
            // the state changes, so a long silence gives one Problem note, not one per update.
            bool quiet = silence >= Settings.ProblemSeconds;
            if (quiet && m.State == LinkState.Ok)
            {
                m.State = LinkState.Problem;
                // Since is backdated so elapsed times count the whole silence: at now 100 with
                // silence 4, Since is 96 and the Problem line reads 4 at once.
                m.Since = now - silence;       // it has been quiet since when it last sent something
                _notes.Add(new DropNote(DropNoteKind.Problem, slot, m.Name, silence));
            }
            else if (!quiet && m.State == LinkState.Problem)
            {
                _notes.Add(new DropNote(DropNoteKind.ProblemOver, slot, m.Name, now - m.Since));
                m.State = LinkState.Ok;
                m.Since = now;
            }
        }

        public void Joined(int slot, string name, ulong playerId, double now)
        {
            // Overwrites any record in the slot, whatever its state.
            _mates[slot] = new Mate { Slot = slot, Name = name ?? "", PlayerId = playerId, State = LinkState.Ok, Since = now };

            // Same person as one dropped: back from a drop.
            for (int i = 0; i < _dropped.Count; i++)
                if (_dropped[i].PlayerId == playerId)
                {
                    // The match is by player id, not slot, so coming back in another slot still
                    // counts as a rejoin. Seconds is the time since the drop.
                    _notes.Add(new DropNote(DropNoteKind.Rejoined, slot, name, now - _dropped[i].Since));
                    Show(new DropLine(DropLineKind.Back, name, 0), now);
                    _dropped.RemoveAt(i);
                    break;
                }
        }

        /// <param name="why">Why they went, as given. Only a drop
        /// (<see cref="LeaveReasons.IsDrop"/>) is waited for.</param>
        public void Left(int slot, string name, ulong playerId, LeaveReason why, double now)
        {
            _mates.Remove(slot);

            // Any older wait for this id is dropped first, so one player is never waited for
            // twice.
            _dropped.RemoveAll(d => d.PlayerId == playerId);
            // Leaving for a reason that is not a drop, or with a window of 0, ends here with no
            // record and no note.
            if (!LeaveReasons.IsDrop(why) || Settings.RejoinWindowSeconds <= 0) return;

            _dropped.Add(new Mate
            {
                Slot = slot, Name = name ?? "", PlayerId = playerId,
                State = LinkState.Dropped, Since = now,
                Until = now + Settings.RejoinWindowSeconds,
            });
            _notes.Add(new DropNote(DropNoteKind.Dropped, slot, name, Settings.RejoinWindowSeconds));
        }

        #endregion

        #region The host

        /// <summary>
        /// The host's connection is gone.
        /// </summary>
        /// <param name="why">Why, as given. A drop is worth waiting out: the watch
        /// waits and retries until the rejoin window ends. Anything else goes solo at
        /// once; <see cref="LeaveReason.HostLeft"/> and a drop with no window get a
        /// line, other reasons none.</param>
        /// <param name="wasActive">Only sessions that ever worked count; while
        /// reconnecting, a failed attempt just schedules the next retry.</param>
        public void HostLost(string hostName, LeaveReason why, bool wasActive, double now)
        {
            // Once solo, host losses are ignored until Reset.
            if (IsSolo) return;

            // Mid-retry, a failed retry only schedules the next one.
            if (Reconnecting && !wasActive)
            {
                // The solo time is not moved, so failed retries never lengthen the window.
                _retryAt = now + Settings.RetrySeconds;
                return;
            }

            // Never active: nothing to report.
            if (!wasActive) return;

            // Every mate record is cleared, including those being waited for, and no Gone notes
            // are added for them.
            _mates.Clear();
            _dropped.Clear();
            // A null or empty name keeps the last known host name.
            _hostName = string.IsNullOrEmpty(hostName) ? _hostName : hostName;

            if (LeaveReasons.IsDrop(why) && Settings.RejoinWindowSeconds > 0)
            {
                // Only the first loss starts the window, resets Tries and adds the Dropped note. A
                // further loss while reconnecting only reschedules the retry.
                if (!Reconnecting)
                {
                    Reconnecting = true;
                    Tries = 0;
                    _soloAt = now + Settings.RejoinWindowSeconds;
                    _notes.Add(new DropNote(DropNoteKind.Dropped, 0, _hostName, Settings.RejoinWindowSeconds));
                }
                _retryAt = now + Settings.RetrySeconds;
                return;
            }

            // A drop when the window is 0 shows StillAlone. A reason that is neither HostLeft nor
            // a drop goes solo with no line.
            GoSolo(why == LeaveReason.HostLeft ? DropLineKind.HostLeft
                 : LeaveReasons.IsDrop(why) ? DropLineKind.StillAlone
                 : (DropLineKind?)null, now);
        }

        /// <summary>True when it is time to retry the host. Once each time <see cref="Settings"/>'s
        /// retry period comes around.</summary>
        public bool RetryDue(double now)
        {
            if (!Reconnecting || now < _retryAt) return false;

            // Infinity makes this return true only once per retry, until HostLost schedules the
            // next one.
            _retryAt = double.PositiveInfinity;
            Tries++;
            _notes.Add(new DropNote(DropNoteKind.RetryNow, 0, _hostName, _soloAt - now));
            return true;
        }

        public void Reconnected(double now)
        {
            if (!Reconnecting) return;

            // Tries is left as it was. It is reset only when the next reconnect spell starts.
            Reconnecting = false;
            // _soloAt minus the window is when the spell began. With window 120 and _soloAt 220,
            // it began at 100, so reconnecting at 130 gives 30.
            _notes.Add(new DropNote(DropNoteKind.Rejoined, 0, _hostName, now - (_soloAt - Settings.RejoinWindowSeconds)));
            Show(new DropLine(DropLineKind.Back, _hostName, 0), now);
        }

        #endregion

        public void Tick(double now, int teammates)
        {
            for (int i = 0; i < _dropped.Count; i++)
            {
                Mate d = _dropped[i];
                if (now >= d.Until)
                {
                    // Stepping i back makes sure the element shifted into this index is checked
                    // too.
                    _dropped.RemoveAt(i--);
                    _notes.Add(new DropNote(DropNoteKind.Gone, d.Slot, d.Name, now - d.Since));
                    // Each Show replaces the current message, so when several mates expire in one
                    // tick only the last one's line remains.
                    Show(new DropLine(teammates > 0 ? DropLineKind.Lost : DropLineKind.LostAlone, d.Name, 0), now);
                }
            }

            if (Reconnecting && now >= _soloAt)
                GoSolo(DropLineKind.StillAlone, now);
        }

        private void GoSolo(DropLineKind? message, double now)
        {
            Reconnecting = false;
            IsSolo = true;
            _mates.Clear();
            _dropped.Clear();
            // For Solo the note's seconds field carries the try count.
            _notes.Add(new DropNote(DropNoteKind.Solo, 0, _hostName, Tries));
            if (message != null) Show(new DropLine(message.Value, _hostName, 0), now);
        }

        /// Forget every mate, note and message.
        public void Reset()
        {
            // Settings and the last host name are kept. The retry and solo times are left alone,
            // but they are only read while Reconnecting, which is cleared here.
            _mates.Clear();
            _dropped.Clear();
            _notes.Clear();
            _message = null;
            Reconnecting = IsSolo = false;
            Tries = 0;
        }

        private void Show(DropLine line, double now)
        {
            // Only one message at a time: a newer one replaces the older and restarts the timer.
            _message = line;
            _messageUntil = now + Settings.MessageSeconds;
        }

        /// <summary>What to draw. With all well there is nothing to draw at all.</summary>
        public void Lines(List<DropLine> into, double now)
        {
            // The list is cleared first, so the caller can reuse one list every frame.
            into.Clear();

            if (Reconnecting)
            {
                into.Add(new DropLine(DropLineKind.Reconnecting, _hostName, Up(_soloAt - now)));
            }
            else
            {
                // When the host is the one with the problem, that line already
                // covers everyone - saying it again for every guest who noticed
                // first is twisting the same knife.
                bool hostHasIt = _mates.TryGetValue(0, out Mate host) && host.State == LinkState.Problem;

                foreach (Mate m in _mates.Values)
                    if (m.State == LinkState.Problem && (!hostHasIt || m.Slot == 0))
                        into.Add(new DropLine(DropLineKind.Problem, m.Name, (int)Math.Floor(now - m.Since)));

                foreach (Mate d in _dropped)
                    into.Add(new DropLine(DropLineKind.WaitingFor, d.Name, Up(d.Until - now)));
            }

            // The message disappears at exactly _messageUntil.
            if (_message != null && now < _messageUntil)
                into.Add(_message.Value);
        }

        /// <summary>
        /// Rounds up so a countdown reads 1 until it truly reaches 0: 2.3 gives 3, 3.0 gives 3, and
        /// -0.5 gives 0. The 1e-9 stops a value like 3.0000000001, a floating-point error, from
        /// showing as 4.
        /// </summary>
        private static int Up(double seconds) => Math.Max(0, (int)Math.Ceiling(seconds - 1e-9));
    }
}
