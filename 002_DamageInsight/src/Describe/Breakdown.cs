/*
 * Describes a named damage breakdown: a base damage range, upgrade links, and sections made of
 * labelled steps, each step carrying its hits, plus a snapshot of damage multipliers.
 * Breakdown.Find picks a section by kind and optional key, and Section.HasHits reports whether any
 * step holds a hit. StatSnapshot turns one hit into a single damage factor: it adds up the bonuses
 * above 1 that apply to that hit, then scales the total by AttackDamage.
 */
using System;
using System.Collections.Generic;

namespace DamageInsight.Describe
{
    // One labelled step of a section and the hits it contributes.
    public sealed class Step
    {
        public bool IsPart;
        public string Label = "";
        public readonly List<Hit> Hits = new List<Hit>();
    }

    public sealed class Section
    {
        public double Cooldown;

        public int Step;
        /// <summary>
        /// A reserved value for Step, outside the 0-based range that ordinary step indexes use.
        /// </summary>
        public const int SuperStep = -1;

        public bool Compact;

        public string Kind = "";
        public string Key = "";
        public string Trigger = "";
        public string Title = "";
        public string Path = "";

        /// <summary>
        /// Walks the steps and stops at the first one with a hit; a section with no steps, or only
        /// empty steps, gives false.
        /// </summary>
        public bool HasHits
        {
            get
            {
                foreach (var step in Steps)
                    if (step.Hits.Count > 0) return true;
                return false;
            }
        }
        public readonly List<Step> Steps = new List<Step>();
        public readonly List<string> Notes = new List<string>();
    }

    public sealed class Upgrade
    {
        public string TargetName = "";
        public string OwnItemName = "";
    }

    public sealed class Breakdown
    {
        public double BaseMin, BaseMax;

        /// <summary>
        /// Returns the first section in list order whose Kind matches; a null key accepts any Key,
        /// so later duplicates are never reached. Returns null when nothing matches.
        /// </summary>
        public Section Find(string kind, string key = null)
        {
            foreach (var section in Sections)
                if (section.Kind == kind && (key == null || section.Key == key)) return section;
            return null;
        }
        public readonly List<Upgrade> Upgrades = new List<Upgrade>();
        public string Name = "";
        public string Category = "";
        public readonly List<Section> Sections = new List<Section>();
    }

    // A set of damage multipliers taken at one moment.
    public sealed class StatSnapshot
    {
        /// <summary>
        /// Every multiplier defaults to 1, so Neutral leaves damage unchanged except for the 1.5
        /// crit default.
        /// </summary>
        public double Physical = 1, Magic = 1, Projectile = 1, Basic = 1, Skill = 1;
        public double AttackDamage = 1, EmberDamage = 1, BleedDamage = 1, CritDamage = 1.5;
        public double SkullMin, SkullMax;
        public double PoisonTickReduction;
        public bool BleedCanCrit;
        public double FreezeBonus, StunBonus;

        public static readonly StatSnapshot Neutral = new StatSnapshot();

        /// <summary>
        /// All fields are value types, so the shallow clone is fully independent of the original.
        /// </summary>
        public StatSnapshot Copy() => (StatSnapshot)MemberwiseClone();

        /// <summary>
        /// Worked example: a Magic Projectile Skill hit with Magic 1.2, Projectile 1.1, Skill 1.3
        /// and AttackDamage 1.1 gives 1 + 0.2 + 0.1 + 0.3 = 1.6, then 1.6 × 1.1 = 1.76.
        /// </summary>
        public double FactorFor(Hit hit)
        {
            if (hit.Attribute == "Fixed" || hit.UsesEnemyStats) return 1;
            var attributeBonus = hit.AdaptiveForce ? Math.Max(Physical, Magic)
                      : hit.Attribute == "Magic" ? Magic : Physical;
            // Bonuses stack additively, not by multiplication, before the single AttackDamage
            // scaling.
            var factor = 1 + (attributeBonus - 1);
            if (hit.AttackType == "Projectile") factor += Projectile - 1;
            if (hit.MotionType == "Basic") factor += Basic - 1;
            else if (hit.MotionType == "Skill") factor += Skill - 1;
            return factor * AttackDamage;
        }
    }
}
