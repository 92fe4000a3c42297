using System;
using System.Collections.Generic;
using System.Globalization;

namespace DamageInsight.Coop.Net
{
    /// <summary>
    /// The social calls the mod makes: "you played with this person", "add this person as a
    /// friend" and "is this person a friend".
    ///
    ///  * SteamFriends.SetPlayedWith adds the account to Steam's recent players, once per account.
    ///  * SteamFriends.ActivateGameOverlayToUser("friendadd") opens the Steam overlay's add-friend
    ///    flow for that account.
    ///
    /// Every failure is swallowed and logged once: this is best-effort social convenience and must
    /// never take down the join flow.
    /// </summary>
    internal static class SteamSocial
    {
        /// <summary>
        /// Process-wide. The id is recorded before the call, so each account is sent at most once
        /// per run, even if the call failed.
        /// </summary>
        private static readonly HashSet<ulong> PlayedWithIds = new HashSet<ulong>();
        private static bool _warned;

        public static void PlayedWith(ulong id)
        {
            // Ids rejected here are not recorded.
            if (!DamageInsight.Coop.Social.SocialRules.IsRealSteamId(id)) return;
            if (!PlayedWithIds.Add(id)) return;

            try
            {
                Steamworks.SteamFriends.SetPlayedWith(new Steamworks.CSteamID(id));
                Plugin.Log.LogInfo("[Coop] Steam friend: a teammate added to Steam's recent players");
            }
            catch (Exception e)
            {
                Warn("SetPlayedWith", e);
            }
        }

        /// <summary>
        /// Opens Steam's add-friend flow for the account. Falls back to the steam: URL scheme the
        /// client registers when the overlay path is unavailable. Returns false if neither was
        /// possible (no valid id, or the runtime refused) so the caller can say so.
        /// </summary>
        public static bool AddFriend(ulong id)
        {
            if (!DamageInsight.Coop.Social.SocialRules.IsRealSteamId(id)) return false;

            try
            {
                // The overlay is tried first. If it is disabled or throws, the URL path runs
                // instead.
                if (Steamworks.SteamUtils.IsOverlayEnabled())
                {
                    Steamworks.SteamFriends.ActivateGameOverlayToUser("friendadd", new Steamworks.CSteamID(id));
                    return true;
                }
            }
            catch (Exception e)
            {
                Warn("the add-friend overlay", e);
            }

            try
            {
                // Invariant culture keeps the id as plain digits.
                UnityEngine.Application.OpenURL("steam://friends/add/" + id.ToString(CultureInfo.InvariantCulture));
                // true means the URL was handed off, not that a friend was added.
                return true;
            }
            catch (Exception e)
            {
                Warn("steam://friends/add", e);
                return false;
            }
        }

        public static bool IsFriend(ulong id)
        {
            if (!DamageInsight.Coop.Social.SocialRules.IsRealSteamId(id)) return false;
            try { return Steamworks.SteamFriends.GetFriendRelationship(new Steamworks.CSteamID(id)) == Steamworks.EFriendRelationship.k_EFriendRelationshipFriend; }
            catch (Exception e) { Warn("GetFriendRelationship", e); return false; }
        }

        private static void Warn(string what, Exception e)
        {
            // Only the first failure across all these calls is logged. Later ones are silent.
            if (_warned) return;
            _warned = true;
            Plugin.Log?.LogWarning("[Coop] Steam friend: " + what + " failed (" + e.GetType().Name + ": " + e.Message + ")");
        }
    }
}
