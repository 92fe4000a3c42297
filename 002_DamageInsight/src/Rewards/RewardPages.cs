/*
 * Builds the rich text of the four rewards notebook pages (achievement bonuses, coins, kill quests
 * and inscription activations), plus two snippets that codex pages embed: a quest meter and a
 * gear's coin section. A page address is "rewards:" followed by the lowercase enum name. PageOf
 * maps an address back to its page, and IsAction separates summon, omen and activate links (each a
 * prefix with a key appended) from navigation. Row, Subtitle and Text read a caller's
 * RewardContext for totals, limits, names and disabled-button reasons, and read counts such as
 * held coins and summons this run straight from RewardStore. Summon buttons go through Use and
 * Why, so a non-empty reason shows a dimmed label instead of a link.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DamageInsight.Achievements;
using DamageInsight.Codex;
using DamageInsight.History;
using DamageInsight.Lang;
using L = DamageInsight.Lang.Loc;

namespace DamageInsight.Rewards
{
    /// <summary>
    /// The rewards pages: the player's standing per slot as one notebook page each.
    /// Same plumbing as the codex and the run pages: ids, links, and a little text per page.
    /// </summary>
    public static class RewardPages
    {
        /// <summary>
        /// The action link prefixes below begin with this same text, so a page address cannot be
        /// told from an action by this prefix alone; IsAction checks the longer prefixes.
        /// </summary>
        public const string IdPrefix = "rewards:";

        /// <summary>Clicking Summon on a gear spends its coins to summon it.</summary>
        public const string SummonLink = "rewards:summon:";

        /// <summary>Clicking Summon on an omen coin: an item of your choice.</summary>
        public const string OmenLink = "rewards:omen:";

        /// <summary>Clicking Use on an inscription uses an activation (raises it for this run).</summary>
        public const string ActivateLink = "rewards:activate:";

        /// <summary>
        /// A rich-text color for secondary lines (hints, reasons, unearned rows), always wrapped as
        /// a color tag around the text.
        /// </summary>
        const string Dim = "#8A7058";

        /// <summary>The four pages.</summary>
        public enum Page { Achievements, Coins, Quests, Activations }

        /// <summary>A page's address.</summary>
        public static string IdOf(Page page) { return IdPrefix + page.ToString().ToLowerInvariant(); }

        /// <summary>The achievements page: where the inspector opens by default.</summary>
        public static string Default { get { return IdOf(Page.Achievements); } }

        /// <summary>Which page an address names; anything else is the achievements page.</summary>
        public static Page PageOf(string id)
        {
            // Rebuilds each page's address and compares it with ordinal equality, so
            // "rewards:quests" gives Quests while "rewards:Quests", an action link or null matches
            // nothing and falls through.
            foreach (Page page in (Page[])Enum.GetValues(typeof(Page))) if (IdOf(page) == id) return page;
            return Page.Achievements;
        }

        /// <summary>Whether a clicked native link is one of this page's actions (summon, activate) rather than navigation.</summary>
        public static bool IsAction(string link)
        {
            // Null gives false. The text after each prefix is the gear id or inscription key
            // appended by GearCoinText, CoinsText or ActivationsText, and the caller reads it from
            // there.
            return link != null && (link.StartsWith(SummonLink, StringComparison.Ordinal) || link.StartsWith(OmenLink, StringComparison.Ordinal) || link.StartsWith(ActivateLink, StringComparison.Ordinal));
        }

        /// <summary>A page's title in the row picker.</summary>
        public static string Title(Page page)
        {
            // Achievements is reached through the default branch, as in Icon below.
            switch (page)
            {
                case Page.Coins: return L.T("Coins");
                case Page.Quests: return L.T("Kill quests");
                case Page.Activations: return L.T("Inscription activations");
                default: return L.T("Achievement rewards");
            }
        }

        /// <summary>The sprite under a page's title.</summary>
        public static string Icon(Page page)
        {
            switch (page)
            {
                case Page.Coins: return "pix:chest";
                case Page.Quests: return "pix:flag";
                case Page.Activations: return "pix:star";
                default: return "pix:trophy";
            }
        }

        /// <summary>The page's summary row: (left, right, label).</summary>
        public static System.ValueTuple<string, string, string> Row(Page page, RewardContext context)
        {
            // Each case returns (left detail, right value, label); the right value is the headline
            // number.
            switch (page)
            {
                case Page.Coins:
                    // Every per-gear and adventurer coin count, plus the separately stored Omen
                    // coins.
                    int held = RewardStore.AllCoins.Sum(p => p.Value) + RewardStore.OmenCoins;
                    // Per coin kind, the limit minus that kind's summons this run, floored at zero
                    // so an overspent kind never lowers the others: limit 1 with 0, 1 and 2 used
                    // gives 1 + 0 + 0 = 1.
                    int summons = RewardRules.CoinKinds.Sum(kind => Math.Max(0, context.SummonLimit - RewardStore.SummonsThisRun(kind)));
                    return (L.F("Summons left in this run: {0}", summons), RunPages.N(held), L.T("Coins held"));
                case Page.Quests:
                    // Item1 is quests done, Item2 dark quartz paid and Item3 gold paid, matching
                    // the format arguments.
                    System.ValueTuple<int, long, long> totals = RewardStore.QuestTotals;
                    return (L.F("Paid: {0} dark quartz, {1} gold", RunPages.N(totals.Item2), RunPages.N(totals.Item3)), RunPages.N(totals.Item1), L.T("Quests done"));
                case Page.Activations:
                    return (L.F("Used this run: {0} of {1}", RewardStore.ActivatedThisRun.Count, context.ActivationLimit), RunPages.N(RewardStore.Activations), L.T("Activations held"));
                default:
                    // The right value sets context.Totals.Count against the number of achievements
                    // in the catalog.
                    return (Highlights(context.Totals), string.Format("{0} / {1}", context.Totals.Count, AchievementCatalog.All.Count), L.T("Rewards earned"));
            }
        }

        /// <summary>The strongest slot effects, as row highlights ("-6.0 % damage taken · +6.0 % movement speed").</summary>
        static string Highlights(RewardTotals totals)
        {
            // Drops zero stats and ranks by absolute value, so a -6 % damage taken ranks with a +6
            // % bonus; ties keep source order because the sort is stable. With no active stats the
            // join gives an empty string.
            return string.Join("  ·  ", totals.Stats.Where(p => p.Value != 0d).OrderByDescending(p => Math.Abs(p.Value)).Take(2).Select(p => RewardCatalog.StatText(p.Key, p.Value)).ToArray());
        }

        /// <summary>The page's one-line summary under its title.</summary>
        public static string Subtitle(Page page, RewardContext context)
        {
            // A non-empty Off replaces the page's own subtitle; both Off and Message must be
            // non-null, since their Length is read.
            if (context.Off.Length > 0) return context.Off;
            switch (page)
            {
                case Page.Achievements: return L.T("Every achievement of this slot gives a small lasting bonus.");
                case Page.Coins: return L.T("A coin summons its gear in a later run.");
                case Page.Quests: return L.T("Every normal enemy has an endless quest.");
                default: return L.T("Complete an inscription in a run, and in a later run one you have counts one more.");
            }
        }

        /// <summary>The page body (multi-line rich text).</summary>
        public static string Text(Page page, RewardContext context)
        {
            StringBuilder sb = new StringBuilder();
            // The message comes first, then the dimmed Off notice, then the page body, each ending
            // in a newline.
            if (context.Message.Length > 0) sb.Append(context.Message).Append('\n');
            if (context.Off.Length > 0) sb.Append("<color=" + Dim + ">" + context.Off + "</color>\n");
            // Any page not matched here, meaning Achievements, gets the achievements body.
            sb.Append(page == Page.Coins ? CoinsText(context) : page == Page.Quests ? QuestsText(context) : page == Page.Activations ? ActivationsText(context) : AchievementsText(context));
            return sb.ToString();
        }

        /// <summary>The center of a quest meter: the reward as colored numbers, with or without the currency
        /// sprites (dark quartz purple, gold gold).</summary>
        public static string RewardCenter(int quartz, int gold, bool icons)
        {
            // Quartz goes on the first line and gold on the second; icons only adds a sprite tag
            // before each number.
            return icons
                ? string.Format("<color=#8A4FD0><sprite name=\"Others/DarkQuartz_Icon\"> +{0}</color>\n<color=#9A7410><sprite name=\"Others/Gold_Icon\"> +{1}</color>", quartz, gold)
                : string.Format("<color=#8A4FD0>+{0}</color>\n<color=#9A7410>+{1}</color>", quartz, gold);
        }

        /// <summary>The quest meter for a codex entry, under its flavor: how far along, and what a step pays. Empty when quests are off, or for an entry without one.</summary>
        public static string QuestMeter(string entryId, CodexCategory category, string key, bool currencyIcons)
        {
            // Meters are empty when rewards are not applied, whatever the per-feature settings
            // say.
            if (!RewardApplier.On) return "";
            // An adventurer key gets the adventurer-coin meter instead of a kill quest; an empty
            // result means the key is no adventurer.
            string adventurer = RewardRules.AdventurerOf(key);
            if (adventurer.Length > 0)
            {
                // "Every N wins: a coin for the legendary": the meter is the same win count.
                if (Plugin.RewardsCoins?.Value != true) return "";
                // Floored at 1 so the fill ratio never divides by zero; with 5 wins needed and 3
                // won the bar fills to 0.6.
                int eachWins = Math.Max(1, Plugin.RewardsAdventurerKills.Value);
                int won = RewardStore.AdventurerProgress(adventurer);
                // The coin pays for the adventurer's chosen legendary item, so the note links that
                // item's codex page.
                string legendaryId = CodexCatalog.GearId(Characters.Gear.Gear.Type.Item, RewardRules.ChosenItem(adventurer));
                // Falls back to the raw gear id when the codex has no entry for it.
                string name = CodexPages.Entry(legendaryId)?.Name ?? legendaryId;
                return PageBlocks.Meter("+1", string.Format("{0}  {1} / {2}\n<color=" + Dim + ">{3}</color>", L.T("Adventurer coin"), won, eachWins, L.F("Every {0} wins: a coin for {1}.", eachWins, CodexPages.LinkTo(legendaryId, name))), (double)won / eachWins);
            }
            // Kill quests exist only for enemy entries, and only while the quest setting is on.
            if (category != CodexCategory.Enemies || Plugin.RewardsQuests?.Value != true) return "";
            QuestProgress quest = RewardStore.Quest(entryId);
            // Floored at 1 like the win count above: 12 kills against a step of 40 fills the meter
            // to 0.3.
            int step = Math.Max(1, RewardService.QuestStepOf(entryId));
            int quartz = Plugin.RewardsQuestDarkQuartz.Value, gold = Plugin.RewardsQuestGold.Value;
            // The completion count is shown only once the quest has been finished at least once.
            string done = quest.Done > 0 ? "  ·  " + L.P("done {0} time", "done {0} times", quest.Done) : "";
            return PageBlocks.Meter(
                RewardCenter(quartz, gold, currencyIcons),
                string.Format("{0}  {1} / {2}{3}\n<color=" + Dim + ">{4}</color>", L.T("Kill quest"), quest.Kills, step, done, L.F("Every {0} kills: {1} dark quartz and {2} gold.", step, quartz, gold)),
                (double)quest.Kills / step);
        }

        /// <summary>The coin section of a codex gear page: the gear's held coins with a Summon link, or for an omen item the Omen coins; empty when coins are off, or when the gear has no coins and is neither legendary nor the Chosen's item.</summary>
        public static string GearCoinText(string gearId, bool legendary, bool omen, System.Func<CoinKind, string> whyNoSummonOf)
        {
            // Both the rewards switch and the coins setting must be on; a missing coins setting
            // counts as off.
            if (!RewardApplier.On || Plugin.RewardsCoins?.Value != true) return "";
            if (omen)
            {
                // Omen items are summoned with the shared Omen coins, not a coin of their own, so
                // this branch returns before the per-gear lookup.
                StringBuilder omenSb = new StringBuilder(PageBlocks.Section(L.T("Omen coins"), "pix:star"));
                // Three coins per summon is the fallback when the setting is missing;
                // RewardRules.CoinCost derives the actual cost for the kind.
                int omenCost = RewardRules.CoinCost(CoinKind.Omen, Plugin.RewardsCoinsPerSummon?.Value ?? 3);
                // A kind-wide reason (such as the run limit) wins over the coin shortfall.
                string omenWhy = Why(whyNoSummonOf(CoinKind.Omen), RewardStore.OmenCoins, omenCost);
                // The Summon row appears only while Omen coins are held, and its link names this
                // page's own item; a reason both greys the link and is printed under it.
                if (RewardStore.OmenCoins > 0) { omenSb.Append(L.T("Omen coins") + "  " + Count(RewardStore.OmenCoins, omenCost) + "<pos=70%>" + Use(OmenLink + gearId, L.T("Summon"), omenWhy) + "\n"); if (omenWhy.Length > 0) omenSb.Append("<color=" + Dim + ">" + omenWhy + "</color>\n"); }
                omenSb.Append("<color=" + Dim + ">" + L.T("End a run holding Omen items: an Omen coin for each, for an Omen item of your choice.") + "</color>\n");
                return omenSb.ToString();
            }

            // Chosen is in the legendary rows (its coin, or the rare coin that buys it), named as itself.
            CoinKind kindOf = RewardRules.KindOf(gearId); int held = RewardStore.Coins(gearId);
            // The Chosen's item is recognised by its id prefix and keeps a section even with no
            // coins, since its adventurer's coin summons it.
            int cost = RewardRules.CoinCost(kindOf, Plugin.RewardsCoinsPerSummon?.Value ?? 3); string why = Why(whyNoSummonOf(kindOf), held, cost); bool chosen = gearId.StartsWith("item:TheChosen", StringComparison.Ordinal);
            // Non-legendary gear with no coins gets no section; legendary gear keeps one to
            // explain how coins are earned.
            if (held == 0 && !legendary && !chosen) return "";

            StringBuilder sb = new StringBuilder(PageBlocks.Section(L.T("Coins"), "pix:chest"));
            if (held > 0)
            {
                // Count shows "held / cost", or "xN" when one coin suffices.
                sb.Append(L.F("Coins held: {0}", Count(held, cost))).Append("<pos=70%>").Append(Use(SummonLink + gearId, L.T("Summon"), why)).Append('\n');
                if (why.Length > 0) sb.Append("<color=" + Dim + ">" + why + "</color>\n");
            }
            // The closing hint is chosen in order: the Chosen's item, then skulls by id prefix,
            // then any other gear.
            sb.Append("<color=" + Dim + ">" + (
                chosen ? L.T("Its adventurer's coin summons it: win over that adventurer a few times (Codex, You, Rewards, Coins).")
              : gearId.StartsWith("skull:", StringComparison.Ordinal) ? L.T("Break it or leave it behind on a map: a coin that summons it in a later run (a skull raised with bones gives its first form's coin).")
              : L.T("Break it or leave it behind on a map: a coin that summons it in a later run.")) + "</color>\n");
            return sb.ToString();
        }

        /// <summary>
        /// The achievements body has three parts: the summed stat bonuses, per-target multipliers,
        /// then every rewarded achievement grouped by RewardCatalog.Groups.
        /// </summary>
        static string AchievementsText(RewardContext context)
        {
            StringBuilder sb = new StringBuilder();

            // The totals first: what this slot's standing adds to a run, then the achievements behind them.
            RewardTotals totals = context.Totals;
            sb.Append(PageBlocks.Section(L.T("In every run"), "pix:heart"));
            // Sorted by enum value, so the list keeps the same order from run to run.
            List<KeyValuePair<RewardStat, double>> active = totals.Stats.Where(p => p.Value != 0d).OrderBy(p => p.Key).ToList();
            if (active.Count == 0) sb.Append("<color=" + Dim + ">" + L.T("Nothing yet: earn achievements in this slot.") + "</color>\n");
            foreach ((RewardStat stat, double value) in active.Select(p => (p.Key, p.Value))) sb.Append(RewardCatalog.StatText(stat, value)).Append('\n');

            // Targets are multipliers, so 1 is neutral and is filtered out; ids are ordered
            // ordinally.
            List<KeyValuePair<string, double>> targets = totals.Targets.Where(p => p.Value != 1d).OrderBy(p => p.Key, StringComparer.Ordinal).ToList();
            if (targets.Count > 0)
            {
                sb.Append(PageBlocks.Section(L.T("Against"), "pix:star"));
                foreach ((string id, double value) in targets.Select(p => (p.Key, p.Value)))
                    sb.Append(RewardCatalog.TargetText(id, value, individual => CodexPages.LinkTo(individual, context.Name(individual)))).Append('\n');
                sb.Append("<color=" + Dim + ">" + L.T("Rewards against the same boss multiply: beaten (+3 %) and without getting hit (+10 %) make +13.3 %.") + "</color>\n");
            }

            // Then what gives each of them: every achievement, earned or not (hidden while veiled, and shown plainly once earned).
            foreach (string group in RewardCatalog.Groups)
            {
                // Pairs each achievement with its reward; one with no reward has a null group and
                // so drops out of any non-null group.
                List<(AchievementInfo Achievement, AchievementReward Reward)> rows = AchievementCatalog.All
                    .Select(a => (Achievement: a, Reward: RewardCatalog.For(a.Id))).Where(x => x.Reward?.Group == group).ToList();
                // A group with no rewarded achievements gets no header at all.
                if (rows.Count == 0) continue;
                // Counts earned rows for the "earned / total" shown beside the group name.
                int earned = rows.Count(x => context.Earned.Contains(x.Achievement.Id));
                sb.Append(PageBlocks.Section($"{RewardCatalog.GroupName(group)}  <size=80%><color={Dim}>{earned} / {rows.Count}</color></size>", "pix:trophy"));
                foreach ((AchievementInfo achievement, AchievementReward reward) in rows)
                {
                    bool got = context.Earned.Contains(achievement.Id);
                    // A veiled achievement is masked only while unearned; the placeholder carries
                    // no link, so it reveals nothing.
                    string name = context.Veiled(achievement) && !got ? L.T("Hidden achievement") : CodexPages.LinkTo(AchievementPages.IdOf(achievement), achievement.Name);
                    string text = context.Veiled(achievement) && !got ? "???" : RewardCatalog.Text(reward, context.Name);
                    // Unearned rows are dimmed as a whole; the position tag lines the reward text
                    // up in one column.
                    sb.Append(got ? $"{name}<pos=52%>{text}\n" : $"<color={Dim}>{name}<pos=52%>{text}</color>\n");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// With a reason the label is dimmed plain text, not a link, so clicking it does nothing.
        /// </summary>
        static string Use(string link, string text, string why)
        {
            return why.Length > 0 ? "<color=" + Dim + ">" + text + "</color>" : CodexPages.LinkTo(link, text);
        }

        /// <summary>
        /// Public so other callers can reuse the same wording; the plural form is chosen from cost.
        /// </summary>
        public static string NeedCoins(int cost) { return L.P("A summon takes {0} coin.", "A summon takes {0} coins.", cost); }

        /// <summary>
        /// With no kind reason, 2 coins against a cost of 3 give "A summon takes 3 coins."; 3 coins
        /// give "", which leaves the Summon link live.
        /// </summary>
        static string Why(string kindWhy, int coins, int cost)
        {
            return kindWhy.Length > 0 ? kindWhy : (coins >= cost ? "" : NeedCoins(cost));
        }

        /// <summary>
        /// A cost of 3 with 2 coins shows "2 / 3"; a cost of 1 or less shows "x2".
        /// </summary>
        static string Count(int coins, int cost)
        {
            return cost > 1 ? $"{coins} / {cost}" : "x" + coins;
        }

        /// <summary>
        /// Any kind not matched above, including Omen, gets the Omen label; KindIcon below falls
        /// back the same way.
        /// </summary>
        public static string KindName(CoinKind kind)
        {
            return kind == CoinKind.Skull ? L.T("Legendary skull coins") : kind == CoinKind.Item ? L.T("Legendary item coins") : kind == CoinKind.Adventurer ? L.T("Adventurer coins") : L.T("Omen coins");
        }

        static string KindIcon(CoinKind kind)
        {
            return kind == CoinKind.Skull ? "pix:bones" : kind == CoinKind.Item ? "pix:chest" : kind == CoinKind.Adventurer ? "pix:crown" : "pix:star";
        }

        /// <summary>Why this kind's summon button is greyed, or the limit left this run.</summary>
        static void KindStatus(StringBuilder sb, RewardContext context, CoinKind kind)
        {
            // Shows the kind's reason if there is one, otherwise this kind's remaining summons,
            // floored at zero.
            string why = context.WhyNoSummon(kind);
            sb.Append(why.Length > 0 ? "<color=" + Dim + ">" + why + "</color>\n" : "<color=" + Dim + ">" + L.F("Summons left in this run: {0}", Math.Max(0, context.SummonLimit - RewardStore.SummonsThisRun(kind))) + "</color>\n");
        }

        /// <summary>The coins page: held coins in four groups (legendary skulls, legendary items, adventurer coins,
        /// Omen coins), each with summon links, and progress rows for what to do next.</summary>
        static string CoinsText(RewardContext context)
        {
            // Sections go skull and item coins, adventurer coins with progress bars, Omen coins,
            // then how to earn and the slot's totals.
            StringBuilder sb = new StringBuilder();
            List<KeyValuePair<string, int>> coins = RewardStore.AllCoins;
            // The empty notice appears only when there are neither gear nor Omen coins; the rule
            // lines after it always print.
            if (coins.Count == 0 && RewardStore.OmenCoins == 0)
                sb.Append(PageBlocks.Section(L.T("Your coins"), "pix:chest")).Append("<color=" + Dim + ">" + L.T("No coins yet.") + "</color>\n");
            sb.Append("<color=" + Dim + ">" + L.P("{0} summon per run for each kind of coin.", "{0} summons per run for each kind of coin.", context.SummonLimit) + "</color>\n");
            // Floored at 1 so the sentence never claims a summon takes zero coins.
            sb.Append("<color=" + Dim + ">" + L.P("A summon takes {0} coin: of that gear, or Omen coins for an Omen item. An adventurer's coin is enough on its own.", "A summon takes {0} coins: of that gear, or Omen coins for an Omen item. An adventurer's coin is enough on its own.", Math.Max(1, context.CoinsPerSummon)) + "</color>\n");

            // Legendary skulls and legendary items.
            foreach (CoinKind kind in new[] { CoinKind.Skull, CoinKind.Item })
            {
                // Coins are split by the kind RewardRules assigns to each gear id, kept in the
                // order AllCoins returns them.
                List<KeyValuePair<string, int>> group = coins.Where(p => RewardRules.KindOf(p.Key) == kind).ToList();
                // A kind with no held coins gets no header and no status line.
                if (group.Count == 0) continue;
                int cost = RewardRules.CoinCost(kind, context.CoinsPerSummon);
                sb.Append(PageBlocks.Section(KindName(kind), KindIcon(kind)));
                foreach ((string gear, int held) in group.Select(p => (p.Key, p.Value)))
                    sb.Append(CodexPages.LinkTo(gear, context.Name(gear)) + "  " + Count(held, cost) + "<pos=70%>" + Use(SummonLink + gear, L.T("Summon"), Why(context.WhyNoSummon(kind), held, cost)) + "\n");
                KindStatus(sb, context, kind);
            }

            // Adventurer coins: one per adventurer, enough on their own.
            sb.Append(PageBlocks.Section(KindName(CoinKind.Adventurer), KindIcon(CoinKind.Adventurer)));
            // The adventurer header is always shown, because the progress bars below appear even
            // when no adventurer coin is held.
            List<KeyValuePair<string, int>> adventurers = coins.Where(p => RewardRules.KindOf(p.Key) == CoinKind.Adventurer).ToList();
            foreach ((string adventurer, int held) in adventurers.Select(p => (p.Key, p.Value)))
                sb.Append(string.Format("{0}  x{1}<pos=70%>{2}\n", CodexPages.LinkTo(adventurer, context.Name(adventurer)), held, Use(SummonLink + adventurer, L.T("Summon"), context.WhyNoSummon(CoinKind.Adventurer))));
            // The status line comes only after at least one held adventurer coin.
            if (adventurers.Count > 0) KindStatus(sb, context, CoinKind.Adventurer);
            // One progress bar per known adventurer, labelled with the legendary item its coin
            // summons.
            foreach (string adventurer in RewardRules.Adventurers)
            {
                string legendary = CodexCatalog.GearId(Characters.Gear.Gear.Type.Item, RewardRules.ChosenItem(adventurer));
                int won = RewardStore.AdventurerProgress(adventurer);
                // The divisor is floored at 1 so a zero win setting cannot divide by zero.
                sb.Append(PageBlocks.Bar(AdventurerName(adventurer) + "<size=80%><color=" + Dim + ">  · " + context.Name(legendary) + "</color></size>", $"{won} / {context.AdventurerKills}", (double)won / Math.Max(1, context.AdventurerKills)));
            }

            // Omen coins: each summons an Omen item you have seen.
            if (RewardStore.OmenCoins > 0)
            {
                // All Omen choices share one cost and one reason, since they draw on the same coin
                // pool.
                int omenCost = RewardRules.CoinCost(CoinKind.Omen, context.CoinsPerSummon);
                string why = Why(context.WhyNoSummon(CoinKind.Omen), RewardStore.OmenCoins, omenCost);
                sb.Append(PageBlocks.Section(KindName(CoinKind.Omen), KindIcon(CoinKind.Omen)));
                sb.Append(L.T("Omen coins") + "  " + Count(RewardStore.OmenCoins, omenCost) + "\n");
                // With coins but no seen Omen item, only this hint appears and no Summon link is
                // offered.
                if (context.OmenChoices.Count == 0) sb.Append("<color=" + Dim + ">" + L.T("Meet an Omen item first: an Omen coin summons one you have seen.") + "</color>\n");
                // Each choice's link carries that item's id after the Omen prefix.
                foreach (string item in context.OmenChoices) sb.Append("<indent=4%>" + CodexPages.LinkTo(item, context.Name(item)) + "</indent><pos=70%>" + Use(OmenLink + item, L.T("Summon"), why) + "\n");
                KindStatus(sb, context, CoinKind.Omen);
            }

            (int earned, int spent) = RewardStore.CoinTotals;

            // How to earn and use, then the account's standing.
            sb.Append(PageBlocks.Section(L.T("How to earn coins"), "pix:flag"));
            // The next three lines mirror the three coin sources: legendary gear, adventurer wins
            // and Omen items.
            sb.Append(L.T("Break a legendary item or skull, or leave it behind on a map: its coin (a skull raised with bones gives its first form's coin). Shop wares and summoned gear don't count.")).Append('\n');
            sb.Append(L.F("Win {0} times over one adventurer: its coin, for its rare legendary item (summoned in a Dark Mirror run).", context.AdventurerKills)).Append('\n');
            sb.Append(L.T("End a run holding Omen items: an Omen coin for each, for an Omen item of your choice.")).Append('\n');
            // Earned and spent are lifetime totals for this slot, not for the current run.
            sb.Append("<color=" + Dim + ">" + L.F("Coins earned in this slot: {0} · summons: {1}", earned, spent) + "</color>\n");
            return sb.ToString();
        }

        /// <summary>
        /// Maps adventurer keys to shown names, two of which differ ("Magician" shows as Mage,
        /// "Archer" as Hunter); any unmatched key shows as Thief.
        /// </summary>
        static string AdventurerName(string adventurer)
        {
            switch (adventurer)
            {
                case "Warrior": return L.T("Warrior");
                case "Cleric": return L.T("Cleric");
                case "Hero": return L.T("Hero");
                case "Magician": return L.T("Mage");
                case "Archer": return L.T("Hunter");
                default: return L.T("Thief");
            }
        }

        /// <summary>The kill quests page: the rule, then every enemy with a running count against its current step (steps grow).</summary>
        static string QuestsText(RewardContext context)
        {
            // The quest body has the rule, a per-run estimate, lifetime totals, then one bar for
            // each started quest.
            StringBuilder sb = new StringBuilder();
            (int doneCount, long quartz, long gold) = RewardStore.QuestTotals;
            sb.Append(PageBlocks.Section(L.T("Kill quests"), "pix:flag"));
            sb.Append(L.F("Each step pays {0} dark quartz and {1} gold, right where the enemy fell.", context.QuestDarkQuartz, context.QuestGold)).Append('\n');
            // Only shown for a positive estimate. For example 12.4 quests at 7 quartz is 86.8, and
            // 17.36 rounds to 17, giving 85. Math.Round rounds halves to even, so 12.5 quests
            // shows as 12.
            if (context.QuestsPerRun > 0)
            {
                // The payouts are rounded to the nearest five.
                sb.Append(L.F("About {0} quests in a full run (all five chapters): about {1} dark quartz and {2} gold.", RunPages.N(Math.Round(context.QuestsPerRun)), RunPages.N(Math.Round(context.QuestsPerRun * context.QuestDarkQuartz / 5d) * 5d), RunPages.N(Math.Round(context.QuestsPerRun * context.QuestGold / 5d) * 5d))).Append('\n');
            }
            // Lifetime totals from RewardStore, separate from the context's payout settings above.
            sb.Append("<color=" + Dim + ">" + L.F("Quests done: {0} · paid {1} dark quartz and {2} gold", doneCount, RunPages.N(quartz), RunPages.N(gold)) + "</color>\n");

            // Started quests, fullest step first.
            List<(string Id, string Name, QuestProgress Quest)> started = context.Enemies
                .Select(e => (e.Id, e.Name, Quest: RewardStore.Quest(e.Id))).Where(x => x.Quest.Kills > 0 || x.Quest.Done > 0)
                .OrderByDescending(x => (double)x.Quest.Kills / Math.Max(1, context.QuestStep(x.Id))).ToList();
            // The list above keeps only enemies with kills or completions and sorts them by fill:
            // 30 of 40 (0.75) comes before 10 of 20 (0.5).
            sb.Append(PageBlocks.Section(L.T("In progress"), "pix:hourglass"));
            // Until any enemy is killed, only this hint fills the section.
            if (started.Count == 0) sb.Append("<color=" + Dim + ">" + L.T("Defeat enemies in a run: every kind starts its own quest.") + "</color>\n");
            foreach ((string id, string name, QuestProgress quest) in started)
            {
                // The step is read fresh for each row; the bar floors only the divisor, so a step
                // of zero still prints as "/ 0".
                int step = context.QuestStep(id);
                string done = quest.Done > 0 ? "<size=80%><color=" + Dim + ">  " + L.P("done {0} time", "done {0} times", quest.Done) + "</color></size>" : "";
                // The completion count is appended to the linked name in smaller dimmed text.
                sb.Append(PageBlocks.Bar(CodexPages.LinkTo(id, name) + done, $"{quest.Kills} / {step}", (double)quest.Kills / Math.Max(1, step)));
            }
            // This rule text is printed as-is; nothing on this page enforces those bounds.
            sb.Append("<color=" + Dim + ">" + L.T("A step is about two runs' worth of that enemy (at least 10 kills, at most 150); dark enemies count double. Bosses and adventurers have none.") + "</color>\n");
            return sb.ToString();
        }

        /// <summary>The activations page.</summary>
        static string ActivationsText(RewardContext context)
        {
            // The activations body has the counts, then either a reason or the choice links, this
            // run's raised and completed inscriptions, and the rules.
            StringBuilder sb = new StringBuilder();
            sb.Append(PageBlocks.Section(L.T("Use an activation"), "pix:star"));
            // Held activations come from RewardStore, while the per-run limit comes from the
            // context.
            sb.Append(L.F("Activations held: {0} · used this run: {1} of {2}", RewardStore.Activations, RewardStore.ActivatedThisRun.Count, context.ActivationLimit)).Append('\n');
            // A reason replaces the whole choice list; otherwise each choice links its inscription
            // page and an activate link with its key appended.
            if (context.WhyNoActivation.Length > 0) sb.Append("<color=" + Dim + ">" + context.WhyNoActivation + "</color>\n");
            else foreach ((string key, string name) in context.ActivationChoices)
                sb.Append(CodexPages.LinkTo("inscription:" + key, name) + "<pos=70%>" + CodexPages.LinkTo(ActivateLink + key, L.T("+1 for this run")) + "\n");
            // Keys are shown under their names by prefixing "inscription:", the same id form the
            // choice links use.
            if (RewardStore.ActivatedThisRun.Count > 0)
                sb.Append("<color=" + Dim + ">" + L.F("Raised in this run: {0}", string.Join(", ", RewardStore.ActivatedThisRun.Select(k => context.Name("inscription:" + k)))) + "</color>\n");
            // MaxedThisRun is copied into a list first so its count and names are read from one
            // snapshot.
            List<string> completed = RewardStore.MaxedThisRun.ToList();
            if (completed.Count > 0)
                sb.Append("<color=" + Dim + ">" + L.F("Completed in this run: {0}. Each gives an activation when the run ends.", string.Join(", ", completed.Select(k => context.Name("inscription:" + k)))) + "</color>\n");
            sb.Append(PageBlocks.Section(L.T("How it works"), "pix:flag"));
            // The example inscription's name comes from the context, so it follows the current
            // language.
            sb.Append(L.F("Earn: complete an inscription in a run (bring it to its last step, like {0} at 4). When the run ends, won or lost, each inscription you completed gives one activation.", context.Name("inscription:Brave"))).Append('\n');
            sb.Append(L.P("Use: in a later run, pick an inscription you have. It counts one more until that run ends, like the Dark Mirror's banners. {0} activation per run, each inscription once.", "Use: in a later run, pick an inscription you have. It counts one more until that run ends, like the Dark Mirror's banners. {0} activations per run, each inscription once.", context.ActivationLimit)).Append('\n');
            // This exclusion list is only shown text; which inscriptions are offered is decided in
            // ActivationChoices.
            sb.Append("<color=" + Dim + ">" + L.T("Not for Sun and Moon, Masterpiece, Sin or Omen. An inscription completed only with an activation's help earns none.") + "</color>\n");
            return sb.ToString();
        }
    }
}
