using System;
using System.IO;
using System.Linq;
using System.Text;

namespace DamageInsight.Crash
{
    /// <summary>Removes what identifies the player from a log before it is
    ///   shared: Steam64 ids and the account's name in folder paths.</summary>
    public static class LogPrivacy
    {
        /// <summary>A Steam64 id's length (prefix + 10 digits).</summary>
        public const int IdLength = 17;
        /// <summary>What a user's name is replaced with.</summary>
        public const string UserPlaceholder = "%USERNAME%";

        /// <summary>Masks every "7656119…" id in the data in place, keeping its
        ///   length and its last four digits; returns how many were masked.</summary>
        public static int MaskSteamIds(byte[] data)
        {
            if (data == null)
                return 0;
            int hits = 0;
            // The loop stops where a full 17 bytes no longer fit.
            for (int i = 0; i + IdLength <= data.Length; i++)
            {
                // A digit directly before or after marks part of a longer number, which is not an
                // id.
                if (data[i] != Prefix[0] ||
                    i > 0 && IsDigit(data[i - 1]) ||
                    i + IdLength < data.Length && IsDigit(data[i + IdLength]))
                    continue;
                bool same = true;
                for (int j = 1; same && j < Prefix.Length; j++)
                    same = data[i + j] == Prefix[j];
                for (int j = Prefix.Length; same && j < IdLength; j++)
                    same = IsDigit(data[i + j]);
                if (!same)
                    continue;
                // Masking keeps the length, so log offsets stay put. Example: "76561190000001234"
                // becomes "7656119xxxxxx1234".
                for (int j = Prefix.Length; j < IdLength - 4; j++)
                    data[i + j] = (byte)'x';
                hits++;
                i += IdLength - 1; // never overlaps another
            }
            return hits;
        }

        private static bool IsDigit(byte b) { return b >= '0' && b <= '9'; }

        /// <summary>Replaces the account's name with <see cref="UserPlaceholder"/>
        ///   where it follows a home folder ("Users\", "Users/", "home/",
        ///   "home\", compared ignoring case) and ends the folder name. Returns
        ///   the data itself when nothing was replaced, else a new array.</summary>
        public static byte[] MaskUserName(byte[] data, string userName)
        {
            // These names are returned unchanged.
            if (data == null || string.IsNullOrEmpty(userName) || userName.Length < 2
                || userName.IndexOfAny(new[] { '/', '\\', '"' }) >= 0)
                return data;
            // The name is compared as UTF-8 bytes. Only ASCII letters fold case, so other letters
            // must match exactly.
            var needleBytes = Encoding.UTF8.GetBytes(userName);
            var repl = Encoding.ASCII.GetBytes(UserPlaceholder);
            var homes = HomeFolders.Select(Encoding.ASCII.GetBytes).ToArray();
            MemoryStream kept = null;
            int pending = 0;
            for (int i = 0; i < data.Length; i++)
            {
                foreach (var home in homes)
                {
                    int nameStart = i + home.Length;
                    // The bound check keeps both comparisons inside the array, which
                    // SameIgnoringCase relies on.
                    if (nameStart + needleBytes.Length > data.Length || !SameIgnoringCase(data, i, home)
                        || !SameIgnoringCase(data, nameStart, needleBytes))
                        continue;
                    int end = nameStart + needleBytes.Length;
                    // Only a whole folder name: a longer name that starts with
                    // this one is another account's folder.
                    bool whole = end >= data.Length;
                    if (!whole)
                    {
                        var b = data[end];
                        whole = b == '/' || b == '\\' || b == '"' || b == ' ' || b == '\'' || b == ';'
                            || b == ',' || b == ')' || b == '\r' || b == '\n';
                    }
                    if (whole)
                    {
                        kept = kept ?? new MemoryStream(data.Length);
                        // pending is the first byte not yet copied. The home folder is copied as
                        // is, and only the name is replaced.
                        kept.Write(data, pending, nameStart - pending);
                        kept.Write(repl, 0, repl.Length);
                        pending = end;
                        // The loop's i++ resumes at end. The break stops the same position from
                        // matching a second home folder.
                        i = end - 1;
                        break;
                    }
                }
            }
            if (kept == null)
                return data;
            kept.Write(data, pending, data.Length - pending);
            // Example: "C:\Users\Ann\a.log" with "ann" gives "C:\Users\%USERNAME%\a.log".
            return kept.ToArray();
        }

        /// <summary>Compares ASCII bytes, letters ignoring case.</summary>
        private static bool SameIgnoringCase(byte[] data, int at, byte[] what)
        {
            for (int j = 0; j < what.Length; j++)
            {
                byte a = data[at + j], b = what[j];
                if (a != b)
                {
                    if (a >= 'A' && a <= 'Z')
                        a = (byte)(a + 32);
                    if (b >= 'A' && b <= 'Z')
                        b = (byte)(b + 32);
                    if (a != b)
                        return false;
                }
            }
            return true;
        }

        private static readonly byte[] Prefix = { (byte)'7', (byte)'6', (byte)'5', (byte)'6', (byte)'1', (byte)'1', (byte)'9' };
        private static readonly string[] HomeFolders = { @"Users\", "Users/", "home/", "home\\" };
    }
}
