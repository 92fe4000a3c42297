using System.Collections.Generic;
using DamageInsight.Lang;

namespace DamageInsight.Codex
{
    /// <summary>
    /// The Codex's own notes: a few words written by hand for a page, beside what the game says.
    /// </summary>
    public static class CodexContent
    {
        private static readonly Dictionary<string, string> Notes = new Dictionary<string, string>();

        /// <summary>The note of a page in the current language; "" when it has none.</summary>
        public static string About(string id) =>
            id != null && Notes.TryGetValue(id, out string note) ? Loc.T(note) : "";
    }
}
