/*
 * Builds the Codex pages for dark enemy abilities and renders their text. AddTo walks
 * DarkEnemySelector's constructor array, treats each array index as a Dark Mirror level, and
 * records in Abilities the levels at which each ability can roll and the targets it excludes. Text
 * reads that map, so AddTo must run first. Once the tier allows, Text pulls damage sections from
 * Analyze, which writes out the ability's object graph and every character it references and
 * caches both results per page id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Characters;
using Characters.Abilities;
using Characters.Abilities.Darks;
using Characters.Gear.Synergy.Inscriptions;
using DamageInsight.Describe;
using DamageInsight.Recording;
using DamageInsight.Tools;
using Level;
using UnityEngine;
using static DamageInsight.Codex.CodexPages;

namespace DamageInsight.Codex
{
    /// <summary>
    /// The dark enemies' own special abilities. The game keeps them on the DarkEnemySelector's constructors,
    /// with a weight on every ability and a level range deciding where it can roll. The range is what the
    /// game checks, so it is what we show
    /// </summary>
    public static class CodexElites
    {
        /// <summary>
        /// Per-ability data gathered by AddTo, stored under the page id from Id.
        /// </summary>
        private sealed class Info
        {
            public DarkAbility Ability;

            /// <summary> Every Dark Mirror level this can roll at, collected from all constructors </summary>
            public readonly SortedSet<int> Levels = new SortedSet<int>();
            /// <summary>
            /// The ability's exclusion targets as key strings; Text turns each into an "enemy:"
            /// page id.
            /// </summary>
            public readonly List<string> Except = new List<string>();
        }

        /// <summary>
        /// Only AddTo fills this. The first constructor that lists a name supplies Ability and
        /// Except, and later constructors only add levels, so calling AddTo again adds no new
        /// entries to the list.
        /// </summary>
        static readonly Dictionary<string, Info> Abilities = new Dictionary<string, Info>();
        /// <summary>
        /// Caches null as well when analysis throws, so a failed ability is returned as null
        /// without being analyzed again.
        /// </summary>
        static readonly Dictionary<string, Breakdown> Analyses = new Dictionary<string, Breakdown>();
        /// <summary>
        /// Written next to Analyses on every Analyze call, so after Analyze runs, every id it was
        /// given has a list here, possibly an empty one.
        /// </summary>
        static readonly Dictionary<string, List<(string who, Breakdown breakdown)>> Summons = new Dictionary<string, List<(string, Breakdown)>>();

        public static string Id(string abilityName) => "elite:" + abilityName;

        public static void AddTo(List<CodexEntry> list)
        {
            try
            {
                // A missing selector or constructor array lists nothing and raises no warning.
                DarkAbilityConstructor[] all = DarkEnemySelector.instance?._constructors;
                if (all == null) return;

                int order = 0;
                // The array index is the level that is compared against each weighted ability's
                // appearance range.
                for (int level = 0; level < all.Length; level++)
                {
                    WeightedDarkAbility[] own = all[level]?._attacher?._darkAbilityContainer?._weightedDarkAbility?.components;
                    if (own == null) continue;

                    foreach (WeightedDarkAbility weighted in own)
                    {
                        DarkAbility dark = weighted?._abilityComponent;
                        if (dark == null || string.IsNullOrEmpty(dark.name)) continue;

                        string id = Id(dark.name);
                        // Needs a positive weight and an index inside the inclusive range x..y.
                        // For example, a range of (3,5) rolls at index 4 with weight 1, while a
                        // weight of 0 never rolls at any index.
                        bool rolls = weighted._value > 0 && level >= weighted._appearanceLevel.x && level <= weighted._appearanceLevel.y;

                        if (Abilities.TryGetValue(id, out Info info))
                        {
                            // The name is already known, so this only adds a level and keeps the
                            // first Info and its list entry.
                            if (rolls) info.Levels.Add(level);
                            continue;
                        }

                        info = new Info { Ability = dark };
                        if (rolls) info.Levels.Add(level);
                        if (dark._exceptTarget != null) info.Except.AddRange(dark._exceptTarget.Select(k => k.ToString()));
                        Abilities[id] = info;

                        // The game's localized name, split where a lower-case letter meets an upper-case one
                        string named = Regex.Replace(CodexCatalog.Localize($"darkEnemy/ability/{dark.name}/name"), "(?<=\\p{Ll})(?=\\p{Lu})", " ");
                        // Order counts only new abilities, so pages sort by the level where each
                        // ability first appears. Name falls back to the humanized object name when
                        // the localized one is empty.
                        list.Add(new CodexEntry
                        {
                            Id = id,
                            Category = CodexCategory.Elites,
                            Group = Lang.Loc.N("Dark enemy ability"),
                            Order = order++,
                            Key = dark.name,
                            Name = named.Length > 0 ? named : OwnerNames.Humanize(dark.name),
                        });
                    }
                }
            }
            catch (Exception e)
            {
                // Entries added before the exception stay in the list.
                Plugin.Log.LogWarning("Codex: dark enemy abilities could not be listed: " + e.Message);
            }
        }

        public static Sprite Icon(CodexEntry entry)
        {
            // Every elite page gets the same inscription icon. Any exception gives no icon
            // instead.
            try { return Inscription.GetActiveIcon((Inscription.Key)34); }
            catch (Exception) { return null; }
        }

        static Breakdown Analyze(string id, Info info)
        {
            if (Analyses.TryGetValue(id, out Breakdown cached)) return cached;
            Breakdown breakdown = null;
            var summons = new List<(string, Breakdown)>();
            try
            {
                var writer = new ObjectGraphWriter();
                writer.WriteRoot(info.Ability.gameObject, new Dictionary<string, string> { ["category"] = "darks", ["name"] = info.Ability.name });
                // The ability's graph is serialized under category "darks" and parsed back before
                // analysis.
                breakdown = GearAnalyzer.Analyze(GearDoc.Parse(writer.Result));

                // Every character the ability refers to is analyzed as a character of its own
                foreach (Character summon in writer.ReferencedCharacters.Where(c => c != null).Distinct())
                {
                    var summonWriter = new ObjectGraphWriter();
                    summonWriter.WriteRoot(summon.gameObject, new Dictionary<string, string> { ["category"] = "characters", ["name"] = summon.gameObject.name });
                    Breakdown summonBreakdown = GearAnalyzer.Analyze(GearDoc.Parse(summonWriter.Result));
                    // Only summons with at least one section that has hits are kept for the page.
                    if (summonBreakdown.Sections.Any(s => s.HasHits))
                    {
                        string foe = CodexCatalog.EnemyName(summon.key);
                        // Uses the game's enemy name only when it is non-empty and the key is not
                        // the default. Otherwise it uses the object name without "(Clone)",
                        // humanized.
                        summons.Add((foe is { Length: > 0 } && summon.key != default(Characters.Key) ? foe : OwnerNames.Humanize(summon.gameObject.name.Replace("(Clone)", "")), summonBreakdown));
                    }
                }
            }
            catch (Exception e)
            {
                // The breakdown and summons gathered before the failure are still cached below.
                Plugin.Log.LogWarning($"Codex: dark enemy ability {info.Ability?.name} could not be analyzed: {e.Message}");
            }
            Analyses[id] = breakdown;
            Summons[id] = summons;
            return breakdown;
        }

        /// <summary> Runs of consecutive levels collapsed, so 7, 8, 9 and 11 read as "7-9, 11" </summary>
        public static string Ranges(IEnumerable<int> values)
        {
            var parts = new List<string>();
            int? from = null, last = null;
            // Values are sorted first. Empty input gives "", and the SortedSet Levels passed by
            // Text holds no duplicates.
            foreach (int value in values.OrderBy(v => v))
            {
                // Tracing 7, 8, 9, 11: 8 and 9 extend the run to last=9, then 11 breaks it, so
                // "7-9" is emitted and a new run starts at 11.
                if (from != null && value == last + 1) { last = value; continue; }
                if (from != null) parts.Add(from == last ? $"{from}" : $"{from}-{last}");
                from = last = value;
            }
            // Flushes the final run, here "11", giving "7-9, 11".
            if (from != null) parts.Add(from == last ? $"{from}" : $"{from}-{last}");
            return string.Join(", ", parts);
        }

        public static string Text(CodexEntry entry, EntryProgress p, int tier, StatSnapshot stats)
        {
            var sb = new StringBuilder();
            string about = CodexContent.About(entry.Id);
            // Tier 0 shows nothing at all, not even the note.
            if (tier == 0) return "";

            // Its own note
            sb.Append(about.Length > 0 ? about : Dim(Lang.Loc.T("No notes on this ability yet.")));

            if (Abilities.TryGetValue(entry.Id, out Info info))
            {
                if (info.Levels.Count > 0)
                    sb.Append("\n\n").Append(Dim(Lang.Loc.F("Dark Mirror levels: {0}", Ranges(info.Levels))));
                if (info.Except.Count > 0)
                {
                    // Excluded keys without an enemy page are dropped, and the rest become links.
                    List<string> skip = info.Except.Select(k => Entry("enemy:" + k)).Where(e => e != null).Select(Link).ToList();
                    if (skip.Count > 0) sb.Append('\n').Append(Dim(Lang.Loc.F("Never on: {0}", string.Join(", ", skip))));
                }

                // Damage numbers appear only from tier 2 up, or when the reveal-all condition is
                // met.
                if (tier >= 2 || CodexTiers.RevealAllMet)
                {
                    Breakdown breakdown = Analyze(entry.Id, info);
                    // Without live stats, the neutral snapshot is used for formatting.
                    StatSnapshot snap = stats ?? Neutral(null);
                    var lines = new List<string>();
                    // A static flag read by DescriptionFormatter. The finally block clears it even
                    // if formatting throws, so other pages are not formatted as enemy-owned.
                    DescriptionFormatter.EnemyOwner = true;
                    try
                    {
                        if (breakdown != null)
                            lines.AddRange(breakdown.Sections.Where(s => s.HasHits).Select(s => Ink(DescriptionFormatter.Section(s, snap, s.Title.Length > 0 ? s.Title : null))));
                        foreach (var (who, theirs) in Summons.TryGetValue(entry.Id, out var made) ? made : new List<(string, Breakdown)>())
                        {
                            lines.Add(Dim(Lang.Loc.F("Summons {0}:", who)));
                            // Summon sections take their label from the section Key, not its
                            // Title.
                            lines.AddRange(theirs.Sections.Where(s => s.HasHits).Select(s => Ink(DescriptionFormatter.Section(s, snap, Lang.Loc.Name(WeaponRefiner.Humanize(s.Key))))));
                        }
                    }
                    finally { DescriptionFormatter.EnemyOwner = false; }

                    // The Damage heading and its caveat are written only when at least one section
                    // produced a line.
                    if (lines.Count > 0)
                        sb.Append(Heading(Lang.Loc.T("Damage"), "inscription:Arms"))
                          .Append(Dim(Lang.Loc.T("Before the enemy's own attack bonuses and the Dark Mirror level.")))
                          .Append('\n').Append(string.Join("\n", lines));
                }
                else sb.Append("\n\n").Append(Dim(Lang.Loc.T("Kill a dark enemy with it to see its numbers.")));
            }

            // Where it has been seen, and out of how many encounters
            List<CodexEntry> seenOn = (p?.SummonedBy ?? "").Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries)
                .Select(Entry).Where(e => e != null).ToList();
            // Formats counts with invariant thousands separators, so 12345 reads "12,345" in every
            // language.
            string N(int v) => v.ToString("N0", CultureInfo.InvariantCulture);
            // SummonedBy holds comma-separated page ids, and ids without a page are skipped.
            if (seenOn.Count > 0) sb.Append(Heading(Lang.Loc.T("Seen on"), null)).Append(string.Join(", ", seenOn.Select(Link)));
            // Encounter and kill counts appear only when progress exists, even at zero.
            if (p != null) sb.Append("\n\n").Append(Dim($"{Lang.Loc.T("Encountered")}: {N(p.Seen)}  ·  {Lang.Loc.T("Killed")}: {N(p.Kills)}"));
            return sb.ToString();
        }
    }
}
