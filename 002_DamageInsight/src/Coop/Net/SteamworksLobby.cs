/*
 * Adapts Steamworks.NET matchmaking and friends calls to ISteamLobbyApi, and passes Steam's
 * answers and join requests back as plain ids, codes and strings. The constructor registers the
 * callbacks and call results. CreateLobby and JoinLobby each store one completion action, which
 * Created and Entered take and clear, so each request is answered at most once. A join can be
 * answered by either the call result or the general LobbyEnter_t callback, and _joining decides
 * which answer counts. Failures are logged through Warn, and getters fall back to 0 or "".
 */
using System;
using Steamworks;

namespace DamageInsight.Coop.Net
{
    // ISteamLobbyApi over Steamworks.NET: lobbies, rich presence, and the join requests Steam
    // hands to this process. Every call is guarded so a failing one does not lose the frame.
    internal sealed class SteamworksLobby : ISteamLobbyApi, IDisposable
    {
        // Set once creating this throws, so the failure is not repeated on every try.
        private static bool _broken;

        /// <summary>
        /// Each Callback stays registered while its field holds it; Dispose unregisters them.
        /// </summary>
        private Callback<GameLobbyJoinRequested_t> _joinRequested;
        private Callback<GameRichPresenceJoinRequested_t> _connectRequested;
        private Callback<LobbyEnter_t> _entered;
        /// <summary>
        /// A CallResult follows one outstanding call at a time once Set is given its handle, and
        /// routes the answer to OnCreated or OnEnteredCall.
        /// </summary>
        private CallResult<LobbyCreated_t> _createCall;
        private CallResult<LobbyEnter_t> _joinCall;

        /// <summary>
        /// Only one create and one join completion are remembered; starting another request
        /// replaces the stored action.
        /// </summary>
        private Action<bool, ulong, int> _createDone;
        private Action<LobbyEnterResult> _joinDone;
        /// <summary>
        /// The lobby being joined, or 0. It matches LobbyEnter_t callbacks to the pending request
        /// and supplies the id when an I/O failure leaves the answer unreadable.
        /// </summary>
        private ulong _joining;
        private Action<ulong> _onJoinRequested;
        private Action<string> _onConnectRequested;

        private SteamworksLobby()
        {
            _joinRequested = Callback<GameLobbyJoinRequested_t>.Create(OnJoinRequested);
            _connectRequested = Callback<GameRichPresenceJoinRequested_t>.Create(OnConnectRequested);
            _entered = Callback<LobbyEnter_t>.Create(OnEnteredCallback);
            _createCall = CallResult<LobbyCreated_t>.Create(OnCreated);
            _joinCall = CallResult<LobbyEnter_t>.Create(OnEnteredCall);
        }

        /// <summary>
        /// Returns null instead of throwing, so the caller can simply try again later; after one
        /// throw every later try returns null at once.
        /// </summary>
        public static SteamworksLobby TryCreate()
        {
            if (_broken) return null;
            try
            {
                // A zero pipe means there is no usable connection to the Steam client in this
                // process.
                if (!SteamAPI.IsSteamRunning() || SteamAPI.GetHSteamPipe() == (HSteamPipe)0) return null;
                return new SteamworksLobby();
            }
            catch (Exception e)
            {
                _broken = true;
                Warn("Steam lobbies are not available", e);
                return null;
            }
        }

        private static void Warn(string what, Exception e)
        {
            try
            {
                Plugin.Log?.LogWarning("[Coop] " + what + $" ({e.GetType().Name}: {e.Message})");
            }
            catch (Exception) { /* logging is not available: nothing can be done about it */ }
        }

        public ulong OwnId
        {
            // 0 stands for "no id", the same value the lobby code checks for elsewhere.
            get { try { return SteamUser.GetSteamID().m_SteamID; } catch (Exception) { return 0; } }
        }

        public string OwnName
        {
            get { try { return SteamFriends.GetPersonaName() ?? ""; } catch (Exception) { return ""; } }
        }

        /// <summary>
        /// Write-only: the owner sets these once to receive requests, and nothing reads them back.
        /// </summary>
        public Action<ulong> JoinRequested { set => _onJoinRequested = value; }
        public Action<string> ConnectRequested { set => _onConnectRequested = value; }

        public void CreateLobby(bool friendsCanJoin, int maxMembers, Action<bool, ulong, int> done)
        {
            // Stored before the call, so the synchronous failure paths below also report through
            // Created.
            _createDone = done;
            try
            {
                SteamAPICall_t call = SteamMatchmaking.CreateLobby(
                    friendsCanJoin ? ELobbyType.k_ELobbyTypeFriendsOnly : ELobbyType.k_ELobbyTypePrivate,
                    maxMembers);
                // An invalid handle means Steam never started the request, so it is reported as a
                // failure with result 0.
                if (call == SteamAPICall_t.Invalid) { Created(false, 0, 0); return; }
                _createCall.Set(call);
            }
            catch (Exception e)
            {
                Warn("CreateLobby failed", e);
                Created(false, 0, 0);
            }
        }

        private void OnCreated(LobbyCreated_t result, bool ioFailure)
        {
            try
            {
                bool ok = !ioFailure && result.m_eResult == EResult.k_EResultOK &&
                          result.m_ulSteamIDLobby != 0;
                // ok needs no I/O failure, an OK result and a nonzero id. The result is -1 for an
                // I/O failure, otherwise the EResult as an integer.
                Created(ok, ok ? result.m_ulSteamIDLobby : 0, ioFailure ? -1 : (int)result.m_eResult);
            }
            catch (Exception e) { Warn("the lobby's answer could not be read", e); }
        }

        private void Created(bool ok, ulong lobby, int result)
        {
            // Cleared before the call, so a second answer invokes nothing, and a new CreateLobby
            // made from inside done is not wiped.
            var done = _createDone;
            _createDone = null;
            done?.Invoke(ok, lobby, result);
        }

        public void JoinLobby(ulong lobby, Action<LobbyEnterResult> done)
        {
            // As in CreateLobby, stored first; an invalid handle or a throw is reported as an I/O
            // failure with response 0.
            _joinDone = done;
            _joining = lobby;
            try
            {
                SteamAPICall_t call = SteamMatchmaking.JoinLobby(new CSteamID(lobby));
                if (call == SteamAPICall_t.Invalid) { Entered(new LobbyEnterResult(lobby, true, 0)); return; }
                _joinCall.Set(call);
            }
            catch (Exception e)
            {
                Warn("JoinLobby failed", e);
                Entered(new LobbyEnterResult(lobby, true, 0));
            }
        }

        private void OnEnteredCall(LobbyEnter_t result, bool ioFailure)
        {
            try
            {
                // On an I/O failure the struct is not trusted for the id; _joining supplies it, so
                // the caller can still match it against its pending lobby.
                Entered(new LobbyEnterResult(
                    ioFailure ? _joining : result.m_ulSteamIDLobby,
                    ioFailure, (int)result.m_EChatRoomEnterResponse));
            }
            catch (Exception e) { Warn("the lobby's answer could not be read", e); }
        }

        // Steam also sends this callback for lobbies entered in other ways: only the one being
        // waited for is the answer.
        private void OnEnteredCallback(LobbyEnter_t result)
        {
            try
            {
                // Whichever of this and OnEnteredCall comes first answers. Entered clears
                // _joinDone, so the later one invokes nothing.
                if (_joinDone != null && result.m_ulSteamIDLobby == _joining)
                    Entered(new LobbyEnterResult(result.m_ulSteamIDLobby, false,
                        (int)result.m_EChatRoomEnterResponse));
            }
            catch (Exception e) { Warn("the lobby's answer could not be read", e); }
        }

        private void Entered(LobbyEnterResult result)
        {
            var done = _joinDone;
            _joinDone = null;
            // Reset so later LobbyEnter_t callbacks for the same lobby are not taken as answers.
            _joining = 0;
            done?.Invoke(result);
        }

        public void LeaveLobby(ulong lobby)
        {
            // Leaving the lobby being joined drops its completion, so a late answer does not reach
            // the caller.
            if (lobby == _joining) { _joinDone = null; _joining = 0; }
            try { SteamMatchmaking.LeaveLobby(new CSteamID(lobby)); }
            catch (Exception e) { Warn("LeaveLobby failed", e); }
        }

        public void SetLobbyData(ulong lobby, string key, string value)
        {
            try
            {
                // A false return is only logged; the caller is not told.
                if (!SteamMatchmaking.SetLobbyData(new CSteamID(lobby), key, value ?? ""))
                    Plugin.Log?.LogWarning("[Coop] Steam lobby: could not set " + key);
            }
            catch (Exception e) { Warn("SetLobbyData failed", e); }
        }

        public string LobbyData(ulong lobby, string key)
        {
            // Missing data and failures both give "", which callers treat as absent.
            try { return SteamMatchmaking.GetLobbyData(new CSteamID(lobby), key) ?? ""; }
            catch (Exception) { return ""; }
        }

        public ulong LobbyOwner(ulong lobby)
        {
            try { return SteamMatchmaking.GetLobbyOwner(new CSteamID(lobby)).m_SteamID; }
            catch (Exception) { return 0; }
        }

        public void SetJoinable(ulong lobby, bool joinable)
        {
            try { SteamMatchmaking.SetLobbyJoinable(new CSteamID(lobby), joinable); }
            catch (Exception e) { Warn("SetLobbyJoinable failed", e); }
        }

        public void SetRichPresence(string key, string value)
        {
            try { SteamFriends.SetRichPresence(key, value ?? ""); }
            catch (Exception e) { Warn("SetRichPresence failed", e); }
        }

        public void ClearRichPresence()
        {
            try { SteamFriends.ClearRichPresence(); }
            catch (Exception e) { Warn("ClearRichPresence failed", e); }
        }

        public bool OpenInviteDialog(ulong lobby)
        {
            try
            {
                // Without the overlay the dialog cannot show, so false lets the caller tell the
                // player.
                if (!SteamUtils.IsOverlayEnabled()) return false;
                SteamFriends.ActivateGameOverlayInviteDialog(new CSteamID(lobby));
                return true;
            }
            catch (Exception e)
            {
                Warn("the invite dialog could not open", e);
                return false;
            }
        }

        // Steam asks this process to join a lobby: a friend's lobby was picked in the friends
        // list, or an invite was accepted.
        private void OnJoinRequested(GameLobbyJoinRequested_t request)
        {
            try
            {
                Plugin.Log?.LogInfo($"[Coop] Steam: join request for lobby {request.m_steamIDLobby.m_SteamID} " +
                                    $"(from {request.m_steamIDFriend.m_SteamID})");
                // Only the lobby id is handed on; the friend's id is just logged.
                _onJoinRequested?.Invoke(request.m_steamIDLobby.m_SteamID);
            }
            catch (Exception e) { Warn("a join request could not be handled", e); }
        }

        // A rich-presence join: Steam hands back the `connect` string the friend's presence set.
        private void OnConnectRequested(GameRichPresenceJoinRequested_t request)
        {
            try
            {
                Plugin.Log?.LogInfo($"[Coop] Steam: rich presence join \"{request.m_rgchConnect}\" " +
                                    $"(from {request.m_steamIDFriend.m_SteamID})");
                // The raw connect string is passed on unparsed; the receiver extracts the lobby
                // id.
                _onConnectRequested?.Invoke(request.m_rgchConnect ?? "");
            }
            catch (Exception e) { Warn("a join request could not be handled", e); }
        }

        public void Dispose()
        {
            try
            {
                // One try covers all five, so a throw skips the rest; the fields below are cleared
                // either way.
                _joinRequested?.Dispose();
                _connectRequested?.Dispose();
                _entered?.Dispose();
                _createCall?.Dispose();
                _joinCall?.Dispose();
            }
            catch (Exception) { /* nothing more to clean */ }
            _joinRequested = null;
            _connectRequested = null;
            _entered = null;
            _createCall = null;
            _joinCall = null;
            // With the completions dropped, any answer that arrives after disposal invokes
            // nothing.
            _createDone = null;
            _joinDone = null;
        }
    }
}
