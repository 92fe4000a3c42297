namespace DamageInsight.Coop.Match
{
    using System;
    using System.Globalization;

    /// <summary>The client's view of the server's matchmaking, as one small state machine.
    ///
    /// Everything it needs is injected — the transport, the clock, the ping estimate — so it can be tested without
    /// Unity, Steam or a socket.</summary>
    public sealed class MatchClient
    {
        /// <summary>The root of the server's matchmaking routes.</summary>
        public const string Api = "/api/coop";
        /// <summary>How long the server holds one answer before it has to say what happened.</summary>
        public const int PollWait = 20;
        /// <summary>The client's own give-up: comfortably past the server's, so an answer that is merely slow still arrives.</summary>
        public const int PollTimeout = 35;
        /// <summary>Plain questions and answers: join, cancel, accept, decline. These never wait on anything.</summary>
        public const int CallTimeout = 10;
        /// <summary>How long to wait after a failed poll before asking again.</summary>
        public const double RetrySeconds = 3;
        /// <summary>A searching client that is still holding a ticket and has heard nothing for this long stops pretending.</summary>
        public const double LostAfterSeconds = 25;
        /// <summary>How long after a confirmation the client announces the match done itself.</summary>
        public const double FinishAfterSeconds = 30;

        readonly IMatchHttp _http;
        readonly Func<double> _now;
        readonly Func<string, int> _estimate;

        /// <summary>Everything answers against this. A call that returns after the queue was left, or joined again, is dropped.</summary>
        int _generation;
        bool _polling;
        double _lastAnswer;
        /// <summary>Every queue event as kind and detail, for the diagnostic record.</summary>
        public event Action<string, string> Trace;
        double _confirmedAt;
        double _cooldownUntil;
        double _retryAt = -1;
        /// <summary>The last proposal declined, so its re-announcement is not handled as a new one.</summary>
        string _declinedMatch = "";

        /// <summary>Why the server refused, when it said why — for the UI's tooltip and the log, never parsed further.</summary>
        public string Detail { get; private set; } = "";
        /// <summary>The ticket id, once the server has given one.</summary>
        public string TicketId { get; private set; } = "";
        /// <summary>What the local Steam client measures to the proposed players, in milliseconds — -1 while nobody has an estimate.</summary>
        public int CheckedPing { get; private set; } = -1;

        public MatchClient(IMatchHttp http, Func<double> now, Func<string, int> estimatePing = null)
        {
            _http = http;
            _now = now;
            _estimate = estimatePing ?? (_ => -1);
        }

        public event Action Changed;
        public MatchState State { get; private set; }
        public MatchProblem Problem { get; private set; }
        public MatchTicket Ticket { get; private set; }
        /// <summary>The last status the server sent, raw.</summary>
        public MatchStatus Last { get; private set; }
        /// <summary>The proposal in hand while one stands.</summary>
        public MatchInfo Match { get; private set; }
        public double SearchingSince { get; private set; }
        public double ProposalDeadline { get; private set; }
        /// <summary>Raised once when a match is confirmed; the connection is the caller's business.</summary>
        public event Action<MatchInfo> Confirmed;
        /// <summary>Raised for the log too, so the diagnostic option records the queue without special-casing it.</summary>
        public event Action<string> Log;
        public bool AutoAccept { get; set; }

        public int CooldownSecondsLeft =>
            State == MatchState.Cooldown ? (int)Math.Ceiling(Math.Max(0, _cooldownUntil - _now())) : 0;
        public int ProposalSecondsLeft =>
            State == MatchState.Proposed || State == MatchState.Accepted ? (int)Math.Ceiling(Math.Max(0, ProposalDeadline - _now())) : 0;
        public int SearchSeconds =>
            Searching ? (int)Math.Max(0, _now() - SearchingSince) : 0;
        public bool Searching => State >= MatchState.Queueing && State <= MatchState.Accepted;
        public bool CanStart => !Searching && State != MatchState.Confirmed && State != MatchState.Cooldown;

        /// <summary>Join, replacing whatever ticket this client already had — the server's one ticket per user means nothing else is possible.</summary>
        public void Start(MatchTicket ticket)
        {
            // A live ticket or an open confirmed match is cancelled first. This also bumps the
            // generation, so late answers to the old ticket are dropped.
            if (Searching || State == MatchState.Confirmed) Cancel();
            // The join's answer captures this. Any Cancel, Fail, Finish or new Start before it
            // returns makes the answer stale.
            int generation = ++_generation;
            Ticket = ticket;
            TicketId = "";
            Last = null;
            Match = null;
            Problem = MatchProblem.None;
            Detail = "";
            CheckedPing = -1;
            _polling = false;
            _retryAt = -1;
            _declinedMatch = "";
            // The lost-server clock starts at the join, so a silent server is judged from here
            // until the first answer arrives.
            SearchingSince = _lastAnswer = _now();
            SetState(MatchState.Queueing);
            Write("match-queue", ticket.Mode + ", max ping " + ticket.MaxPing
                + (ticket.CanHost ? "" : ", no host")
                + ", language " + (string.IsNullOrEmpty(ticket.Language) ? "any" : ticket.Language)
                + ", ping location " + (string.IsNullOrEmpty(ticket.PingLocation) ? "NONE (the server guesses 250 ms)" : "sent")
                + ", mods " + (ticket.ModListHash ?? "").Substring(0, Math.Min(8, (ticket.ModListHash ?? "").Length)));
            _http.Send("POST", Api + "/queue", ticket.ToJson(), CallTimeout, (code, text) =>
            {
                // 200 carries the first status document (with a Match already when one could be proposed at once).
                var status = code == 200 ? MatchStatus.Parse(text) : null;
                if (generation != _generation)
                {
                    // The queue was left while this was on its way: take the ticket back rather than strand it.
                    if (status != null && status.Ticket.Length > 0)
                        _http.Send("DELETE", Api + "/queue/" + status.Ticket, null, CallTimeout, (_, __) => { });
                    return;
                }
                // Only a status carrying a ticket id counts as joined. Anything else, including a
                // 200 that fails to parse, goes to the refusal handling.
                if (status != null && status.Ticket.Length > 0)
                {
                    TicketId = status.Ticket;
                    _lastAnswer = _now();
                    Apply(status, generation);
                }
                else Refused(code, text, true);
            });
        }

        /// <summary>Leave the queue, or decline a proposal that is still waiting — the same thing from the server's point of view.</summary>
        public void Cancel()
        {
            // Only a live search or a confirmed match has anything to leave. Otherwise this does
            // nothing, so repeated calls change nothing.
            if (!Searching && State != MatchState.Confirmed) return;
            // The generation is bumped before the DELETE, so any poll or answer still in flight
            // drops its result.
            ++_generation;
            _polling = false;
            if (TicketId.Length > 0)
                _http.Send("DELETE", Api + "/queue/" + TicketId, null, CallTimeout, (_, __) => { }); // best effort: the server times absences out anyway
            Write("match-cancel", State.ToString());
            Problem = MatchProblem.None;
            SetState(MatchState.Cancelled);
        }

        public void Accept()
        {
            // Accept keeps the generation. The poll already out stays valid and brings back the
            // server's reaction.
            if (State != MatchState.Proposed || Match == null) return;
            int generation = _generation;
            Write("match-accept", Match.Id);
            SetState(MatchState.Accepted);
            Answer(generation, "accept", "{\"ticket\":" + Recording.LogJson.Quote(TicketId) + "}");
        }

        /// <summary>
        /// A decline is also allowed after accepting, while the proposal still stands.
        /// </summary>
        public void Decline(string reason = "player")
        {
            if ((State != MatchState.Proposed && State != MatchState.Accepted) || Match == null) return;
            int generation = _generation;
            // This is remembered so that the same match id, if the server announces it again, is
            // not treated as a fresh proposal.
            _declinedMatch = Match.Id;
            Write("match-decline", reason);
            Answer(generation, "decline", "{\"ticket\":" + Recording.LogJson.Quote(TicketId) + ",\"reason\":" + Recording.LogJson.Quote(reason) + "}");
            if (reason == "ping")
            {
                // A decline for ping keeps the ticket: the client goes back to waiting in line.
                SetState(MatchState.Queued);
                return;
            }
            // Any reason but ping ends the search. Because the generation is bumped after the
            // decline was sent, the decline's own answer is ignored.
            ++_generation;
            _polling = false;
            Problem = MatchProblem.Declined;
            SetState(MatchState.Cancelled);
        }

        /// <summary>Announce the match over.</summary>
        public void Finish()
        {
            if (State != MatchState.Confirmed) return;
            ++_generation;
            // Take the ticket off the server as well: a leftover ticket would block the next join on the one-ticket rule.
            if (TicketId.Length > 0)
                _http.Send("DELETE", Api + "/queue/" + TicketId, null, CallTimeout, (_, __) => { });
            Write("match-done", Match?.YouHost == true ? "host" : "client");
            SetState(MatchState.Done);
        }

        /// <summary>Put a closed ending away and go back to idle — for the panel's Retry and Cancel, which need a fresh start.</summary>
        public void Clear()
        {
            // This refuses while a search or a confirmed match is live, so the panel cannot drop
            // an open ticket without Cancel or Finish.
            if (Searching || State == MatchState.Confirmed) return;
            Problem = MatchProblem.None;
            SetState(MatchState.Idle);
        }

        /// <summary>Called from the game thread once per frame: reopens the cooldown when its time is up, and retries a poll that went wrong.</summary>
        public void Tick()
        {
            double now = _now();
            // Cooldown ends here on the frame tick rather than on a timer, so Tick must keep
            // running for the panel to reopen.
            if (State == MatchState.Cooldown && now >= _cooldownUntil)
                SetState(MatchState.Idle);
            // A retry is due only after a poll failed softly and none is out. A _retryAt of -1
            // means no retry is scheduled.
            if (Searching && TicketId.Length > 0 && !_polling && _retryAt >= 0 && now >= _retryAt)
            {
                // Too long with no answer is not a slow answer, it is a gone server: say so rather than miming a queue.
                if (now - _lastAnswer > LostAfterSeconds)
                {
                    Fail(MatchProblem.Offline, "no answer for " + (int)(now - _lastAnswer) + " s");
                    return;
                }
                // This is cleared before polling, so one failure schedules exactly one retry.
                _retryAt = -1;
                Poll(_generation);
            }
            // A confirmed match left standing this long is finished in fact: announce it rather than leave it open.
            if (State == MatchState.Confirmed && now - _confirmedAt > FinishAfterSeconds)
            {
                Say("no session " + (int)FinishAfterSeconds + " s after the match: the server is told done");
                Finish();
            }
        }

        void Answer(int generation, string what, string body)
        {
            string id = Match?.Id ?? "";
            _http.Send("POST", Api + "/match/" + id + "/" + what, body, CallTimeout, (code, text) =>
            {
                // A decline that ended the search bumped the generation, so its answer stops here.
                if (generation != _generation) return;
                if (code == 200)
                {
                    var status = MatchStatus.Parse(text);
                    if (status != null) { _lastAnswer = _now(); Apply(status, generation); return; }
                }
                Say(what + " answered " + code + ": " + Short(text));
                // The poll will go on: a lost answer leaves the proposal standing and the record carries it through.
            });
        }

        void Poll(int generation)
        {
            if (_polling || TicketId.Length == 0) return;
            _polling = true;
            // since is the version the client already holds. 0 before any status asks for whatever
            // the server has.
            int since = Last?.Version ?? 0;
            // This is a long poll. The server may hold it for PollWait (20 s), and PollTimeout (35
            // s) leaves 15 s for the answer to travel.
            _http.Send("GET", Api + "/queue/" + TicketId + "?since=" + since.ToString(CultureInfo.InvariantCulture) + "&wait=" + PollWait,
                null, PollTimeout, (code, text) =>
            {
                if (generation != _generation) return; // left or joined again while it was out
                _polling = false;
                // Anything but a parsed 200 carries no new status.
                var status = code == 200 ? MatchStatus.Parse(text) : null;
                if (status != null) { _lastAnswer = _now(); Apply(status, generation); return; }
                string detail = MatchStatus.DetailOf(text, out _);
                // coop_off is checked before the general 404, which would otherwise read as a lost
                // ticket.
                if (code == 404 && detail == "coop_off") { Off(); return; }
                if (code == 404) { Fail(MatchProblem.Lost, detail); return; }
                // A refusal that is not asking again (a hash mismatch, a full queue) stops the queue like any other — looping on it is how the server gets hammered.
                if (code >= 400 && code < 500 && code != 429 && code != 408)
                { Fail(MatchProblem.ServerError, code + " " + detail); return; }
                // No response (code 0), 5xx, 408 and 429 land here. Tick retries them 3 s later
                // until LostAfterSeconds passes with no answer.
                _retryAt = _now() + RetrySeconds;
            });
        }

        void Apply(MatchStatus s, int generation)
        {
            if (generation != _generation) return;
            // An ended ticket is handled before the version check, so it takes effect even when
            // its version is older.
            if (s.Ended) { Ended(s.State); return; }
            if (Last != null && s.Version < Last.Version) { Poll(generation); return; } // a stale answer: never go backwards
            Last = s;
            switch (s.State)
            {
                case "queued":
                    // back in line after a proposal dissolved
                    if (State == MatchState.Proposed || State == MatchState.Accepted) Write("match-requeued", s.Notice);
                    else if (State == MatchState.Queueing) Write("match-queued", "position " + s.Position + ", looking " + s.Looking);
                    Match = null;
                    SetState(MatchState.Queued);
                    break;
                case "proposed":
                    if (s.Match == null) break;
                    // A proposal counts as new when its id changes or the client is not already in
                    // Proposed or Accepted, for example after a requeue.
                    bool arrived = Match == null || Match.Id != s.Match.Id || (State != MatchState.Proposed && State != MatchState.Accepted);
                    Match = s.Match;
                    // A declined proposal that is announced again only updates Match. It never
                    // repeats the ping check or auto-accept.
                    if (arrived && s.Match.Id != _declinedMatch)
                        Proposed(s, generation);
                    else if (s.Match.Accepted && State == MatchState.Proposed)
                        SetState(MatchState.Accepted);
                    else
                        Changed?.Invoke();
                    break;
                case "confirmed":
                    // The accept's answer and the poll both bring the same confirmation: it is acted on once.
                    if (s.Match == null || State == MatchState.Confirmed) break;
                    Match = s.Match;
                    // This starts the FinishAfterSeconds window that Tick uses to announce the
                    // match done.
                    _confirmedAt = _now();
                    // A confirmed match stops the long poll, and the return below skips the
                    // re-poll. The caller owns the connection from here.
                    _polling = false;
                    Write("match-confirmed", (s.Match.YouHost ? "host" : "client") + ", " + s.Match.Mode + (s.Match.Level >= 0 && s.Match.Mode == "darkmirror" ? " " + s.Match.Level : ""));
                    SetState(MatchState.Confirmed);
                    Confirmed?.Invoke(s.Match);
                    return;
            }
            // While still searching, ask again.
            if (Searching && State != MatchState.Queueing && generation == _generation)
                Poll(generation);
        }

        void Proposed(MatchStatus s, int generation)
        {
            // Can we play within the cap? Steam's estimate to each partner's location, measured on this side.
            int mine = -1;
            // The highest known estimate across partners decides. Partners with no location or no
            // estimate are skipped, so mine stays -1 when nothing is known and never exceeds the
            // limit.
            foreach (var p in s.Match.Partners)
                if (p.PingLocation.Length > 0)
                { int estimate = _estimate(p.PingLocation); if (estimate >= 0) mine = Math.Max(mine, estimate); }
            CheckedPing = mine;
            // The server's cap wins. The ticket's cap, then 200 ms, stand in when the server sends
            // none.
            int limit = s.MaxPing > 0 ? s.MaxPing : (Ticket?.MaxPing ?? 200);
            if (mine > limit)
            {
                Write("match-ping-decline", "Steam estimate " + mine + " ms, limit " + limit + " ms");
                Match = s.Match;                 // the decline answers this proposal
                // State is set directly, not through SetState, so Decline's state check passes
                // without raising Changed for a state that is immediately replaced.
                State = MatchState.Proposed;
                Decline("ping");
                return;
            }
            // The deadline is at least one second ahead, so a proposal arriving with no time left
            // still gets a countdown.
            ProposalDeadline = _now() + Math.Max(1, s.Match.ExpiresIn);
            Write("match-proposed", string.Join("+", System.Linq.Enumerable.Select(s.Match.Partners, p => p.Name)) + ", server " + s.Match.EstimatedPing + " ms, steam " + mine + " ms");
            SetState(s.Match.Accepted ? MatchState.Accepted : MatchState.Proposed);
            // The generation is checked again because a Changed handler may have cancelled or
            // restarted the search in the meantime.
            if (AutoAccept && State == MatchState.Proposed && generation == _generation) Accept();
        }

        void Ended(string why)
        {
            _polling = false;
            switch (why)
            {
                case "done": SetState(MatchState.Done); break;
                case "declined": Problem = MatchProblem.Declined; SetState(MatchState.Cancelled); break;
                case "cancelled": SetState(MatchState.Cancelled); break;
                case "timeout": Fail(MatchProblem.Timeout, why); break;
                case "replaced": Fail(MatchProblem.Replaced, why); break;
                default: Fail(MatchProblem.Expired, why); break;
            }
            // Fail has already bumped the generation once. A second bump changes nothing, since
            // only inequality is ever tested.
            ++_generation;
        }

        void Refused(long code, string text, bool queueing)
        {
            string detail = MatchStatus.DetailOf(text, out int seconds);
            if (code == 409 && detail == "cooldown")
            {
                // The cooldown is at least one second, so a refusal with no or zero seconds still
                // passes through Cooldown before Idle.
                _cooldownUntil = _now() + Math.Max(1, seconds);
                Detail = seconds + " s";
                Write("match-cooldown", seconds + " s");
                SetState(MatchState.Cooldown);
                return;
            }
            if (code == 404 && detail == "coop_off") { Off(); return; }
            // Code 0 is the carrier's mark for no HTTP response at all.
            if (code == 0)
            {
                Fail(MatchProblem.Offline, "no connection");
                return;
            }
            // These two details mean this client itself is refused, so they are reported apart
            // from field errors.
            if (code == 400 && (detail == "protocolVersion" || detail == "modListHash"))
            {
                Fail(MatchProblem.VersionRefused, detail);
                return;
            }
            if (code == 400 || code == 422)
            {
                Fail(MatchProblem.BadField, detail.Length > 0 ? detail : Short(text));
                return;
            }
            if (code == 503) { Fail(MatchProblem.QueueFull, detail); return; }
            if (code == 429) { Fail(MatchProblem.RateLimited, detail); return; }
            Fail(MatchProblem.ServerError, code + " " + detail);
        }

        void Off()
        {
            ++_generation;
            _polling = false;
            Write("match-server-off", "");
            SetState(MatchState.ServerOff);
        }

        void Fail(MatchProblem problem, string detail)
        {
            ++_generation;
            _polling = false;
            Problem = problem;
            Detail = detail ?? "";
            Write("match-failed", problem + (Detail.Length > 0 ? ": " + Detail : ""));
            SetState(MatchState.Failed);
        }

        void SetState(MatchState state)
        {
            State = state;
            Changed?.Invoke();
        }

        void Write(string kind, string detail)
        {
            Trace?.Invoke(kind, detail);
            Say(kind + (detail.Length > 0 ? ": " + detail : ""));
        }
        void Say(string text) => Log?.Invoke("matchmaking: " + text);
        /// <summary>
        /// Log text is cut to 120 characters.
        /// </summary>
        static string Short(string text) => text == null ? "" : (text.Length <= 120 ? text : text.Substring(0, 120));
    }
}
