using System;

namespace DamageInsight.Coop.Net
{
    /// <summary>
    /// Starting and stopping the session a lobby leads to.
    /// </summary>
    internal interface ILobbySessions
    {
        /// <summary>
        /// Read-only here; the lobby can check it but not change it.
        /// </summary>
        bool InCastle { get; }

        int PlayerCount { get; }

        string StartHost(int maxPlayers);

        string StartJoin(ulong hostSteamId);

        void StopSession();
    }

    /// <summary>
    /// The Steam lobby and rich presence calls, as the lobby uses them.
    /// </summary>
    internal interface ISteamLobbyApi : IDisposable
    {
        ulong OwnId { get; }

        string OwnName { get; }

        void CreateLobby(bool friendsCanJoin, int maxMembers, Action<bool, ulong, int> done);

        void JoinLobby(ulong lobby, Action<LobbyEnterResult> done);

        void LeaveLobby(ulong lobby);

        void SetLobbyData(ulong lobby, string key, string value);

        string LobbyData(ulong lobby, string key);

        ulong LobbyOwner(ulong lobby);

        void SetJoinable(ulong lobby, bool joinable);

        void SetRichPresence(string key, string value);

        void ClearRichPresence();

        bool OpenInviteDialog(ulong lobby);

        /// <summary>
        /// Set-only, so a handler can be installed but never read back.
        /// </summary>
        Action<ulong> JoinRequested { set; }

        Action<string> ConnectRequested { set; }
    }
}
