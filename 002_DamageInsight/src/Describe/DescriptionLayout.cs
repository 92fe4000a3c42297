/*
 * Builds rich-text descriptions of weapons, skills, items, essences, summons, transformations and
 * inscriptions from Breakdown sections. Each piece is either a full multi-line block from
 * DescriptionFormatter or a one-line compact form, chosen by the shared static Compact flag. The
 * entry methods pick sections by Kind through Part and then append summon and transform blocks.
 * Join drops empty pieces, so missing parts leave no blank lines. In compact mode CompactSteps
 * sums each step's hits into min/max totals and collapses runs of equal steps into "N x range".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DamageInsight.Lang;

namespace DamageInsight.Describe
{
    public static class DescriptionLayout
    {
        /// <summary>
        /// Every method here reads this flag when it runs, so set it before building a description.
        /// Upgrades and InscriptionParts are lazy iterators, so they read it at enumeration time.
        /// </summary>
        public static bool Compact;

        // At most this many summons are listed in compact mode.
        public const int CompactSummons = 4;

        /// <summary>
        /// Gray footer pointing to the Codex entry for key.
        /// </summary>
        public static string CodexFooter(string key)
        {
            return "<color=#9A8F84>" + Loc.F("All numbers: Codex ({0})", key) + "</color>";
        }

        /// <summary>
        /// Output order is basic, jump, dash, passive, summons, then transforms. Parts with no hit
        /// sections come back as "" and Join removes them.
        /// </summary>
        public static string Weapon(Breakdown b, IEnumerable<(string, Breakdown)> summons, IEnumerable<(bool, Breakdown)> bodies, StatSnapshot stats)
        {
            return Join(
                Part(b, "Basic", Loc.T("Basic attack"), null, stats),
                Part(b, "Jump", Loc.T("Jump attack"), null, stats),
                Part(b, "Dash", Loc.T("Dash attack"), null, stats),
                Part(b, "Passive", Loc.T("Passive"), null, stats),
                Summons(summons, stats),
                Transforms(bodies, stats));
        }

        /// <summary>
        /// No title is passed, so the swap sections get no heading.
        /// </summary>
        public static string Swap(Breakdown b, StatSnapshot stats)
        {
            return Part(b, "Swap", null, null, stats);
        }

        /// <summary>
        /// Only sections whose Key equals key are shown, so one skill of a multi-skill breakdown
        /// can be described alone.
        /// </summary>
        public static string Skill(Breakdown b, string key, StatSnapshot stats)
        {
            return Part(b, "Skill", null, key, stats);
        }

        /// <summary>
        /// The item's own effect comes first, then each upgrade's heading and target effect, then
        /// summons.
        /// </summary>
        public static string Item(Breakdown b, Func<string, Breakdown> analyzeItem, Func<string, string> itemName, IEnumerable<(string, Breakdown)> summons, StatSnapshot stats)
        {
            return Join(new[] { Part(b, "Effect", null, null, stats) }
                .Concat(Upgrades(b, analyzeItem, itemName, stats))
                .Append(Summons(summons, stats))
                .ToArray());
        }

        public static string Essence(Breakdown b, IEnumerable<(string, Breakdown)> summons, StatSnapshot stats)
        {
            return Join(Part(b, "Active", null, null, stats), Summons(summons, stats));
        }

        /// <summary>
        /// For each upgrade this yields a gray heading, then the target item's effect when
        /// analyzeItem finds it. A non-empty OwnItemName selects the longer heading that names the
        /// required item.
        /// </summary>
        public static IEnumerable<string> Upgrades(Breakdown b, Func<string, Breakdown> analyzeItem, Func<string, string> itemName, StatSnapshot stats)
        {
            foreach (Upgrade upgrade in b.Upgrades)
            {
                string heading = upgrade.OwnItemName.Length > 0
                    ? Loc.F("Becomes {0} when you own {1}:", itemName(upgrade.TargetName), itemName(upgrade.OwnItemName))
                    : Loc.F("Becomes {0}:", itemName(upgrade.TargetName));
                yield return "<color=#9A8F84>" + heading + "</color>";

                Breakdown target = analyzeItem(upgrade.TargetName);
                if (target != null)
                    yield return Part(target, "Effect", null, null, stats);
            }
        }

        /// <summary>
        /// A null summons sequence is treated as empty.
        /// </summary>
        public static string Summons(IEnumerable<(string, Breakdown)> summons, StatSnapshot stats)
        {
            List<string> lines = new List<string>();

            if (Compact)
            {
                // Compact mode keeps the first entry per summon name and lists at most
                // CompactSummons of them, using only the first section with hits. For example, 6
                // distinct names give 4 lines plus "+2 more summons".
                List<(string, Breakdown)> unique = (summons ?? Enumerable.Empty<(string, Breakdown)>())
                    .GroupBy(x => x.Item1)
                    .Select(g => g.First())
                    .ToList();

                foreach ((string name, Breakdown breakdown) in unique.Take(CompactSummons))
                {
                    Section section = breakdown.Sections.FirstOrDefault(sec => sec.HasHits);
                    if (section != null)
                        lines.Add("<color=#9A8F84>" + Loc.F("Summons {0}:", name) + "</color> " + CompactSteps(section, stats));
                }

                if (unique.Count > CompactSummons)
                    lines.Add("<color=#9A8F84>" + Loc.P("+{0} more summon", "+{0} more summons", unique.Count - CompactSummons) + "</color>");

                return Join(lines.ToArray());
            }

            // Full mode keeps duplicates and lists every hit section of each summon under its
            // humanized, localized key.
            foreach ((string name, Breakdown breakdown) in summons ?? Enumerable.Empty<(string, Breakdown)>())
            {
                lines.Add("<color=#9A8F84>" + Loc.F("Summons {0}:", name) + "</color>");
                foreach (Section section in breakdown.Sections.Where(sec => sec.HasHits))
                    lines.Add(DescriptionFormatter.Section(section, stats, Loc.Name(WeaponRefiner.Humanize(section.Key))));
            }

            return Join(lines.ToArray());
        }

        /// <summary>
        /// Each transformed body gets a heading that depends on whether the swap or a skill caused
        /// it. The basic, jump and dash parts follow; empty ones are removed later by Join.
        /// </summary>
        public static string Transforms(IEnumerable<(bool, Breakdown)> bodies, StatSnapshot stats)
        {
            List<string> lines = new List<string>();

            foreach ((bool bySwap, Breakdown body) in bodies ?? Enumerable.Empty<(bool, Breakdown)>())
            {
                lines.Add("<color=#9A8F84>" + (bySwap ? Loc.T("Transformed by the swap:") : Loc.T("Transformed by a skill:")) + "</color>");
                lines.Add(Part(body, "Basic", Loc.T("Basic attack"), null, stats));
                lines.Add(Part(body, "Jump", Loc.T("Jump attack"), null, stats));
                lines.Add(Part(body, "Dash", Loc.T("Dash attack"), null, stats));

                if (!Compact)
                {
                    // Full mode only: one Part call per distinct skill key, so all sections
                    // sharing that key render together under one skill name.
                    foreach (Section skill in body.Sections.Where(sec => sec.Kind == "Skill" && sec.HasHits).GroupBy(sec => sec.Key).Select(g => g.First()))
                        lines.Add(Part(body, "Skill", SkillName(skill.Key), skill.Key, stats));
                }
            }

            return Join(lines.ToArray());
        }

        /// <summary>
        /// Yields nothing for a null breakdown; otherwise yields inscription sections of the given
        /// step, one string each.
        /// </summary>
        public static IEnumerable<string> InscriptionParts(Breakdown b, int step, StatSnapshot stats)
        {
            if (b == null)
                yield break;

            // Sections that have only notes are kept. The yield below sends them to the full formatter
            // even in compact mode.
            foreach (Section section in b.Sections.Where(s => s.Kind == "Inscription" && s.Step == step && (s.HasHits || s.Notes.Count > 0)))
            {
                // An empty title becomes a null heading, so no label is printed.
                string heading = section.Title.Length > 0 ? section.Title : null;
                yield return Compact && section.HasHits
                    ? CompactLine(section, stats, heading)
                    : DescriptionFormatter.Section(section, stats, heading);
            }
        }

        /// <summary>
        /// Selects sections of the given kind (and key, if one is given) that have hits, and
        /// returns "" when there are none.
        /// </summary>
        public static string Part(Breakdown b, string kind, string title, string key, StatSnapshot stats)
        {
            List<Section> sections = b.Sections
                .Where(s => s.Kind == kind && (key == null || s.Key == key) && s.HasHits)
                .ToList();

            if (sections.Count == 0)
                return "";

            // With more than two sections in compact mode they merge into one line joined by " |
            // ". Empty and repeated step strings are dropped, and at most the single title is
            // shown. Exactly two sections still take the per-line path below.
            if (Compact && sections.Count > 2)
            {
                string merged = string.Join(" | ", sections
                    .Select(s => CompactSteps(s, stats))
                    .Where(x => x.Length > 0)
                    .Distinct());

                if (title != null)
                    return "<color=#9A8F84>" + Loc.F("{0}:", title) + "</color> " + merged;
                return merged;
            }

            return string.Join("\n", sections.Select((s, i) =>
            {
                // A single section uses the plain title. Several sections use "title: section
                // title", or a 1-based number when the section has no title. For example, two
                // untitled basic sections become "Basic attack (1)" and "Basic attack (2)".
                // Distinct then removes identical rendered lines.
                string heading = title == null
                    ? null
                    : sections.Count > 1
                        ? (s.Title.Length > 0 ? Loc.F("{0}: {1}", title, s.Title) : string.Format("{0} ({1})", title, i + 1))
                        : title;

                if (!Compact)
                    return DescriptionFormatter.Section(s, stats, heading);
                return CompactLine(s, stats, heading);
            }).Distinct());
        }

        private static string CompactLine(Section section, StatSnapshot stats, string heading)
        {
            string body = CompactSteps(section, stats);
            string trigger = section.Trigger.Length > 0 ? section.Trigger : null;
            // The label joins heading and trigger with " · ", uses whichever one exists, or is
            // omitted when both are missing.
            string label = heading == null || trigger == null ? heading ?? trigger : heading + " · " + trigger;

            if (label != null)
                return "<color=#9A8F84>" + Loc.F("{0}:", label) + "</color> " + body;
            return body;
        }

        public static string CompactSteps(Section section, StatSnapshot stats)
        {
            // Steps without hits are ignored. No remaining steps gives "", and one step is shown
            // as its short hit list.
            List<Step> steps = section.Steps.Where(st => st.Hits.Count > 0).ToList();

            if (steps.Count == 0)
                return "";

            if (steps.Count == 1)
                return DescriptionFormatter.ShortHits(steps[0].Hits, stats);

            // Without a known skull damage the totals can't be computed, so list each step.
            if (steps.Any(st => st.Hits.Any(h => h.UsesSkullDamage && stats.SkullMax <= 0d)))
                return string.Join(" · ", steps.Select(st => DescriptionFormatter.ShortHits(st.Hits, stats)));

            // A step's total adds each hit's final range times its count, with the count floored
            // at 1. Hits of 10–12 ×3 plus 5–5 ×0 give 35–41.
            List<(double Min, double Max, string Attributes)> totals = steps.Select(st =>
            {
                double min = 0d;
                double max = 0d;
                foreach (Hit hit in st.Hits)
                {
                    (double low, double high) = DescriptionFormatter.FinalRange(hit, stats);
                    min += low * Math.Max(1, hit.Count);
                    max += high * Math.Max(1, hit.Count);
                }
                return (min, max, string.Join("/", st.Hits.Select(DescriptionFormatter.AttributeName).Distinct()));
            }).ToList();

            bool sameAttributes = totals.Select(t => t.Attributes).Distinct().Count() == 1;
            string firstAttribute = steps[0].Hits[0].Attribute;
            // The color comes only from the first hit of the first step.
            string color = firstAttribute == "Magic" ? "#1787D8" : firstAttribute == "Fixed" ? "#B8B0A8" : "#F25D1C";

            bool anyNamed = steps.Select((st, i) => Named(st, i)).Any(n => n);
            // When no step is named, all steps share attributes and all totals match, the result
            // is a single "count x range attributes", for example "3 x 35–41 …".
            if (!anyNamed && sameAttributes && totals.All(t => t.Min == totals[0].Min && t.Max == totals[0].Max))
                return string.Format("<color={0}>{1} x {2} {3}</color>", color, steps.Count, DescriptionFormatter.Range(totals[0].Min, totals[0].Max), totals[0].Attributes);

            List<string> parts = new List<string>();
            // Named steps print with their gray label. Consecutive unnamed steps with equal totals
            // and attributes are collapsed, and f skips past each run. Totals A, A, B give "2 x A
            // · B".
            for (int f = 0; f < steps.Count; f++)
            {
                string value = DescriptionFormatter.Range(totals[f].Min, totals[f].Max) + (sameAttributes ? "" : " " + totals[f].Attributes);

                if (Named(steps[f], f))
                {
                    parts.Add("<color=#9A8F84>" + steps[f].Label + "</color> " + value);
                    continue;
                }

                int run = 1;
                while (f + run < steps.Count
                    && !Named(steps[f + run], f + run)
                    && totals[f + run].Min == totals[f].Min
                    && totals[f + run].Max == totals[f].Max
                    && totals[f + run].Attributes == totals[f].Attributes)
                {
                    run++;
                }

                parts.Add(run > 1 ? string.Format("{0} x {1}", run, value) : value);
                f += run - 1;
            }

            // Shared attributes are written once at the end; otherwise each part already carries
            // its own.
            return "<color=" + color + ">" + string.Join(" · ", parts) + (sameAttributes ? " " + totals[0].Attributes : "") + "</color>";
        }

        /// <summary>
        /// The default "Hit n" label for a step's 1-based position does not count as a name, so
        /// auto-labelled steps can still be collapsed.
        /// </summary>
        private static bool Named(Step step, int index)
        {
            return !string.IsNullOrEmpty(step.Label) && !step.IsPart && step.Label != Loc.F("Hit {0}", index + 1);
        }

        /// <summary>
        /// Skips empty strings, so callers can pass parts that produced nothing.
        /// </summary>
        public static string Join(params string[] parts)
        {
            return string.Join("\n", parts.Where(p => p.Length > 0));
        }

        /// <summary>
        /// A replaceable delegate; by default the skill key is humanized and then localized as a
        /// name.
        /// </summary>
        public static Func<string, string> SkillName = key => Loc.Name(WeaponRefiner.Humanize(key));
    }
}
