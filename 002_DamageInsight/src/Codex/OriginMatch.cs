using System;
using System.Collections.Generic;
using System.Linq;

namespace DamageInsight.Codex
{
    /// <summary>
    /// Finds the value whose key a hit's origin names. The origin is the game's own string (an
    /// object name, a damage key); it matches a key when, compared without case, spaces, signs and
    /// "(Clone)", it is that key or holds it. The longest key held wins, so "Sword2" is not taken
    /// for "Sword".
    /// </summary>
    public sealed class OriginMatch<T> where T : class
    {
        /// <summary>Keys shorter than this are only matched whole: a short key is found inside too many names.</summary>
        private const int ShortestInside = 4;

        private readonly Dictionary<string, T> _exact = new Dictionary<string, T>(StringComparer.Ordinal);
        private readonly List<(string key, T value)> _byLength;

        public OriginMatch(IEnumerable<(string key, T value)> pairs)
        {
            foreach (var (key, value) in pairs)
            {
                string k = Plain(key);
                // The first value of a key is kept.
                if (k.Length > 0 && !_exact.ContainsKey(k)) _exact[k] = value;
            }
            _byLength = _exact.Where(p => p.Key.Length >= ShortestInside)
                .OrderByDescending(p => p.Key.Length).Select(p => (p.Key, p.Value)).ToList();
        }

        /// <summary>The value the origin names; null when it names none.</summary>
        public T Find(string origin)
        {
            string o = Plain(origin);
            if (o.Length == 0) return null;
            if (_exact.TryGetValue(o, out T value)) return value;
            foreach (var (key, v) in _byLength)
                if (o.IndexOf(key, StringComparison.Ordinal) >= 0) return v;
            return null;
        }

        private static string Plain(string text) =>
            new string((text ?? "").Replace("(Clone)", "").Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
    }
}
