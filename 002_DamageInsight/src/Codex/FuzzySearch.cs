using System;
using System.Collections.Generic;
using System.Linq;

namespace DamageInsight.Codex
{
    /// <summary>
    /// Search that tolerates typos - "zomie" finds "Zombie", "rusty" finds "Rusty Dart" above
    /// "Rust Magic". Ranked: substring matches first (word starts ahead), then by how tightly
    /// the letters cluster. Pure static, no Unity.
    /// </summary>
    public static class FuzzySearch
    {
        /// <summary>Higher is better; -1 means no match. Empty query matches everything at 0.</summary>
        public static int Score(string query, string text)
        {
            if (string.IsNullOrWhiteSpace(query)) return 0;
            query = query.Trim().ToLowerInvariant();
            string t = (text ?? "").ToLowerInvariant();
            // An exact substring beats every scattered match. Scores sit around 1000 minus the
            // offset, plus 200 at a word start: "rusty" in "Rusty Dart" gives 1200.
            int index = t.IndexOf(query, StringComparison.Ordinal);
            if (index >= 0)
                return 1000 - index + (index == 0 || !char.IsLetterOrDigit(t[index - 1]) ? 200 : 0);
            // The scattered pass matches the query letters in order, scanning forward only. Any
            // letter with no later match rejects the text.
            int score = 0, from = 0, run = 0;
            foreach (char c in query)
            {
                if (c == ' ') continue;
                int at = t.IndexOf(c, from);
                if (at < 0) return -1;
                bool boundary = at == 0 || !char.IsLetterOrDigit(t[at - 1]);
                // A run grows only while letters are adjacent, so clustered letters earn +5 per
                // link. A gap costs its length, capped at 10.
                run = at == from ? run + 1 : 0;
                score += 10 + (boundary ? 15 : 0) + run * 5 - Math.Min(at - from, 10);
                from = at + 1;
            }
            return score;
        }

        public static List<T> Filter<T>(IEnumerable<T> items, string query, Func<T, string> text)
        {
            // A blank query keeps every item in its original order and skips scoring.
            if (string.IsNullOrWhiteSpace(query)) return items.ToList();
            // OrderByDescending is a stable sort, so tied scores keep their input order.
            return items
                .Select(i => (item: i, score: Score(query, text(i))))
                .Where(x => x.score >= 0)
                .OrderByDescending(x => x.score)
                .Select(x => x.item)
                .ToList();
        }
    }
}
