using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using BepInEx.Bootstrap;
using DamageInsight.Coop.Match;
using DamageInsight.Coop.Net;
using DamageInsight.Coop.Sync;
using DamageInsight.Coop.Testing;
using DamageInsight.UI;
using UnityEngine;
using static DamageInsight.Lang.Loc;

namespace DamageInsight.Coop
{
    /// <summary>
    /// Co-op runtime, game side: runs the session in a game instance and shows
    /// the teammates' characters in the own room.
    /// Started by <see cref="CoopRuntime.Begin"/> when the preloader forwarded
    /// co-op flags in this start (a test copy run by the launcher), or when
    /// co-op is turned on outside a test copy.
    /// </summary>
    internal sealed class CoopRuntime : MonoBehaviour
    {
        /// <summary>
        /// States per second sent by SendLocal; it also seeds each Remote's AdaptiveDelay with one
        /// send interval, 1/30 s, about 33 ms.
        /// </summary>
        public const float SendRate = 30f;
        /// <summary>
        /// Period of Report and the divisor for its rates: 300 states received in one period log as
        /// 30 states/s.
        /// </summary>
        private const float ReportSeconds = 10f;
        /// <summary>
        /// Copied into SessionOptions.HandshakeTimeoutSeconds by Open for every session, launcher
        /// or Steam.
        /// </summary>
        private const double HandshakeSeconds = 10f;
        /// A lost visitor waits this long before it joins again.
        private const float RejoinSeconds = 3f;
        /// One session's sender and clock for a Steam lobby: starts or joins
        /// its own session inside the already running game.
        private sealed class LobbySessions : ILobbySessions
        {
            /// <summary>
            /// Holds the runtime so the lobby can drive its private session fields and start
            /// methods without a session of its own.
            /// </summary>
            public LobbySessions(CoopRuntime runtime) => _runtime = runtime;

            public bool InCastle => CoopRuntime.InCastle;

            /// <summary>
            /// Counts only an Active session; during the handshake or after the end it reports 0.
            /// The roster includes the local player, as TickDrops skips LocalSlot when walking it.
            /// </summary>
            public int PlayerCount
            {
                get
                {
                    var session = _runtime._session;
                    return session == null ||
                           session.State != SessionState.Active
                        ? 0 : session.Roster.Count;
                }
            }

            /// <summary>
            /// The drop watch is reset first, so a new lobby starts without slots remembered from
            /// an earlier session. The transport gets maxPlayers - 1 and the session maxPlayers,
            /// e.g. 3 and 4 for a four-player lobby.
            /// </summary>
            public string StartHost(int maxPlayers)
            {
                _runtime._drops.Reset();
                return _runtime.StartHost(SteamTransport.Host(0, maxPlayers - 1),
                    maxPlayers);
            }

            /// <summary>
            /// Lobby settings are applied and the drop watch reset before joining; _steamHost keeps
            /// the host's id so Retry can join the same host again and TickRejoinMemory can
            /// remember its run.
            /// </summary>
            public string StartJoin(ulong hostSteamId)
            {
                _runtime.ApplyLobbySettings();
                _runtime._drops.Reset();
                _runtime._steamHost = hostSteamId;
                var transport = SteamTransport.Join(hostSteamId, 0);
                return _runtime.StartJoin(transport, transport.HostPeer);
            }

            public void StopSession() => _runtime.Stop();

            private readonly CoopRuntime _runtime;
        }

        /// <summary>A remote player as this game sees it.</summary>
        private sealed class Remote
        {
            public int Slot;
            /// <summary>
            /// Key of the map name in the newest snapshot; a different key clears Buffer in
            /// OnPlayerState, and key 0 (sender without player or map) is never buffered.
            /// </summary>
            public uint MapKey;
            public RemoteAvatar Avatar;
            public Loadout Loadout;
            public TeammateBuild Build;
            /// <summary>
            /// Last health values from a usable sample with MaxHealth &gt; 0; they stay unchanged
            /// while no such sample arrives, so the tag bar keeps its last reading.
            /// </summary>
            public float Health;
            public float MaxHealth;
            /// <summary>
            /// Per-period counters for Report, which logs and then zeroes them every ReportSeconds.
            /// </summary>
            public int Received;
            public int Interpolated;
            public int Extrapolated;
            public int Held;
            public int Waiting;
            public int Snaps;
            public int Rewinds;
            public int Moves;
            public string Name = "";
            /// <summary>
            /// Playout delay fed by OnReceive with each snapshot's stamp and receipt time;
            /// DrawRemotes takes the render time from Advance.
            /// </summary>
            public readonly AdaptiveDelay Delay = AdaptiveDelay.ForInternet(1f / SendRate);
            /// <summary>
            /// Holds up to 32 snapshots, roughly one second at 30 states per second.
            /// </summary>
            public readonly SnapshotBuffer<PlayerState> Buffer = new(32);
            /// <summary>
            /// Timed events wait here until DrawRemotes' render time reaches their stamp; builds
            /// never enter it.
            /// </summary>
            public readonly TimedEvents<TeammateEvent> Events = new(16);
            public string Follower = "";
            /// <summary>
            /// Starts at negative infinity so the first render time can never count as a rewind.
            /// </summary>
            public double LastRender = double.NegativeInfinity;
            /// <summary>
            /// Set when the Remote is created, so a newly seen teammate starts with zero silence in
            /// TickDrops.
            /// </summary>
            public double LastHeard = Now;
        }

        #region start

        /// <summary>
        /// One writer shared by SendLocal and SendEvent; each message resets it before writing, so
        /// a message is broadcast before the next one is written.
        /// </summary>
        private readonly NetWriter _writer = new(64);
        /// <summary>
        /// Keyed by slot; entries are created lazily by RemoteOf on the first state or event from
        /// that slot and removed by Forget.
        /// </summary>
        private readonly Dictionary<int, Remote> _remotes = new();
        /// <summary>
        /// Next moment SendLocal may send; advanced by one send interval at a time.
        /// </summary>
        private double _nextSend;
        private double _nextReport;
        /// <summary>
        /// Position and moment of the previous send, used only to estimate velocity between two
        /// sends.
        /// </summary>
        private UnityEngine.Vector2 _lastSentPosition;
        private double _lastSentTime;
        /// Moment of a retry after the line broke (for example when the
        /// host lost the connection), or &lt; 0 when no retry is waiting.
        private double _rejoinAt = -1;
        /// Since when this copy has been waiting for the save redirection of
        /// its launcher, or &lt; 0.
        private double _waitingSince = -1;
        /// <summary>
        /// The start plan from Init or InitSteam; its Starts flag separates launcher sessions from
        /// Steam sessions throughout the class.
        /// </summary>
        private CoopStartPlan _plan;
        private SessionOptions _options;
        private ITransport _transport;
        private CoopSession _session;
        private LocalBot _bot;
        private CoopWorld _world;
        private EnemySync _enemies;
        private SharedScenes _scenes;
        private CoopRevive _revive;
        private SharedLoot _loot;
        private CoopAutoRun _autoRun;
        private BotItems _botItems;
        private BotEssences _botEssences;
        private CoopHealthScaling _health;
        private CoopTimeEffects _timeEffects;
        private CoopHostRules _hostRules;
        private CoopPlayerNotes _playerNotes;
        private CoopSocial _social;
        /// <summary>
        /// Whether the session that just ended had become active; EndRuntimeSession reads it to
        /// tell matchmaking that a match ended before it started.
        /// </summary>
        private bool _endedActive;
        private CoopRunJournal _runJournal;
        private CoopDamageBoard _damageBoard;
        private HostWorld _hostWorld;
        private ConnectionBox _connection;
        /// <summary>
        /// Set by Init or InitSteam; static readers such as SessionClock and SlotOfCharacter go
        /// through it and get null or -1 while no runtime exists.
        /// </summary>
        public static CoopRuntime Instance { get; private set; }
        /// <summary>
        /// The loadout currently sent; null sends it again (after a join).
        /// </summary>
        private Loadout _sentLoadout;
        /// <summary>
        /// Next moment SendLoadout compares the gear again; the gap is 0.25 s.
        /// </summary>
        private double _nextLoadoutCheck;
        private TeammateBuild _sentBuild;
        private double _nextBuildCheck;
        /// <summary>
        /// The character whose motion and damage events are subscribed; Follow moves the
        /// subscriptions when the level manager's player changes.
        /// </summary>
        private Characters.Character _followed;
        /// <summary>
        /// Set by OnApplicationQuit so OnSessionEnded neither treats the end as a visitor's loss
        /// nor schedules a launcher retry.
        /// </summary>
        private bool _quitting;
        /// <summary>
        /// Makes the save-isolation warning in WaitForSave log once per game start.
        /// </summary>
        private bool _saveWarned;
        private SteamLobby _lobby;
        /// True when the session was started by a runtime trigger (a Steam
        /// lobby or an accepted invite) and not by the launcher.
        private bool _runtimeSession;
        /// <summary>
        /// SteamTransport.WarmUp runs once, on the first tick where the lobby reports Steam ready.
        /// </summary>
        private bool _steamWarmed;
        /// <summary>
        /// runInBackground as it was before the first runtime session; EndRuntimeSession restores
        /// it.
        /// </summary>
        private bool _runInBackgroundBefore;
        private CoopMatchmaking _matchmaking;
        /// <summary>
        /// Whether the current session counts as active: true for a host from Open on, for a client
        /// only after Started.
        /// </summary>
        private bool _wasActive;
        /// <summary>
        /// True while PlayOnAlone leaves the session; if that leave ends the session inside the
        /// call, OnSessionEnded sees it and skips reconnecting and runtime-end handling.
        /// </summary>
        private bool _goingSolo;
        /// <summary>
        /// Host Steam id of the last Steam join, or 0; Retry and TickRejoinMemory need a nonzero
        /// value.
        /// </summary>
        private ulong _steamHost;
        /// <summary>
        /// Planned outage from the launcher plan; passed to the lag simulator and armed by
        /// TickDrops once teammates are present.
        /// </summary>
        private Outage _outage;
        /// <summary>
        /// Static, so the game save is backed up at most once per game process, before the first
        /// session outside a test copy.
        /// </summary>
        private static bool _saveBackedUp;
        /// The last matchmaking session's end.
        internal (LeaveReason reason, RejectReason rejection, string hostVersion)?
            LastMatchEnd { get; private set; }

        // <summary>Connecting to a found match: the transport for the game this copy
        // hosts or joins, no panel, then the regular session start.</summary>
        internal string ConnectMatch(Match.MatchInfo match, bool test)
        {
            // Partner ids must be plain digits (NumberStyles.None rejects signs, spaces and
            // separators); unreadable ids and 0 are skipped, and the set folds duplicates, so
            // three members with one bad id admit two.
            HashSet<ulong> ids = new HashSet<ulong>();
            foreach (Match.MatchMember m in match.Partners)
            {
                if (ulong.TryParse(m.SteamId,
                        System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out ulong id) && id != 0)
                {
                    ids.Add(id);
                }
            }

            // Cleared first so a caller sees only this attempt's end once a session later ends.
            LastMatchEnd = null;
            // Launcher test copies: the server's host choice overrides the plan's kind (a mismatch
            // is only logged), and a host admits partners by player id, because Init gave these
            // copies test ids as player ids.
            if (test)
            {
                if (!_plan.Starts)
                {
                    return "no launcher plan";
                }
                if (match.YouHost != (_plan.Kind == CoopStartKind.Host))
                {
                    Plugin.Log.LogWarning(string.Format(
                        "[Coop] matchmaking test: the server picked this copy as {0}, the launcher as {1}",
                        match.YouHost ? "host" : "client", _plan.Kind));
                }
                _plan.Kind = match.YouHost ? CoopStartKind.Host : CoopStartKind.Join;
                _matchAdmit = match.YouHost ? ids : null;
                _matchAdmitBySteam = false;
                // Lets StartSession pass its matchmaking-test gate; without it the test copy would
                // keep waiting.
                _matchTestConfirmed = true;
                _matchSession = true;
                // Any earlier transport and session are dropped before the UDP session starts from
                // the adjusted plan.
                CloseTransport();
                StartSession();
                return null;
            }
            if (!InCastle)
            {
                return "co-op starts in the castle only";
            }
            // Set before the start so Open builds CoopSocial with the match id; each failure path
            // below clears it again.
            _matchSession = true;
            string error;
            if (match.YouHost)
            {
                // A match host without partners would admit nobody, so the start is refused.
                if (ids.Count == 0)
                {
                    _matchSession = false;
                    return "the server sent no partner";
                }
                _matchAdmit = ids;
                // Real matches admit by the connecting Steam peer id rather than the player id the
                // peer reports.
                _matchAdmitBySteam = true;
                // Sizes are clamped: a match of 3 gives Host(0, 2) and 3 players; a size of 1 or 0
                // still gives Host(0, 1) and 2 players.
                error = StartHost(
                    SteamTransport.Host(0, Math.Max(1, match.Size - 1)),
                    Math.Max(2, match.Size));
            }
            else
            {
                // The host id must parse the same strict way as partner ids; 0 counts as missing.
                if (!ulong.TryParse(match.HostSteamId,
                        System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out ulong hostSteam) || hostSteam == 0)
                {
                    _matchSession = false;
                    return "the server sent no host";
                }
                _matchAdmit = null;
                ApplyLobbySettings();
                _steamHost = hostSteam;
                var transport = SteamTransport.Join(hostSteam, 0);
                error = StartJoin(transport, transport.HostPeer);
            }
            // On failure the match state is cleared, so InMatchSession stays false and a later
            // lobby or rejoin start is not gated by this match.
            if (error != null)
            {
                _matchAdmit = null;
                _matchSession = false;
            }
            return error;
        }

        /// <summary>Leaves a started match without the game closing.</summary>
        internal void LeaveMatch()
        {
            // Only a match session is left; Stop itself also ignores sessions that were not
            // started at runtime.
            if (InMatchSession)
            {
                Stop();
            }
        }

        /// <summary>
        /// Ids allowed into a hosted match session, or null for no gate; Open copies it into the
        /// session's Admit check.
        /// </summary>
        private HashSet<ulong> _matchAdmit;
        private bool _matchAdmitBySteam;
        private bool _matchSession;
        private bool _matchTestConfirmed;

        internal CoopMatchmaking Matchmaking => _matchmaking;

        /// <summary>
        /// True from the match start through the handshake until the session ends, not only while
        /// it is Active.
        /// </summary>
        internal bool InMatchSession
            => _matchSession && _session != null &&
               _session.State != SessionState.Ended;

        /// <summary>
        /// Host-only: true when the drop watch marks any peer slot as dropped; slot 0 is the host
        /// itself, so the loop starts at 1.
        /// </summary>
        internal bool WaitingForRejoin
        {
            get
            {
                if (_session == null || !_session.IsHost)
                {
                    return false;
                }
                for (int i = 1; i < Protocol.MaxPlayers; i++)
                {
                    if (_drops.IsDropped(i))
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>A remembered run is picked up again (Steam terms).</summary>
        internal bool InRejoinSession
            => _rejoinSession && _session != null &&
               _session.State != SessionState.Ended;

        /// <summary>The host's run is meanwhile over (it is in the castle):
        /// this copy leaves the session and plays on alone.</summary>
        internal void RejoinRunOver(string hostSpot)
        {
            // Marks the run as over for the window, drops the remembered place so it is not
            // offered again, then leaves; the end handling stores LastRejoinEnd.
            Plugin.Log.LogInfo("[Coop] rejoin: " + LastRejoinHost +
                "'s run is over (the host is in " + hostSpot +
                "): leaving, this game plays on alone");
            RejoinRunWasOver = true;
            RunRejoin.Forget("the host's run is over");
            Stop();
        }

        /// <summary>The remembered run, if one is in reach right now.</summary>
        internal RunRejoin.Place RejoinOffer
        {
            get
            {
                // Only an explicit false turns rejoining off; a missing setting counts as on.
                bool rejoinOff = Plugin.CoopRejoinAfterCrash?.Value == false;
                // A rejoin is offered only in Steam co-op without a launcher plan, with Steam
                // ready and the lobby idle or failed, so never while hosting or joining a lobby.
                bool steam = !_plan.Starts && _lobby != null && _lobby.SteamReady &&
                            (_lobby.State == LobbyState.Idle ||
                             _lobby.State == LobbyState.Failed);
                // Matches and running reconnect attempts take precedence over a remembered run.
                if (!steam || rejoinOff || _matchSession || _drops.Reconnecting)
                {
                    return null;
                }
                var remembered = RunRejoin.Current;
                bool inSession = _session != null &&
                                 _session.State != SessionState.Ended;
                // RunRejoin.Offers weighs the remembered place against the current seed and
                // whether a session runs.
                return RunRejoin.Offers(remembered, RunSeedNow(), inSession)
                    ? remembered : null;
            }
        }

        /// <summary>Joins the remembered host's run again:
        /// no panel, no save nonce, the account's own save.</summary>
        internal string RejoinRun()
        {
            // Reads the offer again so every gate of RejoinOffer also holds here.
            var place = RejoinOffer;
            if (place == null)
            {
                return "no run to rejoin";
            }
            // The previous rejoin's result and run-over flag are cleared before the new attempt.
            LastRejoinEnd = null;
            RejoinRunWasOver = false;
            LastRejoinHost = place.HostName ?? "";
            ApplyLobbySettings();
            _drops.Reset();
            _steamHost = place.Host;
            _rejoinSession = true;
            var transport = SteamTransport.Join(place.Host, 0);
            // rejoin=true lets StartAtRuntime start outside the castle, since the remembered run
            // is mid-level.
            string error = StartAtRuntime(transport, transport.HostPeer, Protocol.MaxPlayers, true);
            // On failure the flag is cleared, so InRejoinSession stays false and EndRuntimeSession
            // does not report a rejoin.
            if (error != null)
            {
                _rejoinSession = false;
            }
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Coop] rejoining {place.HostName}'s run (seed {place.Seed}): ") +
                (error ?? "started"));
            // The trace records the same result text as the log, "started" or the error.
            CoopTrace.Write("rejoin-run", 0, -1, place.HostName,
                error ?? "started", place.Seed, double.NaN, double.NaN, -1);
            return error;
        }

        /// <summary>Leaves a running rejoin without the game closing.</summary>
        internal void LeaveRejoin()
        {
            if (InRejoinSession)
            {
                Stop();
            }
        }

        /// <summary>The last rejoin session's end.</summary>
        internal (LeaveReason reason, RejectReason rejection, string hostVersion)?
            LastRejoinEnd { get; private set; }

        /// <summary>
        /// Set by RejoinRunOver and cleared by RejoinRun, so it describes the latest rejoin only.
        /// </summary>
        internal bool RejoinRunWasOver { get; private set; }
        internal string LastRejoinHost { get; private set; } = "";
        /// <summary>
        /// Marks the runtime session as a rejoin; EndRuntimeSession then records LastRejoinEnd
        /// instead of telling the lobby or matchmaking.
        /// </summary>
        private bool _rejoinSession;
        /// <summary>
        /// Throttles TickRejoinMemory to once per second.
        /// </summary>
        private double _nextRejoinMemory;

        /// <summary>Keeps the remembered-run slot current while the host's
        /// place is sane.</summary>
        private void TickRejoinMemory(double now)
        {
            // Runs from every Update but does its work at most once per second.
            if (now < _nextRejoinMemory)
            {
                return;
            }
            _nextRejoinMemory = now + 1;
            // Reaching the castle means this game's run ended, so any remembered place is
            // forgotten whatever the session state.
            if (InCastle)
            {
                // A run that ends reaches the castle: the remembered place
                // is dropped here.
                if (RunRejoin.Current != null)
                {
                    RunRejoin.Forget("in the castle: the run is over for this game");
                }
                return;
            }
            var session = _session;
            // Only an Active client session of a Steam join, outside launcher plans and with
            // rejoining on, records a place.
            if (session == null || session.State != SessionState.Active ||
                session.IsHost || _steamHost == 0 || _plan.Starts ||
                Plugin.CoopRejoinAfterCrash?.Value == false)
            {
                return;
            }
            int? seed = RunSeedNow();
            // The run seed must match the seed CoopWorld recorded with a nonzero run id, so only a
            // run this session has bound is remembered.
            if (!seed.HasValue || CoopWorld.RunId == 0 ||
                CoopWorld.RunIdSeed != seed.Value)
            {
                return;
            }
            var current = RunRejoin.Current;
            string name = session.PlayerAt(0)?.Name ?? "";
            // Nothing is written while host, seed and host name are unchanged, so the slot is only
            // rewritten on a change.
            if (current != null && current.Host == _steamHost &&
                current.Seed == seed.Value && current.HostName == name)
            {
                return;
            }
            RunRejoin.Remember(_steamHost, name, seed.Value);
        }

        /// <summary>True while the local player is in the castle.</summary>
        internal static bool InCastle
        {
            get
            {
                // The null-conditional chain yields null when the service, level manager or
                // chapter is missing, and null counts as outside the castle.
                Level.Chapter.Type? type = Singletons.Singleton<Services.Service>.Instance
                    ?.levelManager?.currentChapter?.type;
                return type == Level.Chapter.Type.Castle ||
                       type == Level.Chapter.Type.HardmodeCastle;
            }
        }

        /// <summary>The current run's seed, or null outside a run.</summary>
        internal static int? RunSeedNow()
        {
            // Null without a chapter or in the castle; otherwise the save's random seed, read
            // through RunSeed when the session needs it.
            if (Singletons.Singleton<Services.Service>.Instance?.levelManager
                    ?.currentChapter == null || InCastle)
            {
                return null;
            }
            return Data.GameData.Save.instance.randomSeed;
        }

        /// <summary>
        /// PeerId.None is the host marker: Open hosts when the host peer is none.
        /// </summary>
        internal string StartHost(ITransport transport, int maxPlayers = Protocol.MaxPlayers)
            => StartAtRuntime(transport, PeerId.None, maxPlayers);

        /// <summary>Joins a session through a Steam lobby or an accepted
        /// invite.</summary>
        internal string StartJoin(ITransport transport, PeerId host)
            => StartAtRuntime(transport, host, Protocol.MaxPlayers);

        /// <summary>Ends a runtime-started session.</summary>
        internal void Stop()
        {
            // Launcher sessions are never left here; Leave ends the session and the cleanup
            // happens in the SessionEnded handler, not in Stop.
            if (!_runtimeSession || _session == null)
            {
                return;
            }
            try
            {
                _session.Leave();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Coop] leaving: " + e.Message);
            }
        }

        /// <summary>Starts a session inside the already running game (Steam
        /// terms): no panel, no save nonce, the chosen lobby size.</summary>
        private string StartAtRuntime(ITransport transport, PeerId host,
            int maxPlayers, bool rejoin = false)
        {
            // The caller hands over the transport, so every refusal disposes it before returning.
            if (!TestBuild.MayStart)
            {
                // No session takes the caller's transport, so it is disposed here too.
                try { transport?.Dispose(); } catch (Exception) { }
                return TestBuild.Expired
                    ? "This test build has ended."
                    : "This test build starts co-op once it reached the internet (build-check.example).";
            }
            // The first matching reason wins: a launcher plan, a running session, being outside
            // the castle (except for a rejoin), Steam without an own id, then the Steam
            // transport's failure text, else the mod-conflict blocker, which is null when nothing
            // conflicts.
            string block;
            if (_plan.Starts)
            {
                block = "a test session from the launch options runs";
            }
            else if (_session != null && _session.State != SessionState.Ended)
            {
                block = "a session runs already";
            }
            else if (!(InCastle || rejoin))
            {
                // A remembered run rejoins at once, wherever it stands.
                block = "co-op starts in the castle only";
            }
            else if (transport is SteamTransport steam && steam.Self.IsNone)
            {
                block = "Steam is not running";
            }
            else
            {
                block = (transport as SteamTransport)?.Failed
                    ?? CoopConflicts.Blocker;
            }
            if (block != null)
            {
                // Compared with the same property read above (its text), so only the
                // mod-conflict block shows the notice.
                if (block == CoopConflicts.Blocker)
                {
                    CoopConflictNotice.ShowNow();
                }
                try
                {
                    transport?.Dispose();
                }
                catch (Exception)
                {
                    // fresh transport or a dead SteamTransport handle
                }
                Plugin.Log.LogWarning("[Coop] the session did not start: " + block);
                return block;
            }
            // The previous transport and session reference are dropped before the new session is
            // built.
            CloseTransport();
            // A close still deferred from the last session must not hit the new transport on the
            // next Update.
            _closeEnded = false;
            // The name falls back to "Player", the id to the transport's own id when the lobby has
            // none, and the size is clamped to [2, Protocol.MaxPlayers]: 1 becomes 2, 9 becomes
            // the protocol maximum.
            _options = new SessionOptions
            {
                PlayerName = string.IsNullOrEmpty(_lobby?.OwnName)
                    ? "Player" : _lobby.OwnName,
                PlayerId = _lobby?.OwnId is { } ownId && ownId != 0
                    ? ownId : transport.Self.Value,
                ModVersion = MyPluginInfo.PLUGIN_VERSION,
                ModListHash = Protocol.HashModList(ModList()),
                RunSeed = RunSeedNow,
                MaxPlayers = Math.Max(2, Math.Min(Protocol.MaxPlayers, maxPlayers)),
            };
            // If Open throws, the half-built session is dropped and the transport disposed; the
            // caller gets the exception's type name.
            try
            {
                Open(transport, host);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[Coop] could not start the session: " + e);
                CloseTransport();
                try
                {
                    transport.Dispose();
                }
                catch (Exception)
                {
                    // already closing
                }
                return "the session could not start (" + e.GetType().Name + ")";
            }
            // Only the first runtime session stores the old value; a reconnect while
            // _runtimeSession is still true keeps the value from before co-op started.
            if (!_runtimeSession)
            {
                _runInBackgroundBefore = Application.runInBackground;
            }
            _runtimeSession = true;
            // A runtime session keeps running while the window is unfocused, like launcher
            // sessions.
            Application.runInBackground = true;
            return null;
        }

        /// <summary>
        /// Returns true while the copy still waits, which makes Update return early; once the save
        /// is isolated it clears the flag, starts the session and returns false.
        /// </summary>
        private bool WaitForSave(double now)
        {
            if (SaveIsolation.IsSafe)
            {
                if (_waitingSince >= 0)
                {
                    Plugin.Log.LogInfo(
                        $"[Coop] the test save is redirected after {now - _waitingSince:0.0} s: starting");
                }
                _plan.NeedsSaveIsolation = false;
                StartSession();
                return false;
            }
            // The first waiting tick records the start; the warning comes once after more than 60
            // seconds.
            if (_waitingSince < 0)
            {
                _waitingSince = now;
            }
            else if (!_saveWarned && now - _waitingSince > 60)
            {
                _saveWarned = true;
                Plugin.Log.LogWarning(
                    "[Coop] co-op stays off: the test copy's save is not isolated (" +
                    SaveIsolation.Problem + ")");
            }
            return true;
        }

        /// <summary>The mod list as sent in the handshake:
        /// "GUID@Version", one entry per installed plugin.</summary>
        internal static IEnumerable<string> ModList()
        {
            // A failure while reading plugin metadata is logged and the entries gathered so far
            // are returned, which changes the hashed list.
            var list = new List<string>();
            try
            {
                foreach (var info in Chainloader.PluginInfos.Values)
                {
                    if (info.Metadata != null)
                    {
                        list.Add(info.Metadata.GUID + "@" + info.Metadata.Version);
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Coop] the mod list could not be read: " + e.Message);
            }
            return list;
        }

        /// <summary>
        /// Starts the launcher plan's UDP session; each start also cancels a pending launcher
        /// retry.
        /// </summary>
        private void StartSession()
        {
            _rejoinAt = -1;
            // A matchmaking test copy waits until ConnectMatch has confirmed its partner and set
            // the flag.
            if (_matchmaking is { Test: true } &&
                !_matchTestConfirmed)
            {
                // The launch's own match: waits for the confirmed partner.
                return;
            }
            try
            {
                var udp = new UdpTransportOptions { Port = _plan.Port };
                ITransport transport = _plan.Kind == CoopStartKind.Host
                    ? UdpTransport.Host(udp)
                    : UdpTransport.Join(udp);
                // The lag simulator wraps the UDP transport when the plan carries lag settings or
                // a planned outage; missing lag settings use defaults.
                if (_plan.Lag != null || _outage != null)
                {
                    transport = new LagSimulator(
                        transport, _plan.Lag ?? new LagSettings(),
                        CoopLaunch.Current.Instance, () => Now)
                    { Outage = _outage };
                }
                Open(transport,
                    _plan.Kind == CoopStartKind.Host ? PeerId.None : UdpTransport.HostPeer);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[Coop] could not start the session: " + e);
                CloseTransport();
                // A failed join is tried again after RejoinSeconds by Update; a failed host start
                // stays off.
                if (_plan.Kind == CoopStartKind.Join)
                {
                    _rejoinAt = Now + RejoinSeconds;
                }
            }
        }

        /// <summary>
        /// Set when the session ended inside its own callbacks; Update closes the transport on its
        /// next tick instead of disposing it mid-callback.
        /// </summary>
        private bool _closeEnded;

        private void Open(ITransport transport, PeerId host)
        {
            // Outside test copies the game save is backed up once before any session can change
            // it.
            if (!_saveBackedUp && !CoopLaunch.Current.IsTestCopy)
            {
                _saveBackedUp = true;
                DamageInsight.SaveSlots.SlotSwitcher.BackupGameSave();
            }
            _transport = transport;
            if (!host.IsNone)
            {
                LogRelay("joining");
            }
            // Drop timings are taken from the settings at each open, so changed settings apply to
            // the next session or retry.
            var drops = DropSettingsNow();
            _drops.Apply(drops);
            _options.TimeoutSeconds = _drops.Settings.DropSeconds;
            _options.HandshakeTimeoutSeconds = HandshakeSeconds;
            _options.RejoinWindowSeconds = _drops.Settings.RejoinWindowSeconds;
            _options.KeepRunPlaces =
                Plugin.CoopRejoinAfterCrash?.Value ?? true;
            // The host marker decides the role; both roles get the same options and clock.
            _session = host.IsNone
                ? CoopSession.Host(transport, _options, Now)
                : CoopSession.Join(transport, host, _options, Now);
            // A host is active from the start; a client becomes active only when Started fires.
            _wasActive = _session.IsHost;
            _session.Log += text => Plugin.Log.LogInfo("[Coop] " + text);
            // Matchmaking gate: only the matched players enter.
            if (_session.IsHost && _matchAdmit != null)
            {
                HashSet<ulong> admit = _matchAdmit;
                bool bySteam = _matchAdmitBySteam;
                // The lambda captures local copies, so clearing _matchAdmit later does not change
                // this session's gate.
                _session.Admit = (peer, playerId) =>
                    admit.Contains(bySteam ? peer.Value : playerId);
            }
            // Started switches the trace to this session's side and tells the drop watch the link
            // is back; clients also tell matchmaking the session is up.
            _session.Started += () =>
            {
                Plugin.Log.LogInfo(string.Format(
                    "[Coop] session started: slot {0} of {1} ({2})",
                    _session.LocalSlot, _session.Roster.Count,
                    _session.IsHost ? "host" : "client"));
                _wasActive = true;
                _drops.Reconnected(Now);
                StartTrace();
                if (!_session.IsHost)
                {
                    _matchmaking?.OnSessionUp();
                }
            };
            if (_session.IsHost)
            {
                StartTrace();
            }
            // Clearing the sent loadout and build makes the next checks send both again, so a
            // newcomer gets them.
            _session.PlayerJoined += p =>
            {
                Plugin.Log.LogInfo(string.Format(
                    "[Coop] {0} joined (slot {1})", p.Name, p.Slot));
                _sentLoadout = null;
                _sentBuild = null;
                if (_session.IsHost)
                {
                    _matchmaking?.OnSessionUp();
                }
                _drops.Joined(p.Slot, p.Name, p.PlayerId, Now);
            };
            // A leaving player's copy and tag are removed at once; the drop watch decides about
            // waiting and notices.
            _session.PlayerLeft += (p, why) =>
            {
                Plugin.Log.LogInfo(string.Format(
                    "[Coop] {0} left (slot {1}): {2}", p.Name, p.Slot, why));
                if (why == LeaveReason.ConnectionLost ||
                    why == LeaveReason.Timeout)
                {
                    LogRelay("lost slot " + p.Slot);
                }
                Forget(p.Slot);
                _drops.Left(p.Slot, p.Name, p.PlayerId, why, Now);
            };
            _session.SessionEnded += OnSessionEnded;
            // Each part of a previous session is disposed before it is replaced; CoopHostRules is
            // built before the parts that take its Revive and Balance rules.
            _world?.Dispose();
            _world = new CoopWorld(_session, this, _tags, _drops.Reconnecting);
            _enemies?.Dispose();
            _enemies = new EnemySync(_session, AvatarOf, SlotOf, PlayerOf);
            _scenes?.Dispose();
            _scenes = new SharedScenes(_session);
            _hostRules?.Dispose();
            _hostRules = new CoopHostRules(_session);
            _playerNotes?.Dispose();
            _playerNotes = new CoopPlayerNotes(_session, _hostRules);
            _social?.Dispose();
            _social = new CoopSocial(_session, _matchSession,
                transport is SteamTransport,
                _matchSession ? _matchmaking?.Client.Match?.Id : null);
            _runJournal?.Dispose();
            _runJournal = new CoopRunJournal(_session);
            _damageBoard?.Dispose();
            _damageBoard = new CoopDamageBoard(_session);
            _hostWorld?.Dispose();
            _hostWorld = new HostWorld(_session);
            _connection?.Destroy();
            _connection = new ConnectionBox(_session, _tags);
            _revive?.Dispose();
            _revive = new CoopRevive(_session, PlayerOf, SlotOf, _tags,
                _hostRules.Revive);
            _loot?.Dispose();
            _loot = new SharedLoot(_session, PlayerOf);
            _health?.Dispose();
            _health = new CoopHealthScaling(_session, _hostRules.Balance);
            _timeEffects?.Dispose();
            _timeEffects = new CoopTimeEffects(_session);
            // Handlers for teammate states and events; the host relays both kinds so clients also
            // see each other.
            _session.RegisterHandler(MessageType.PlayerState, OnPlayerState);
            _session.RegisterHandler(MessageType.TimedEvent, OnTeammateEvent);
            if (_session.IsHost)
            {
                _session.SetRelay(MessageType.PlayerState, true);
                _session.SetRelay(MessageType.TimedEvent, true);
            }
            Plugin.Log.LogInfo("[Coop] " +
                (_session.IsHost ? "hosting" : "joining") + " as " + _options.PlayerName + ": " +
                (_plan.Starts ? _plan.ToString() :
                    $"{transport.GetType().Name}, self {transport.Self.Value}, host " +
                    (host.IsNone ? "this game" : host.Value.ToString())));
        }

        /// <summary>Starts or switches the trace for the session's side.</summary>
        private void StartTrace()
        {
            // With a trace already running only the side switches; otherwise a new trace starts on
            // the session clock, falling back to local time without a session.
            var session = _session;
            if (session == null)
            {
                return;
            }
            if (CoopTrace.On)
            {
                string side = session.IsHost ? "host" : "client";
                CoopTrace.SwitchSide(side);
                CoopTrace.Write("session", 0, -1, null, side,
                    double.NaN, double.NaN, double.NaN, session.LocalSlot);
                LogRelay("session start");
                return;
            }
            CoopTrace.Start(session.IsHost ? "host" : "client",
                () => _session != null ? _session.ToSessionTime(Now) : Now);
            CoopTrace.Write("session", 0, -1, null, session.IsHost ? "host" : "client",
                double.NaN, double.NaN, double.NaN, session.LocalSlot);
            _matchmaking?.FlushTrace();
            CoopProbe.Start(local =>
                _session != null ? _session.ToSessionTime(local) : local);
            LogRelay("session start");
        }

        /// <summary>Logs the Steam relay status of a Steam transport.</summary>
        private void LogRelay(string when)
        {
            // Only Steam transports have a relay status; a null description logs nothing.
            if (!(_transport is SteamTransport))
            {
                return;
            }
            string status = SteamRelay.Describe();
            if (status == null)
            {
                return;
            }
            Plugin.Log.LogInfo("[Coop] Steam " + status + " (" + when + ")");
            CoopTrace.Write("relay-status", 0, -1, when, status,
                double.NaN, double.NaN, double.NaN, -1);
        }

        /// <summary>
        /// Runs when the session ends, possibly from inside session code, so the transport close is
        /// deferred through _closeEnded.
        /// </summary>
        private void OnSessionEnded(LeaveReason why)
        {
            Plugin.Log.LogInfo("[Coop] session ended: " + why);
            bool lost = why == LeaveReason.ConnectionLost ||
                        why == LeaveReason.Timeout;
            if (lost)
            {
                LogRelay("session lost");
            }
            var session = _session;
            // Captured before TearDown, which replaces the parts; _endedActive keeps the value for
            // EndRuntimeSession.
            bool wasActive = _wasActive;
            _endedActive = wasActive;
            _wasActive = false;
            // A visitor lost its host only when this copy is a client that is neither quitting nor
            // leaving to play alone.
            bool visitorLeft = session != null && !session.IsHost &&
                               !_quitting && !_goingSolo;
            // Held only for TearDown while the line broke, so a downed visitor's state can survive
            // a reconnect; the finally always resets it.
            CoopRevive.KeepDownThroughDrop = visitorLeft && lost;
            try
            {
                TearDown();
            }
            finally
            {
                CoopRevive.KeepDownThroughDrop = false;
            }
            if (visitorLeft)
            {
                // The drop watch decides between reconnecting and solo; in both cases the
                // transport close is deferred and the runtime session is not ended yet.
                _drops.HostLost(session.PlayerAt(0)?.Name ?? "", why, wasActive, Now);
                if (!_drops.Reconnecting)
                {
                    CoopRevive.EndPendingDown("no rejoin after the broken line");
                }
                if (_drops.Reconnecting || _drops.IsSolo)
                {
                    _closeEnded = true;
                    _rejoinAt = -1;
                    return;
                }
            }
            // Any other end finishes a pending down.
            CoopRevive.EndPendingDown("the session ended");
            // PlayOnAlone ends the runtime session itself after its leave.
            if (_goingSolo)
            {
                _closeEnded = true;
                return;
            }
            if (_runtimeSession)
            {
                EndRuntimeSession(why, session);
                return;
            }
            // Launcher clients retry after RejoinSeconds unless rejected, kicked or quitting;
            // hosts never retry.
            if (!_quitting && _plan.Kind == CoopStartKind.Join &&
                why != LeaveReason.Rejected && why != LeaveReason.Kicked)
            {
                _rejoinAt = Now + RejoinSeconds;
            }
        }

        /// <summary>Ends a runtime-started session and tells the lobby,
        /// the rejoin or the match what became of it.</summary>
        private void EndRuntimeSession(LeaveReason why, CoopSession session)
        {
            // Restores the background setting and defers the transport close before reporting the
            // end.
            _runtimeSession = false;
            _closeEnded = true;
            Application.runInBackground = _runInBackgroundBefore;
            bool lost = why == LeaveReason.ConnectionLost ||
                        why == LeaveReason.Timeout;
            // A client forgets its remembered run on any end but a broken line, so a crash or drop
            // can still be rejoined.
            if (session != null && !session.IsHost && !lost)
            {
                RunRejoin.Forget("the session ended: " + why +
                    (session.Rejection != RejectReason.None
                        ? " / " + session.Rejection : ""));
            }
            // A rejoin's end goes only to LastRejoinEnd and the trace; lobby and matchmaking are
            // not told.
            if (_rejoinSession)
            {
                _rejoinSession = false;
                LastRejoinEnd = (why, session?.Rejection ?? RejectReason.None,
                    session?.HostModVersion ?? "");
                var rejection = session?.Rejection;
                CoopTrace.Write("rejoin-session-ended", 0, -1, null,
                    why + (rejection.HasValue && rejection.Value != RejectReason.None
                        ? " / " + rejection.Value : ""),
                    double.NaN, double.NaN, double.NaN, -1);
                return;
            }
            // A match end is recorded; a session that never became active and was not left locally
            // counts as a fall-through for matchmaking, and the match client is finished either
            // way.
            if (_matchSession)
            {
                _matchSession = false;
                _matchAdmit = null;
                LastMatchEnd = (why, session?.Rejection ?? RejectReason.None,
                    session?.HostModVersion ?? "");
                CoopTrace.Write("match-session-ended", 0, -1, null, why.ToString(),
                    double.NaN, double.NaN, double.NaN, -1);
                if (!_endedActive && why != LeaveReason.LocalLeave)
                {
                    _matchmaking?.FellThrough(
                        "the game ended before it started: " + why);
                }
                _matchmaking?.Client.Finish();
                return;
            }
            // Plain lobby sessions report to the lobby; an exception there goes through Fail.
            try
            {
                _lobby?.OnSessionEnded(why, session?.Rejection ?? RejectReason.None,
                    session?.HostModVersion ?? "");
            }
            catch (Exception e)
            {
                Fail("the Steam lobby", e);
            }
        }

        /// <summary>Removes every co-op part of the ended session.</summary>
        private void TearDown()
        {
            // Each part is disposed and nulled, so the null-conditional ticks in Update skip them
            // until Open builds new ones.
            _enemies?.Dispose();
            _enemies = null;
            _scenes?.Dispose();
            _scenes = null;
            _revive?.Dispose();
            _revive = null;
            _loot?.Dispose();
            _loot = null;
            _health?.Dispose();
            _health = null;
            _timeEffects?.Dispose();
            _timeEffects = null;
            _playerNotes?.Dispose();
            _playerNotes = null;
            _social?.Dispose();
            _social = null;
            _runJournal?.Dispose();
            _runJournal = null;
            _hostRules?.Dispose();
            _hostRules = null;
            _damageBoard?.Dispose();
            _damageBoard = null;
            _hostWorld?.Dispose();
            _hostWorld = null;
            _connection?.Destroy();
            _connection = null;
            _world?.Dispose();
            _world = null;
            // ToList copies the keys first, because Forget removes entries from the dictionary
            // being walked.
            foreach (int slot in _remotes.Keys.ToList())
            {
                Forget(slot);
            }
            // Banner and notice are cleared before the overlay is destroyed.
            _tags.Banner("");
            _tags.Notice("");
            // The overlay goes with the session; the next line or tag builds it anew.
            _tags.Destroy();
        }

        /// <summary>The connection watch's timings from the settings.</summary>
        private static Rules.DropSettings DropSettingsNow()
        {
            // Missing settings fall back to 3, 20, 120 and 3 seconds for problem, drop, rejoin
            // window and retry.
            return new Rules.DropSettings
            {
                ProblemSeconds = Plugin.CoopProblemSeconds?.Value ?? 3,
                DropSeconds = Plugin.CoopDropSeconds?.Value ?? 20,
                RejoinWindowSeconds = Plugin.CoopRejoinSeconds?.Value ?? 120,
                RetrySeconds = Plugin.CoopRetrySeconds?.Value ?? 3,
            };
        }

        #endregion

        #region entry

        /// <summary>
        /// Called by <see cref="Plugin"/>'s Awake, after the preloader has
        /// forwarded its co-op plan into <see cref="CoopLaunch.Current"/>.
        /// </summary>
        internal static void Begin(GameObject host)
        {
            // Launcher plans attach the runtime with their test tools; without a plan co-op runs
            // only when enabled in the settings and not in a test copy.
            var launch = CoopLaunch.Current;
            var plan = CoopStartPlan.From(launch);
            if (launch.FromLauncher || plan.Starts)
            {
                Plugin.Log.LogInfo("[Coop] start: " + plan);
            }
            if (plan.Starts)
            {
                host.AddComponent<CoopRuntime>().Init(plan, launch);
                host.AddComponent<CoopChat>();
                host.AddComponent<StickerWheel>();
                host.AddComponent<QueueStrip>();
                if (launch.WindowTest)
                {
                    host.AddComponent<CoopWindow>();
                    host.AddComponent<CoopWindowTest>();
                }
                if (launch.CodexTest)
                {
                    host.AddComponent<CoopCodexTest>();
                }
                if (launch.MatchServer != null)
                {
                    host.AddComponent<MatchFoundBox>();
                }
                return;
            }
            // Off by default: not here at all, no Steam call, no network.
            if (Plugin.CoopEnabled?.Value != true || launch.IsTestCopy)
            {
                return;
            }
            // An ended test build shows its mark but attaches no runtime.
            if (TestBuild.IsTestBuild)
            {
                host.AddComponent<TestBuildMark>();
                if (TestBuild.Expired)
                {
                    Plugin.Log.LogWarning(
                        "[Coop] this private test build (for " + TestBuild.For +
                        ") has ended: co-op stays off");
                    return;
                }
            }
            // Steam co-op attaches the runtime, window, chat, sticker wheel, queue strip and match
            // box.
            host.AddComponent<CoopRuntime>().InitSteam();
            host.AddComponent<CoopWindow>();
            host.AddComponent<CoopChat>();
            host.AddComponent<StickerWheel>();
            host.AddComponent<QueueStrip>();
            host.AddComponent<MatchFoundBox>();
        }

        #endregion

        private void Init(CoopStartPlan plan, CoopLaunch launch)
        {
            Instance = this;
            _plan = plan;
            // The session must keep running even when the window is not
            // focused.
            Application.runInBackground = true;
            // Player ids combine the UTC ticks times 8 with the low three bits of the copy number:
            // copy 3 at ticks T gets 8T + 3.
            _options = new SessionOptions
            {
                PlayerName = string.IsNullOrEmpty(launch.Name)
                    ? "Copy " + launch.Instance : launch.Name,
                PlayerId = (ulong)DateTime.UtcNow.Ticks * 8 +
                    (ulong)(launch.Instance & 7),
                ModVersion = MyPluginInfo.PLUGIN_VERSION,
                ModListHash = Protocol.HashModList(ModList()),
                RunSeed = RunSeedNow,
            };
            // Matchmaking tests replace the player id with the copy's test id, which a test host's
            // admit set matches.
            if (launch.MatchServer != null)
            {
                _matchmaking = new CoopMatchmaking(this, launch, true);
                _options.PlayerId = CoopMatchmaking.TestSteamId(
                    launch.Instance);
                Plugin.Log.LogInfo(
                    "[Coop] matchmaking test: queues at " + launch.MatchServer +
                    " in the castle");
            }
            // Bot copies play themselves and also run item and essence bots built from the
            // launch's item list.
            if (launch.Bot)
            {
                _bot = new LocalBot(launch.Instance, launch.BotSkulls);
                _botItems = BotItems.From(launch.BotItems);
                _botEssences = BotEssences.From(launch.BotItems);
            }
            if (launch.AutoRun)
            {
                _autoRun = new CoopAutoRun(this, launch);
            }
            // The launch option for going down in auto runs is passed to CoopRevive for every
            // launcher start.
            CoopRevive.TestDownAfter = launch.AutoRunDown;
            if (launch.Mute)
            {
                AudioListener.volume = 0f;
            }
            // The planned outage comes from the plan and is used by StartSession's lag simulator.
            _outage = plan.Drop;
            if (launch.FromLauncher)
            {
                // In-game screenshots at the launch's positions and moments.
                CoopShots.Start(this, launch);
            }
            // Without the preloader's reads, the warning spells out what co-op cannot do.
            if (PlayerReadsBridge.Reads == null)
            {
                Plugin.Log.LogWarning("[Coop] the preloader is not active (" +
                    PlayerReadsBridge.Status + "): enemies aim at this game's " +
                    "player and teammates' gear acts for it. Co-op needs a " +
                    "restart with co-op on.");
            }
            // A test session that needs its save redirected starts once
            // the redirection is in place.
            if (!plan.NeedsSaveIsolation)
            {
                // Otherwise Update starts the session through WaitForSave once the save is
                // redirected.
                StartSession();
            }
        }

        /// <summary>
        /// Steam setup: the lobby exists while co-op is on. Hosting and
        /// joining run from the window; Steam sessions exist only after a
        /// join request or an accepted invite.
        /// </summary>
        private void InitSteam()
        {
            // A lobby id passed on the command line means the game was started from an invite; 0
            // means none.
            Instance = this;
            _plan = new CoopStartPlan { Reason = "Steam: from the Co-op window or an invite" };
            string[] args;
            try
            {
                args = Environment.GetCommandLineArgs();
            }
            catch (Exception)
            {
                args = Array.Empty<string>();
            }
            ulong invite = SteamLobby.ParseConnectLobby(args);
            _lobby = new SteamLobby(
                new LobbySessions(this), MyPluginInfo.PLUGIN_VERSION,
                SteamworksLobby.TryCreate, () => Now, invite);
            _lobby.Log += text => Plugin.Log.LogInfo("[Coop] " + text);
            // Steam matchmaking runs beside the lobby, not as a test.
            _matchmaking = new CoopMatchmaking(this, CoopLaunch.Current, false);
            ApplyLobbySettings();
            Plugin.Log.LogInfo(invite != 0
                ? $"[Coop] Steam co-op ready; started from an invite: joins lobby {invite} in the castle"
                : "[Coop] Steam co-op ready: host or join from the Co-op window (pause menu) or a Steam invite");
        }

        /// <summary>This player's lobby state, or null outside Steam co-op.</summary>
        internal SteamLobby Lobby => _lobby;
        /// <summary>
        /// Null between sessions, and also right after CloseTransport even if the session object
        /// still exists elsewhere.
        /// </summary>
        internal CoopSession Session => _session;

        // True while the session is between ending with the line broken and
        // the next start: the window shows the reconnect state instead of
        // the lobby.
        internal bool Reconnecting => _drops.Reconnecting;

        /// <summary>Applies the Co-op window's lobby settings to the lobby.
        /// </summary>
        private void ApplyLobbySettings()
        {
            // Without a lobby nothing is set; the size defaults to 4 and is clamped to [2,
            // Protocol.MaxPlayers].
            if (_lobby == null)
            {
                return;
            }
            _lobby.FriendsCanJoin = Plugin.CoopFriendsCanJoin?.Value ?? true;
            _lobby.MaxPlayers =
                Math.Max(2, Math.Min(Protocol.MaxPlayers, Plugin.CoopMaxPlayers?.Value ?? 4));
            _lobby.PresenceStatus = T("In a co-op run");
        }

        /// <summary>Co-op window: hosts a Steam lobby with the lobby size
        /// chosen there.</summary>
        internal void HostSteam()
        {
            // Settings are applied just before hosting so the lobby uses the window's current
            // size.
            ApplyLobbySettings();
            _lobby?.Host();
        }

        /// <summary>
        /// A co-op part failed: logged once, then repeated now and then with
        /// the count, so the game log stays quiet while one part keeps
        /// repeating.
        /// </summary>
        private readonly Dictionary<string, (string, int)> _failures = new();

        /// <summary>
        /// Real time since startup as a double, so game time scale and pauses do not affect sends
        /// or timeouts.
        /// </summary>
        private static double Now => UnityEngine.Time.realtimeSinceStartupAsDouble;

        /// <summary>
        /// The session's clock reading, or null when it is not running or
        /// its clock is not synced.
        /// </summary>
        internal static double? SessionClock
        {
            // Null while no runtime, no session or an unsynced clock exists.
            get
            {
                var session = Instance?._session;
                return session != null && session.ClockSynced
                    ? session.ToSessionTime(Now) : null;
            }
        }

        /// <summary>
        /// Sends the local player's state at <see cref="SendRate"/>.
        /// </summary>
        private void SendLocal(double now)
        {
            // Sends at most once per call. With the next send at 10.000 s and now at 10.010 s the
            // next becomes 10.033 s; after a hitch to 12.000 s it becomes 12.000 s, so one send
            // goes out and the missed slots are skipped.
            if (now < _nextSend)
            {
                return;
            }
            // Schedule at intervals even after a long hitch, without catching
            // up on every missed slot at once.
            _nextSend = Math.Max(_nextSend + 1.0 / SendRate, now);
            Characters.Character player =
                Singletons.Singleton<Services.Service>.Instance?.levelManager?.player;
            Level.Map map = Level.Map.Instance;
            PlayerState state = default;
            uint key = 0;
            // Without a player or map a default state with key 0 still goes out; receivers count
            // it but do not buffer it.
            if (player != null && map != null)
            {
                key = PlayerStateMessage.MapKey(map.name);
                UnityEngine.Vector2 mapPosition = map.transform.position;
                UnityEngine.Vector2 position = player.transform.position;
                // Velocity from the local movement between two sends.
                UnityEngine.Vector2 velocity = UnityEngine.Vector2.zero;
                double elapsed = now - _lastSentTime;
                // Velocity is measured only for gaps between 1 ms and 0.5 s: 0.5 units in 0.033 s
                // gives about 15 units per second; longer gaps send zero.
                if (elapsed > 0.001 && elapsed < 0.5)
                {
                    velocity = (position - _lastSentPosition) / (float)elapsed;
                }
                _lastSentPosition = position;
                _lastSentTime = now;
                // The position is relative to the map's origin; the receiver adds its own map
                // position when applying it.
                state = new PlayerState
                {
                    Position = new Vec2(position.x - mapPosition.x, position.y - mapPosition.y),
                    Velocity = new Vec2(velocity.x, velocity.y),
                    FacingRight = player.lookingDirection ==
                        Characters.Character.LookingDirection.Right,
                    Grounded = player.movement != null && player.movement.isGrounded,
                    Health = (float)player.health.currentHealth,
                    MaxHealth = (float)player.health.maximumHealth,
                };
            }
            _writer.Reset();
            PlayerStateMessage.Write(_writer, now, key, state);
            // States are unreliable: a lost state is replaced by the next one.
            _session.Broadcast(MessageType.PlayerState, _writer, Delivery.Unreliable);
        }

        /// <summary>
        /// A move of the followed player that runs outside the regular
        /// motion start.
        /// </summary>
        internal void OnNonblockMotion(
            Characters.Character character, Characters.Actions.Motion motion)
        {
            // Only the followed local character's moves are sent, always with run speed 1 and the
            // nonblock flag.
            if (character != null && character == _followed)
            {
                SendMotion(motion, 1f, true);
            }
        }

        /// <summary>
        /// Sends a followed player's motion by its action path and index.
        /// </summary>
        private void SendMotion(
            Characters.Actions.Motion motion, float runSpeed, bool nonblock)
        {
            // Moves are dropped unless the session is Active and the motion belongs to an action.
            if (_session == null || _session.State != SessionState.Active ||
                motion == null || motion.action == null || _followed == null)
            {
                return;
            }
            try
            {
                // The receiver finds the motion by the action's path under the character and the
                // motion's index; a motion not in its action's list is not sent.
                int index = Array.IndexOf(motion.action.motions, motion);
                if (index < 0)
                {
                    return;
                }
                SendEvent(TeammateEvent.ForMotion(
                    RemoteAvatar.PathOf(motion.action.transform, _followed.transform),
                    index, runSpeed, nonblock));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Coop] a move was not sent: " + e.Message);
            }
        }

        /// <summary>Teammate events are sent reliably.</summary>
        private void SendEvent(TeammateEvent e)
        {
            // Each event is stamped with the local clock at writing time, and the receiver plays
            // it at that moment.
            _writer.Reset();
            e.Write(_writer, Now);
            _session.Broadcast(MessageType.TimedEvent, _writer, Delivery.Reliable);
        }

        /// <summary>The local loadout, checked four times a second and sent
        /// when it changed, with the follower.</summary>
        private void SendLoadout(double now)
        {
            // Follow runs on every call before the throttle, so subscriptions move to a new
            // character right away.
            Characters.Character player =
                Singletons.Singleton<Services.Service>.Instance?.levelManager?.player;
            Follow(player);
            if (player == null || now < _nextLoadoutCheck)
            {
                return;
            }
            // Four checks per second; an unchanged loadout sends nothing.
            _nextLoadoutCheck = now + 0.25;
            Loadout loadout = LoadoutOf(player);
            if (loadout == null || loadout.Equals(_sentLoadout))
            {
                return;
            }
            // The follower is sent with every changed loadout, not on its own.
            _sentLoadout = loadout;
            SendEvent(TeammateEvent.ForLoadout(loadout));
            SendEvent(TeammateEvent.ForFollower(TeammateFollowers.Local));
        }

        /// <summary>The local build, refreshed a couple of seconds apart.</summary>
        private void SendBuild(double now)
        {
            // The build is compared every 2 seconds and sent only when it changed.
            if (now < _nextBuildCheck)
            {
                return;
            }
            _nextBuildCheck = now + 2;
            TeammateBuild build =
                BuildOf(Singletons.Singleton<Services.Service>.Instance?.levelManager
                    ?.player);
            if (build == null || build.Equals(_sentBuild))
            {
                return;
            }
            _sentBuild = build;
            SendEvent(TeammateEvent.ForBuild(build));
        }

        /// <summary>The local player's build by name (upgrades, synergy
        /// levels, stats), null without a player.</summary>
        internal static TeammateBuild BuildOf(Characters.Character player)
        {
            // Null without an inventory or stats; otherwise upgrades by name, inscriptions with a
            // count above 0, stat values by kind index and the current weapon's attack damage
            // range.
            var inventory = player != null ? player.playerComponents?.inventory : null;
            if (inventory == null || player.stat == null)
            {
                return null;
            }
            var build = new TeammateBuild();
            if (inventory.upgrade?.upgrades is { } pieces)
            {
                foreach (var piece in pieces)
                {
                    if (piece?.reference != null)
                    {
                        build.Dark.Add(piece.reference.name);
                    }
                }
            }
            var inscriptions = inventory.synergy?.inscriptions;
            if (inscriptions != null)
            {
                // Every inscription key but None is read; only those with a nonzero count enter
                // the build.
                foreach (var key in Characters.Gear.Synergy.Inscriptions.Inscription.keys)
                {
                    if (key == Characters.Gear.Synergy.Inscriptions.Inscription.Key.None)
                    {
                        continue;
                    }
                    var inscription = inscriptions[key];
                    if (inscription != null && inscription.count > 0)
                    {
                        build.Inscriptions.Add((
                            (int)key, inscription.count, inscription.isSuper));
                    }
                }
            }
            foreach (var kind in BuildStats)
            {
                build.Stats[kind.index] = (float)player.stat.GetFinal(kind);
            }
            // Skull damage is filled only when the current weapon has an attack damage component;
            // otherwise those entries keep TeammateBuild's defaults.
            var damage = inventory.weapon?.current != null
                ? inventory.weapon.current.GetComponent<Characters.AttackDamage>() : null;
            if (damage != null)
            {
                build.Stats[TeammateBuild.SkullMin] = (float)damage.minAttackDamage;
                build.Stats[TeammateBuild.SkullMax] = (float)damage.maxAttackDamage;
            }
            return build;
        }

        /// <summary>The stats shown in a teammate's build page.</summary>
        internal static readonly Characters.Stat.Kind[] BuildStats =
        {
            Characters.Stat.Kind.Health, Characters.Stat.Kind.TakingDamage,
            Characters.Stat.Kind.PhysicalAttackDamage,
            Characters.Stat.Kind.MagicAttackDamage,
            Characters.Stat.Kind.BasicAttackSpeed, Characters.Stat.Kind.MovementSpeed,
            Characters.Stat.Kind.ChargingSpeed,
            Characters.Stat.Kind.SkillCooldownSpeed,
            Characters.Stat.Kind.SwapCooldownSpeed,
            Characters.Stat.Kind.EssenceCooldownSpeed,
            Characters.Stat.Kind.CriticalChance,
            Characters.Stat.Kind.CriticalDamage,
            Characters.Stat.Kind.AttackDamage,
            Characters.Stat.Kind.BasicAttackDamage,
            Characters.Stat.Kind.SkillAttackDamage,
            Characters.Stat.Kind.ProjectileAttackDamage,
            Characters.Stat.Kind.SkillAttackSpeed,
            Characters.Stat.Kind.DashCooldownSpeed,
            Characters.Stat.Kind.PoisonTickFrequency,
            Characters.Stat.Kind.BleedDamage, Characters.Stat.Kind.EmberDamage,
            Characters.Stat.Kind.FreezeDuration, Characters.Stat.Kind.StunDuration,
        };

        /// <summary>The remote players' loadouts and builds in slot order,
        /// for those still in the roster.</summary>
        internal List<(int, string, Loadout, TeammateBuild)> TeammateBuilds()
        {
            // Only remotes with a loadout and still in the roster appear, ordered by slot.
            return _remotes.Values
                .Where(r => r.Loadout != null && _session?.PlayerAt(r.Slot) != null)
                .OrderBy(r => r.Slot)
                .Select(r => (r.Slot, r.Name, r.Loadout, r.Build)).ToList();
        }

        /// <summary>The player's current gear by names, null without a
        /// weapon inventory.</summary>
        private static Loadout LoadoutOf(Characters.Character player)
        {
            // Null without weapons; the current index -1 becomes 0, and at most two weapon slots
            // are read.
            var inventory = player.playerComponents?.inventory;
            var weapons = inventory?.weapon;
            if (weapons == null)
            {
                return null;
            }
            var loadout = new Loadout { Current = Math.Max(0, weapons.currentIndex) };
            for (int i = 0; i < 2 && i < weapons.weapons.Length; i++)
            {
                var weapon = weapons.weapons[i];
                loadout.Weapons[i] = weapon != null
                    ? Loadout.GearName(weapon.name) : string.Empty;
                loadout.Skills[i] = weapon?.currentSkills?
                    .Where(k => k != null)?.Select(k => k.key).ToArray()
                    ?? Array.Empty<string>();
            }
            // The first non-null essence is used; none gives an empty name.
            var essence = inventory.quintessence?.items?
                .FirstOrDefault(e => e != null);
            loadout.Essence = essence != null
                ? Loadout.GearName(essence.name) : string.Empty;
            loadout.Items = inventory.item?.items?.Where(i => i != null)
                .Select(i => Loadout.GearName(i.name)).ToArray()
                ?? Array.Empty<string>();
            return loadout;
        }

        /// <summary>
        /// Follows the local character: its motions and hits are reported,
        /// and the teammate projectiles know whom to send for.
        /// </summary>
        private void Follow(Characters.Character player)
        {
            // Does nothing while the character is unchanged; otherwise unsubscribes the old one
            // before subscribing the new one.
            if (player == _followed)
            {
                return;
            }
            if (_followed != null)
            {
                _followed.onStartMotion -= OnLocalMotion;
                if (_followed.health != null)
                {
                    _followed.health.onTookDamage -= OnLocalHit;
                }
            }
            _followed = player;
            // The projectile sender is set once and checks for an Active session at each call, so
            // it works across sessions.
            TeammateProjectiles.Local = player;
            if (TeammateProjectiles.Send == null)
            {
                TeammateProjectiles.Send = e =>
                {
                    if (_session != null && _session.State == SessionState.Active)
                    {
                        SendEvent(e);
                    }
                };
            }
            if (player != null)
            {
                player.onStartMotion += OnLocalMotion;
                player.health.onTookDamage += OnLocalHit;
            }
        }

        /// <summary>
        /// A hit is only written to the trace, and only when tracing is on and damage was dealt.
        /// </summary>
        private void OnLocalHit(in Characters.Damage original,
            in Characters.Damage took, double dealt)
        {
            if (CoopTrace.On && dealt > 0)
            {
                CoopTrace.Write("player-hit", CoopWorld.CurrentRoom(), -1,
                    CoopTrace.NameOf(took.attacker.character),
                    took.attackType.ToString(), dealt, double.NaN,
                    _followed != null ? _followed.health.currentHealth : double.NaN,
                    -1);
            }
        }

        /// <summary>Every move of the local player that the game runs from
        /// <see cref="Characters.Actions.Motion.StartMotion"/>.</summary>
        private void OnLocalMotion(Characters.Actions.Motion motion, float runSpeed)
        {
            SendMotion(motion, runSpeed, false);
        }

        /// <summary>
        /// A teammate's state: buffered for drawing, with its receipt time.
        /// </summary>
        private void OnPlayerState(GameMessage message, NetReader payload)
        {
            // The payload names the sender's own map: the room the
            // snapshot's position belongs to.
            var state = PlayerStateMessage.Read(payload, out double heardAt, out uint mapKey);
            // The map key decides whether earlier snapshots still describe the same room.
            var remote = RemoteOf(message.FromSlot);
            if (mapKey != remote.MapKey)
            {
                // A snapshot of another room than the ones before: those
                // positions mean a different room now.
                remote.MapKey = mapKey;
                remote.Buffer.Clear();
            }
            // The delay estimate learns from every snapshot, also those with key 0 that are not
            // buffered.
            remote.Delay.OnReceive(heardAt, Now);
            if (mapKey != 0)
            {
                remote.Buffer.Add(heardAt, state);
            }
            // Counts every state received for Report, and refreshes LastHeard for TickDrops.
            remote.Received++;
            remote.LastHeard = Now;
        }

        /// <summary>
        /// A teammate's timed event: builds are taken at once, the rest is
        /// played at its stamped moment.
        /// </summary>
        private void OnTeammateEvent(GameMessage message, NetReader payload)
        {
            // Unreadable events give null and are dropped.
            var e = TeammateEvent.Read(payload, out double offset);
            if (e == null)
            {
                return;
            }
            var remote = RemoteOf(message.FromSlot);
            // Builds bypass the event queue and replace the previous build at once.
            if (e.Kind == TeammateEventKind.Build)
            {
                // The newest reading stands.
                remote.Build = e.Build;
                return;
            }
            // The newest loadout is stored and its gear preloaded on receipt, and the event is
            // still queued so the copy switches gear at its stamped moment.
            if (e.Kind == TeammateEventKind.Loadout)
            {
                remote.Loadout = e.Loadout;
                TeammateProjectiles.LoadGear(e.Loadout);
            }
            else if (e.Kind == TeammateEventKind.Follower)
            {
                remote.Follower = e.GearName ?? "";
            }
            remote.Events.Add(offset, e);
        }

        /// <summary>
        /// Unknown slots get a Remote on first use; without a roster entry the name becomes
        /// "Player" plus slot + 1, e.g. slot 2 gives "Player 3".
        /// </summary>
        private Remote RemoteOf(int slot)
        {
            if (!_remotes.TryGetValue(slot, out var remote))
            {
                remote = new Remote
                {
                    Slot = slot,
                    Name = _session.PlayerAt(slot)?.Name ?? "Player " + (slot + 1),
                };
                _remotes[slot] = remote;
            }
            return remote;
        }

        private readonly TeammateTags _tags = new();
        private readonly CoopDiagnostics _diag = new();
        /// <summary>
        /// Tracks silence, drops, reconnect tries and solo play; its notes and lines drive the
        /// trace, log and connection box.
        /// </summary>
        private readonly Rules.DropWatch _drops = new(null);
        private readonly List<Rules.DropLine> _dropLines = new();
        private readonly StringBuilder _dropText = new();

        /// <summary>
        /// Session silence per roster player, the connection watch, its
        /// notes and the lines of the connection box.
        /// </summary>
        private void TickDrops(double now)
        {
            // Hosts and the host slot use the session's own silence; a client hears other clients
            // only through the host's relay, so their silence is the time since their last state,
            // or 0 before any.
            var session = _session;
            int teammates = 0;
            if (session != null && session.State == SessionState.Active)
            {
                foreach (var player in session.Roster)
                {
                    if (player.Slot != session.LocalSlot)
                    {
                        teammates++;
                        double silence = session.IsHost || player.Slot == 0
                            ? session.SilenceSeconds(player.Slot)
                            : _remotes.TryGetValue(player.Slot, out var remote)
                                ? now - remote.LastHeard : 0;
                        _drops.Heard(player.Slot, player.Name, player.PlayerId,
                            Math.Max(0, silence), now);
                    }
                }
                // The planned outage is armed only once a teammate is present.
                if (teammates > 0)
                {
                    _outage?.Arm(now);
                }
            }
            // Ticks even without a session, so reconnect timers keep running after the session
            // ended.
            _drops.Tick(now, teammates);
            if (_drops.Reconnecting)
            {
                // A retry needs the session gone and no deferred close pending, so it never
                // overlaps the old transport.
                if ((session == null ||
                     session.State == SessionState.Ended) &&
                    !_closeEnded && _drops.RetryDue(now))
                {
                    Retry(now);
                }
            }
            // Notes are handled in order and cleared; a Solo note tears the session down through
            // PlayOnAlone.
            foreach (var note in _drops.Notes)
            {
                OnDropNote(in note, now);
            }
            _drops.Notes.Clear();
            // Lines are rebuilt every tick and joined by newlines into the connection box text.
            _drops.Lines(_dropLines, now);
            _dropText.Clear();
            foreach (var line in _dropLines)
            {
                if (_dropText.Length > 0)
                {
                    _dropText.Append('\n');
                }
                _dropText.Append(LineText(in line));
            }
            _tags.Connection(_dropText.ToString());
        }

        /// <summary>
        /// Any line kind not listed shows the host-left text.
        /// </summary>
        private static string LineText(in Rules.DropLine line) => line.Kind switch
        {
            Rules.DropLineKind.Problem => F("Connection problem with {0}... {1} s", line.Name, line.Seconds),
            Rules.DropLineKind.WaitingFor => F("{0} lost the connection. Waiting for them: {1} s", line.Name, line.Seconds),
            Rules.DropLineKind.Reconnecting => F("Lost the connection to {0}. Trying again: {1} s, then you play on alone.", line.Name, line.Seconds),
            Rules.DropLineKind.Back => F("{0} is back.", line.Name),
            Rules.DropLineKind.LostAlone => F("{0} lost the connection. You play on alone.", line.Name),
            Rules.DropLineKind.Lost => F("{0} lost the connection.", line.Name),
            _ => T("The host left. You play on alone."),
        };

        /// <summary>
        /// Any note kind not listed traces as "drop-solo"; the retry note also logs the try count.
        /// </summary>
        private void OnDropNote(in Rules.DropNote note, double now)
        {
            string point = note.Kind switch
            {
                Rules.DropNoteKind.Problem => "drop-problem",
                Rules.DropNoteKind.ProblemOver => "drop-problem-over",
                Rules.DropNoteKind.Dropped => "drop-dropped",
                Rules.DropNoteKind.RetryNow => "drop-rejoin-try",
                Rules.DropNoteKind.Rejoined => "drop-rejoined",
                Rules.DropNoteKind.Gone => "drop-gone",
                _ => "drop-solo",
            };
            CoopTrace.Write(point, CoopWorld.CurrentRoom(), -1, note.Name,
                null, note.Seconds, double.NaN, double.NaN, note.Slot);
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Coop] {point}: {note.Name} (slot {note.Slot}), {note.Seconds:0.#}") +
                (note.Kind == Rules.DropNoteKind.RetryNow
                    ? FormattableString.Invariant($" s left, try {_drops.Tries}") : ""));
            if (note.Kind == Rules.DropNoteKind.Solo)
            {
                PlayOnAlone(now);
            }
        }

        /// <summary>The retry is a fresh start: a launcher session starts
        /// again, a Steam visitor joins its host again.</summary>
        private void Retry(double now)
        {
            // The old transport and session are dropped first; launcher plans start anew, Steam
            // visitors join _steamHost again as a rejoin.
            CloseTransport();
            _closeEnded = false;
            if (_plan.Starts)
            {
                StartSession();
            }
            else if (_lobby != null && _steamHost != 0)
            {
                var transport = SteamTransport.Join(_steamHost, 0);
                string error = StartAtRuntime(transport, transport.HostPeer, Protocol.MaxPlayers, true);
                if (error != null)
                {
                    Plugin.Log.LogWarning(
                        "[Coop] joining again did not start: " + error);
                }
            }
            // When no session came up, the drop watch is told the try was lost again.
            if (_session == null || _session.State == SessionState.Ended)
            {
                _drops.HostLost("", LeaveReason.ConnectionLost, false, now);
            }
        }

        /// <summary>
        /// Plays on alone: the session is left and torn down, and the
        /// enemies held by the sync become this game's own.
        /// </summary>
        private void PlayOnAlone(double now)
        {
            // Cancels a pending launcher retry before leaving.
            _rejoinAt = -1;
            if (_session != null && _session.State != SessionState.Ended)
            {
                // The flag is reset in finally, so it covers only the leave itself.
                _goingSolo = true;
                try
                {
                    _session.Leave();
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("[Coop] leaving the join try: " + e.Message);
                }
                finally
                {
                    _goingSolo = false;
                }
            }
            // Teardown runs even when the session had already ended, so no part survives solo
            // play.
            TearDown();
            CoopRevive.EndPendingDown("playing on alone");
            int delivered = 0;
            try
            {
                // Enemies driven by the sync become local ones; the count is logged and traced,
                // and a failure leaves it at 0.
                delivered = EnemySync.ReleasePuppets(
                    Singletons.Singleton<Services.Service>.Instance?.levelManager?.player);
            }
            catch (Exception e)
            {
                Fail("playing on alone", e);
            }
            CoopTrace.Write("drop-solo-enemies", CoopWorld.CurrentRoom(),
                -1, null, null, delivered, double.NaN, double.NaN, -1);
            Plugin.Log.LogInfo(
                "[Coop] playing on alone from " +
                (Level.Map.Instance != null ? Level.Map.Instance.name : "no map") +
                $": {delivered} enemies are this game's own");
            // A runtime session is ended as HostLeft only when the session ended for that reason;
            // otherwise as a lost connection.
            if (_runtimeSession)
            {
                var ended = _session;
                EndRuntimeSession(ended != null &&
                    ended.State == SessionState.Ended &&
                    ended.EndReason == LeaveReason.HostLeft
                        ? LeaveReason.HostLeft : LeaveReason.ConnectionLost,
                    ended);
            }
        }

        #region session tick

        /// <summary>
        /// Lobby and matchmaking tick before the save wait, so Steam work goes on while a test copy
        /// waits for its save.
        /// </summary>
        private void Update()
        {
            using var _ = Crash.Perf.Measure("Co-op");
            var now = Now;
            if (_lobby != null)
            {
                TickSteam();
            }
            if (_matchmaking != null)
            {
                try
                {
                    _matchmaking.Tick();
                }
                catch (Exception e)
                {
                    Fail("matchmaking", e);
                }
            }
            if (_plan.NeedsSaveIsolation)
            {
                if (WaitForSave(now))
                {
                    return;
                }
            }
            // The transport of a session that ended inside its own callbacks is closed here, one
            // tick later.
            if (_closeEnded)
            {
                _closeEnded = false;
                CloseTransport();
            }
            // The connection watch runs before the session tick.
            try
            {
                // The connection watch runs before the session update, so a retry or solo switch
                // takes effect this tick.
                TickDrops(now);
            }
            catch (Exception e)
            {
                Fail("the connection watch", e);
            }
            try
            {
                TickRejoinMemory(now);
            }
            catch (Exception e)
            {
                Fail("the remembered run", e);
            }

            // Without a running session only a due launcher retry (not during reconnecting or solo
            // play) and, while reconnecting or solo, the bots run.
            if (_session == null || _session.State == SessionState.Ended)
            {
                if (_rejoinAt >= 0 && now >= _rejoinAt && !_drops.Reconnecting &&
                    !_drops.IsSolo)
                {
                    CloseTransport();
                    StartSession();
                }
                if (_drops.Reconnecting || _drops.IsSolo)
                {
                    try
                    {
                        _bot?.Tick();
                        _botItems?.Tick(
                            Singletons.Singleton<Services.Service>.Instance?.levelManager?.player);
                        _botEssences?.Tick(
                            Singletons.Singleton<Services.Service>.Instance
                                ?.levelManager?.player);
                    }
                    catch (Exception e)
                    {
                        Fail("the report", e);
                    }
                }
                return;
            }

            try
            {
                // Each part below has its own try, so one failing part does not stop the others.
                _diag.Tick(_session, _transport);
            }
            catch (Exception e)
            {
                Fail("the co-op diagnostics", e);
            }

            try
            {
                _session.Update(now);
            }
            catch (Exception e)
            {
                Fail("session", e);
            }
            // Checked again because the session update can end the session or drop it.
            if (_session != null && _session.State == SessionState.Active)
            {
                try
                {
                    SendLocal(now);
                    SendLoadout(now);
                    SendBuild(now);
                }
                catch (Exception e)
                {
                    Fail("sending this player", e);
                }
                try
                {
                    DrawRemotes(now);
                }
                catch (Exception e)
                {
                    Fail("the teammates' copies", e);
                }
                try
                {
                    TeammateProjectiles.Tick();
                }
                catch (Exception e)
                {
                    Fail("the teammates' shots", e);
                }
                try
                {
                    _world?.Tick(now);
                }
                catch (Exception e)
                {
                    Fail("the room", e);
                }
                try
                {
                    _connection?.Tick(now);
                }
                catch (Exception e)
                {
                    Fail("the connection box", e);
                }
                try
                {
                    PlayerWatch.Tick();
                }
                catch (Exception e)
                {
                    Fail("the player watch", e);
                }
                try
                {
                    CoopUnstuck.Tick();
                }
                catch (Exception e)
                {
                    Fail("unstuck", e);
                }
                try
                {
                    OwnCameraTriggers.Tick();
                }
                catch (Exception e)
                {
                    Fail("the arena camera", e);
                }
                try
                {
                    _enemies?.Tick(now);
                }
                catch (Exception e)
                {
                    Fail("the enemies", e);
                }
                try
                {
                    _timeEffects?.Tick(now);
                }
                catch (Exception e)
                {
                    Fail("the slow motions", e);
                }
                try
                {
                    _hostWorld?.Tick(now);
                }
                catch (Exception e)
                {
                    Fail("the host's world", e);
                }
                try
                {
                    _damageBoard?.Tick(now);
                }
                catch (Exception e)
                {
                    Fail("the damage board", e);
                }
                try
                {
                    _playerNotes?.Tick(now);
                }
                catch (Exception e)
                {
                    Fail("the players' notes", e);
                }
                try
                {
                    _runJournal?.Tick(now);
                }
                catch (Exception e)
                {
                    Fail("the co-op run history", e);
                }
                try
                {
                    _scenes?.Tick();
                }
                catch (Exception e)
                {
                    Fail("the scenes", e);
                }
                try
                {
                    _revive?.Tick(now);
                }
                catch (Exception e)
                {
                    Fail("going down and revive", e);
                }
                try
                {
                    _loot?.Tick(now);
                }
                catch (Exception e)
                {
                    Fail("the shared loot", e);
                }
                try
                {
                    _autoRun?.Tick(_world);
                    if (CoopProbe.On)
                    {
                        CoopProbe.Tick(now, this);
                        CoopShots.Tick(CoopProbe.ShownMoment(now));
                    }
                }
                catch (Exception e)
                {
                    Fail("the test tools", e);
                }
            }
            // Bots and the report also run while the session is not yet Active.
            try
            {
                _bot?.Tick();
                _botItems?.Tick(
                    Singletons.Singleton<Services.Service>.Instance?.levelManager?.player);
                _botEssences?.Tick(
                    Singletons.Singleton<Services.Service>.Instance?.levelManager?.player);
                if (now >= _nextReport)
                {
                    _nextReport = now + ReportSeconds;
                    Report();
                }
            }
            catch (Exception e)
            {
                Fail("the report", e);
            }
        }

        /// <summary>
        /// Steam lobby work: the lobby tick, warming up the Steam transport
        /// once Steam is ready, and whether the host takes players.
        /// </summary>
        private void TickSteam()
        {
            // A failure anywhere in the lobby tick goes through Fail under one name.
            try
            {
                _lobby.Tick();
                if (_lobby.SteamReady && !_steamWarmed)
                {
                    _steamWarmed = true;
                    SteamTransport.WarmUp();
                }
                // Joinable only while the host is in the castle.
                if (_runtimeSession && _session is { IsHost: true })
                {
                    _session.AcceptingPlayers = InCastle;
                }
            }
            catch (Exception e)
            {
                Fail("the Steam lobby", e);
            }
        }

        /// <summary>
        /// Counts consecutive identical errors per part: the first is logged in full, then every
        /// 600th repeat, about every 10 seconds at 60 frames per second; a different error starts
        /// the count at 1 again.
        /// </summary>
        private void Fail(string part, Exception e)
        {
            string key = e.GetType().Name + ": " + e.Message;
            _failures.TryGetValue(part, out var seen);
            int count = seen.Item1 == key ? seen.Item2 + 1 : 1;
            _failures[part] = (key, count);
            if (count == 1)
            {
                Plugin.Log.LogError($"[Coop] {part}: {e}");
            }
            else if (count % 600 == 0)
            {
                Plugin.Log.LogError(
                    $"[Coop] {part}: the same error {count} times in a row: {key}");
            }
        }

        #endregion

        #region teammate characters

        /// <summary>
        /// Applies the buffered samples and due events to the teammates'
        /// characters and updates their tags.
        /// </summary>
        private void DrawRemotes(double now)
        {
            // No map during loading: everything hides until the new room is
            // bound.
            Level.Map map = Level.Map.Instance;
            // Without a map or player nothing is drawn; the key 0 then matches no remote.
            bool placed = map != null &&
                          Singletons.Singleton<Services.Service>.Instance
                              ?.levelManager?.player != null;
            uint currentKey =
                placed ? PlayerStateMessage.MapKey(map.name) : 0u;
            foreach (var remote in _remotes.Values)
            {
                // A render time more than 1 ms earlier than the last one counts as a rewind and
                // clears the buffer, so only samples after the new estimate are used.
                double renderAt = remote.Delay.Advance(now);
                if (renderAt < remote.LastRender - 0.001)
                {
                    remote.Rewinds++;
                    remote.Buffer.Clear();  // new estimate: fresh samples only
                }
                remote.LastRender = renderAt;
                // The sample kind is counted for Report; None and Waiting give no usable state.
                SampleKind kind = remote.Buffer.Sample(renderAt, out PlayerState state);
                switch (kind)
                {
                    case SampleKind.Interpolated: remote.Interpolated++; break;
                    case SampleKind.Extrapolated: remote.Extrapolated++; break;
                    case SampleKind.Held: remote.Held++; break;
                    default: remote.Waiting++; break;
                }
                if (remote.Buffer.Snapped)
                {
                    remote.Snaps++;
                }
                // Health and max health from the sample: the tags show the
                // teammate's bar.
                if (kind != SampleKind.None && kind != SampleKind.Waiting &&
                    state.MaxHealth > 0)
                {
                    remote.Health = state.Health;
                    remote.MaxHealth = state.MaxHealth;
                }
                // A copy is drawn only in the same room with a usable sample.
                bool castNow =
                    placed && remote.MapKey == currentKey &&
                    kind != SampleKind.None && kind != SampleKind.Waiting;
                // A missing or destroyed copy is created again and gets the newest loadout at
                // once.
                if (castNow && (remote.Avatar == null || !remote.Avatar.Alive))
                {
                    // One shown copy per teammate, gear from the newest
                    // loadout.
                    remote.Avatar = RemoteAvatar.Create(remote.Slot, remote.Name);
                    if (remote.Avatar != null && remote.Loadout != null)
                    {
                        remote.Avatar.ApplyLoadout(remote.Loadout, this);
                    }
                }
                // Otherwise the copy is hidden but kept.
                if (castNow && remote.Avatar != null)
                {
                    remote.Avatar.Apply(state, map.transform.position);
                    TeammateEssences.Keep(remote.Avatar.Character, remote.Loadout?.Essence);
                    TeammateFollowers.Keep(remote.Avatar.Character, remote.Follower);
                }
                else
                {
                    remote.Avatar?.Show(false);
                }
                // Due events are taken even without a live copy; they are then dropped, not kept
                // for later.
                while (remote.Events.TryTakeDue(
                    remote.LastRender, out var due))
                {
                    var e = due.Item;
                    if (remote.Avatar == null || !remote.Avatar.Alive)
                    {
                        continue;
                    }
                    if (e.Kind == TeammateEventKind.Loadout)
                    {
                        // Applied at its stamped moment.
                        remote.Avatar.ApplyLoadout(e.Loadout, this);
                    }
                    else if (e.Kind == TeammateEventKind.Projectile)
                    {
                        // The teammate's shot, only while its copy is drawn.
                        if (!castNow)
                        {
                            continue;
                        }
                        if (remote.Avatar.Shown)
                        {
                            TeammateProjectiles.Fire(remote.Avatar.Character, e);
                        }
                        continue;
                    }
                    else if (e.Kind == TeammateEventKind.Essence)
                    {
                        // The essence is ensured just before its use; an
                        // unseen copy only traces it.
                        if (castNow && remote.Avatar.Shown)
                        {
                            TeammateEssences.Keep(
                                remote.Avatar.Character, remote.Loadout?.Essence);
                            TeammateEssences.Use(
                                remote.Avatar.Character, e.GearName);
                        }
                        else
                        {
                            CoopTrace.Write("essence-unseen",
                                CoopWorld.CurrentRoom(), -1, null,
                                e.GearName, double.NaN, double.NaN, double.NaN,
                                remote.Slot);
                        }
                        continue;
                    }
                    else if (e.Kind == TeammateEventKind.Corpse ||
                             e.Kind == TeammateEventKind.Grave)
                    {
                        // The teammate's corpse and gravestone, only with
                        // this copy drawn.
                        if (castNow)
                        {
                            TeammateGraves.Show(remote.Avatar.Character, e, map.transform.position);
                        }
                        continue;
                    }
                    else if (e.Kind == TeammateEventKind.Follower)
                    {
                        // The remembered name only: Keep ensures the
                        // follower on every tick.
                        continue;
                    }
                    else if (castNow)
                    {
                        // Only with this copy drawn.
                        remote.Avatar.PlayMotion(
                            e.ActionPath, e.MotionIndex, e.Speed,
                            e.Kind == TeammateEventKind.NonblockMotion);
                        remote.Moves++;
                        CoopTrace.Write("teammate-move", CoopWorld.CurrentRoom(), -1, null, e.ActionPath + "#" + e.MotionIndex, double.NaN, double.NaN, double.NaN, remote.Slot);
                    }
                }

                // The tag loses its character while the copy is not drawn but keeps name and
                // health.
                _tags.Update(remote.Slot, remote.Name, castNow ? remote.Avatar?.Character : null,
                    remote.Health, remote.MaxHealth);
            }
            Characters.Character own =
                Singletons.Singleton<Services.Service>.Instance?.levelManager?.player;
            // The own tag shows only while the room has teammate copies.
            _tags.Own(placed && CoopCopies.Count > 0 && own != null ? own : null);
        }

        /// <summary>
        /// The local player's slot in the session, 0 without one.
        /// </summary>
        internal int LocalSlot => _session?.LocalSlot ?? 0;

        /// <summary>
        /// Another player's shown copy by slot, or null.
        /// </summary>
        internal Characters.Character CopyOf(int slot) => AvatarOf(slot);

        /// <summary>A player's character by slot: the local character or
        /// a remote copy, whichever the slot has.</summary>
        internal Characters.Character CharacterOf(int slot) => PlayerOf(slot);

        /// <summary>Each shown teammate character with its render time.</summary>
        internal void ForProbe(System.Action<int, Characters.Character, double> each)
        {
            // Only live copies active in the hierarchy are reported, with their last render time.
            foreach (var remote in _remotes.Values)
            {
                if (remote.Avatar?.Alive == true &&
                    remote.Avatar.Character.gameObject.activeInHierarchy)
                {
                    each(remote.Slot, remote.Avatar.Character, remote.LastRender);
                }
            }
        }

        /// <summary>
        /// Null when the slot has no Remote or its copy is gone.
        /// </summary>
        private Characters.Character AvatarOf(int slot)
        {
            return _remotes.TryGetValue(slot, out var remote) && remote.Avatar?.Alive == true
                ? remote.Avatar.Character : null;
        }

        /// <summary>
        /// The roster slot of a character, or -1.
        /// </summary>
        internal static int SlotOfCharacter(Characters.Character character)
            => Instance?.SlotOf(character) ?? -1;

        /// <summary>
        /// The local player maps to the local slot, a copy to its remote slot; anything else, or no
        /// session, gives -1.
        /// </summary>
        private int SlotOf(Characters.Character character)
        {
            if (character == null || _session == null)
            {
                return -1;
            }
            if (character == Singletons.Singleton<Services.Service>.Instance
                ?.levelManager?.player)
            {
                return _session.LocalSlot;
            }
            foreach (var remote in _remotes.Values)
            {
                if (remote.Avatar?.Character == character)
                {
                    return remote.Slot;
                }
            }
            return -1;
        }

        /// <summary>
        /// Without a session every slot goes to AvatarOf; the local slot gives the level manager's
        /// player.
        /// </summary>
        private Characters.Character PlayerOf(int slot)
        {
            if (_session == null || slot != _session.LocalSlot)
            {
                return AvatarOf(slot);
            }
            return Singletons.Singleton<Services.Service>.Instance?.levelManager?.player;
        }

        /// <summary>
        /// Removes the tag even when the slot had no Remote.
        /// </summary>
        private void Forget(int slot)
        {
            if (_remotes.TryGetValue(slot, out var remote))
            {
                remote.Avatar?.Destroy();
                _remotes.Remove(slot);
            }
            _tags.Remove(slot);
        }

        /// <summary>
        /// Logs the rates per remote player since the last report, the
        /// traffic and the enemy sync counts, then resets them.
        /// </summary>
        private void Report()
        {
            // Nothing is logged without a session or remotes, and the counters then keep
            // accumulating.
            if (_session == null || _remotes.Count == 0)
            {
                return;
            }
            foreach (var remote in _remotes.Values)
            {
                // The share counts every drawn frame: 270 interpolated of 300 frames logs 90%.
                int drawn =
                    remote.Interpolated + remote.Extrapolated + remote.Held + remote.Waiting;
                double interpolated = drawn == 0 ? 0 : 100.0 * remote.Interpolated / drawn;
                Plugin.Log.LogInfo(
                    $"[Coop] P{remote.Slot + 1} {remote.Name}: " +
                    $"ping {_session.PingMs(remote.Slot):0} ms, jitter {_session.JitterMs(remote.Slot):0} ms, " +
                    $"{remote.Received / ReportSeconds:0.#} states/s, " +
                    $"buffer delay {remote.Delay.Delay * 1000:0} ms; " +
                    $"drawn {interpolated:0.#}% interpolated " +
                    $"(extrapolated {remote.Extrapolated}, held {remote.Held}, " +
                    $"waiting {remote.Waiting} of {drawn} frames), " +
                    $"{remote.Snaps} snaps, " +
                    $"{remote.Rewinds} rewinds, {remote.Moves} moves played; " +
                    $"{(remote.Avatar?.Alive == true ? "shown" : "not shown")}");
                _diag.Traffic(remote.Slot, remote.Received, remote.Snaps,
                    remote.Rewinds, ReportSeconds);
                remote.Received = remote.Interpolated = remote.Extrapolated =
                    remote.Held = remote.Waiting = remote.Snaps =
                    remote.Rewinds = remote.Moves = 0;
            }
            Plugin.Log.LogInfo(
                $"[Coop] traffic: {_session.BytesSent / 1024.0:0.#} KB sent, " +
                $"{_session.BytesReceived / 1024.0:0.#} KB received");
            // Enemy counts are logged and zeroed only when any were nonzero.
            if (_enemies is { } e && e.SnapshotsSent + e.SnapshotsReceived +
                    e.HitsSent + e.HitsApplied > 0)
            {
                Plugin.Log.LogInfo(
                    $"[Coop] enemies: snapshots {e.SnapshotsSent} sent / " +
                    $"{e.SnapshotsReceived} received, events " +
                    $"{e.EventsSent} sent / {e.EventsPlayed} played, hits " +
                    $"{e.HitsSent} sent / {e.HitsApplied} applied, " +
                    $"{e.Deaths} deaths from the host");
                e.SnapshotsSent = e.SnapshotsReceived = e.EventsSent =
                    e.EventsPlayed = e.HitsSent = e.HitsApplied = e.Deaths = 0;
            }
        }

        #endregion

        /// <summary>
        /// Drops the session reference without leaving it; callers leave first when needed.
        /// </summary>
        private void CloseTransport()
        {
            try
            {
                _transport?.Dispose();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Coop] closing the transport: " + e.Message);
            }
            _transport = null;
            _session = null;
        }

        /// <summary>
        /// Quitting the game: leaves a running session at once, so the
        /// peers do not wait out the timeout, and leaves the Steam lobby.
        /// </summary>
        private void OnApplicationQuit()
        {
            // Matchmaking is cancelled and the followed character released before the session is
            // left, then the transport and the lobby are closed.
            _quitting = true;
            try
            {
                _matchmaking?.Cancel();
            }
            catch (Exception)
            {
                // quitting anyway
            }
            Follow(null);
            CoopTrace.Write("quit", 0, -1, null, null, double.NaN, double.NaN, double.NaN, -1);
            // A visitor that quits during the session says goodbye: the
            // remembered run is dropped.
            var live = _session;
            // A client quitting mid-session forgets its remembered run, since a goodbye leaves no
            // place on the host.
            if (live != null && live.State != SessionState.Ended &&
                !live.IsHost)
            {
                RunRejoin.Forget(
                    "the game was closed during the session (a goodbye: " +
                    "the host keeps no place)");
            }
            CoopTrace.Stop();
            CoopProbe.Stop();
            _bot?.Stop();
            try
            {
                _session?.Leave();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Coop] leaving: " + e.Message);
            }
            CloseTransport();
            try
            {
                _lobby?.Dispose();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Coop] leaving the Steam lobby: " + e.Message);
            }
        }
    }
}
