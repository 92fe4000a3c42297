// Stand-in for Steamworks.NET's SteamMatchmaking lobbies and their callbacks: not the real Steam API, only the members this
// project calls. A lobby is a file in this machine's shared folder (see Machine), so a lobby one process creates
// another can join. Answers come as call results and callbacks on the next SteamAPI.RunCallbacks.
using System.Collections.Generic;

namespace Steamworks
{
    public enum ELobbyType
    {
        k_ELobbyTypePrivate = 0,
        k_ELobbyTypeFriendsOnly = 1
    }

    public struct LobbyCreated_t
    {
        public EResult m_eResult;
        public ulong m_ulSteamIDLobby;
    }

    public struct LobbyEnter_t
    {
        public ulong m_ulSteamIDLobby;
        public uint m_rgfChatPermissions;
        public bool m_bLocked;
        /// <summary>1 entered, 2 no such lobby, 3 not allowed, 4 full (EChatRoomEnterResponse).</summary>
        public uint m_EChatRoomEnterResponse;
    }

    /// <summary>The user accepted an invite to a lobby (or picked a friend's lobby).</summary>
    public struct GameLobbyJoinRequested_t
    {
        public CSteamID m_steamIDLobby;
        public CSteamID m_steamIDFriend;
    }

    /// <summary>The user chose to join a friend through the friend's rich presence "connect" value.</summary>
    public struct GameRichPresenceJoinRequested_t
    {
        public CSteamID m_steamIDFriend;
        public string m_rgchConnect;
    }

    public static class SteamMatchmaking
    {
        private const uint Entered = 1;
        private const uint DoesntExist = 2;
        private const uint NotAllowed = 3;
        private const uint Full = 4;

        // The lobbies this user is in, left at shutdown.
        private static readonly HashSet<ulong> Joined = new HashSet<ulong>();

        public static SteamAPICall_t CreateLobby(ELobbyType eLobbyType, int cMaxMembers)
        {
            if (!SteamAPI.IsSteamRunning())
            {
                return SteamAPICall_t.Invalid;
            }
            var call = CallbackQueue.NewCall();
            var lobby = Machine.CreateLobby((int)eLobbyType, cMaxMembers);
            Joined.Add(lobby);
            CallbackQueue.PostResult(call, new LobbyCreated_t { m_eResult = EResult.k_EResultOK, m_ulSteamIDLobby = lobby });
            CallbackQueue.Post(new LobbyEnter_t { m_ulSteamIDLobby = lobby, m_EChatRoomEnterResponse = Entered });
            return call;
        }

        public static SteamAPICall_t JoinLobby(CSteamID steamIDLobby)
        {
            if (!SteamAPI.IsSteamRunning())
            {
                return SteamAPICall_t.Invalid;
            }
            var call = CallbackQueue.NewCall();
            var response = DoesntExist;
            Machine.UpdateLobby(steamIDLobby.m_SteamID, lobby =>
            {
                if (lobby.Members.Contains(Machine.OwnId))
                {
                    response = Entered;
                    return false;
                }
                response = !lobby.Joinable ? NotAllowed : lobby.Members.Count >= lobby.Max ? Full : Entered;
                if (response == Entered)
                {
                    lobby.Members.Add(Machine.OwnId);
                }
                return response == Entered;
            });
            if (response == Entered)
            {
                Joined.Add(steamIDLobby.m_SteamID);
            }
            var entered = new LobbyEnter_t { m_ulSteamIDLobby = steamIDLobby.m_SteamID, m_EChatRoomEnterResponse = response };
            CallbackQueue.PostResult(call, entered);
            CallbackQueue.Post(entered);
            return call;
        }

        /// <summary>The owner's leaving hands the lobby to the next member; the last member's leaving ends it.</summary>
        public static void LeaveLobby(CSteamID steamIDLobby)
        {
            Joined.Remove(steamIDLobby.m_SteamID);
            Machine.UpdateLobby(steamIDLobby.m_SteamID, lobby =>
            {
                if (!lobby.Members.Remove(Machine.OwnId))
                {
                    return false;
                }
                if (lobby.Owner == Machine.OwnId && lobby.Members.Count > 0)
                {
                    lobby.Owner = lobby.Members[0];
                }
                return true;
            });
        }

        internal static void LeaveAll()
        {
            foreach (var lobby in new List<ulong>(Joined))
            {
                LeaveLobby(new CSteamID(lobby));
            }
        }

        /// <summary>Only the owner sets lobby data.</summary>
        public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue) =>
            Machine.UpdateLobby(steamIDLobby.m_SteamID, lobby =>
            {
                if (lobby.Owner != Machine.OwnId)
                {
                    return false;
                }
                lobby.Data[pchKey] = pchValue ?? "";
                return true;
            });

        /// <summary>"" for a key that is not set or a lobby that is not there.</summary>
        public static string GetLobbyData(CSteamID steamIDLobby, string pchKey) =>
            Machine.ReadLobby(steamIDLobby.m_SteamID) is Machine.StoredLobby lobby && lobby.Data.TryGetValue(pchKey, out var value) ? value : "";

        public static CSteamID GetLobbyOwner(CSteamID steamIDLobby) =>
            new CSteamID(Machine.ReadLobby(steamIDLobby.m_SteamID)?.Owner ?? 0);

        public static bool SetLobbyJoinable(CSteamID steamIDLobby, bool bLobbyJoinable) =>
            Machine.UpdateLobby(steamIDLobby.m_SteamID, lobby =>
            {
                if (lobby.Owner != Machine.OwnId)
                {
                    return false;
                }
                lobby.Joinable = bLobbyJoinable;
                return true;
            });
    }
}
