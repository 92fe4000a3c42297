using System;
using System.Collections.Generic;
using System.Linq;

namespace DamageInsight.Rewards {
    /// <summary>Pure logic, no game: easy to test. Names and numbers.</summary>
    public static class RewardRules {
        /// <summary>What one kill of a dark enemy counts toward its quest.</summary>
        public const int DarkEnemyKills = 2;

        // The adventurers, as their names appear in enemy names
        public static readonly string[] Adventurers = {
            "Warrior", "Cleric", "Hero", "Magician", "Archer", "Thief"
        };

        /// <summary>
        /// An adventurer not in the list gets "", so callers must check for an empty name.
        /// </summary>
        public static string ChosenItem(string adventurer) {
            switch (adventurer) {
                case "Warrior":  return "TheChosenWarriorsArmor";
                case "Cleric":   return "TheChosenClericsBible";
                case "Hero":     return "TheChosenHerosCirclet";
                case "Magician": return "TheChosenMagesBadge";
                case "Archer":   return "TheChosenHuntersArrow";
                case "Thief":    return "TheChosenThiefsTwinSwords";
                default:         return "";
            }
        }

        /// <summary>Which adventurer an enemy name is ("Archer" for an adventurer or veteran archer),
        /// or "" for anything else.</summary>
        public static string AdventurerOf(string name) {
            // A name must hold "Adventurer" or "Veteran" before any class is looked for, so a
            // plain "Archer" enemy gives "". All matching is ordinal and case-sensitive.
            if (string.IsNullOrEmpty(name) || (name.IndexOf("Adventurer", StringComparison.Ordinal) < 0
                && name.IndexOf("Veteran", StringComparison.Ordinal) < 0)) return "";
            // The first name in Adventurers that occurs wins, so the order of that array decides
            // names holding two of them.
            foreach (var a in Adventurers)
                if (name.IndexOf(a, StringComparison.Ordinal) >= 0) return a;
            return "";
        }

        /// <summary>Strips the _N tier suffix: "Dagger_3" -> "Dagger". firstTier is the awakening path's
        /// first step when it is known: then it is returned as is. Null or empty when the path is
        /// unknown, then the suffix is stripped.</summary>
        private static readonly System.Text.RegularExpressions.Regex TierSuffix =
            new System.Text.RegularExpressions.Regex(@"^(.*?)(?:_(\d+))?$");

        /// <summary>
        /// Only a trailing underscore and digits come off: "FrostSword_2" gives "FrostSword",
        /// "Sword_a" and "Dagger" stay as they are, and a null name gives "".
        /// </summary>
        public static string BaseSkull(string name, string firstTier = null) {
            if (!string.IsNullOrEmpty(firstTier)) return firstTier;
            return TierSuffix.Match(name ?? "").Groups[1].Value;
        }

        /// <summary>Kills in a run * runs, capped at 150 (and at least 10).</summary>
        public static int QuestStep(double killsPerRun, double runs, bool developer = false) {
            // Rounded, then clamped to 10..150. For example, 4.3 kills over 2 runs is 8.6, rounded
            // to 9, raised to 10; 100 over 2 is 200, capped at 150. Math.Round rounds halves to
            // even, so 2.5 gives 2.
            int normal = (int)Math.Max(10, Math.Min(150, Math.Round(killsPerRun * runs)));
            // Developer steps are a fifth, at least 2: 10 gives 2, 150 gives 30.
            return developer ? Math.Max(2, (int)Math.Round(normal / 5.0)) : normal;
        }

        /// <summary>Which pouch coin a gear id belongs to.</summary>
        public static CoinKind KindOf(string gearId) {
            // Null or an unknown prefix counts as an Item coin. Omen is never returned here, so
            // Omen coins are only reached through their own summon path.
            if (gearId != null && gearId.StartsWith("skull:", StringComparison.Ordinal)) return CoinKind.Skull;
            if (gearId != null && gearId.StartsWith("item:TheChosen", StringComparison.Ordinal))
                return CoinKind.Adventurer;
            return CoinKind.Item;
        }

        /// <summary>Coins one summon costs: the settings value, one for a Chosen item. Floored at
        /// one so a config edited to zero still keeps every coin worth something.</summary>
        public static int CoinCost(CoinKind kind, int perSummon) =>
            kind == CoinKind.Adventurer ? 1 : Math.Max(1, perSummon);

        /// <summary>Every coin kind.</summary>
        public static readonly CoinKind[] CoinKinds = { CoinKind.Skull, CoinKind.Item, CoinKind.Adventurer, CoinKind.Omen };

        /// <summary>Quests a run completes on average: kills per run over kills per quest,
        /// summed over the enemies.</summary>
        public static double QuestsPerRun(IEnumerable<double> killsPerRun, double runs) {
            double quests = 0;
            foreach (var kills in killsPerRun)
                if (kills > 0) quests += kills / QuestStep(kills, runs);
            return quests;
        }
    }
}
