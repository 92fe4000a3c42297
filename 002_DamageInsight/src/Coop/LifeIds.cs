using System.Collections.Generic;

namespace DamageInsight.Coop
{
    // Ids taken from a path: the high bit marks them, the low 15 bits are an FNV-1a
    // hash. A path seen again hashes as "path#n"; an id already handed out gives none.
    public sealed class LifeIds
    {
        /// <summary>
        /// This is 0x8000, the high bit, which every id from Next carries.
        /// </summary>
        public const ushort Flag = 32768;

        readonly Dictionary<string, int> _seen = new Dictionary<string, int>();
        readonly HashSet<ushort> _used = new HashSet<ushort>();

        public static bool IsLifeId(ushort id) => (id & Flag) != 0;

        public ushort? Next(string path)
        {
            _seen.TryGetValue(path, out var count);
            _seen[path] = count + 1;
            // Repeats of "a" hash as "a", then "a#1", then "a#2".
            var key = count == 0 ? path : path + "#" + count;
            var id = (ushort)(Flag | (int)(Fnv1a(key) & 0x7FFFu));
            // A collision returns null but still uses up the path's count.
            if (!_used.Add(id))
                return null;
            return id;
        }

        static uint Fnv1a(string text)
        {
            // These are the 32-bit FNV offset basis and prime, applied per UTF-16 char rather than
            // per byte.
            uint hash = 2166136261u;
            foreach (char c in text)
            {
                hash ^= c;
                hash *= 16777619u;
            }
            return hash;
        }
    }
}
