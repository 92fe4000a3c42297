using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace DamageInsight.Coop.Social
{
    /// <summary>
    /// The pure rules of in-game co-op social play: what may be typed and sent,
    /// and the little gates around it.  Plain .NET, no game types.
    /// </summary>
    internal static class SocialRules
    {
        /// <summary>Longest chat line, in UTF-16 characters.</summary>
        public const int MaxChatChars = 60;
        /// <summary>
        /// 240 bytes. No UTF-16 unit takes more than four UTF-8 bytes, so four per character always
        /// covers a cleaned line.
        /// </summary>
        public const int MaxChatBytes = 4 * MaxChatChars;   // worst case, all-emoji

        /// <summary>Least gap between one sender's chat lines.</summary>
        public const double ChatGapSeconds = 1.0;

        /// <summary>Stickers are few on purpose — a per-sender gate.</summary>
        public const double StickerGapSeconds = 1.5;

        /// <summary>The wheel's stickers, in slot order.</summary>
        public static readonly string[] Stickers =
        {
            "thumbs-up", "bony-heart", "go", "gg",
            "wait", "help", "oops", "tear",
        };
        /// <summary>
        /// Index into Stickers ("bony-heart"). It must be moved whenever that array's order
        /// changes.
        /// </summary>
        public const int HeartSticker = 1;

        /// <summary>
        /// Which of the eight wheel directions the stick is pushing, or -1 in the
        /// centre dead zone.  Slot order is Stickers order, from up clockwise.
        /// </summary>
        public static int WheelSlot(float x, float y, float deadZone)
        {
            // Comparing squared lengths spares a square root. A point exactly on the dead zone's
            // edge already counts as pushed.
            if (x * x + y * y < deadZone * deadZone) return -1;
            // Up is 0, clockwise to 7.
            double angle = Math.Atan2(x, y) * 180.0 / Math.PI;
            if (angle < 0) angle += 360.0;
            // Adding half a slot centres each 45-degree sector on its direction, and % 8 folds
            // 337.5..360 back to up. Example: x=1, y=0 gives 90, and 112.5/45 truncates to 2,
            // "go".
            return (int)((angle + 22.5) / 45.0) % 8;
        }

        /// <summary>
        /// The chat text as sent: one line, never two adjacent spaces, invisible
        /// characters dropped, at most <see cref="MaxChatChars"/> long.  Rich
        /// text tags are left in; <see cref="NoTags"/> escapes them for display.
        /// </summary>
        public static string CleanChat(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var b = new StringBuilder(Math.Min(text.Length, MaxChatChars + 8));
            // Internal whitespace runs collapse to one space, and only when text
            // follows them.
            bool gap = false;
            foreach (char c in text)
            {
                // Control characters, newlines included, count as whitespace here, so a pasted
                // line break becomes one space.
                bool space = char.IsWhiteSpace(c) || char.IsControl(c);
                bool invisible;
                switch (c)
                {
                    // Zero-width, bidi controls and BOM.
                    case '\u200b': case '\u200c': case '\u200d': case '\u200e': case '\u200f':
                    case '\u202a': case '\u202b': case '\u202c': case '\u202d': case '\u202e':
                    case '\u2066': case '\u2067': case '\u2068': case '\u2069': case '\ufeff':
                        invisible = true; break;
                    default:
                        invisible = false; break;
                }
                // This is checked before whitespace, so a dropped character neither opens nor
                // closes a pending gap.
                if (invisible) continue;                   // dropped outright
                // A gap before the first kept character is never opened, and one still pending at
                // the end is never written, so the result has no leading or trailing space.
                if (space) { gap = b.Length > 0; continue; }
                if (gap) { b.Append(' '); gap = false; }
                b.Append(c);
            }
            string s = b.ToString();
            // Never cut inside a surrogate pair.
            if (s.Length > MaxChatChars)
            {
                int cut = MaxChatChars;
                // If the 60th unit is a high surrogate, the cut moves back one so the pair stays
                // whole: 59 characters and then an emoji keep only the 59.
                if (char.IsHighSurrogate(s[cut - 1])) cut--;
                s = s.Substring(0, cut).TrimEnd();
            }
            return s;
        }

        /// <summary>
        /// <c>&lt;noparse&gt;</c> is the TMP escape that makes everything inside
        /// literal, so tags in the text show as typed.
        /// </summary>
        public static string NoTags(string text)
        {
            // A name cannot close the block itself.
            return "<noparse>" + Regex.Replace(text ?? "", "</noparse>", "</ noparse>",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) + "</noparse>";
        }

        /// <summary>
        /// A stable key for a player id: "k" and 16 lower-case hex of the first
        /// 8 bytes of the SHA-256 of "SkulInsight co-op player:" + the decimal
        /// id (InvariantCulture).
        /// </summary>
        public static string PlayerKey(ulong id)
        {
            // Zero yields the empty key, which must not be treated as a player.
            if (id == 0) return "";   // no id to key on
            using (var sha = SHA256.Create())
            {
                // The prefix, the UTF-8 encoding and InvariantCulture all feed the hash. Changing
                // any of them changes every key already stored.
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(
                    "SkulInsight co-op player:" + id.ToString(CultureInfo.InvariantCulture)));
                var sb = new StringBuilder("k", 17);
                for (int i = 0; i < 8; i++) sb.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Consent wants a Steam identity: only an individual Steam64 id in the
        /// public universe passes.
        /// </summary>
        public static bool IsRealSteamId(ulong id)
            => id >= 76561197960265728UL && id < 76561202255233023UL;   // account 0 .. 2^32-2, universe 1
    }

    /// <summary>One sender's rate gate: at most one pass per gap.</summary>
    internal sealed class RateGate
    {
        private readonly double _gap;
        private double _last = double.NegativeInfinity;
        public RateGate(double gapSeconds) { _gap = gapSeconds; }
        public bool TryPass(double now)
        {
            // The first call always passes, because now minus negative infinity is infinite.
            if (now - _last < _gap) return false;
            // Only a pass moves the clock, so refused attempts do not lengthen the wait.
            _last = now;
            return true;
        }
        /// <summary>
        /// This is zero before the first pass.
        /// </summary>
        public double WaitLeft(double now) { return Math.Max(0.0, _gap - (now - _last)); }
    }

    /// <summary>
    /// Per-slot friend consent: agreed only when both sides have offered.
    /// </summary>
    internal sealed class FriendConsent
    {
        private readonly HashSet<int> _iOffered = new HashSet<int>();
        private readonly HashSet<int> _theyOffered = new HashSet<int>();

        public bool Offered(int slot) { return _iOffered.Contains(slot); }
        public bool TheyOffered(int slot) { return _theyOffered.Contains(slot); }
        public bool Agreed(int slot) { return Offered(slot) && TheyOffered(slot); }

        /// <summary>Toggle our offer; the slot's new state.</summary>
        public bool Toggle(int slot)
        {
            // Remove reports whether the offer existed; when it did not, the offer is added.
            if (!_iOffered.Remove(slot)) _iOffered.Add(slot);
            return _iOffered.Contains(slot);
        }

        /// <summary>
        /// The other side opened or withdrew that slot's offer; false when the
        /// state was unchanged.
        /// </summary>
        public bool Heard(int slot, bool on) { return on ? _theyOffered.Add(slot) : _theyOffered.Remove(slot); }

        public void Forget(int slot) { _iOffered.Remove(slot); _theyOffered.Remove(slot); }
        /// <summary>
        /// This is the live set, not a copy. Toggling or forgetting while enumerating it throws.
        /// </summary>
        public IEnumerable<int> MyOffers { get { return _iOffered; } }
    }
}
