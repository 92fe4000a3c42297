using Characters;

namespace DamageInsight.Codex
{
    /// <summary>
    /// One page of the Codex: its name, category, the section it sits under and the key behind its icon
    /// </summary>
    public sealed class CodexEntry
    {
        /// <summary> enemy:..., elite:... - the page's identifier </summary>
        public string Id = "";
        public CodexCategory Category;

        /// <summary> The page title - the game's own name for it </summary>
        public string Name = "";

        /// <summary> The sidebar section inside the category, already localized </summary>
        public string Group = "";
        /// <summary>
        /// Position inside its group. Elite pages count up in discovery order.
        /// </summary>
        public int Order;

        /// <summary> Character key, chapter, or game object name - whatever the lookup behind the icon wants </summary>
        public string Key = "";
    }

    /// <summary>The sidebar sections we can group the enemies into without reading a single asset file</summary>
    public static class CodexGroups
    {
        /// <summary>The section a character page belongs to, from its key alone</summary>
        public static (CodexCategory category, string group)? ForEnemy(int key)
        {
            // The ranges are half-open, so 2000 is a boss and 3000 is not.
            if (key is >= 2000 and < 3000) return (CodexCategory.Bosses, Lang.Loc.N("Boss"));
            if (key is >= 1000 and < 2000) return (CodexCategory.Enemies, Lang.Loc.N("Adventurer mages"));
            if (key is >= 10000 and < 60000)
            {
                // Ten thousand keys per chapter, lower half first. For example, 23456 is "Chapter
                // 2" and 25123 is "Chapter 2 · more"; 50000 to 59999 land in Special.
                int chapter = key / 10000;
                bool upperHalf = key % 10000 >= 5000;
                return chapter >= 5
                    ? (CodexCategory.Enemies, Lang.Loc.N("Special"))
                    : (CodexCategory.Enemies, upperHalf ? $"Chapter {chapter} · more" : $"Chapter {chapter}");
            }
            // Any other key gets no section.
            return null;
        }
    }
}
