/*
 * Normalises a prefab name step by step and looks the result up in Table, giving the localised
 * name through Loc.T or empty text when no entry matches.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using DamageInsight.Lang;

namespace DamageInsight.Describe {

// Имя призыва по имени префаба: хвост владельца («Recruit 3 Swap PrepareForBattle …») и служебные слова отрезаются.
public static class SummonNames {

    public static string For(string prefabName) {
        if (string.IsNullOrEmpty(prefabName)) return "";
        string n = prefabName.Replace("(Clone)", "").Replace('_', ' ').Trim();
        n = Owner.Replace(n, "");
        n = Regex.Replace(Noise.Replace(n, ""), @"\s+", " ").Trim();
        string key;
        // Trace: "Recruit_3_Swap_Archer(Clone)" becomes "Recruit 3 Swap Archer", Owner removes
        // "Recruit 3 Swap ", and "Archer" is found in Table.
        return Table.TryGetValue(n, out key) ? Loc.T(key) : "";
    }

    /// <summary>
    /// The owner prefix must be followed by whitespace, so a bare "Recruit" is not removed and
    /// still matches its own entry.
    /// </summary>
    static readonly Regex Owner =
        new Regex(@"^(Recruit|GraveDigger|DavyJones|Prisoner|StoneMonkey)(\s+\d+)?(\s+Swap)?(\s+(PrepareForBattle|ReadyToShoot))?\s+");

    // Номер после «Bomb» срезается только в конце имени.
    static readonly Regex Noise = new Regex(
        @"\bBuddy|\s+Variant\b|\(Parent\)|\s+(Stand|Kneel|Creeping|Low|High)\b|\s+(Prepare\s*For\s*Battle|Ready\s*To\s*Shoot)\b|(?<=Bomb)\d+$");

    /// <summary>
    /// Keys are the cleaned names, including spaced compounds such as "Crew Rifle" and "DwarfTurret
    /// Promoted"; each value is passed to Loc.T.
    /// </summary>
    static readonly Dictionary<string, string> Table = new Dictionary<string, string> {
        { "Recruit", Loc.N("Recruit") }, { "Archer", Loc.N("Archer") }, { "Assassin", Loc.N("Assassin") },
        { "ManAtArms", Loc.N("Man-at-Arms") }, { "Hamlet", Loc.N("Hamlet") }, { "KingLear", Loc.N("King Lear") },
        { "Macbeth", Loc.N("Macbeth") }, { "Othello", Loc.N("Othello") },
        { "Crew", Loc.N("Crew") }, { "Crew Rifle", Loc.N("Rifle crew") }, { "Crew Cannon", Loc.N("Cannon crew") },
        { "Crew Bomb", Loc.N("Bomb crew") },
        { "DoubleCrossbomatic", Loc.N("Double Crossbomatic") },
        { "Bunshin", Loc.N("Clone") },
        { "DwarfTurret", Loc.N("Turret") }, { "DwarfTurret Promoted", Loc.N("Upgraded turret") },
        { "Turret", Loc.N("Turret") },
        { "Bomb", Loc.N("Bomb") }, { "Ice", Loc.N("Ice") }, { "Poision", Loc.N("Poison") },
        { "Restriction", Loc.N("Restriction") },
    };
}
}
