// Stand-in for Steamworks.NET's SteamUser, SteamFriends, SteamUtils and SteamUserStats: not the real Steam API, only the
// members this project calls. The user's friends, rich presence and achievements live in this process; the rich
// presence is also written to the user's file on this machine (see Machine). The overlay does not exist: an invite
// dialog invites every other user signed in on this machine, and each accepts at once; "friendadd" makes a friend.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public static class SteamUser
    {
        public static CSteamID GetSteamID() => new CSteamID(Machine.OwnId);
    }

    public enum EFriendRelationship
    {
        k_EFriendRelationshipNone = 0,
        k_EFriendRelationshipFriend = 3
    }

    public static class SteamFriends
    {
        private static readonly HashSet<ulong> Friends = new HashSet<ulong>();
        private static readonly HashSet<ulong> PlayedWith = new HashSet<ulong>();

        public static string GetPersonaName() => Machine.OwnName;

        public static bool SetRichPresence(string pchKey, string pchValue)
        {
            if (string.IsNullOrEmpty(pchValue))
            {
                Machine.RichPresence.Remove(pchKey);
            }
            else
            {
                Machine.RichPresence[pchKey] = pchValue;
            }
            Machine.WriteUser();
            return true;
        }

        public static void ClearRichPresence()
        {
            Machine.RichPresence.Clear();
            Machine.WriteUser();
        }

        /// <summary>Every other user signed in on this machine is invited, and gets GameLobbyJoinRequested_t.</summary>
        public static void ActivateGameOverlayInviteDialog(CSteamID steamIDLobby)
        {
            foreach (var user in Machine.OtherUsers())
            {
                var to = Machine.AddressOf(user);
                if (to == null)
                {
                    continue;
                }
                var packet = new byte[17];
                packet[0] = Packet.Invite;
                BitConverter.TryWriteBytes(new Span<byte>(packet, 1, 8), Machine.OwnId);
                BitConverter.TryWriteBytes(new Span<byte>(packet, 9, 8), steamIDLobby.m_SteamID);
                Machine.Send(to, packet);
            }
        }

        /// <summary>Only "friendadd" does something here: the user becomes a friend.</summary>
        public static void ActivateGameOverlayToUser(string pchDialog, CSteamID steamID)
        {
            if (pchDialog == "friendadd")
            {
                Friends.Add(steamID.m_SteamID);
            }
        }

        public static void SetPlayedWith(CSteamID steamIDUserPlayedWith)
        {
            PlayedWith.Add(steamIDUserPlayedWith.m_SteamID);
        }

        public static EFriendRelationship GetFriendRelationship(CSteamID steamIDFriend) =>
            Friends.Contains(steamIDFriend.m_SteamID) ? EFriendRelationship.k_EFriendRelationshipFriend : EFriendRelationship.k_EFriendRelationshipNone;
    }

    public static class SteamUtils
    {
        public static bool IsOverlayEnabled() => SteamAPI.IsSteamRunning();

        /// <summary>There are no images here: every handle is unknown.</summary>
        public static bool GetImageSize(int iImage, out uint pnWidth, out uint pnHeight)
        {
            pnWidth = 0;
            pnHeight = 0;
            return false;
        }

        public static bool GetImageRGBA(int iImage, byte[] pubDest, int nDestBufferSize) => false;
    }

    /// <summary>The user's achievements, kept on this machine (Machine); there are no icons and no global percentages here.</summary>
    public static class SteamUserStats
    {
        public static bool SetAchievement(string pchName)
        {
            var unlocked = Machine.ReadAchievements();
            if (!unlocked.ContainsKey(pchName))
            {
                unlocked[pchName] = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture);
                Machine.WriteAchievements(unlocked);
            }
            return true;
        }

        public static bool GetAchievementAndUnlockTime(string pchName, out bool pbAchieved, out uint punUnlockTime)
        {
            punUnlockTime = 0;
            pbAchieved = Machine.ReadAchievements().TryGetValue(pchName, out var time) && uint.TryParse(time, out punUnlockTime);
            return true;
        }

        public static SteamAPICall_t RequestGlobalAchievementPercentages() => SteamAPICall_t.Invalid;

        public static bool GetAchievementAchievedPercent(string pchName, out float pflPercent)
        {
            pflPercent = 0f;
            return false;
        }

        public static int GetAchievementIcon(string pchName) => 0;
    }
}
