/*
 * Builds the achievement list from an embedded JSON resource, adds "no hit" extras that Steam does
 * not know and a fixed set of daily-board achievements, and turns each entry into the text of its
 * Codex page. AchievementCatalog loads lazily the first time All, Daily or Get is used. It parses
 * the JSON into AchievementInfo objects, sorts them by the game's achievement enum, and tags each
 * one with its kind, level, goal, veil and boss link from static tables. AchievementInfo resolves
 * its name, description and tip for the current language, falling back to English, and extras
 * borrow their base achievement's texts. AchievementView pairs one entry with what the slot and
 * Steam report, and AchievementPages renders that view into a title, subtitle and sectioned page
 * text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using DamageInsight.Describe;
using DamageInsight.History;
using DamageInsight.Lang;

namespace DamageInsight.Achievements
{
    /// <summary>
    /// An achievement of the catalog (the embedded achievements.json, names and descriptions per language, the global percent),
    /// the extras that repeat one without getting hit, and the Daily board ones.
    /// </summary>
    public sealed class AchievementInfo
    {
        /// <summary>
        /// Matched against the names of Platforms.Achievement.Type to order the list and used as
        /// the key in the catalog's lookup. Daily entries get ids built from their kind and target.
        /// </summary>
        public string Id = "";

        /// <summary>false: not a Steam achievement (the game checks it like the others, but Steam has no such achievement).</summary>
        public bool OnSteam = true;
        /// <summary>The achievement this one repeats without getting hit; "" for the others.</summary>
        public string BaseId = "";

        /// <summary>The index in AchievementCatalog.DarkMirrorLevels; -1: not a per-level one.</summary>
        public int DarkMirrorLevel = -1;
        /// <summary>
        /// The global share read from the JSON "percent" field, or 0 when that field is absent. The
        /// page prefers a fresher value from the view when it has one.
        /// </summary>
        public double Percent;
        public AchievementKind Kind;

        /// <summary>What lifts the veil of a secret achievement. "" if there is none.</summary>
        public string LiftedBy = "";
        /// <summary>The config key of the boss that gives the achievement, so the page can link his page.</summary>
        public string Boss = "";
        /// <summary>
        /// The goal of a counting achievement, taken from the Targets table or a daily threshold.
        /// It is 0 for all other achievements.
        /// </summary>
        public int Target;
        /// <summary>
        /// Set by Load when the id appears in the Secrets table.
        /// </summary>
        public bool Secret;

        /// <summary>
        /// Texts keyed by language code, filled from the JSON "name" and "desc" objects. Extras and
        /// daily entries leave these empty.
        /// </summary>
        internal readonly Dictionary<string, string> Names = new Dictionary<string, string>();
        internal readonly Dictionary<string, string> Descriptions = new Dictionary<string, string>();

        /// <summary>
        /// Daily names come from a fixed switch, extras take the base achievement's name plus a
        /// suffix, and catalog entries look up their own texts.
        /// </summary>
        public string Name
        {
            get
            {
                if (Kind == AchievementKind.Daily) return DailyName;
                // Base is null when BaseId is not in the catalog; Text(null) then gives "", so the
                // name is only the suffix.
                if (!OnSteam) return Loc.F("{0} (no hit)", Text(Base?.Names));
                return Text(Names);
            }
        }

        public string Description
        {
            get
            {
                if (Kind == AchievementKind.Daily)
                {
                    // For example, a Target of 25 reads "Receive 25 thumbs up on your daily runs".
                    // Every entry whose Counts is not "likes" gets the streak wording.
                    if (Counts == "likes") return Loc.F("Receive {0} thumbs up on your daily runs", Target);
                    // Loc.P gets a singular and a plural form along with Target. The streak
                    // targets built by Load are 3, 7, 14 and 30.
                    return Loc.P("Play the daily run {0} day in a row", "Play the daily run {0} days in a row", Target);
                }
                if (!OnSteam) return Loc.F("{0} without getting hit", Text(Base?.Descriptions));
                return Text(Descriptions);
            }
        }

        private string DailyName
        {
            get
            {
                // These ids match the ones Load builds from kind and target, e.g. ("likes", 25)
                // gives "DailyLikes25". Any other id is shown as it stands.
                switch (Id)
                {
                    case "DailyLikes5": return Loc.T("First Fans");
                    case "DailyLikes10": return Loc.T("Crowd Pleaser");
                    case "DailyLikes25": return Loc.T("Fan Favourite");
                    case "DailyLikes50": return Loc.T("Star of the Board");
                    case "DailyLikes100": return Loc.T("Legend of the Board");
                    case "DailyStreak3": return Loc.T("Coming Back");
                    case "DailyStreak7": return Loc.T("A Week of Bones");
                    case "DailyStreak14": return Loc.T("Two Weeks Strong");
                    case "DailyStreak30": return Loc.T("Daily Devotion");
                    default: return Id;
                }
            }
        }

        /// <summary>
        /// Looked up through AchievementCatalog.Get on each access, which returns null for an id
        /// that is not in the catalog.
        /// </summary>
        private AchievementInfo Base => AchievementCatalog.Get(BaseId);

        private static string Text(Dictionary<string, string> texts)
        {
            if (texts == null) return "";
            // The current language's entry is used only when it is present and non-empty;
            // otherwise the English entry is used, and "" when neither exists. Example: with
            // Loc.Current "de", a "de" entry of "" and an "en" entry of "Slayer", the result is
            // "Slayer".
            return texts.TryGetValue(Loc.Current, out var t) && t.Length > 0 ? t : texts.TryGetValue("en", out var en) ? en : "";
        }

        /// <summary>
        /// The tip of the page: what counts. Only for the ones with one (empty: no box).
        /// </summary>
        public string Tip
        {
            get
            {
                // Kind is checked first, then the mirror level, then the id. A NoHit or Daily
                // entry therefore never reaches the per-id switch below.
                if (Kind == AchievementKind.NoHit) return Loc.T("Only the fight counts: hits before the boss's map don't matter, every phase of the fight does. A hit counts when it takes at least 1 health; a hit your shield takes completely, or one you dodge, doesn't.");
                if (Kind == AchievementKind.Daily)
                    return Counts == "likes"
                        ? Loc.T("Other players give thumbs up to your runs on the daily board (Codex, Daily); your own don't count.")
                        : Loc.T("Days in a row with a daily run on the board. Your longest streak counts, also one from before 0.14.");
                // DarkMirrorLevel is 0 or higher only for ids listed in DarkMirrorLevels.
                if (DarkMirrorLevel >= 0) return Loc.T("Each level counts on its own: destroy the Dark Mirror at exactly this level (a higher level doesn't give the lower ones).");
                switch (Id)
                {
                    case "SkeletonKing": return Loc.T("Little Bone (the skull you start with) must be the skull you hold the moment the First Hero falls. Swapping to it right before the last hit is enough.");
                    case "ColdBlood": return Loc.T("Free none of the NPCs caged on the stages in that run, then defeat the First Hero.");
                    case "Concentration": return Loc.T("Your last health has to go to a trap (spikes, saws, ...), not to an enemy.");
                    case "HeroSlayer": return Loc.T("Counts every adventurer you defeated in this save, over all runs.");
                    case "Darkheart": return Loc.T("Counts all the Dark Quartz Hearts you ever earned in this save; spending them doesn't lower the count.");
                    case "BoneSpecialist": return Loc.T("Counts every fragment you took in this save, over all runs.");
                    case "WitchsHelp": return Loc.T("Counts the different inscriptions you modified in this save, over all runs.");
                    default: return "";
                }
            }
        }

        /// <summary>
        /// Load sets this to the index after sorting. Daily entries continue the numbering after
        /// the last catalog entry.
        /// </summary>
        public int Order; // the catalog order
        /// <summary>
        /// Holds "likes" or "streak" for daily entries and stays "" for the others; Description and
        /// Tip branch on it.
        /// </summary>
        public string Counts = "";
        /// <summary>
        /// The icon name of a daily entry, "thumb" or "hourglass"; Load never sets it for catalog
        /// entries.
        /// </summary>
        public string Pixel = "";
    }

    /// <summary>
    /// The achievements: the catalog of the mod (the embedded achievements.json), the extras and the Daily board ones.
    /// </summary>
    public static class AchievementCatalog
    {
        /// <summary>The extra achievements (not on Steam) and the one each repeats.</summary>
        private static readonly (string Id, string BaseId)[] Extras =
        {
            ("TruePeace_2", "TruePeace"), // the Boss achievement without getting hit in the fight
            ("TrueSalvation_2", "TrueSalvation"),
        };

        /// <summary>The Boss achievements.</summary>
        private static readonly string[] Bosses = { "SavedElderEnt", "TheendofGoldManeKnights", "FakeGoddessGone", "LeoniasFall", "FirstHeroLastBattle", "TruePeace", "TrueSalvation" };

        /// <summary>The No-Hit achievements: the fights won without taking a hit.</summary>
        private static readonly string[] NoHits = { "SavedElderEnt_2", "TheendofGoldManeKnights_2", "FakeGoddessGone_2", "LeoniasFall_2", "FirstHeroLastBattle_2", "WorldsBest", "TruePeace_2", "TrueSalvation_2" };

        /// <summary>The Dark Mirror ones given at one level each, in the order of their level.</summary>
        public static readonly string[] DarkMirrorLevels = { "BrokenWorld", "DifficultAdventure", "CourageousAct", "ResultOfEffort", "SelfConfidence", "PatienceAndPerseverance", "ChallengeSpirit", "AmazingStep", "PhenomenalSuccess", "GreatAchievement", "ImpossibleIsNothing" };

        /// <summary>The other Dark Mirror achievements.</summary>
        private static readonly string[] DarkMirror =
        {
            "AnotherHarmonia", "NewBeginning", "BestCondition", "TheCursedOne", "HateTheSinnerButLoveTheSin",
            "Darkheart", "TerribleOmen", "SpecialGuest", "Allin", "CareerChoice", "BlessingOfSpiderGod",
            "DarkAbility", "TheWarBegins", "ThePowerofScience", "WitchsHelp", "HiddenExistence", "DarkTechTank", "BoneSpecialist",
        };

        /// <summary>The goals of the achievements that count up.</summary>
        private static readonly Dictionary<string, int> Targets = new Dictionary<string, int>
        {
            { "HeroSlayer", 100 }, { "Darkheart", 100 }, { "BoneSpecialist", 3 }, { "WitchsHelp", 5 },
        };

        /// <summary>
        /// The secret achievements, each with the config key of what lifts its veil.
        /// </summary>
        private static readonly Dictionary<string, string> Secrets = new Dictionary<string, string>
        {
            { "FirstHeroLastBattle", "enemy:FirstHero1" }, { "FirstHeroLastBattle_2", "enemy:FirstHero1" },
            { "SkeletonKing", "enemy:FirstHero1" },
            { "ColdBlood", "enemy:FirstHero1" },
            { "WorldsBest", "enemy:FirstHero1" },
            { "TheWarBegins", "enemy:Alexander1" },
            { "TruePeace", "enemy:Alexander1" },
            { "TruePeace_2", "enemy:Alexander1" },
            { "TrueSalvation", "enemy:DarkSkul1" },
            { "TrueSalvation_2", "enemy:DarkSkul1" },
            { "DarkTechTank", "enemy:DarkSkul1" },
            { "HiddenExistence", "enemy:DarkSkul1" },
            { "BoneSpecialist", "enemy:DarkSkul1" },
        };

        /// <summary>
        /// The config key of the boss that gives each achievement, so its page can link the boss's page.
        /// </summary>
        private static readonly Dictionary<string, string> BossPages = new Dictionary<string, string>
        {
            { "SavedElderEnt", "enemy:Yggdrasil" }, { "SavedElderEnt_2", "enemy:Yggdrasil" }, { "TheendofGoldManeKnights", "enemy:LeianaShortHair" }, { "TheendofGoldManeKnights_2", "enemy:LeianaShortHair" },
            { "FakeGoddessGone", "enemy:Chimera" }, { "FakeGoddessGone_2", "enemy:Chimera" }, { "LeoniasFall", "enemy:Pope" }, { "LeoniasFall_2", "enemy:Pope" },
            { "FirstHeroLastBattle", "enemy:FirstHero1" }, { "FirstHeroLastBattle_2", "enemy:FirstHero1" },
            { "SkeletonKing", "enemy:FirstHero1" }, { "ColdBlood", "enemy:FirstHero1" }, { "WorldsBest", "enemy:FirstHero1" },
            { "TruePeace", "enemy:Alexander1" }, { "TruePeace_2", "enemy:Alexander1" }, { "TrueSalvation", "enemy:DarkSkul1" }, { "TrueSalvation_2", "enemy:DarkSkul1" },
        };

        /// <summary>
        /// The first access to All, Daily or Get parses the embedded JSON. Later calls return the
        /// same lists until Load runs again.
        /// </summary>
        public static IReadOnlyList<AchievementInfo> All
        {
            get
            {
                if (_all == null) Load(ReadEmbedded());
                return _all;
            }
        }

        public static IReadOnlyList<AchievementInfo> Daily
        {
            get
            {
                // Checking _all is enough here because Load assigns _daily right after _all.
                if (_all == null) Load(ReadEmbedded());
                return _daily;
            }
        }

        /// <summary>
        /// Extras are built with OnSteam false, and daily entries are not part of All, so only the
        /// JSON entries are counted.
        /// </summary>
        public static int SteamCount => All.Count(a => a.OnSteam);

        public static AchievementInfo Get(string id)
        {
            if (_all == null) Load(ReadEmbedded());
            // A null id returns null without touching the dictionary.
            return id != null && _byId.TryGetValue(id, out var info) ? info : null;
        }

        /// <summary>
        /// These three caches are set only by Load; _all being null means nothing has been loaded
        /// yet.
        /// </summary>
        private static List<AchievementInfo> _all;
        private static Dictionary<string, AchievementInfo> _byId;
        private static List<AchievementInfo> _daily;

        private static string ReadEmbedded()
        {
            // When the resource is missing, an empty achievements array is parsed instead, so the
            // catalog holds only the daily entries.
            using (var input = Assembly.GetExecutingAssembly().GetManifestResourceStream("DamageInsight.Achievements.achievements.json"))
            {
                if (input == null) return "{\"achievements\":[]}";
                using (var reader = new StreamReader(input, System.Text.Encoding.UTF8)) return reader.ReadToEnd();
            }
        }

        /// <summary>Builds the catalog from its JSON text (ordered by the game's achievement types).</summary>
        internal static void Load(string json)
        {
            // Each call rebuilds and replaces all three caches from the given text.
            var all = new List<AchievementInfo>();
            foreach (var n in GearDoc.ParseNode(json).List("achievements"))
            {
                // A missing id becomes "" and a missing percent becomes 0.
                var info = new AchievementInfo { Id = n.Str("id") ?? "", Percent = n.Num("percent", 0) };
                Fill(info.Names, n.Raw("name"));
                Fill(info.Descriptions, n.Raw("desc"));
                all.Add(info);
                // Each extra is inserted right after its base. For example, reading "TruePeace"
                // also adds "TruePeace_2" with BaseId "TruePeace", OnSteam false and no texts of
                // its own.
                foreach (var (extra, baseId) in Extras.Where(e => e.BaseId == info.Id))
                    all.Add(new AchievementInfo { Id = extra, BaseId = baseId, OnSteam = false });
            }
            // OrderBy is a stable sort, so ids that are not enum names all get int.MaxValue and
            // move to the end in the order they had.
            all = all.OrderBy(a => Enum.TryParse<Platforms.Achievement.Type>(a.Id, out var t) ? (int)t : int.MaxValue).ToList();
            for (var order = 0; order < all.Count; order++)
            {
                var a = all[order];
                a.Order = order;
                // The lists are tried in this order and the first match wins: NoHit, then Boss,
                // then DarkMirror (either list), then Skull, else Other.
                a.Kind = NoHits.Contains(a.Id) ? AchievementKind.NoHit : Bosses.Contains(a.Id) ? AchievementKind.Boss
                       : DarkMirror.Contains(a.Id) || DarkMirrorLevels.Contains(a.Id) ? AchievementKind.DarkMirror : IsSkull(a) ? AchievementKind.Skull : AchievementKind.Other;
                // Array.IndexOf returns -1 for ids not in the level list, which is the "not a
                // per-level one" value.
                a.DarkMirrorLevel = Array.IndexOf(DarkMirrorLevels, a.Id);
                a.Target = Targets.TryGetValue(a.Id, out var t) ? t : 0;
                // lifted is null when the id is not secret, hence the ?? "" on the next line.
                a.Secret = Secrets.TryGetValue(a.Id, out var lifted);
                a.LiftedBy = lifted ?? "";
                a.Boss = BossPages.TryGetValue(a.Id, out var boss) ? boss : "";
            }
            _all = all;
            _daily = new List<AchievementInfo>();
            // Each tuple holds what is counted, the threshold and the icon name, in the order the
            // daily entries are listed.
            var kinds = new[]
            {
                ("likes", 5, "thumb"), ("likes", 10, "thumb"), ("likes", 25, "thumb"), ("likes", 50, "thumb"), ("likes", 100, "thumb"),
                ("streak", 3, "hourglass"), ("streak", 7, "hourglass"), ("streak", 14, "hourglass"), ("streak", 30, "hourglass"),
            };
            // Order continues after the catalog: with 60 catalog entries, the daily ones get
            // orders 60 to 68.
            foreach (var (kind, target, pixel) in kinds)
                _daily.Add(new AchievementInfo
                {
                    Id = (kind == "likes" ? "DailyLikes" : "DailyStreak") + target,
                    OnSteam = false, Kind = AchievementKind.Daily, Counts = kind, Target = target, Pixel = pixel,
                    Order = all.Count + _daily.Count
                });
            // ToDictionary throws ArgumentException when two entries share an Id, for example two
            // JSON entries without an id, since both become "".
            _byId = _all.Concat(_daily).ToDictionary(a => a.Id);
        }

        private static void Fill(Dictionary<string, string> into, object raw)
        {
            // A raw value that is not a dictionary, such as a missing field, leaves the texts
            // empty. Values that are not strings are skipped.
            if (raw is Dictionary<string, object> texts)
                foreach (var kv in texts)
                    if (kv.Value is string s) into[kv.Key] = s;
        }

        /// <summary>
        /// The achievement whose id is part of the skull's name (case-insensitive). Null when there is none.
        /// </summary>
        public static AchievementInfo ForSkull(string skullName)
        {
            // A null or empty name returns null.
            if (string.IsNullOrEmpty(skullName)) return null;
            // The first match in catalog order wins, and it is a substring test: a skull name
            // "MySkeletonKingSkull" matches the id "SkeletonKing". Daily entries are not in All,
            // so they never match.
            return All.FirstOrDefault(a => skullName.IndexOf(a.Id, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// An entry counts as a skull one when its English description starts with "Acquire "
        /// (case-sensitive) and its id is not in NotSkulls.
        /// </summary>
        private static bool IsSkull(AchievementInfo info) => !NotSkulls.Contains(info.Id)
            && info.Descriptions.TryGetValue("en", out var text) && text.StartsWith("Acquire ", StringComparison.Ordinal);
        private static readonly string[] NotSkulls = { "HallofGods" };
    }

    /// <summary>
    /// One line of the achievements page's data: a catalog achievement with what this slot and the Steam account say about it.
    /// </summary>
    public sealed class AchievementView
    {
        public AchievementInfo Info;
        public EarnedAchievement Earned;          // null when not earned in this slot
        /// <summary>
        /// When false, the page shows only the hidden-achievement texts and TileText asks the
        /// player to hold the button.
        /// </summary>
        public bool Unveiled = true;
        public string SkullPage = "";             // the skull's page, to link it
        public string SkullName = "";
        public string BossName = "";              // the boss's name, to link his page
        public string RunDate = "";               // the date of the earning run, to link the run
        public bool? OnSteamAccount;              // null: Steam didn't answer (e.g. offline)
        public DateTime? SteamAt;
        public double? Percent;                   // the fresh global percent, else Info.Percent
        public (int Shown, int Goal)? Progress;   // how far a progress one is in this save
        /// <summary>
        /// When false, a daily page adds the hint to turn daily runs on.
        /// </summary>
        public bool DailyEnabled = true;
        /// <summary>
        /// An empty Reward leaves out the reward section. A non-empty RewardOff replaces the
        /// default dim line below the reward.
        /// </summary>
        public string Reward = "";
        public string RewardOff = "";
    }

    /// <summary>
    /// The Achievements category's texts: tile titles, page texts, subtitles, count line.
    /// </summary>
    public static class AchievementPages
    {
        public const string Prefix = "ach:";

        public static string IdOf(AchievementInfo info) => Prefix + info.Id;
        /// <summary>
        /// Reverses IdOf: "ach:SkeletonKing" gives Get("SkeletonKing"). A null id or one with
        /// another prefix gives null.
        /// </summary>
        public static AchievementInfo InfoOf(string pageId) => pageId != null && pageId.StartsWith(Prefix, StringComparison.Ordinal) ? AchievementCatalog.Get(pageId.Substring(Prefix.Length)) : null;

        public static string Title(AchievementView v) => v.Unveiled ? v.Info.Name : Loc.T("Hidden achievement");

        public static string TileText(AchievementView v) => v.Unveiled ? v.Info.Description : Loc.T("Hold the mouse button on it to reveal it.");

        public static string Subtitle(AchievementView v)
        {
            var earned = v.Earned;
            // Daily entries ignore the veil and show only earned or not.
            if (v.Info.Kind == AchievementKind.Daily) return earned != null ? Loc.F("Earned on {0}", Day(earned.At)) : Loc.T("Not earned yet");
            if (earned == null) return v.Unveiled ? Loc.T("Not earned in this slot yet") : Loc.T("Hidden achievement");
            // An entry proven by the save has no date to show, so no date appears.
            return earned.How == EarnedHow.Save ? Loc.T("Earned in this slot (before 0.14)") : Loc.F("Earned in this slot on {0}", Day(earned.At));
        }

        public static string Text(AchievementView v)
        {
            var sb = new System.Text.StringBuilder();
            var info = v.Info;

            // A veiled page returns early without the description, tip or progress, so it reveals
            // nothing.
            if (!v.Unveiled)
            {
                sb.Append(Codex.PageBlocks.Section(Loc.T("Hidden achievement"), "pix:trophy"));
                sb.Append(Loc.T("It gives part of the story away. Hold the mouse button on it (on its tile or on the picture above) for 4 seconds to reveal it. It also shows by itself once you meet what it is about, or when you earn it.")).Append('\n');
                sb.Append(Dim(Loc.T("You can turn the veils off on the settings page (Codex: Veil secret achievements)."))).Append('\n');
                return sb.ToString();
            }

            sb.Append(Codex.PageBlocks.Section(Loc.T("How to earn it"), "pix:flag"));
            sb.Append(info.Description).Append('\n');
            // The boss line needs both the config key and a resolved name; if either is empty, no
            // line is written.
            if (info.Boss.Length > 0 && v.BossName.Length > 0)
                sb.Append(Loc.F("Boss: {0}", Codex.CodexPages.LinkTo(info.Boss, v.BossName))).Append('\n');
            if (v.SkullPage.Length > 0)
                sb.Append(Loc.F("Skull: {0}", Codex.CodexPages.LinkTo(v.SkullPage, v.SkullName))).Append('\n');
            if (v.Progress.HasValue)
            {
                var (shown, goal) = v.Progress.Value;
                // The bar's fill is shown divided by goal: 37 of 100 gives 0.37. A goal of 0 gives
                // 0 instead of dividing.
                sb.Append(Codex.PageBlocks.Bar(Loc.T("Progress in this save"), RunPages.N(shown) + " / " + RunPages.N(goal), goal > 0 ? (double)shown / goal : 0));
            }
            var tip = info.Tip;
            if (tip.Length > 0)
            {
                sb.Append(Codex.PageBlocks.Section(Loc.T("Tip"), "pix:star"));
                sb.Append(tip).Append('\n');
            }
            if (v.Reward.Length > 0)
            {
                sb.Append(Codex.PageBlocks.Section(Loc.T("Reward"), "pix:chest"));
                sb.Append(v.Reward).Append('\n');
                // The dim line uses RewardOff first, then a text that depends on whether the slot
                // has earned it.
                sb.Append(Dim(v.RewardOff.Length > 0 ? v.RewardOff : v.Earned != null ? Loc.T("Earned: it counts in every run of this slot.") : Loc.T("Earn it in this slot and it counts in every run."))).Append('\n');
            }
            // Daily pages end after this section and skip the slot and Steam sections.
            if (info.Kind == AchievementKind.Daily)
            {
                sb.Append(Codex.PageBlocks.Section(Loc.T("Daily runs"), "pix:thumb"));
                sb.Append(v.Earned == null ? Loc.T("Not earned yet.") : Loc.F("Earned on {0}.", Day(v.Earned.At))).Append('\n');
                if (!v.DailyEnabled) sb.Append(Loc.T("Turn on Daily runs (online) on the settings page to earn it.")).Append('\n');
                sb.Append(Dim(Loc.T("SkulInsight's own achievement for daily runs: it belongs to your daily player, the same in every save slot, and is not on Steam."))).Append('\n');
                return sb.ToString();
            }
            sb.Append(Codex.PageBlocks.Section(Loc.T("This slot"), "pix:crown"));
            sb.Append(Earned(v)).Append('\n');
            sb.Append(Codex.PageBlocks.Section("Steam", "pix:heart"));
            if (!info.OnSteam)
                sb.Append(Loc.T("Not a Steam achievement: the game checks it like the others, but Steam has no such achievement. SkulInsight keeps it for each slot.")).Append('\n');
            else
            {
                // There are three states: true shows the unlock date when known, false shows not
                // yet, and null means Steam gave no answer.
                sb.Append(v.OnSteamAccount == true ? v.SteamAt != null ? Loc.F("Your Steam account has it (since {0}).", Day(v.SteamAt.Value)) : Loc.T("Your Steam account has it.")
                    : v.OnSteamAccount == false ? Loc.T("Your Steam account doesn't have it yet.")
                    : Loc.T("Steam didn't answer (offline?).")).Append('\n');
                // The view's percent wins over the catalog one and is formatted invariantly with
                // one decimal: 12.36 gives "12.4".
                sb.Append(Dim(Loc.F("{0} % of all players have it.", (v.Percent ?? info.Percent).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)))).Append('\n');
            }
            return sb.ToString();
        }

        private static string Earned(AchievementView v)
        {
            var earned = v.Earned;
            if (earned == null) return Loc.T("Not earned in this slot yet. Every save slot earns its achievements on its own, also the ones your Steam account has.");
            switch (earned.How)
            {
                case EarnedHow.Save: return Loc.T("Proven by this slot's save: it was earned before SkulInsight kept achievements (0.14).");
                case EarnedHow.Steam: return Loc.F("Taken over from your Steam account (earned there on {0}).", Day(earned.At));
                // The run link needs both a run id and a resolved run date; otherwise only the
                // date is shown.
                default: return earned.Run.Length > 0 && v.RunDate.Length > 0 ? Loc.F("Earned on {0}, in the run of {1}.", Day(earned.At), Codex.CodexPages.LinkTo("run:" + earned.Run, v.RunDate)) : Loc.F("Earned on {0}.", Day(earned.At));
            }
        }

        /// <summary>The count line: this slot's and, when known, the Steam account's.</summary>
        public static string Count(int earned, int total, int steam, int steamTotal) => steam >= 0 ? Loc.F("{0} / {1} in this slot · Steam {2} / {3}", earned, total, steam, steamTotal) : Loc.F("{0} / {1} in this slot", earned, total);

        /// <summary>
        /// Converts the stored UTC time to local time before RunPages formats it.
        /// </summary>
        private static string Day(DateTime utc) => RunPages.Date(utc.ToLocalTime());
        /// <summary>
        /// Wraps the text in a rich-text color tag to dim it.
        /// </summary>
        private static string Dim(string text) => "<color=#8A7058>" + text + "</color>";
    }
}
