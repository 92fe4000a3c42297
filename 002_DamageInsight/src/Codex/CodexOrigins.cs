using System;
using System.Collections.Generic;
using System.Linq;
using DamageInsight.Recording;

namespace DamageInsight.Codex
{
    /// <summary>
    /// A hit's raw origin string resolves through the catalog to its gear group and codex
    /// entry, so the report can link an effect straight to its codex line under the right
    /// skull/item/essence/inscription/dark-ability heading. Only catalog entries of those
    /// categories take part; unmatched origins stay un-linked.
    /// </summary>
    public static class CodexOrigins
    {
        /// <summary>The matcher over the catalog entries, built on first use and again after a language change.</summary>
        private static OriginMatch<CodexEntry> _match;

        public static void Attach()
        {
            // Later gear lookups route through Resolve once this is attached.
            GearTable.ResolveOrigin = Resolve;
            // A language change renames entries, so cached resolutions and the matcher are dropped.
            DamageInsight.Lang.Loc.Changed += () => { Cache.Clear(); _match = null; };
        }

        public static (GearGroup group, string entryName)? Resolve(string origin)
        {
            if (string.IsNullOrEmpty(origin)) return null;
            // Misses are cached too, as null, so an unmatched origin is searched only once until
            // the language changes.
            if (Cache.TryGetValue(origin, out var hit)) return hit;
            (GearGroup group, string entryName)? result = null;
            try
            {
                // The matcher is built lazily from gear-category entries only; bestiary and You
                // pages can never match. Before the catalogue has any, nothing is built or cached.
                if (_match == null)
                {
                    var gear = CodexCatalog.Entries.Where(e => GroupOf(e.Category) != null).Select(e => (e.Key, e)).ToList();
                    if (gear.Count == 0) return null;
                    _match = new OriginMatch<CodexEntry>(gear);
                }
                // A catalog failure returns null without caching, so the next call retries.
                var codexHit = _match.Find(origin);
                if (codexHit != null)
                    result = (GroupOf(codexHit.Category).Value, codexHit.Name);
            }
            catch (Exception) { /* linking is cosmetic: a bad page never breaks the report */ return null; }
            // Each distinct origin string adds one entry, and the cache is emptied only on a
            // language change.
            Cache[origin] = result;
            return result;
        }

        private static GearGroup? GroupOf(CodexCategory category)
        {
            switch (category)
            {
                case CodexCategory.Skulls: return GearGroup.Skulls;
                case CodexCategory.Items: return GearGroup.Items;
                // The codex Essences category maps to the report's Quintessences group.
                case CodexCategory.Essences: return GearGroup.Quintessences;
                case CodexCategory.Inscriptions: return GearGroup.Inscriptions;
                case CodexCategory.DarkAbilities: return GearGroup.DarkAbilities;
                default: return null;
            }
        }
        private static readonly Dictionary<string, (GearGroup, string)?> Cache = new Dictionary<string, (GearGroup, string)?>();
    }
}
