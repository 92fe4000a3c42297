using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DamageInsight.Lang;

namespace DamageInsight.Describe
{
    /// <summary>
    /// Writes the numbers of a breakdown's sections: each hit as the damage it deals with the
    /// given stats, coloured by its attribute.
    /// </summary>
    public static class DescriptionFormatter
    {
        /// <summary>Tooltips: a section's steps on one line. The Codex turns it off for a line per step.</summary>
        public static bool Short = true;

        /// <summary>Each hit also shows how its number is made (the Codex turns it on).</summary>
        public static bool FullFormula;

        /// <summary>The hits belong to an enemy: a share of damage is of the enemy's attack, not the skull's.</summary>
        public static bool EnemyOwner;

        private const string Dim = "#9A8F84";

        /// <summary>
        /// A section: its heading (with trigger and cooldown) and the hits of each step. A section
        /// without hits still shows its notes.
        /// </summary>
        public static string Section(Section section, StatSnapshot stats, string heading)
        {
            stats = stats ?? StatSnapshot.Neutral;
            var label = new List<string>();
            if (!string.IsNullOrEmpty(heading)) label.Add(heading);
            if (section.Trigger.Length > 0) label.Add(section.Trigger);
            string head = label.Count > 0 ? "<color=" + Dim + ">" + Loc.F("{0}:", string.Join(" · ", label)) + "</color>" : "";
            if (section.Cooldown > 0)
                head += (head.Length > 0 ? " " : "") + "<color=" + Dim + ">(" + Loc.F("cooldown {0} s", Number(section.Cooldown)) + ")</color>";

            List<Step> steps = section.Steps.Where(s => s.Hits.Count > 0).ToList();
            var lines = new List<string>();
            if (Short || steps.Count == 1)
            {
                // One line: the steps after each other.
                string body = string.Join(" · ", steps.Select((s, i) => StepLabel(s, i, steps.Count) + Hits(s.Hits, stats)));
                lines.Add(head.Length > 0 && body.Length > 0 ? head + " " + body : head + body);
            }
            else
            {
                if (head.Length > 0) lines.Add(head);
                for (int i = 0; i < steps.Count; i++)
                    lines.Add("  " + StepLabel(steps[i], i, steps.Count) + Hits(steps[i].Hits, stats));
            }
            foreach (string note in section.Notes)
                lines.Add("<color=" + Dim + ">" + note + "</color>");
            return string.Join("\n", lines.Where(l => l.Length > 0));
        }

        /// <summary>A step's own name in front of its hits; the automatic "Hit n" only when there are several steps.</summary>
        private static string StepLabel(Step step, int index, int count)
        {
            string label = string.IsNullOrEmpty(step.Label) ? Loc.F("Hit {0}", index + 1) : step.Label;
            if (count == 1 && label == Loc.F("Hit {0}", index + 1)) return "";
            return "<color=" + Dim + ">" + label + "</color> ";
        }

        private static string Hits(List<Hit> hits, StatSnapshot stats)
        {
            if (!FullFormula) return ShortHits(hits, stats);
            return string.Join(" + ", hits.Select(h => ShortHits(new List<Hit> { h }, stats) + Formula(h, stats)));
        }

        /// <summary>
        /// The hits of one step in short: "3 x 30–36 physical + 12 magic". A share of the skull's
        /// damage with no skull damage known reads as the share ("120% attack").
        /// </summary>
        public static string ShortHits(List<Hit> hits, StatSnapshot stats)
        {
            stats = stats ?? StatSnapshot.Neutral;
            return string.Join(" + ", hits.Select(h =>
            {
                string count = h.Count > 1 ? h.Count + " x " : "";
                string value;
                if (h.UsesSkullDamage && (stats.SkullMax <= 0 || h.UsesEnemyStats))
                    value = Percent(h.Multiplier) + " " + (EnemyOwner || h.UsesEnemyStats ? Loc.T("of its attack") : Loc.T("attack"));
                else
                {
                    (double min, double max) = FinalRange(h, stats);
                    value = Range(min, max);
                }
                return "<color=" + Color(h) + ">" + count + value + " " + AttributeName(h) + "</color>";
            }));
        }

        /// <summary>
        /// "= 120% x 10–12 x 1.2" after a hit: the share, the skull's damage (or the fixed range),
        /// the stat factor, and the critical hit when it differs.
        /// </summary>
        private static string Formula(Hit hit, StatSnapshot stats)
        {
            double factor = stats.FactorFor(hit);
            string basis = hit.UsesSkullDamage
                ? (stats.SkullMax > 0 && !hit.UsesEnemyStats ? Percent(hit.Multiplier) + " x " + Range(stats.SkullMin, stats.SkullMax) : "")
                : Range(hit.Min, hit.Max);
            if (basis.Length == 0) return "";
            string text = " <color=" + Dim + ">= " + basis + (factor != 1 ? " x " + Number(factor) : "");
            if (hit.Attribute != "Fixed" && !hit.UsesEnemyStats && stats.CritDamage > 1)
            {
                (double min, double max) = FinalRange(hit, stats);
                text += "; " + Loc.F("critical {0}", Range(min * stats.CritDamage, max * stats.CritDamage));
            }
            return text + "</color>";
        }

        /// <summary>What one hit deals with these stats, before the enemy's defence.</summary>
        public static (double, double) FinalRange(Hit hit, StatSnapshot stats)
        {
            stats = stats ?? StatSnapshot.Neutral;
            double factor = stats.FactorFor(hit);
            if (hit.UsesSkullDamage)
                return (stats.SkullMin * hit.Multiplier * factor, stats.SkullMax * hit.Multiplier * factor);
            return (hit.Min * factor, hit.Max * factor);
        }

        public static string AttributeName(Hit hit)
        {
            if (hit.AdaptiveForce) return Loc.T("adaptive");
            switch (hit.Attribute)
            {
                case "Magic": return Loc.T("magic");
                case "Fixed": return Loc.T("fixed");
                default: return Loc.T("physical");
            }
        }

        /// <summary>Whole numbers the way the game shows damage: "30–36", or "30" when both ends are the same.</summary>
        public static string Range(double min, double max)
        {
            string a = Math.Round(min).ToString("N0", CultureInfo.InvariantCulture);
            string b = Math.Round(max).ToString("N0", CultureInfo.InvariantCulture);
            return a == b ? a : a + "–" + b;
        }

        private static string Color(Hit hit) => hit.Attribute == "Magic" ? "#1787D8" : hit.Attribute == "Fixed" ? "#B8B0A8" : "#F25D1C";

        private static string Percent(double share) => Math.Round(share * 100, 1).ToString("0.#", CultureInfo.InvariantCulture) + "%";

        private static string Number(double v) => v.ToString(v >= 10 ? "0" : "0.##", CultureInfo.InvariantCulture);
    }
}
