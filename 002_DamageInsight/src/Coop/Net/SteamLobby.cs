using System;
using System.Collections.Generic;
using System.Globalization;

namespace DamageInsight.Coop.Net
{
    // What went wrong with the lobby, so the player can be told what to do about it.
    public enum LobbyProblem
    {
        None,
        NoSteam,
        NotInCastle,
        CreateFailed,
        JoinFailed,
        LobbyGone,
        LobbyFull,
        VersionMismatch,
        StartFailed,
        SessionEnded
    }

    public enum LobbyState
    {
        Idle,
        Creating,
        Hosting,
        WaitingForCastle,
        Joining,
        InLobby,
        Failed
    }

    // The Steam lobby, on top of ILobbySessions. Host: make a lobby (friends can find it, or
    // it stays private) and start hosting. Guest: enter the lobby a friend named, check who
    // hosts it, connect to that host, and leave again when that is over.
    //
    // The owner of a lobby is who created it, and that is what the guest checks rather than
    // trusting the host stamped in the lobby data: the two must be the same.
    public sealed class SteamLobby : IDisposable
    {
        // The lobby data keys.
        public const string KeyMod = "skulinsight";
        public const string KeyProtocol = "protocol";
        public const string KeyHost = "host";
        public const string KeyName = "name";

        /// <summary>
        /// The connect option that names a lobby. SetPresence writes it as "+connect_lobby
        /// &lt;id&gt;" and ParseConnectLobby reads it back, so both must use this constant.
        /// </summary>
        public const string ConnectOption = "+connect_lobby";

        // How long a Steam request waits for its answer before it is given up.
        private const double SteamAnswerSeconds = 20.0;
        /// <summary>
        /// Seconds between checks of the player count for the presence. ApiEvery is the shortest
        /// gap between unforced tries to reach Steam, so a missing Steam is not asked every frame.
        /// </summary>
        private const double PresenceEvery = 2.0;
        private const double ApiEvery = 1.0;

        private readonly ILobbySessions _sessions;
        private readonly string _modVersion;
        private readonly Func<ISteamLobbyApi> _tryApi;
        private readonly Func<double> _clock;

        private ISteamLobbyApi _api;
        private double _nextApiTry;

        /// <summary>
        /// Clock time when Creating or Joining began, measured against SteamAnswerSeconds.
        /// </summary>
        private double _since;
        private double _nextPresence;
        // The number of players the presence last showed, so the group size is set again only
        // when it changes.
        private int _presenceSize = -1;
        /// <summary>
        /// The lobby a join is aimed at but has not yet entered, or 0 when there is none.
        /// </summary>
        private ulong _pending;
        // Whether a hosted lobby is open to new players: only while the world is the castle.
        private bool? _joinable;

        /// <summary>
        /// A nonzero startupLobby starts in WaitingForCastle. Tick does nothing until Steam is
        /// found, so that lobby is entered on the first tick that has both Steam and the castle.
        /// </summary>
        internal SteamLobby(ILobbySessions sessions, string modVersion,
            Func<ISteamLobbyApi> tryApi, Func<double> clock, ulong startupLobby = 0)
        {
            _sessions = sessions;
            // A null version becomes "", so the lobby data and the comparison in OnEntered never
            // see null.
            _modVersion = modVersion ?? "";
            _tryApi = tryApi;
            _clock = clock;
            if (startupLobby != 0)
            {
                _pending = startupLobby;
                State = LobbyState.WaitingForCastle;
            }
        }

        public LobbyState State { get; private set; }

        public LobbyProblem Problem { get; private set; }
        public string Detail { get; private set; } = "";

        public LeaveReason EndReason { get; private set; }
        public RejectReason Rejection { get; private set; }

        // Whether friends can find the lobby, the host's name a guest is shown, and how many
        // players a hosted round is set up for (2 to 4).
        public bool FriendsCanJoin { get; set; } = true;
        public string HostName { get; private set; } = "";
        public int MaxPlayers { get; set; } = Protocol.MaxPlayers;

        // The status the rich presence shows people who are not in the lobby.
        public string PresenceStatus { get; set; } = "In a co-op run";

        public ulong Lobby { get; private set; }
        public ulong PendingLobby => _pending;
        public ulong HostId { get; private set; }

        public bool SteamReady => _api != null;
        public ulong OwnId => _api?.OwnId ?? 0;
        public string OwnName => _api?.OwnName ?? "";

        public event Action<string> Log;
        public event Action Changed;

        public bool CanHost =>
            State == LobbyState.Idle || State == LobbyState.Failed;
        public bool CanLeave =>
            State == LobbyState.Creating || State == LobbyState.Hosting ||
            State == LobbyState.WaitingForCastle || State == LobbyState.Joining ||
            State == LobbyState.InLobby;
        public bool CanInvite =>
            State == LobbyState.Hosting || State == LobbyState.InLobby;

        public void Host()
        {
            if (!CanHost) return;
            // A player's click tries Steam at once instead of waiting out ApiEvery.
            EnsureApi(force: true);
            if (_api == null) { Fail(LobbyProblem.NoSteam); return; }
            if (!_sessions.InCastle) { Fail(LobbyProblem.NotInCastle); return; }
            // MaxPlayers is clamped to 2..4, so 1 becomes 2 and 9 becomes 4. OnCreated clamps
            // again for StartHost, and the two must agree.
            int members = Math.Max(2, Math.Min(Protocol.MaxPlayers, MaxPlayers));
            SetState(LobbyState.Creating);
            Note(FormattableString.Invariant($"making a {(FriendsCanJoin ? "friends-only" : "private")} lobby for {members} players"));
            _api.CreateLobby(FriendsCanJoin, members, OnCreated);
        }

        public bool Invite()
        {
            if (!CanInvite || _api == null || Lobby == 0) return false;
            bool ok = _api.OpenInviteDialog(Lobby);
            Note(ok ? "invite dialog opened" : "the Steam overlay could not open (is it switched on in Steam?)");
            return ok;
        }

        public void RequestJoin(ulong lobby)
        {
            if (lobby == 0 || _disposed) return;
            if (lobby == Lobby && (State == LobbyState.Hosting || State == LobbyState.InLobby))
            { Note("already in that lobby"); return; }
            if (lobby == _pending && (State == LobbyState.Joining || State == LobbyState.WaitingForCastle))
                return;   // the same request twice in a row (a double-click is a double-click)

            Note(FormattableString.Invariant($"join requested: lobby {lobby}"));
            // A join from any busy state first leaves what this machine is in (hosting also stops
            // the session), so only one lobby is held at a time.
            if (State != LobbyState.Idle && State != LobbyState.Failed)
                LeaveQuietly();
            _pending = lobby;
            EnsureApi(force: true);
            if (_api != null && _sessions.InCastle) { BeginJoin(); return; }
            SetState(LobbyState.WaitingForCastle);
            // Tick joins once Steam is there and this game is in the castle.
            Note(_api == null ? "the join waits for Steam" : "the join waits until this game is in the castle");
        }

        public void Leave()
        {
            if (!CanLeave) return;
            Note("leaving");
            LeaveQuietly();
            SetState(LobbyState.Idle);
        }

        public void OnSessionEnded(LeaveReason why, RejectReason rejection, string hostModVersion)
        {
            // Only a live lobby ends here. In the other states this lobby started no session.
            if (State != LobbyState.Hosting && State != LobbyState.InLobby) return;
            ulong lobby = Lobby;
            Lobby = 0;
            _pending = 0;
            if (lobby != 0) _api?.LeaveLobby(lobby);
            ClearPresence();
            // A leave this player chose ends in Idle rather than Failed, so no problem is shown.
            if (why == LeaveReason.LocalLeave) { SetState(LobbyState.Idle); return; }
            EndReason = why;
            Rejection = why == LeaveReason.Rejected ? rejection : RejectReason.None;
            // Detail carries the host's version only for a version-mismatch rejection, so the
            // player sees which version the host runs.
            Fail(LobbyProblem.SessionEnded,
                why == LeaveReason.Rejected && rejection == RejectReason.VersionMismatch
                    ? hostModVersion ?? "" : "");
        }

        public void Tick()
        {
            if (_disposed) return;
            double now = _clock();
            // Unforced, so there is at most one try per ApiEvery. Without Steam nothing below
            // runs, which is why WaitingForCastle also waits for Steam.
            EnsureApi(force: false);
            if (_api == null) return;

            switch (State)
            {
                case LobbyState.Idle:
                case LobbyState.Failed:
                    return;

                case LobbyState.WaitingForCastle:
                    if (_sessions.InCastle) BeginJoin();
                    return;

                case LobbyState.Creating:
                    // A Creating started at 100.0 fails on the first tick after 120.0.
                    if (now - _since > SteamAnswerSeconds)
                        Fail(LobbyProblem.CreateFailed, "no answer");
                    return;

                case LobbyState.Joining:
                    if (now - _since > SteamAnswerSeconds)
                    {
                        // Clearing _pending makes an answer that arrives later fail the check in
                        // OnEntered, and that lobby is then left.
                        _pending = 0;
                        Fail(LobbyProblem.JoinFailed, "no answer");
                    }
                    return;

                case LobbyState.Hosting:
                    bool inCastle = _sessions.InCastle;
                    // _joinable is null after a create or a clear, so the first Hosting tick
                    // always pushes the door state to Steam.
                    if (_joinable != inCastle)
                    {
                        _joinable = inCastle;
                        _api.SetJoinable(Lobby, inCastle);
                        Note(inCastle ? "the lobby takes players (castle)"
                            : "the lobby is closed to new players (a run)");
                    }
                    UpdatePresence(now);
                    return;

                case LobbyState.InLobby:
                    UpdatePresence(now);
                    return;
            }
        }

        private void OnCreated(bool ok, ulong lobby, int result)
        {
            if (State != LobbyState.Creating)
            {
                // Gone by the time Steam answered (the player left): a lobby made for nothing
                // is left again at once and forgotten.
                if (ok && lobby != 0 && lobby != Lobby) _api?.LeaveLobby(lobby);
                return;
            }
            if (!ok || lobby == 0) { Fail(LobbyProblem.CreateFailed, result.ToString(CultureInfo.InvariantCulture)); return; }

            // The data is set before hosting starts. Guests read these keys in OnEntered: the mod
            // version, protocol 1, the host id (checked against the owner) and the host's name.
            Lobby = lobby;
            HostId = _api.OwnId;
            HostName = "";
            _api.SetLobbyData(lobby, KeyMod, _modVersion);
            // This "1" must match the literal OnEntered compares against.
            _api.SetLobbyData(lobby, KeyProtocol, 1.ToString(CultureInfo.InvariantCulture));
            _api.SetLobbyData(lobby, KeyHost, HostId.ToString(CultureInfo.InvariantCulture));
            _api.SetLobbyData(lobby, KeyName, _api.OwnName ?? "");

            // If hosting cannot start, the lobby is left again, so no guest enters a lobby that
            // nobody hosts.
            string error = _sessions.StartHost(Math.Max(2, Math.Min(Protocol.MaxPlayers, MaxPlayers)));
            if (error != null)
            {
                Lobby = 0;
                _api.LeaveLobby(lobby);
                Fail(LobbyProblem.StartFailed, error);
                return;
            }
            _joinable = null;   // a new lobby's door is whatever the world says, next tick
            Note(FormattableString.Invariant($"lobby {lobby} made; hosting as {HostId}"));
            SetState(LobbyState.Hosting);
            SetPresence();
        }

        private void BeginJoin()
        {
            _since = _clock();
            SetState(LobbyState.Joining);
            Note(FormattableString.Invariant($"entering lobby {_pending}"));
            _api.JoinLobby(_pending, OnEntered);
        }

        private void OnEntered(LobbyEnterResult result)
        {
            if (State != LobbyState.Joining || result.Lobby != _pending)
            {
                // The answer arrived after this machine decided otherwise (it left, or another
                // lobby won out): entering anyway would leave this machine in a lobby it does
                // not know it is in.
                if (!result.IoFailure && result.Response == LobbyEnterResult.Success &&
                    result.Lobby != 0 && result.Lobby != Lobby)
                    _api?.LeaveLobby(result.Lobby);
                return;
            }
            ulong lobby = result.Lobby;
            // _pending is cleared before any Fail, so a later RequestJoin for the same lobby is
            // not dropped as a repeat.
            _pending = 0;

            if (result.IoFailure) { Fail(LobbyProblem.JoinFailed, "no answer"); return; }
            switch (result.Response)
            {
                case LobbyEnterResult.Success:   // entered
                    break;
                case LobbyEnterResult.DoesntExist:   // the lobby does not exist
                    Fail(LobbyProblem.LobbyGone);
                    return;
                case LobbyEnterResult.Full:   // the lobby is full
                    Fail(LobbyProblem.LobbyFull);
                    return;
                default:
                    Fail(LobbyProblem.JoinFailed, EnterText(result.Response));
                    return;
            }

            string mod = _api.LobbyData(lobby, KeyMod) ?? "";
            string protocol = _api.LobbyData(lobby, KeyProtocol) ?? "";
            // NumberStyles.None accepts digits only, with no sign or blanks. A missing or
            // unparseable stamp gives 0, and the owner then stands in.
            ulong host = ulong.TryParse(_api.LobbyData(lobby, KeyHost) ?? "",
                NumberStyles.None, CultureInfo.InvariantCulture, out var stamped) ? stamped : 0;
            ulong owner = _api.LobbyOwner(lobby);
            if (host == 0) host = owner;

            string offending = null;
            LobbyProblem check = LobbyProblem.None;
            // The checks run in order: no host, host not the owner, own lobby, version. Only the
            // first that applies is reported.
            if (host == 0) { check = LobbyProblem.JoinFailed; offending = "no host"; }
            else if (owner != 0 && owner != host)
            {
                // The host stamped in the lobby is not who made it: this cannot be trusted as
                // the host.
                check = LobbyProblem.LobbyGone;
                offending = "";
            }
            else if (host == _api.OwnId) { check = LobbyProblem.JoinFailed; offending = "own lobby"; }
            else if (mod.Length > 0 && mod != _modVersion ||
                     protocol.Length > 0 && protocol != 1.ToString(CultureInfo.InvariantCulture))
            {
                check = LobbyProblem.VersionMismatch;
                offending = mod.Length > 0 ? mod : "protocol " + protocol;
            }
            // Every failed check leaves the Steam lobby before failing, so this machine does not
            // stay a member.
            if (check != LobbyProblem.None)
            {
                _api.LeaveLobby(lobby);
                Fail(check, offending);
                return;
            }

            Lobby = lobby;
            HostId = host;
            HostName = _api.LobbyData(lobby, KeyName) ?? "";
            string error = _sessions.StartJoin(host);
            if (error != null)
            {
                Lobby = 0;
                _api.LeaveLobby(lobby);
                Fail(LobbyProblem.StartFailed, error);
                return;
            }
            Note(FormattableString.Invariant($"in lobby {lobby}; connecting to the host {host} ({HostName}, SkulInsight {mod})"));
            SetState(LobbyState.InLobby);
            SetPresence();
        }

        private static string EnterText(int response)
        {
            switch (response)
            {
                case LobbyEnterResult.NotAllowed: return "not allowed";
                case LobbyEnterResult.Error: return "error";
                case LobbyEnterResult.Banned: return "banned";
                case LobbyEnterResult.Limited: return "limited account";
                default: return "code " + response.ToString(CultureInfo.InvariantCulture);
            }
        }

        private void EnsureApi(bool force)
        {
            // With no _tryApi, Steam is never tried. Once found, _api is kept until Dispose.
            if (_api != null || _tryApi == null) return;
            double now = _clock();
            if (!force && now < _nextApiTry) return;
            _nextApiTry = now + ApiEvery;
            _api = _tryApi();
            if (_api == null) return;
            // Steam's join requests go straight into RequestJoin, which leaves whatever lobby is
            // current.
            _api.JoinRequested = RequestJoin;
            // A rich-presence join hands back the `connect` string set in SetPresence.
            _api.ConnectRequested = connect =>
            {
                // For example, "+connect_lobby 123" gives 123.
                ulong id = ParseConnectLobby(new[] { connect });
                if (id != 0) { RequestJoin(id); return; }
                Note("a join request without a lobby: " + connect);
            };
            Note(FormattableString.Invariant($"Steam is there ({_api.OwnId})"));
        }

        /// <summary>
        /// State is set directly rather than through SetState, so Changed does not fire and Problem
        /// is kept; callers set the final state. Only Hosting and InLobby started a session, so
        /// only they stop one.
        /// </summary>
        private void LeaveQuietly()
        {
            ulong lobby = Lobby;
            LobbyState was = State;
            Lobby = 0;
            _pending = 0;
            HostId = 0;
            HostName = "";
            State = LobbyState.Idle;
            if (lobby != 0) _api?.LeaveLobby(lobby);
            ClearPresence();
            if (was == LobbyState.Hosting || was == LobbyState.InLobby)
                _sessions.StopSession();
        }

        // The presence a friends list reads: the status, the `connect` a click joins through,
        // and the player group (the lobby's id) with its size.
        private void SetPresence()
        {
            if (_api == null || Lobby == 0) return;
            string id = Lobby.ToString(CultureInfo.InvariantCulture);
            _api.SetRichPresence("status", PresenceStatus ?? "");
            // A private lobby sets an empty connect string, so clicking a friend's presence gives
            // nothing to join through.
            _api.SetRichPresence("connect", FriendsCanJoin ? ConnectOption + " " + id : "");
            _api.SetRichPresence("steam_player_group", id);
            // These resets make UpdatePresence send the size at once.
            _presenceSize = -1;
            _nextPresence = 0;
            UpdatePresence(_clock());
        }

        // The group size, checked every couple of seconds and set only on a change.
        private void UpdatePresence(double now)
        {
            if (now < _nextPresence || Lobby == 0) return;
            _nextPresence = now + PresenceEvery;
            // The count is at least 1, because this player counts even when the session reports 0.
            int players = Math.Max(1, _sessions.PlayerCount);
            if (players == _presenceSize) return;
            _presenceSize = players;
            _api.SetRichPresence("steam_player_group_size",
                players.ToString(CultureInfo.InvariantCulture));
        }

        private void ClearPresence()
        {
            _presenceSize = -1;
            _joinable = null;
            _api?.ClearRichPresence();
        }

        private void Fail(LobbyProblem problem, string detail = null)
        {
            Problem = problem;
            Detail = detail ?? "";
            // Only SessionEnded keeps the EndReason and Rejection that OnSessionEnded set. Any
            // other failure resets them.
            if (problem != LobbyProblem.SessionEnded)
            {
                EndReason = LeaveReason.Goodbye;
                Rejection = RejectReason.None;
            }
            string line = $"failed: {problem}" + (Detail.Length > 0 ? $" ({Detail})" : "");
            if (problem == LobbyProblem.SessionEnded)
                line += $", session {EndReason}" + (Rejection != RejectReason.None ? " / " + Rejection : "");
            Note(line);
            SetState(LobbyState.Failed);
        }

        private void SetState(LobbyState state)
        {
            // Any state other than Failed clears the problem shown.
            if (state != LobbyState.Failed) { Problem = LobbyProblem.None; Detail = ""; }
            if (state == LobbyState.Creating || state == LobbyState.Joining) _since = _clock();
            State = state;
            Changed?.Invoke();
        }

        private void Note(string text) { Log?.Invoke("Steam lobby: " + text); }

        // The steam id a `+connect_lobby <id>` names, whoever spelled the option (upper or
        // lower case) and whether its argument came as its own argument or joined by '='.
        // 0: none (or not one).
        public static ulong ParseConnectLobby(IEnumerable<string> args)
        {
            if (args == null) return 0;
            // An argument may hold several words: each is split on its blanks.
            var words = new List<string>();
            foreach (string raw in args)
            {
                if (string.IsNullOrEmpty(raw)) continue;
                words.AddRange(raw.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
            }
            // ["x", "+CONNECT_LOBBY=\"42\""] gives 42. An id of 0 or a non-number is skipped and
            // the search goes on, and the first valid id wins.
            for (int i = 0; i < words.Count; i++)
            {
                string word = words[i];
                string value = null;
                if (string.Equals(word, ConnectOption, StringComparison.OrdinalIgnoreCase))
                    value = i + 1 < words.Count ? words[i + 1] : null;
                else if (word.StartsWith(ConnectOption + "=", StringComparison.OrdinalIgnoreCase))
                    value = word.Substring(ConnectOption.Length + 1);
                if (value != null && ulong.TryParse(value.Trim('"'),
                        NumberStyles.None, CultureInfo.InvariantCulture, out ulong id) && id != 0)
                    return id;
            }
            return 0;
        }

        private bool _disposed;

        public void Dispose()
        {
            if (_disposed) return;
            // Once _disposed is set, RequestJoin and Tick do nothing.
            if (Lobby != 0) _api?.LeaveLobby(Lobby);
            Lobby = 0;
            // The presence would otherwise still point at the lobby that was left.
            _api?.ClearRichPresence();
            _api?.Dispose();
            _api = null;
            _disposed = true;
        }
    }
}
