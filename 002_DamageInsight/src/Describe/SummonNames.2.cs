using System.Collections.Generic;
using System.Text.RegularExpressions;
using DamageInsight.Lang;

namespace DamageInsight.Describe {
    /// <summary>
    /// Readable names for summoned and secondary units — mercenaries, enemy crew, turrets,
    /// bombs and clones — looked up from their prefab names.
    /// </summary>
    public static class SummonNames {
        // The game tags a mercenary's prefab name with its owner: "Recruit Archer",
        // "Recruit 2 Hamlet Swap", "GraveDigger Hamlet Buddy Prepare For Battle",
        // "DavyJones 2 Hamlet Buddy Variant", "Recruit Hamlet High Ready To Shoot".
        private static readonly Regex Owner = new Regex(
            @"^(Recruit|GraveDigger|DavyJones|Prisoner|StoneMonkey)(\s+\d+)?(\s+Swap)?(\s+(PrepareForBattle|ReadyToShoot))?\s+");

        // What is not a name: "Buddy" and "Variant", the "(Parent)" marker, stance words
        // and the number after "Bomb".
        private static readonly Regex Noise = new Regex(@"\bBuddy|\s+Variant\b|\(Parent\)|\s+(Stand|Kneel|Creeping|Low|High)\b|\s+(Prepare\s*For\s*Battle|Ready\s*To\s*Shoot)\b|(?<=Bomb)\d+$");

        /// <summary>
        /// Keys must match the cleaned prefab name exactly, spelling and case included, since the
        /// dictionary uses the default ordinal comparer.
        /// </summary>
        private static readonly Dictionary<string, string> Table = new Dictionary<string, string> {
            ["Recruit"]             = Loc.N("Recruit"),
            ["Archer"]              = Loc.N("Archer"),
            ["Assassin"]            = Loc.N("Assassin"),
            ["ManAtArms"]           = Loc.N("Man-at-Arms"),
            ["Hamlet"]              = Loc.N("Hamlet"),
            ["KingLear"]            = Loc.N("King Lear"),
            ["Macbeth"]             = Loc.N("Macbeth"),
            ["Othello"]             = Loc.N("Othello"),
            ["Crew"]                = Loc.N("Crew"),
            ["Crew Rifle"]          = Loc.N("Rifle crew"),
            ["Crew Cannon"]         = Loc.N("Cannon crew"),
            ["Crew Bomb"]           = Loc.N("Bomb crew"),
            ["DoubleCrossbomatic"]  = Loc.N("Double Crossbomatic"),
            ["Bunshin"]             = Loc.N("Clone"),
            ["DwarfTurret"]         = Loc.N("Turret"),
            ["DwarfTurret Promoted"] = Loc.N("Upgraded turret"),
            ["Turret"]              = Loc.N("Turret"),
            ["Bomb"]                = Loc.N("Bomb"),
            ["Ice"]                 = Loc.N("Ice"),
            ["Poision"]             = Loc.N("Poison"),
            ["Restriction"]         = Loc.N("Restriction"),
        };

        /// <summary>The game name behind a prefab, or empty when we do not know it.</summary>
        public static string For(string prefabName) {
            // Null and empty both give the empty answer, the same as an unknown unit.
            if (string.IsNullOrEmpty(prefabName)) return "";
            // "Bunshin(Clone)" and "Turret_promoted" are the same unit.
            string key = prefabName.Replace("(Clone)", "").Replace('_', ' ').Trim();
            // The owner prefix only matches when followed by whitespace, so a bare "Recruit"
            // survives and finds its own entry. For example, "DavyJones 2 Hamlet Buddy Variant"
            // becomes "Hamlet Buddy Variant" here.
            key = Owner.Replace(key, "");
            // This runs after the owner strip, leaving "Hamlet  " for the example above. "Crew
            // Bomb2" loses its trailing number and becomes "Crew Bomb".
            key = Noise.Replace(key, "");
            // Removing words leaves doubled or trailing spaces. Collapsing them lets two-word keys
            // such as "Crew Rifle" match.
            key = Regex.Replace(key, @"\s+", " ").Trim();
            // An unknown key gives the empty string, never the raw prefab name.
            return Table.TryGetValue(key, out string n) ? Loc.T(n) : "";
        }
    }
}
