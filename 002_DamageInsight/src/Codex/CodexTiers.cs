using DamageInsight.Lang;

namespace DamageInsight.Codex
{
    /// <summary>
    /// The meter vocabulary. A codex entry is secret until something about it is
    /// <b>seen or learned</b>; once it is, it wears a tier from here, never a question mark.
    /// Seen, Kills and PickedUp come from the entry's progress; the thresholds come from
    /// <see cref="CodexBalance"/>.
    /// </summary>
    public static class CodexTiers
    {
        public const int Max = 3;

        /// <summary>
        /// Once set, any entry that has been seen, killed or picked up at least once is shown
        /// fully.
        /// </summary>
        public static bool RevealAllMet;

        /// <summary>
        /// The Debug-Mode switch (Settings → Debug): show every codex entry fully regardless of
        /// progress, without advancing anyone's state.
        /// </summary>
        public static bool UnlockAll;

        /// <summary>
        /// Where an entry stands for this save: 0 hidden, 1 known, 2 learned, 3 mastered.
        /// Save slot 9 and <see cref="UnlockAll"/> show everything.
        /// </summary>
        public static int Tier(CodexCategory category, EntryProgress p, string id = null)
        {
            // Debug unlock and save slot 9 short-circuit before progress is read, so they show Max
            // even when there is no progress at all.
            if (UnlockAll || SaveSlots.SlotStore.Active == SaveSlots.SlotStore.DailySlot)
                return Max;
            // No progress record means nothing has been seen, killed or picked up: hidden.
            if (p == null)
                return 0;
            // Only takes effect once the entry has been met at least once; an untouched entry
            // still falls through to the normal thresholds.
            if (RevealAllMet && (p.Seen > 0 || p.Kills > 0 || p.PickedUp > 0))
                return Max;
            int two = Need(category, id, 2), three = Need(category, id, 3);
            // Bestiary entries count defeats; everything else counts pickups.
            int steps = category == CodexCategory.Enemies || category == CodexCategory.Bosses || category == CodexCategory.Elites
                ? p.Kills : p.PickedUp;
            // Enemies and Elites count as known after a kill even if never marked seen; Bosses and
            // gear need a sighting.
            bool known = category == CodexCategory.Enemies || category == CodexCategory.Elites
                ? p.Seen > 0 || p.Kills > 0 : p.Seen > 0;
            // Tier 3 is tested first, so counts at or above the tier-3 threshold skip tier 2. For
            // example, with thresholds 5 and 20, 7 kills give 2, 20 give 3, and 0 kills with a
            // sighting give 1.
            return steps >= three ? Max : steps >= two ? 2 : known ? 1 : 0;
        }

        /// <summary>
        /// Bosses/Elites use the defeat thresholds, Enemies the per-entry kill thresholds;
        /// everything else (Skull/Item/Quintessence/Essence) uses the pickup thresholds. The
        /// thresholds are balance rows (<see cref="CodexBalance"/>).
        /// </summary>
        public static int Need(CodexCategory category, string id, int tier)
            => category == CodexCategory.Bosses ? (int)(tier >= 3 ? CodexBalance.BossWins3.Value : CodexBalance.BossWins2.Value)
             : category == CodexCategory.Enemies ? CodexBalance.EnemyKillsFor(id, tier)
             : category == CodexCategory.Elites ? (int)(tier >= 3 ? CodexBalance.EliteKills3.Value : CodexBalance.EliteKills2.Value)
             : (int)(tier >= 3 ? CodexBalance.GearPicks3.Value : CodexBalance.GearPicks2.Value);

        /// <summary>
        /// The edge hint, counted up together with the fill: (sentence, current, need).<br/>
        /// Bestiary entries count kills; the rest count pickups.<br/>
        /// A hidden entry reads "Encounter it to reveal it" / "Find it to reveal it".<br/>
        /// null at Max (nothing left to hint).
        /// </summary>
        public static (string hint, int cur, int need)? Next(CodexCategory category, EntryProgress p, string id = null)
        {
            int tier = Tier(category, p, id);
            bool encounter = category == CodexCategory.Bosses || category == CodexCategory.Enemies
                || category == CodexCategory.Elites;
            // A null progress counts as zero; Tier already returned 0 for it, so this feeds the
            // hidden branch only.
            int kills = p != null ? p.Kills : 0;
            int picked = p != null ? p.PickedUp : 0;
            // The hidden hint always reads 0 of 1, whatever the category's real thresholds are.
            if (tier == 0)
                return (Loc.T(encounter ? "Encounter it to reveal it" : "Find it to reveal it"), 0, 1);
            if (tier >= Max)
                return null;
            // The target is the next tier's threshold, so a tier-1 entry is hinted toward tier 2
            // and a tier-2 entry toward tier 3.
            int need = Need(category, id, tier + 1);
            bool first = tier == 1;
            switch (category)
            {
                case CodexCategory.Bosses:
                    return (first ? Loc.P("Defeat it to learn more", "Defeat it {0} times to learn more", need)
                                  : Loc.P("Defeat it to master it", "Defeat it {0} times to master it", need), kills, need);
                case CodexCategory.Enemies:
                    // Enemies use F rather than P, so the count is always shown as a number, even
                    // when need is 1.
                    return (first ? Loc.F("Kill {0} to learn more", need) : Loc.F("Kill {0} to master it", need), kills, need);
                case CodexCategory.Elites:
                    return (first ? Loc.P("Kill a dark enemy with it to learn more", "Kill {0} dark enemies with it to learn more", need)
                                  : Loc.P("Kill a dark enemy with it to master it", "Kill {0} dark enemies with it to master it", need), kills, need);
                // Gear categories report pickups as progress, while the bestiary cases above
                // report kills.
                default:
                return (first ? Loc.P("Pick it up to learn more", "Pick it up {0} times to learn more", need)
                              : Loc.P("Pick it up to master it", "Pick it up {0} times to master it", need), picked, need);
            }
        }
    }
}
