using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace DamageInsight.Coop.Net
{
    /// <summary>Helpers for <see cref="LeaveReason"/>.</summary>
    public static class LeaveReasons
    {
        public static bool IsDrop(LeaveReason reason)
        {
            // A lost connection and a timeout count as drops; every other reason returns false.
            switch (reason)
            {
                case LeaveReason.ConnectionLost:
                case LeaveReason.Timeout:
                    return true;
                default:
                    return false;
            }
        }
    }

    /// <summary>
    /// Wire-level and tunable sizes.
    /// </summary>
    public static class Protocol
    {
        /// <summary>Bumped the moment the wire layout shifts: a mixed pair of mods
        /// would mis-read once and take that straight into the scene's synced state.</summary>
        public const ushort WireVersion = 1;

        /// <summary>
        /// The level cap: the host plus three. Matchmade rooms stay at two.
        /// </summary>
        public const int MaxPlayers = 4;
        public const int MatchmadePlayers = 2;

        /// <summary>Message types from this value up belong to the game.</summary>
        public const byte FirstGameType = 32;
        /// <summary>
        /// Counts bytes, not messages.
        /// </summary>
        public const int GameHeaderBytes = 2;

        public static bool IsGameMessage(MessageType type) { return (byte)type >= FirstGameType; }

        /// <summary>
        /// Hash of a mod list: entries trimmed, lower-cased, empty ones dropped, sorted and joined.
        /// Host and clients must hash alike; sorting first is what makes them agree.
        /// </summary>
        public static string HashModList(IEnumerable<string> entries)
        {
            // Ordinal comparison keeps the order independent of culture, and the set merges
            // duplicates, so listing a mod twice does not change the hash.
            var sorted = new SortedSet<string>(StringComparer.Ordinal);
            if (entries != null)
                foreach (string entry in entries)
                {
                    // Null entries, and entries that are only whitespace, are skipped.
                    string trimmed = entry == null ? null : entry.Trim().ToLowerInvariant();
                    if (!string.IsNullOrEmpty(trimmed)) sorted.Add(trimmed);
                }

            // FNV-1a 64-bit: deterministic across processes and IL2CPP, unlike GetHashCode.
            ulong hash = 14695981039346656037UL;
            // Joining on a newline keeps entry boundaries, so "ab","c" and "a","bc" hash
            // differently.
            foreach (byte b in Encoding.UTF8.GetBytes(string.Join("\n", sorted)))
            {
                hash ^= b;
                hash *= 1099511628211UL;
            }
            // Always sixteen lowercase hex digits, padded with leading zeros.
            return hash.ToString("x16", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 32 characters at most, whitespace gone from both ends; a slot whose client sent nothing
        /// gets "Player n" after its place in the lobby.
        /// </summary>
        public const int MaxNameChars = 32;
        /// <summary>UTF-8 bytes a name of <see cref="MaxNameChars"/> characters can take.</summary>
        public const int MaxPlayerName = MaxNameChars * 3;
        public const int MaxModVersion = 128;
        /// <summary>Bytes of a mod-list hash: <see cref="HashModList"/> gives sixteen hex digits.</summary>
        public const int MaxModListHash = 64;

        public static string CleanName(string name, int slot)
        {
            var sb = new StringBuilder(MaxNameChars);
            if (name != null)
                foreach (char c in name) if (!char.IsControl(c)) sb.Append(c);
            string cleaned = sb.ToString().Trim();
            if (cleaned.Length > MaxNameChars)
            {
                int keep = MaxNameChars;
                // Do not strand half of an emoji at the end.
                if (char.IsHighSurrogate(cleaned[keep - 1])) keep--;
                // TrimEnd again in case the cut left trailing spaces.
                cleaned = cleaned.Substring(0, keep).TrimEnd();
            }
            // The slot is zero-based: slot 0 becomes "Player 1".
            return cleaned.Length > 0 ? cleaned : "Player " + (slot + 1);
        }
    }
}
