/*
 * Runs co-op matchmaking: MakeTicket builds a ticket from the Steam lobby or the test launch,
 * Start hands it to MatchClient, and Tick advances the client, the test auto-queue and any pending
 * search again on every call. When the client confirms a match, OnConfirmed passes it to
 * CoopRuntime.ConnectMatch, and a refused connection counts as a fall-through. Each fall-through
 * is counted per partner, and partners that reach two are sent as blocked. OnSessionUp and
 * PlayerStarted reset the search-again count. Queue stats and heart counts go through the same
 * UnityMatchHttp, while MatchTicket writes the outgoing JSON and MatchStatus reads the server's
 * answers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using DamageInsight.Coop.Social;
using DamageInsight.Coop.Net;
using DamageInsight.Coop.Testing;
using DamageInsight.Daily;
using DamageInsight.Describe;
using DamageInsight.Lang;
using DamageInsight.Recording;
using DamageInsight.UI;
using Data;
using UnityEngine;

namespace DamageInsight.Coop.Match
{
    // Queues on the match server and, when a match is confirmed, hands it to
    // CoopRuntime to connect. Test copies use the launch's own match server
    // instead of the daily's.
    internal sealed class CoopMatchmaking
    {
        private readonly CoopRuntime _runtime;
        private readonly CoopLaunch _launch;
        private readonly UnityMatchHttp _http;
        /// <summary>
        /// Each entry holds the trace kind, its detail and the realtime second it was heard.
        /// </summary>
        private readonly List<(string kind, string detail, double at)> _early = new();
        /// <summary>
        /// Set while a test copy has a search of its own going, so that Tick starts at most one at
        /// a time.
        /// </summary>
        private bool _testQueued;
        /// <summary>
        /// A stats request in flight blocks the next one, and _statsAt starts at negative infinity
        /// so the first WantStats always passes the spacing check.
        /// </summary>
        private bool _statsBusy;
        private double _statsAt = double.NegativeInfinity;
        /// <summary>
        /// _requeue holds the reason for a pending search again, _requeueAt the realtime second it
        /// may run, and _requeues how many ran since the last reset.
        /// </summary>
        private string _requeue;
        private double _requeueAt;
        private int _requeues;
        /// <summary>
        /// A latch that counts a single Failed state once, even though TickRequeue sees it on every
        /// tick.
        /// </summary>
        private bool _failedSeen;

        // The queue numbers from the server, asked for at most every
        // StatsSeconds.
        public const double StatsSeconds = 20;
        public QueueStats Stats { get; private set; }
        /// <summary>
        /// The realtime second of the last parsed stats answer; negative infinity until one
        /// arrives.
        /// </summary>
        public double StatsHeard { get; private set; } = double.NegativeInfinity;

        // A match that fell through searches again by itself after a short
        // pause, a limited number of times.
        public const double RequeueSeconds = 3.0;
        public const int MaxRequeues = 5;

        // Heart counts heard from the server, asked for at most four players
        // at a time.
        private readonly Dictionary<ulong, int> _hearts = new();
        /// <summary>
        /// Ids already asked for, so they are not asked twice. A failed request removes them again.
        /// </summary>
        private readonly HashSet<ulong> _heartsAsked = new();

        // Partners whose matches fell through twice are sent as blocked for
        // AvoidSeconds.
        private readonly Dictionary<string, (int fails, double until)> _avoid = new();
        public const double AvoidSeconds = 10 * 60;

        public MatchClient Client { get; }
        public bool Test { get; }
        /// <summary>
        /// Set when a confirmed match could not connect, and cleared by the next Start that builds
        /// a ticket.
        /// </summary>
        public string ConnectProblem { get; private set; } = "";
        public string PartnerName { get; private set; } = "";

        // Why a search again is pending; null when none is.
        public string RequeueReason => _requeue;

        public CoopMatchmaking(CoopRuntime runtime, CoopLaunch launch, bool test)
        {
            _runtime = runtime;
            _launch = launch;
            Test = test;

            // Server is passed as a lambda, so every request reads the current setting.
            _http = new UnityMatchHttp(runtime, () => Server);
            // The client's clock is realtime since startup. Test copies get a ping estimate of -1
            // for every location and have AutoAccept set.
            Client = new MatchClient(_http, () => Time.realtimeSinceStartupAsDouble,
                test ? ((Func<string, int>)(_ => -1)) : SteamPing.Estimate)
            { AutoAccept = test };

            // Trace lines from before tracing is on are kept, up to 64, and
            // written by FlushTrace.
            Client.Log += text => Plugin.Log.LogInfo("[Coop] " + text);
            Client.Trace += (kind, detail) =>
            {
                if (CoopTrace.On) CoopTrace.Write(kind, 0, -1, null, detail);
                else if (_early.Count < 64)
                    _early.Add((kind, detail, Time.realtimeSinceStartupAsDouble));
            };
            // This is the only path from a confirmed match to a connection attempt.
            Client.Confirmed += OnConfirmed;

            // Ping warm-up runs only outside tests, and only when matchmaking was turned on at
            // construction.
            if (!test && (Plugin.CoopMatchmaking?.Value ?? false)) SteamPing.WarmUp();
        }

        /// <summary>
        /// Outside tests, trailing slashes are cut so that request paths starting with '/' join
        /// cleanly. A missing setting gives "", which makes WantStats, WantHearts and GiveHeart
        /// send nothing.
        /// </summary>
        public string Server => Test
            ? _launch.MatchServer
            : (Plugin.DailyServer?.Value ?? "").TrimEnd('/');

        public bool Enabled => Test || (Plugin.CoopMatchmaking?.Value ?? false);

        // Asks the server for the queue numbers, spaced by StatsSeconds.
        public void WantStats()
        {
            var now = Time.realtimeSinceStartupAsDouble;
            // Spacing is measured from the last send. Asked at 100 s, a call at 115 s returns (15
            // < 20) and a call at 121 s sends.
            if (_statsBusy || now - _statsAt < StatsSeconds || string.IsNullOrEmpty(Server)) return;
            _statsBusy = true;
            _statsAt = now;
            _http.Send("GET", "/api/coop/stats", null, 10, (code, body) =>
            {
                _statsBusy = false;
                // A 200 answer that parses replaces Stats and its time, and a 404 clears Stats.
                // Any other answer keeps the last numbers, while the busy flag drops either way.
                var parsed = code == 200 ? QueueStats.Parse(body) : null;
                if (parsed != null) { Stats = parsed; StatsHeard = Time.realtimeSinceStartupAsDouble; }
                else if (code == 404) Stats = null;
            });
        }

        // The heart count of a player, -1 until the server has answered.
        public int HeartsOf(ulong steamId) => _hearts.TryGetValue(steamId, out var n) ? n : -1;

        public void WantHearts(IEnumerable<ulong> steamIds)
        {
            // The filter runs lazily, so only the ids Take reaches are marked. With six new ids,
            // the first four are marked and sent, and the other two stay free for the next call.
            // Zero ids and repeats are skipped.
            var ids = steamIds.Where(id => id != 0 && _heartsAsked.Add(id)).Take(4).ToList();
            if (ids.Count == 0 || string.IsNullOrEmpty(Server)) return;
            var query = string.Join(",", ids.Select(id => id.ToString(CultureInfo.InvariantCulture)));
            _http.Send("GET", "/api/coop/hearts?ids=" + query, null, 10, (code, body) =>
            {
                // On a non-200 answer or an empty body the ids are unmarked, so a later WantHearts
                // asks for them again.
                if (code != 200 || body == null) { foreach (var id in ids) _heartsAsked.Remove(id); return; }
                Node n;
                try { n = GearDoc.ParseNode(body); } catch (Exception) { return; }
                foreach (var id in ids)
                {
                    // The answer is an object keyed by decimal Steam id. An id without a number
                    // keeps HeartsOf at -1, and a number is truncated to int.
                    var sent = n.Num(id.ToString(CultureInfo.InvariantCulture), double.NaN);
                    if (!double.IsNaN(sent)) _hearts[id] = (int)sent;
                }
                Plugin.Log.LogInfo("[Coop] hearts: counts of " + ids.Count + " player(s) heard");
            });
        }

        // Sends one heart from a player to a partner of a match.
        public void GiveHeart(string matchId, ulong giver, ulong to)
        {
            if (string.IsNullOrEmpty(matchId) || giver == 0 || to == 0 || string.IsNullOrEmpty(Server))
            { Plugin.Log.LogInfo("[Coop] hearts: not sent (no match id or no server)"); return; }
            // The JSON is built by hand. Quotes are removed from the match id so it cannot close
            // its string, and both ids go as strings.
            var body = "{\"match\":\"" + matchId.Replace("\"", "")
                     + "\",\"giver\":\"" + giver.ToString(CultureInfo.InvariantCulture)
                     + "\",\"to\":\"" + to.ToString(CultureInfo.InvariantCulture) + "\"}";
            _http.Send("POST", "/api/coop/heart", body, 10, (code, answer) =>
            {
                // An unparsable or missing answer leaves the default node, which is still used for
                // the error text.
                Node n = default;
                try { n = GearDoc.ParseNode(answer ?? "null"); } catch (Exception) { }
                if (code == 200)
                {
                    // The server's new total is stored under the receiver, so HeartsOf(to) shows
                    // it at once.
                    var sent = n.Num("hearts", double.NaN);
                    if (!double.IsNaN(sent)) _hearts[to] = (int)sent;
                }
                var why = code == 200 ? "" : " (" + n.Str("error") + ")";
                Plugin.Log.LogInfo("[Coop] hearts: server answered " + code + why);
                CoopTrace.Write("heart-server", 0, -1, null, code + why);
            });
        }

        /// <summary>
        /// Buffered lines are written with their time rounded to a tenth of a second, then the
        /// buffer is emptied so each line is written once.
        /// </summary>
        public void FlushTrace()
        {
            foreach (var (kind, detail, at) in _early) CoopTrace.Write(kind, 0, -1, null, detail, Math.Round(at, 1));
            _early.Clear();
        }

        /// <summary>
        /// Returns text to show when the search cannot start. It returns null both when the search
        /// began and when the client cannot start right now. A conflict is checked first and also
        /// opens its notice.
        /// </summary>
        public string Start()
        {
            var conflict = CoopConflicts.Blocker;
            if (conflict != null) { CoopConflictNotice.ShowNow(); return conflict; }
            if (!Enabled) return Loc.T("Turn matchmaking on first.");
            if (!CoopRuntime.InCastle) return Loc.T("Hosting and joining work in the castle only.");
            var session = _runtime.Session;
            // A session that exists but has ended does not block a new search.
            if (session != null && session.State != SessionState.Ended) return Loc.T("Leave this game first.");
            if (!Client.CanStart) return null;

            // The ticket is null only when no Steam id is known, and problem then says why.
            var ticket = MakeTicket(out var problem);
            if (ticket == null) return problem;
            ConnectProblem = "";
            Client.Start(ticket);
            return null;
        }

        public void Cancel()
        {
            // Pressing Cancel means the player wants to stop, not that the
            // cancellation itself must also re-queue.
            _requeue = null;
            Client.Cancel();
        }
        /// <summary>
        /// A Test copy never schedules one. An auto-requeue setting of null counts as on, and only
        /// an explicit false stops it. At five searches again, a failure is still counted but
        /// nothing is scheduled.
        /// </summary>
        public void FellThrough(string why)
        {
            // Counted before the checks below, so a failure counts even when
            // no search again follows.
            CountFailure();
            if (Test || Plugin.CoopAutoRequeue?.Value == false || _requeues >= MaxRequeues) return;
            _requeue = why;
            _requeueAt = Time.realtimeSinceStartupAsDouble + RequeueSeconds;
        }
        private void TickRequeue()
        {
            // Only a search the client ended as lost or expired counts as a
            // fall-through.
            var declared = Client.State == MatchState.Failed
                           && Client.Problem is MatchProblem.Lost or MatchProblem.Expired;
            // A failure is counted only when no search again is pending and this Failed state has
            // not been counted yet.
            if (declared && _requeue == null && !_failedSeen)
            {
                _failedSeen = true;
                FellThrough("the search ended (" + Client.Problem + ")");
            }
            // Leaving Failed rearms the latch for the next failure.
            if (Client.State != MatchState.Failed) _failedSeen = false;
            if (_requeue == null || Time.realtimeSinceStartupAsDouble < _requeueAt) return;
            // Something else happened in between (a search or a game is
            // running): the pending search again is dropped.
            if ((Client.Searching || Client.State == MatchState.Confirmed)
                || (_runtime.Session != null && _runtime.Session.State != SessionState.Ended))
            { _requeue = null; return; }
            // Outside the castle, or while the client cannot start, the search again stays pending
            // and is tried on a later tick.
            if (!CoopRuntime.InCastle || !Client.CanStart) return;
            // The count goes up even when Start returns a reason, so refused tries also use up
            // MaxRequeues.
            var why = _requeue; _requeue = null; _requeues++;
            var started = Start();
            Plugin.Log.LogInfo("[Coop] matchmaking: searching again by itself (" + why + ", "
                               + _requeues + " of " + MaxRequeues + ")" + (started != null ? ": not started: " + started : ""));
            CoopTrace.Write("match-requeue", 0, -1, null, why);
        }

        // The match partners as player keys.
        private IEnumerable<string> PartnerKeys()
            => Client.Match?.Partners
                  .Select(p => ulong.TryParse(p.SteamId, NumberStyles.None, CultureInfo.InvariantCulture, out var id) ? Social.SocialRules.PlayerKey(id) : "")
                  .Where(k => k.Length > 0)
               ?? Enumerable.Empty<string>();

        /// <summary>
        /// Each call adds one fail per partner. From the second fail on, every call restarts the
        /// ten minutes, for example a third fail at 900 s avoids that partner until 1500 s.
        /// </summary>
        private void CountFailure()
        {
            var now = Time.realtimeSinceStartupAsDouble;
            foreach (var key in PartnerKeys())
            {
                var n = (_avoid.TryGetValue(key, out var a) ? a.fails : 0) + 1;
                _avoid[key] = (n, n >= 2 ? now + AvoidSeconds : 0);
                if (n >= 2) Plugin.Log.LogInfo("[Coop] matchmaking: a partner's matches fell through twice: others first for 10 min");
            }
        }
        /// <summary>
        /// The block list's keys plus the avoided partners whose time is still ahead, without
        /// duplicates.
        /// </summary>
        private List<string> BlockedKeys()
        {
            var now = Time.realtimeSinceStartupAsDouble;
            var keys = BlockList.Keys.ToList();
            foreach (var pair in _avoid)
                if (pair.Value.until > now && !keys.Contains(pair.Key)) keys.Add(pair.Key);
            return keys;
        }

        // A game started: the count of searches again starts over, the
        // avoided partners stay.
        public void PlayerStarted() { _requeues = 0; _requeue = null; }

        /// <summary>
        /// The client ticks first, so TickRequeue and the test checks see its newest state.
        /// </summary>
        public void Tick()
        {
            Client.Tick();
            TickRequeue();
            // A test copy queues by itself only in the castle, with isolated saves and an idle
            // client. A refused Start rearms the flag and logs the reason.
            if (Test && !_testQueued && CoopRuntime.InCastle && SaveIsolation.IsSafe && Client.State == MatchState.Idle)
            {
                _testQueued = true;
                var started = Start();
                if (started != null) { _testQueued = false; Plugin.Log.LogWarning("[Coop] matchmaking test: not queued: " + started); }
            }
            // A test copy whose match is over queues again once no session
            // is left.
            if (Test && _testQueued && _runtime.Session == null && Client.State is MatchState.Confirmed or MatchState.Done or MatchState.Failed)
            { _testQueued = false; Client.Clear(); }
        }

        /// <summary>
        /// Resets the search-again count and any pending search, forgives this match's partners,
        /// and calls Client.Finish last, after the partners have been read from Client.Match.
        /// </summary>
        public void OnSessionUp()
        {
            _requeues = 0;
            _requeue = null;
            // Partners who got a game going are no longer avoided.
            foreach (var key in PartnerKeys().ToList()) _avoid.Remove(key);
            Client.Finish();
        }

        // ---- The ticket ----

        private MatchTicket MakeTicket(out string problem)
        {
            problem = null;
            string steamId, name;
            if (Test)
            {
                // Each test copy gets its own Steam id, and its name falls back to "Copy" plus its
                // instance number.
                var id = TestSteamId(_launch.Instance);
                steamId = id.ToString(CultureInfo.InvariantCulture);
                name = !string.IsNullOrEmpty(_launch.Name) ? _launch.Name : ("Copy" + _launch.Instance);
            }
            else
            {
                var lobby = _runtime.Lobby;
                var own = lobby?.OwnId ?? 0UL;
                // Outside tests, a lobby with no own id stops the ticket with a message.
                if (own == 0) { problem = Loc.T("Steam is not running: co-op needs Skul started from Steam."); return null; }
                steamId = own.ToString(CultureInfo.InvariantCulture);
                name = lobby.OwnName;
            }

            // Only the three known modes pass, and anything else, null included, becomes "any".
            var mode = Plugin.CoopMatchMode?.Value is "normal" or "darkmirror" or "any"
                ? Plugin.CoopMatchMode.Value : "any";
            var unlocked = DarkMirrorUnlocked();
            // Dark mirror with unknown progress (-1) widens to "any", unless hosting is explicitly
            // off.
            if (mode == "darkmirror" && unlocked < 0 && Plugin.CoopCanHost?.Value != false) mode = "any";

            // One queue per player on the server. Two test copies of the same
            // game have to be two queues.
            var player = DailyService.State?.PlayerId ?? "";
            if (Test) player = "coop-test-copy-" + _launch.Instance;

            // Test tickets force normal mode, a 1000 ms ping limit, hosting by launch role and no
            // ping location.
            var ticket = new MatchTicket
            {
                Player = player,
                SteamId = steamId,
                Name = name ?? "",
                Mod = MyPluginInfo.PLUGIN_VERSION,
                ProtocolVersion = Protocol.WireVersion,
                ModListHash = Protocol.HashModList(CoopRuntime.ModList()),
                Mode = Test ? "normal" : mode,
                DmMin = 0,
                DmMax = 10,
                DmUnlocked = unlocked,
                Dlc = DailyRun.OwnsDlc,
                DlcRun = "any",
                Size = Protocol.MatchmadePlayers,
                Language = (Plugin.CoopMatchSameLanguage?.Value ?? false) ? Loc.Current : "",
                MaxPing = Test ? 1000 : Plugin.CoopMaxPing?.Value ?? 200,
                CanHost = Test ? _launch.Role != CoopRole.Join : Plugin.CoopCanHost?.Value != false,
                PingLocation = Test ? "" : SteamPing.LocalLocation(),
            };
            // Adds the block list plus the partners still avoided.
            ticket.Blocked.AddRange(BlockedKeys());
            if (ticket.Blocked.Count > 0)
                Plugin.Log.LogInfo("[Coop] matchmaking: " + ticket.Blocked.Count + " blocked player(s) sent with the ticket");
            return ticket;
        }

        // Stable ids for the test copies, kept in Steam's account number
        // space so the server treats them like any two accounts.
        public static ulong TestSteamId(int instance)
            => 76561190000000000UL + (ulong)Math.Max(0, instance);

        /// <summary>
        /// A cleared level of 3 gives 4, 10 or more gives 10, and anything below -2 gives -1. Any
        /// exception also gives -1.
        /// </summary>
        private static int DarkMirrorUnlocked()
        {
            // One above the cleared level, capped at 10; -1 when unknown.
            try { return Math.Max(-1, Math.Min(10, GameData.HardmodeProgress.clearedLevel + 1)); }
            catch (Exception) { return -1; }
        }

        /// <summary>
        /// Partner names are joined for display. ConnectMatch returns null on success, and
        /// otherwise the problem is kept, the client finished, and the failure counted as a
        /// fall-through that may search again.
        /// </summary>
        private void OnConfirmed(MatchInfo match)
        {
            PartnerName = string.Join(", ", match.Partners.Select(p => p.Name));
            var problem = _runtime.ConnectMatch(match, Test);
            if (problem == null) return;
            ConnectProblem = problem;
            Plugin.Log.LogWarning("[Coop] matchmaking: the match did not connect: " + problem);
            Client.Finish();
            FellThrough("no connection");
        }
    }

    /// <summary>
    /// Fields map one to one to the JSON keys ToJson writes, and Blocked is filled by MakeTicket.
    /// </summary>
    public sealed class MatchTicket
    {
        public string Player = "";
        public string SteamId = "";
        public string Name = "";
        public string Mod = "";
        public int ProtocolVersion;
        public string ModListHash = "";
        public string Mode = "normal";
        public const int MaxBlocked = 200;

        public int DmMin;
        public int DmMax = 10;
        public int DmUnlocked = -1;
        public bool Dlc;
        public string DlcRun = "any";
        public int Size = Protocol.MatchmadePlayers;
        public string Language;
        public int MaxPing = 200;
        public bool CanHost = true;
        public string PingLocation = "";
        public readonly List<string> Blocked = new();

        /// <summary>
        /// Numbers are clamped on the way out: dmMin and dmMax to 0..10, dmUnlocked to -1..10,
        /// maxPing to 30..1000, so 5 becomes 30 and 1500 becomes 1000. Size is sent as is.
        /// </summary>
        public string ToJson()
        {
            var sb = new System.Text.StringBuilder(256);
            // A length above 1 means something follows the opening brace, so every field but the
            // first gets a leading comma.
            void Str(string key, string value) { sb.Append(sb.Length > 1 ? "," : "").Append('"').Append(key).Append("\":").Append(LogJson.Quote(value ?? "")); }
            void Num(string key, int value) { sb.Append(sb.Length > 1 ? "," : "").Append('"').Append(key).Append("\":").Append(value.ToString(CultureInfo.InvariantCulture)); }
            void Bool(string key, bool value) { sb.Append(sb.Length > 1 ? "," : "").Append('"').Append(key).Append("\":").Append(value ? "true" : "false"); }
            sb.Append('{');
            Str("player", Player); Str("steamId", SteamId); Str("name", Name); Str("mod", Mod);
            Num("protocolVersion", ProtocolVersion); Str("modListHash", ModListHash); Str("mode", Mode);
            Num("dmMin", Math.Max(0, Math.Min(10, DmMin))); Num("dmMax", Math.Max(0, Math.Min(10, DmMax)));
            Num("dmUnlocked", Math.Max(-1, Math.Min(10, DmUnlocked)));
            Bool("dlc", Dlc); Str("dlcRun", DlcRun); Num("size", Size);
            // The language key is left out when empty, which means any language.
            if (!string.IsNullOrEmpty(Language)) Str("language", Language);
            Num("maxPing", Math.Max(30, Math.Min(1000, MaxPing))); Bool("canHost", CanHost); Str("pingLocation", PingLocation ?? "");
            if (Blocked.Count > 0)
            {
                // At most MaxBlocked keys are sent.
                sb.Append(",\"blocked\":[");
                // With 250 keys, the first 200 in list order are sent.
                var take = Math.Min(Blocked.Count, MaxBlocked);
                for (var i = 0; i < take; i++) sb.Append(i > 0 ? "," : "").Append(LogJson.Quote(Blocked[i]));
                sb.Append(']');
            }
            sb.Append('}');
            return sb.ToString();
        }
    }

    /// <summary>
    /// You marks the local player, and EstimatedPing stays -1 when the server sends no number.
    /// </summary>
    public sealed class MatchMember
    {
        public string Name = "";
        public bool You;
        public bool Accepted;
        public bool Host;
        public string PingLocation = "";
        public string SteamId = "";
        public int EstimatedPing = -1;
    }

    /// <summary>
    /// Partners is evaluated anew on each use, giving every member but the local one.
    /// </summary>
    public sealed class MatchInfo
    {
        public string Id = "";
        public string Mode = "normal";
        public string HostName = "";
        public string HostSteamId = "";
        public int Level = -1;
        public bool Dlc;
        public int Size = 2;
        public readonly List<MatchMember> Members = new();
        public int ExpiresIn;
        public int EstimatedPing = -1;
        public bool Accepted;
        public bool YouHost;
        public IEnumerable<MatchMember> Partners => Members.Where(m => !m.You);
    }

    public sealed class MatchStatus
    {
        public string State = "";
        public int Version = -1;
        public int WaitSeconds;
        public int EstimatedWait = -1;
        public int MaxPing;
        public int Position;
        public int Looking;
        public int OtherMods;
        public int OtherVersion;
        public string Notice = "";
        public string Ticket = "";
        public MatchInfo Match;

        /// <summary>
        /// Also true when the answer carried no version, since Parse then keeps -1.
        /// </summary>
        public bool Ended => Version < 0;

        /// <summary>
        /// Returns null for an unparsable body, a blank body or a missing or empty state. Values
        /// read with Raw count only as real numbers, so a null or absent estimate becomes -1.
        /// </summary>
        public static MatchStatus Parse(string json)
        {
            Node doc;
            try { doc = string.IsNullOrWhiteSpace(json) ? default : GearDoc.ParseNode(json); }
            catch (Exception) { return null; }
            if (doc.IsNull || doc.Str("state") is not { Length: > 0 } state) return null;
            var status = new MatchStatus
            {
                State = state,
                Version = (int)doc.Num("version", -1),
                WaitSeconds = (int)doc.Num("waitSeconds"),
                EstimatedWait = doc.Raw("estimatedWait") is double d1 ? (int)d1 : -1,
                MaxPing = (int)doc.Num("maxPing"),
                Position = (int)doc.Num("position"),
                Looking = (int)doc.Num("looking"),
                OtherMods = (int)doc.Num("otherMods"),
                OtherVersion = (int)doc.Num("otherVersion"),
                Notice = doc.Str("notice") ?? "",
            };
            status.Ticket = doc.Str("ticket") ?? "";
            // The match part is read only when present, and a missing host leaves HostName and
            // HostSteamId empty.
            var match = doc.Child("match");
            if (!match.IsNull)
            {
                var info = new MatchInfo
                {
                    Id = match.Str("id") ?? "",
                    Mode = match.Str("mode") ?? "normal",
                    Level = (int)match.Num("level", -1),
                    Dlc = match.Bool("dlc"),
                    Size = (int)match.Num("size", 2),
                    ExpiresIn = (int)match.Num("expiresIn"),
                    EstimatedPing = match.Raw("estimatedPing") is double d2 ? (int)d2 : -1,
                    Accepted = match.Bool("accepted"),
                    YouHost = match.Bool("youHost"),
                };
                var host = match.Child("host");
                if (!host.IsNull) { info.HostName = host.Str("name") ?? ""; info.HostSteamId = host.Str("steamId") ?? ""; }
                // Members keep the server's order.
                foreach (var m in match.List("members"))
                    info.Members.Add(new MatchMember
                    {
                        Name = m.Str("name") ?? "", You = m.Bool("you"),
                        Accepted = m.Bool("accepted"), Host = m.Bool("host"),
                        EstimatedPing = m.Raw("estimatedPing") is double d3 ? (int)d3 : -1,
                        PingLocation = m.Str("pingLocation") ?? "",
                        SteamId = m.Str("steamId") ?? "",
                    });
                status.Match = info;
            }
            return status;
        }

        /// <summary>
        /// Reads the error detail and a seconds value from an answer. Any parse exception returns
        /// "" with seconds at 0.
        /// </summary>
        public static string DetailOf(string json, out int seconds)
        {
            seconds = 0;
            try
            {
                var doc = string.IsNullOrWhiteSpace(json) ? default : GearDoc.ParseNode(json);
                seconds = (int)doc.Num("seconds");
                return doc.Str("detail") ?? "";
            }
            catch (Exception) { return ""; }
        }
    }
}
