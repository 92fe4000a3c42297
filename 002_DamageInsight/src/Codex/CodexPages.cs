/*
 * Builds the rich-text body of each Codex page, choosing a builder by entry category through Text;
 * each builder appends sections to a StringBuilder and ends with shared tails for collection
 * price, flavor and counters. Damage numbers come from GearDescriptions breakdowns, always
 * formatted through Full, which briefly switches three static formatter flags to long form and
 * restores them afterwards. The static RunStats flag decides whether pages use the player's run
 * stats or a neutral snapshot, and it changes the stats note and cooldown scaling too. Skull
 * prefab facts are read once per key and cached in a static dictionary. A builder that throws
 * falls back to the entry's plain effect text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Characters.Gear;
using Characters.Gear.Synergy.Inscriptions;
using Characters.Gear.Upgrades;
using Characters.Gear.Weapons;
using DamageInsight.Describe;
using DamageInsight.Lang;
using DamageInsight.Patches;
using DamageInsight.Rewards;
using GameResources;
using Services;
using Singletons;
using UnityEngine;

namespace DamageInsight.Codex
{
    /// <summary>Builds the page markup for the Codex (pure rich text, built once per entry).</summary>
    public static class CodexPages
    {
        /// <summary>
        /// Used three ways: in link markup, as a colour slot handed to dark abilities (with the '#'
        /// removed), and as the colour of the curse line.
        /// </summary>
        public const string LinkColor = "#9C3B2A";
        public const string DimInk = "#8A7058";
        /// <summary>
        /// When true, Neutral starts from the player's current stats instead of the neutral
        /// snapshot, and pages treat their numbers as "current", which changes the stats note and
        /// divides cooldowns by the live cooldown speed. Nothing in this class sets it.
        /// </summary>
        public static bool RunStats;

        // LinkColor / DimInk is the Codex's ink hierarchy: numbers read red, whatever explains reads ink, and what the
        // player has not earned reads ash.

        public static string Heading(string text, string icon = null) => PageBlocks.Section(text, icon);
        public static string Dim(string text) => "<color=" + DimInk + ">" + text + "</color>";

        /// <summary>A link only when the player has earned it; otherwise the colour-coded ???.</summary>
        public static string Link(CodexEntry entry)
        {
            // A missing entry gives a plain, undimmed ???; an entry that is locked gets the dimmed
            // one below.
            if (entry == null) return "???";
            // A mastery rung still locked reads as ??? with nothing behind the link: not a teaser for a stranger, a wall they must reach.
            if (CodexTiers.Tier(entry.Category, CodexTracker.Page(entry.Id), entry.Id) <= 0) return Dim("???");
            return LinkTo(entry.Id, entry.Name);
        }

        /// <summary>
        /// The link id is the entry id itself, so whatever handles link clicks receives the Codex
        /// id directly.
        /// </summary>
        public static string LinkTo(string id, string text) => "<link=\"" + id + "\"><color=" + LinkColor + "><u>" + text + "</u></color></link>";

        /// <summary>
        /// An unknown id gives a null entry, which Link turns into a plain ???.
        /// </summary>
        public static string Link(string id) => Link(Entry(id));

        /// <summary>
        /// Linear scan of the catalogue; if two entries share an id, the first one wins.
        /// </summary>
        public static CodexEntry Entry(string id) => CodexCatalog.Entries.FirstOrDefault(e => e.Id == id);

        /// <summary>
        /// Swaps that one hex colour value for DimInk, so text styled by the tooltip formatter
        /// takes the page's dim ink. Full runs every formatted block through this.
        /// </summary>
        public static string Ink(string text) => text.Replace("#9A8F84", DimInk);

        private static string Seconds(double s)
        {
            // At 10 s or more the value is rounded to a whole number; below that one optional
            // decimal is kept (2.5 gives "2.5", 4.0 gives "4"). Invariant culture keeps the dot
            // separator.
            return s.ToString(s >= 10 ? "0" : "0.#", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>The Codex measures attacks the way the game does on its first day: 100% attack power, no items.</summary>
        public static StatSnapshot Neutral(Breakdown b = null)
        {
            // The base comes from the run when RunStats is set and from the neutral snapshot
            // otherwise; the stats are then adjusted below.
            StatSnapshot s = RunStats ? GearDescriptions.CurrentStats(true).Copy() : StatSnapshot.Neutral.Copy();
            // Only a weapon breakdown with a positive BaseMax overrides the skull damage range, so
            // a skull page shows that skull's own base damage rather than the snapshot's. Every
            // other page calls this with null or a non-weapon breakdown.
            if (b != null && b.Category == "weapons" && b.BaseMax > 0)
            {
                s.SkullMin = b.BaseMin;
                s.SkullMax = b.BaseMax;
            }
            return s;
        }

        /// <summary>
        /// Three wordings: stats passed in by the caller, run stats from RunStats, or neutral.
        /// Because + binds tighter than ?:, the "Hold Shift" hint is added only to the neutral
        /// wording.
        /// </summary>
        private static string StatsNote(bool given, bool current) =>
            Dim(given ? Loc.T("With your current stats.") : current ? Loc.T("With your run's stats (Shift held). Release Shift for the neutral numbers.")
                      : Loc.T("At neutral stats (100% attack, no items): what it does by itself.") + " " + Loc.T("Hold Shift: with your run's stats."));

        /// <summary>Formats text the way the unabridged tooltip does (long form, not compact, full formula),
        /// then restores the formatter's settings.</summary>
        private static string Full(Func<string> format)
        {
            // All three flags are saved before any is changed, and the finally block restores them
            // even when format throws, so a failing page never leaves later tooltips stuck in long
            // form.
            bool saved = DescriptionFormatter.Short;
            bool savedCompact = DescriptionLayout.Compact;
            bool savedFormula = DescriptionFormatter.FullFormula;
            DescriptionFormatter.Short = false;
            DescriptionLayout.Compact = false;
            DescriptionFormatter.FullFormula = true;
            try { return Ink(format()); }
            finally { DescriptionFormatter.Short = saved; DescriptionLayout.Compact = savedCompact; DescriptionFormatter.FullFormula = savedFormula; }
        }

        /// <summary>
        /// Routes to the builder for the category; an unknown category gives an empty page. Dark
        /// abilities ignore stats.
        /// </summary>
        public static string Text(CodexEntry entry, EntryProgress p, int tier, StatSnapshot stats = null)
        {
            try
            {
                switch (entry.Category)
                {
                    case CodexCategory.Skulls: return Skull(entry, p, tier, stats);
                    case CodexCategory.Items: return Item(entry, p, tier, stats);
                    case CodexCategory.Essences: return Essence(entry, p, tier, stats);
                    case CodexCategory.Inscriptions: return InscriptionPage(entry, p, tier, stats);
                    case CodexCategory.DarkAbilities: return DarkAbility(entry, p, tier);
                    default: return "";
                }
            }
            catch (Exception e)
            {
                // The warning names the entry id so a broken page can be traced, and the page
                // still shows the effect text, which is the first value of GearTexts.
                Plugin.Log.LogWarning(string.Format("Codex page {0} failed: {1}", entry.Id, e));
                return CodexCatalog.GearTexts(entry).Item1;
            }
        }

        /// <summary>
        /// Returns nothing without progress. N0 with invariant culture adds thousands separators:
        /// 12345 reads "12,345".
        /// </summary>
        private static string Counters(EntryProgress p, CodexCategory category)
        {
            string N(int v) => v.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
            if (p == null) return "";
            // Inscriptions reuse Seen and PickedUp under their own labels, "collected" and
            // "completed to max step", because for them those counters mean something else.
            return PageBlocks.Close()
                + (category == CodexCategory.Inscriptions
                    ? "\n\n" + Dim(Loc.T("Collected in runs") + ": " + N(p.Seen) + "  ·  " + Loc.T("Completed (max step)") + ": " + N(p.PickedUp))
                    : "\n\n" + Dim(Loc.T("Seen") + ": " + N(p.Seen) + "  ·  " + Loc.T("Taken") + ": " + N(p.PickedUp)));
        }

        /// <summary>What buys this entry's copy in the collection; empty when it cannot be read.</summary>
        private static string CoinText(CodexEntry entry)
        {
            // Any failure while reading the gear or its price text gives an empty string, so the
            // rest of the page still renders.
            try
            {
                GearReference r = CodexCatalog.GearOf(entry);
                // Legendary is taken from the entry's Group, and the skull flag from the Skul bit
                // of the gear tag.
                return RewardPages.GearCoinText(entry.Id, entry.Group == "Legendary", r != null && (r.gearTag & Gear.Tag.Skul) != 0, RewardService.WhyNoSummon);
            }
            catch (Exception) { return ""; }
        }
        /// <summary>
        /// An empty flavor adds nothing after the close block. From tier 3 up the story shows in
        /// italics; below that a dimmed hint replaces it.
        /// </summary>
        private static string Flavor(string flavor, int tier)
        {
            return PageBlocks.Close()
                + (flavor.Length == 0 ? "" : (tier >= 3 ? "\n\n<i>" + flavor + "</i>" : "\n\n" + Dim(Loc.T("Master it to read its story."))));
        }

        /// <summary>Items: effect, inscriptions, damage and transformations, the way the full tooltip describes them.</summary>
        private static string Item(CodexEntry entry, EntryProgress p, int tier, StatSnapshot stats)
        {
            StringBuilder w = new StringBuilder();
            var (effect, flavor) = CodexCatalog.GearTexts(entry);
            w.Append(effect);

            ItemReference item = CodexCatalog.GearOf(entry) as ItemReference;
            if (item != null)
            {
                // Default keys (no keyword) are dropped and duplicates merged, so an item carrying
                // the same inscription twice lists it once.
                var inscriptions = new[] { item.prefabKeyword1, item.prefabKeyword2 }.Where(k => k != default(Inscription.Key)).Distinct().ToList();
                if (inscriptions.Count > 0) w.Append(Heading(Loc.T("Inscriptions"), "inscription:Artifact")).Append(string.Join(", ", inscriptions.Select(InscriptionLink)));
            }

            var b = GearDescriptions.AnalyzeReference(item);
            if (b != null)
            {
                // computed means the caller supplied stats; current is also true under RunStats.
                // The two together pick the StatsNote wording.
                bool computed = stats != null;
                bool current = computed || RunStats;
                if (stats == null) stats = Neutral(null);
                string d = Full(() => GearDescriptions.Part(b, "Effect", stats: stats));
                string s = Full(() => GearDescriptions.SummonParts(b, stats));
                // The Damage heading appears only when either the effect part or the summon part
                // has text.
                if (d.Length > 0 || s.Length > 0)
                {
                    w.Append(Heading(Loc.T("Damage"), "inscription:Arms")).Append(StatsNote(computed, current));
                    if (d.Length > 0) w.Append('\n').Append(d);
                    if (s.Length > 0) w.Append('\n').Append(s);
                }
                // Each upgrade gets its own Transformation heading. When OwnItemName is set, the
                // heading also links the item that must be owned. The target is described with the
                // same stats as this page.
                foreach (Upgrade u in b.Upgrades)
                {
                    string target = Link(CodexCatalog.GearId(Gear.Type.Item, u.TargetName));
                    string head = u.OwnItemName.Length > 0
                        ? Loc.F("Becomes {0} when you own {1}:", target, Link(CodexCatalog.GearId(Gear.Type.Item, u.OwnItemName)))
                        : Loc.F("Becomes {0}:", target);
                    w.Append(Heading(Loc.T("Transformation"), "inscription:Mutation")).Append(head);
                    Breakdown targetBreakdown = GearDescriptions.AnalyzeItemByName(u.TargetName);
                    string desc = targetBreakdown == null ? "" : Full(() => GearDescriptions.Part(targetBreakdown, "Effect", stats: stats));
                    if (desc.Length > 0) w.Append('\n').Append(desc);
                }
                // The items that turn into this one.
                foreach (string becomes in ItemsBecoming(entry.Key))
                    w.Append(Heading(Loc.T("Comes from"), "inscription:Mutation")).Append(Link(CodexCatalog.GearId(Gear.Type.Item, becomes)));
            }

            // Tails go in a fixed order: collection price, flavor, counters. Skull pages use the
            // same order.
            w.Append(CoinText(entry));
            w.Append(Flavor(flavor, tier));
            w.Append(Counters(p, entry.Category));
            return w.ToString();
        }

        /// <summary>
        /// KnownUpgrades pairs are read as (source, result): every source whose result is this
        /// item, duplicates removed.
        /// </summary>
        private static IEnumerable<string> ItemsBecoming(string itemName) =>
            GearDescriptions.KnownUpgrades.Where(u => u.Item2 == itemName).Select(u => u.Item1).Distinct();

        /// <summary>An inscription's own name: a link where its page exists, the plain name otherwise.</summary>
        private static string InscriptionLink(Inscription.Key key)
        {
            // Link returns text containing ??? for a missing or locked page. In that case the
            // game's own inscription name is used, so the name stays readable without a link.
            string link = Link(CodexCatalog.InscriptionId(key));
            return link.Contains("???") ? Inscription.GetName(key) : link;
        }

        /// <summary>Essences: what it is, then the same active-skill breakdown the tooltip shows.</summary>
        private static string Essence(CodexEntry entry, EntryProgress p, int tier, StatSnapshot stats)
        {
            StringBuilder w = new StringBuilder();
            var (effect, flavor) = CodexCatalog.GearTexts(entry);
            w.Append(effect);
            var (activeName, activeDesc) = CodexCatalog.ActiveTexts(entry);
            // The blank-line separator is added only when effect text comes before it, and the
            // bold name line only when a name exists.
            if (activeName.Length > 0 || activeDesc.Length > 0)
                w.Append(effect.Length > 0 ? "\n\n" : "").Append(activeName.Length > 0 ? "<b>" + activeName + "</b>\n" : "").Append(activeDesc);
            var b = GearDescriptions.AnalyzeReference(CodexCatalog.GearOf(entry));
            if (b != null)
            {
                bool computed = stats != null;
                bool current = computed || RunStats;
                if (stats == null) stats = Neutral(null);
                // Only the first Active section counts. Its cooldown is printed only when it is
                // positive, scaled by essence cooldown speed when the page uses current stats.
                var a = b.Sections.FirstOrDefault(s => s.Kind == "Active");
                if (a != null && a.Cooldown > 0) w.Append("\n\n").Append(Loc.F("Cooldown: {0} s", Seconds(CooldownFor(a.Cooldown, "Essence", current))));
                string active = Full(() => GearDescriptions.Part(b, "Active", stats: stats));
                string s = Full(() => GearDescriptions.SummonParts(b, stats));
                if (active.Length > 0 || s.Length > 0)
                {
                    w.Append(Heading(Loc.T("Damage"), "inscription:Arms")).Append(StatsNote(computed, current));
                    if (active.Length > 0) w.Append('\n').Append(active);
                    if (s.Length > 0) w.Append('\n').Append(s);
                }
            }
            w.Append(Flavor(flavor, tier));
            w.Append(Counters(p, entry.Category));
            return w.ToString();
        }

        // The cooldown the page prints is the base time; with run stats on, the page states the time the player's
        // cooldown speed really gives.
        private static double CooldownFor(double seconds, string kind, bool current)
        {
            // Neutral pages print the base time untouched.
            if (!current) return seconds;
            // Reading the live stat must never take the codex page down: one bad lookup reads as the raw time.
            Characters.Stat stat;
            Characters.Stat.Kind speed;
            double haste;
            try
            {
                stat = Singletons.Singleton<Services.Service>.Instance?.levelManager?.player?.stat;
                if (stat == null) return seconds;
                // "Swap" and "Essence" map to their own speed stats; any other kind string falls
                // to skill cooldown speed.
                speed = kind == "Swap" ? Characters.Stat.Kind.SwapCooldownSpeed
                      : kind == "Essence" ? Characters.Stat.Kind.EssenceCooldownSpeed
                      : Characters.Stat.Kind.SkillCooldownSpeed;
                haste = stat.GetFinal(speed);
            }
            catch (Exception) { return seconds; }
            // The base time is divided by the speed: 12 s at speed 1.5 prints 8 s. A zero or
            // negative speed leaves the base time, which avoids dividing by zero.
            return haste > 0 ? seconds / haste : seconds;
        }

        /// <summary>Extra codex knowledge per starting skull, gathered once per skull from its prefab (category, swap target, skill slots, every skill it can draw).</summary>
        private static readonly Dictionary<string, SkullInfo> Skulls = new Dictionary<string, SkullInfo>();
        /// <summary>
        /// Defaults are an empty category, no next skull, one slot and no skills. They stay as they
        /// are when the gear is not a weapon reference or its prefab has no Weapon.
        /// </summary>
        public sealed class SkullInfo { public string Category = ""; public string Next = ""; public int SkillSlots = 1; public readonly List<string> Skills = new List<string>(); }

        /// <summary>
        /// Group 1 is the shortest name before an optional "_digits" suffix, and group 2 is those
        /// digits: "Name_3" gives root "Name" and ordinal 3, while "Name" gives root "Name" and
        /// ordinal 1.
        /// </summary>
        private static readonly Regex TierSuffix = new Regex(@"^(.*?)(?:_(\d+))?$");
        internal static int Ordinal(string key)
        {
            Match m = TierSuffix.Match(key);
            return m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 1;
        }
        public static SkullInfo SkullOf(CodexEntry entry)
        {
            // Cached by entry key. An empty result is cached too, so a failed lookup is not
            // retried. Nothing in this class removes entries.
            if (Skulls.TryGetValue(entry.Key, out SkullInfo known)) return known;
            SkullInfo info = new SkullInfo();
            if (CodexCatalog.GearOf(entry) is WeaponReference reference)
            {
                // The reference's category is a first value; the prefab's Weapon overrides it when
                // one is found.
                info.Category = reference.category.ToString();
                GearDescriptions.WithGearPrefab(reference, go =>
                {
                    Weapon w = go.GetComponent<Weapon>();
                    if (w == null) return;
                    info.Category = w.category.ToString();
                    info.Next = (w.nextLevelReference as GearReference)?.name ?? "";
                    // At least one slot, even when the prefab reports zero, so the "at random"
                    // test below compares against one.
                    info.SkillSlots = Math.Max(1, w._skillSlots);
                    // Every skill the skull can draw, active or not.
                    foreach (SkillInfo s in go.GetComponentsInChildren<SkillInfo>(true))
                        if (!string.IsNullOrEmpty(s.key) && !info.Skills.Contains(s.key)) info.Skills.Add(s.key);
                });
            }
            Skulls[entry.Key] = info;
            return info;
        }

        /// <summary>Every level of this skull together: one line you click to go where you are, or would go. Empty when the line
        /// has no further level (the page then shows nothing, the way the castle panel does).</summary>
        public static List<CodexEntry> AwakeningPath(CodexEntry entry)
        {
            // Every skull entry sharing this key's root, sorted by the numeric suffix, so "X",
            // "X_2", "X_3" form one line.
            string root = TierSuffix.Match(entry.Key).Groups[1].Value;
            var path = CodexCatalog.Entries.Where(e => e.Category == CodexCategory.Skulls && TierSuffix.Match(e.Key).Groups[1].Value == root)
                                           .OrderBy(e => Ordinal(e.Key)).ToList();
            // The path also reaches the skull this one becomes when that has a page under another name.
            string next = SkullOf(entry).Next;
            // A next skull whose key has a different root is inserted right after the current
            // entry, and only when it is not already in the line.
            if (next.Length > 0 && path.All(e => e.Key != next))
            {
                var nextEntry = CodexCatalog.Entries.FirstOrDefault(e => e.Category == CodexCategory.Skulls && e.Key == next);
                if (nextEntry != null) path.Insert(path.IndexOf(entry) + 1, nextEntry);
            }
            // A line of one entry is returned empty, so the page shows no Awakening heading.
            return path.Count <= 1 ? new List<CodexEntry>() : path;
        }

        /// <summary>
        /// Uses the game's localized category label; when that is empty, falls back to Loc.Name of
        /// the raw category.
        /// </summary>
        private static string CategoryName(string category) => CodexCatalog.Localize("label/weapon/Category/" + category) is var name && name.Length > 0 ? name : Loc.Name(category);

        /// <summary>Skills the player is holding right now on a skull matching this entry (catalogue rows may repeat the
        /// same skull name), copy included: against the selected skull the in-game tooltip shows exactly its set.</summary>
        private static HashSet<string> HeldSkills(CodexEntry entry)
        {
            // Looks at both the current and the next skull. Clone suffixes are stripped so the
            // name maps to the same Codex id. Any failure, for example with no player, gives an
            // empty set.
            var held = new HashSet<string>();
            try
            {
                var inventory = Singleton<Service>.Instance?.levelManager?.player?.playerComponents?.inventory?.weapon;
                foreach (Weapon w in new[] { inventory?.current, inventory?.next })
                    if (w != null && w.currentSkills != null && CodexCatalog.GearId(Gear.Type.Weapon, w.name.Replace("(Clone)", "").Trim()) == entry.Id)
                        foreach (SkillInfo s in w.currentSkills) if (s != null) held.Add(s.key);
            }
            catch (Exception) { }
            return held;
        }

        private static string Skull(CodexEntry entry, EntryProgress p, int tier, StatSnapshot stats)
        {
            StringBuilder w = new StringBuilder();
            SkullInfo info = SkullOf(entry);
            var (effect, flavor) = CodexCatalog.GearTexts(entry);
            // The Type line is written only when a category is known.
            if (info.Category.Length > 0) w.Append("<b>" + Loc.T("Type") + ":</b> " + CategoryName(info.Category) + "\n\n");
            w.Append(effect);

            var path = AwakeningPath(entry);
            // The current level is bold and unlinked. Other levels go through Link, so unearned
            // ones read as dimmed ???.
            if (path.Count > 0) w.Append(Heading(Loc.T("Awakening"), "inscription:Heritage")).Append(string.Join("  >  ", path.Select(e => e.Id == entry.Id ? ("<b>" + e.Name + "</b>") : Link(e))));

            var b = GearDescriptions.AnalyzeReference(CodexCatalog.GearOf(entry));
            bool computed = stats != null;
            bool current = computed || RunStats;
            // Unlike the other pages, this passes the breakdown, so the skull's own base damage
            // range is used.
            if (stats == null) stats = Neutral(b);
            if (b != null)
            {
                // Fixed order: basic, jump, dash, passive. Parts with no text are dropped before
                // the Attacks heading is decided.
                var lines = new[]
                {
                    Full(() => GearDescriptions.Part(b, "Basic", Loc.T("Basic attack"), stats: stats)),
                    Full(() => GearDescriptions.Part(b, "Jump", Loc.T("Jump attack"), stats: stats)),
                    Full(() => GearDescriptions.Part(b, "Dash", Loc.T("Dash attack"), stats: stats)),
                    Full(() => GearDescriptions.Part(b, "Passive", Loc.T("Passive"), stats: stats))
                }.Where(t => t.Length > 0).ToList();
                if (lines.Count > 0) w.Append(Heading(Loc.T("Attacks"), "inscription:Arms")).Append(StatsNote(computed, current)).Append('\n').Append(string.Join("\n", lines));
            }

            if (info.Skills.Count > 0)
            {
                w.Append(Heading(Loc.T("Skills"), "inscription:Wisdom"));
                // Printed only when the skull can draw more skills than it has slots: 5 skills and
                // 2 slots reads "You get 2 of these at random."
                if (info.Skills.Count > info.SkillSlots) w.Append(Dim(Loc.F("You get {0} of these at random.", info.SkillSlots)) + "\n");
                // Pickup data only answers "seen"; the player's current skills answer "have it", and a skill this player has
                // won a run with stays revealed.
                var held = computed ? HeldSkills(entry) : new HashSet<string>();
                foreach (string key in info.Skills)
                {
                    // A skill is revealed by RevealAllMet, by being held, or by a recorded won run
                    // with it. Otherwise a ??? tile with an empty key takes its place.
                    if (!CodexTiers.RevealAllMet && !held.Contains(key) && !(p?.WonSkill(key) ?? false))
                    {
                        w.Append(PageBlocks.Tile("", "<b>???</b>\n" + Dim(Loc.T("Win a run with this skill to reveal it: beat a boss of chapter 5 or later while it is on one of your skulls."))));
                        continue;
                    }
                    string name = CodexCatalog.Localize("skill/" + key + "/name"), desc = CodexCatalog.Localize("skill/" + key + "/desc");
                    Section def = b?.Sections.FirstOrDefault(s => s.Kind == "Skill" && s.Key == key);
                    // Without a localized name, the key is humanized and passed to Loc.Name.
                    var t = new StringBuilder("<b>" + (name.Length > 0 ? name : Loc.Name(WeaponRefiner.Humanize(key))) + "</b>");
                    if (def != null && def.Cooldown > 0) t.Append("  ").Append(Dim(Loc.F("Cooldown: {0} s", Seconds(CooldownFor(def.Cooldown, "Skill", current)))));
                    if (desc.Length > 0) t.Append('\n').Append(desc);
                    // Damage lines are added only when a Skill section for this key has hits.
                    if (b != null && b.Sections.Any(s => s.Kind == "Skill" && s.Key == key && s.HasHits)) t.Append('\n').Append(Full(() => GearDescriptions.Part(b, "Skill", key: key, stats: stats)));
                    w.Append(PageBlocks.Tile("skillkey:" + key, t.ToString()));
                }
            }

            if (b != null)
            {
                // Swap, transformation and summon parts come after the skills, each only when it
                // has text.
                string swap = Full(() => GearDescriptions.Part(b, "Swap", stats: stats));
                if (swap.Length > 0) w.Append(Heading(Loc.T("Swap"), "inscription:Mutation")).Append(swap);
                string t = Full(() => GearDescriptions.TransformParts(b, stats));
                if (t.Length > 0) w.Append('\n').Append(t);
                string summon = Full(() => GearDescriptions.SummonParts(b, stats));
                if (summon.Length > 0) w.Append('\n').Append(summon);
            }
            w.Append(CoinText(entry));
            w.Append(Flavor(flavor, tier));
            w.Append(Counters(p, entry.Category));
            return w.ToString();
        }

        /// <summary>The catalogue's inscriptions: the player's own copy, which carries the exact steps and what the next one unlocks.</summary>
        public static Inscription InscriptionOf(string key)
        {
            // Returns null when there is no service, player or inscription set, or when the key is
            // not an Inscription.Key name.
            var inscriptions = Singleton<Service>.Instance?.levelManager?.player?.playerComponents?.inventory?.synergy?.inscriptions;
            return inscriptions != null && Enum.TryParse(key, out Inscription.Key k) ? inscriptions[k] : null;
        }

        private static string InscriptionPage(CodexEntry entry, EntryProgress p, int tier, StatSnapshot stats)
        {
            Inscription inscription = InscriptionOf(entry.Key);
            // Without the player's copy there are no step data, so the page is only this hint,
            // with no counters.
            if (inscription == null) return Dim(Loc.T("Open the Codex in the castle or during a run to read the steps."));
            bool computed = stats != null;
            bool current = computed || RunStats;
            if (stats == null) stats = Neutral();

            StringBuilder w = new StringBuilder();
            // Steps beyond the highest one the player reached stay behind a lock until the entry is learned.
            int shown = CodexTiers.RevealAllMet ? int.MaxValue : Math.Max(p != null ? p.MaxStep : 0, tier >= 2 ? int.MaxValue : 0);
            w.Append(Heading(Loc.T("Steps"), "inscription:" + entry.Key)).Append(StatsNote(computed, current)).Append('\n');
            // Starts at index 1 and stops before Count, so steps[0] is never printed. Each
            // steps[step] value is the bold head of that line.
            for (int step = 1; inscription.steps != null && step < inscription.steps.Count; step++)
            {
                string head = string.Format("<b>{0}</b>", inscription.steps[step]);
                if (step > shown)
                {
                    // A step's wording is read when the player takes it; a number still locked behind it would be fiction on the page.
                    w.Append("\n" + head + "  ").Append(Dim(Loc.T("Reach this step once to read it."))).Append('\n');
                    continue;
                }
                // A copy of the loop variable, so the lambdas below each capture their own step
                // number.
                int s = step;
                w.Append("\n" + head + "  " + DescriptionPatches.PlainText(() => inscription.GetDescription(s)));
                string text = Full(() => GearDescriptions.ForInscription(inscription, s, stats));
                if (text.Length > 0) w.Append(text);
                w.Append('\n');
            }
            // Shown only for inscriptions that can be tuned; its text opens at tier 3 or under
            // RevealAllMet.
            if (inscription.canBeSuperType)
            {
                w.Append(Heading(Loc.T("Tuned"), "inscription_full:" + entry.Key));
                if (tier >= 3 || CodexTiers.RevealAllMet)
                    w.Append(DescriptionPatches.PlainText(() => inscription.GetSuperDescription()))
                     .Append(Full(() => GearDescriptions.ForInscriptionSuper(inscription, stats)));
                else w.Append(Dim(Loc.T("Master it to read its tuned form.")));
            }

            if (Enum.TryParse(entry.Key, out Inscription.Key key))
            {
                // Items whose first or second keyword is this inscription, mapped to Codex
                // entries. Items without an entry are dropped, duplicates merged, and the rest
                // sorted by catalogue order.
                var items = (GameResources.GearResource.instance?.items ?? Enumerable.Empty<ItemReference>())
                    .Where(r => r != null && (r.prefabKeyword1 == key || r.prefabKeyword2 == key))
                    .Select(r => Entry(CodexCatalog.GearId(Gear.Type.Item, r.name))).Where(e => e != null).Distinct().OrderBy(e => e.Order).ToList();
                if (items.Count > 0)
                {
                    // "Found" counts items whose tier is above 0: 2 of 5 reads "(2 / 5 found)".
                    // Link below dims the ones not found.
                    int fromRuns = items.Count(e => CodexTiers.Tier(e.Category, CodexTracker.Page(e.Id), e.Id) > 0);
                    w.Append(Heading(Loc.F("Items with it ({0} / {1} found)", fromRuns, items.Count), "inscription:Artifact"));
                    w.Append(string.Join(", ", items.Select(Link)));
                }
            }
            w.Append(Counters(p, entry.Category));
            return w.ToString();
        }

        /// <summary>Dark abilities carry their own text engine (GetDescription with colour slots, curse line just below).</summary>
        private static string DarkAbility(CodexEntry entry, EntryProgress p, int tier)
        {
            // Without an upgrade reference the page is empty.
            UpgradeResource.Reference d = CodexCatalog.DarkOf(entry);
            if (d == null) return "";
            StringBuilder w = new StringBuilder();
            int level = 0;
            // A failing level lookup counts as level 0, so "yours" never shows.
            try { level = d.GetCurrentLevel(); } catch (Exception) { }
            string desc;
            // Colours are passed without their '#'. If the game text fails, the description is
            // read from the name key with "/name" replaced by "/desc".
            try { desc = d.GetDescription(level, LinkColor.TrimStart('#'), DimInk.TrimStart('#')); }
            catch (Exception) { desc = CodexCatalog.Localize(d.displayNameKey.Replace("/name", "/desc")); }
            w.Append(desc);
            // The Levels line appears only when there is more than one level, and the "yours" part
            // only for a level above 0.
            if (d.maxLevel > 1) w.Append("\n\n").Append(Dim(Loc.F("Levels: {0}", d.maxLevel) + (level > 0 ? "  ·  " + Loc.F("yours: {0}", level) : "")));
            if (d.type == UpgradeObject.Type.Cursed) w.Append("\n").Append("<color=" + LinkColor + ">" + UpgradeResource.Reference.curseText + "</color>");
            var b = GearDescriptions.AnalyzeUpgrade(d);
            if (b != null && b.Sections.Any(s => s.HasHits))
            {
                // This builder never receives caller stats, so the note always takes the RunStats
                // or neutral wording.
                bool current = RunStats;
                var stats = Neutral();
                w.Append(Heading(Loc.T("Damage"), "inscription:Arms")).Append(StatsNote(false, current));
                var passive = b.Sections.FirstOrDefault(s => s.Kind == "Passive" && s.HasHits);
                // The passive section is labelled "Always". Level sections below are labelled by
                // their key, and "(yours)" is added when the key equals the current level as text,
                // so level 2 matches key "2".
                if (passive != null) w.Append('\n').Append(Full(() => DescriptionFormatter.Section(passive, stats, Loc.T("Always"))));
                foreach (var section in b.Sections.Where(s => s.Kind == "Level" && s.HasHits))
                {
                    string label = Loc.F("Level {0}", section.Key);
                    if (level.ToString(CultureInfo.InvariantCulture) == section.Key) label += " " + Loc.T("(yours)");
                    w.Append('\n').Append(Full(() => DescriptionFormatter.Section(section, stats, label)));
                }
            }
            // Lists the first max(1, maxLevel) prices: with maxLevel 3 and four prices, only the
            // first three are shown, joined by " / ".
            if (d.prices != null && d.prices.Length > 0) w.Append(Heading(Loc.T("Price per level"), "inscription:Omen")).Append(string.Join(" / ", d.prices.Take(Math.Max(1, d.maxLevel))));
            // Flavor is read from the name key with "/name" replaced by "/flavor"; when that comes
            // back empty, Flavor adds no story line.
            string flavor = CodexCatalog.Localize(d.displayNameKey.Replace("/name", "/flavor"));
            w.Append(Flavor(flavor, tier));
            w.Append(Counters(p, entry.Category));
            return w.ToString();
        }
    }
}
