using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using DamageInsight.Lang;

namespace DamageInsight.Recording
{
    /// <summary>One gear entry's running totals: damage, hit count and the biggest single hit.</summary>
    public sealed class GearTotal
    {
        public double Amount;
        public int Hits;
        public double Biggest;
    }

    public static class GearTable
    {
        /// <summary>Maps an origin name to the gear group and name it belongs to, or null when it
        /// is not known. With no resolver wired, unknown origins land under "Other".</summary>
        public static Func<string, (GearGroup Group, string Name)?> ResolveOrigin;

        /// <summary>The bucket a hit's credit lands in (null when it is not the player's):
        /// - an origin with a known kind names its own group
        /// - a minion's hit is credited to that summon
        /// - any other origin is resolved if possible, else kept under "Other"
        /// - without an origin, the damage source decides: the player's own attacks are the
        /// "Skulls", then items, quintessences, dark abilities and statuses
        /// - anything uncredited: Other.</summary>
        public static (GearGroup Group, string Name)? KeyOf(in DamageRecord r)
        {
            if (!r.ByPlayer) return null;

            // An origin decides first: it records where the damage came from, beside the hit,
            // so the source kind can never hide it.
            string origin = r.Trace?.Origin ?? "";
            // With no trace both strings are empty and the damage source decides the bucket.
            string originKind = r.Trace?.OriginKind ?? "";
            if (origin.Length > 0)
            {
                switch (originKind)
                {
                    // Each skull is split by attack kind, so one skull can give several rows, such
                    // as "origin: Basic attack" and "origin: Dash attack".
                    case "Skull": return (GearGroup.Skulls, Loc.F("{0}: {1}", origin, AttackKind(r.Source)));
                    case "Item": return (GearGroup.Items, origin);
                    case "Quintessence": return (GearGroup.Quintessences, origin);
                    case "Inscription": return (GearGroup.Inscriptions, origin);
                    case "DarkAbility": return (GearGroup.DarkAbilities, origin);
                    case "Status": return (GearGroup.Statuses, origin);
                    default:
                        // A minion's origin of unknown kind becomes its summon row, so the
                        // resolver is only asked for origins that are not a minion's.
                        if (r.AttackerKind == EntityKind.PlayerMinion) return (GearGroup.Summons, origin);
                        break;
                }
                // an origin of no known kind: ask the resolver; what it maps to "Other" lands on
                // the player's skulls page, titled with the attack kind.
                (GearGroup Group, string Name)? found = ResolveOrigin?.Invoke(origin);
                if (found.HasValue)
                {
                    (GearGroup group, string name) = found.Value;
                    // A resolver answer of Other is not kept as Other: it becomes a skulls row
                    // like "name: Dash attack", split by attack kind the same way as a Skull
                    // origin.
                    return group == GearGroup.Other ? (GearGroup.Skulls, Loc.F("{0}: {1}", name, AttackKind(r.Source))) : found.Value;
                }
                // An origin nothing can place still gets its own row under Other, named by the
                // origin itself rather than by the damage source.
                return (GearGroup.Other, origin);
            }
            // a minion without an origin: one summon row per attacker
            if (r.AttackerKind == EntityKind.PlayerMinion) return (GearGroup.Summons, r.Attacker);

            switch (r.Source)
            {
                // basic attacks and skills without an origin go on the skulls page
                case DamageSource.Basic:
                case DamageSource.Skill:
                case DamageSource.Dash:
                case DamageSource.Swap:
                    return (GearGroup.Skulls, AttackKind(r.Source));
                case DamageSource.Item:
                    // Items without an origin all share this one row.
                    return (GearGroup.Items, Loc.T("Item (unknown which)"));
                case DamageSource.Quintessence:
                    return (GearGroup.Quintessences, DamageSources.Title(r.Source));
                case DamageSource.DarkAbility:
                    return (GearGroup.DarkAbilities, DamageSources.Title(r.Source));
                case DamageSource.Poison:
                case DamageSource.Burn:
                case DamageSource.Bleed:
                case DamageSource.Shock:
                case DamageSource.Ember:
                case DamageSource.Status:
                    return (GearGroup.Statuses, DamageSources.Title(r.Source));
                default: return (GearGroup.Other, DamageSources.Title(r.Source));
            }
        }

        private static string AttackKind(DamageSource source)
        {
            switch (source)
            {
                case DamageSource.Basic: return Loc.T("Basic attack");
                case DamageSource.Skill: return Loc.T("Skills");
                case DamageSource.Dash: return Loc.T("Dash attack");
                case DamageSource.Swap: return Loc.T("Swap");
                default: return DamageSources.Title(source);
            }
        }

        public static void Add(Dictionary<(GearGroup, string), GearTotal> totals, in DamageRecord r)
        {
            (GearGroup, string)? key = KeyOf(r);
            if (key is null) return;
            // The key includes the group, so the same name under two groups stays as two rows.
            if (!totals.TryGetValue(key.Value, out GearTotal t)) totals[key.Value] = t = new GearTotal();
            t.Amount += r.Amount;
            t.Hits++;
            // Biggest starts at 0, so an entry whose hits are all zero or negative keeps 0 as its
            // biggest.
            if (r.Amount > t.Biggest) t.Biggest = r.Amount;
        }

        /// <summary>The category line; the group headings go through Loc directly.</summary>
        public static string GroupName(GearGroup group)
        {
            switch (group)
            {
                case GearGroup.Skulls: return Loc.T("Skulls");
                case GearGroup.Items: return Loc.T("Items");
                case GearGroup.Quintessences: return Loc.T("Quintessences");
                case GearGroup.Inscriptions: return Loc.T("Inscriptions");
                case GearGroup.DarkAbilities: return Loc.T("Dark abilities");
                case GearGroup.Statuses: return Loc.T("Statuses");
                case GearGroup.Summons: return Loc.T("Summons");
                default: return Loc.T("Other");
            }
        }

        /// <summary>The gear tab's one page: header, then each group with its subtotal and its
        /// entries by damage.</summary>
        public static string Text(IReadOnlyDictionary<(GearGroup, string), GearTotal> totals)
        {
            double all = totals.Values.Sum(t => t.Amount);

            var sb = new StringBuilder();
            // These pos stops must match the ones in the group and entry lines, or the columns
            // drift apart.
            sb.Append("<color=#A89F94>" + Loc.T("Source") + "<pos=52%>" + Loc.T("Damage") + "<pos=68%>%<pos=78%>" + Loc.T("Hits") + "<pos=88%>" + Loc.T("Biggest") + "</color>\n");
            // The early return also covers an empty table, whose sum is 0, and keeps P from
            // dividing by zero or a negative total.
            if (all <= 0) return sb.Append("<color=#A89F94>" + Loc.T("No damage dealt yet.") + "</color>").ToString();

            // Groups appear in GearGroup declaration order, not by damage.
            foreach (IGrouping<GearGroup, KeyValuePair<(GearGroup, string), GearTotal>> cat in totals.GroupBy(t => t.Key.Item1).OrderBy(g => g.Key))
            {
                double catAmount = cat.Sum(t => t.Value.Amount);
                int catHits = cat.Sum(t => t.Value.Hits);
                sb.Append($"\n<b>{GroupName(cat.Key)}</b><pos=52%><b>{N(catAmount)}</b><pos=68%><b>{P(catAmount, all)}</b><pos=78%>{catHits}\n");

                foreach (KeyValuePair<(GearGroup, string), GearTotal> t in cat.OrderByDescending(t => t.Value.Amount))
                    sb.Append($"   {t.Key.Item2}<pos=52%>{N(t.Value.Amount)}<pos=68%>{P(t.Value.Amount, all)}<pos=78%>{t.Value.Hits}<pos=88%>{N(t.Value.Biggest)}\n");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Invariant culture keeps the separators fixed whatever the game's locale: 12345.6 gives
        /// "12,346".
        /// </summary>
        private static string N(double v) => v.ToString("N0", CultureInfo.InvariantCulture);
        /// <summary>
        /// Share of the whole, one decimal: 250 of 1000 gives "25.0%". Only called after Text has
        /// checked that all is above 0.
        /// </summary>
        private static string P(double v, double all) => (v / all * 100).ToString("0.0", CultureInfo.InvariantCulture) + "%";
    }
}
