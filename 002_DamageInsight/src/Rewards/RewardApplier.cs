/*
 * Turns earned achievements into combat and economy rewards for the player: stat bonuses, a gold
 * multiplier, and damage factors against particular enemies. RewardCatalog builds one
 * AchievementReward per qualifying achievement from AchievementCatalog, and Sum folds a set of ids
 * into a RewardTotals. RewardApplier keeps those totals cached until AchievementStore.Version
 * changes. Tick, called with the current player, attaches a stat bundle and a gold multiplier
 * entry while the switches allow it, and detaches them otherwise. Per-hit damage factors come from
 * MultiplierAgainst, called by a delegate on the player's onGiveDamage list. RewardContext gathers
 * the data a rewards page reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Characters;
using static Characters.Stat;
using DamageInsight.Achievements;
using DamageInsight.Codex;
using DamageInsight.Daily;
using Data;
using UnityEngine;

namespace DamageInsight.Rewards
{
    public static class RewardApplier
    {
        /// <summary>
        /// The character that currently holds the delegate and the stat bundle. Tick compares it by
        /// reference to notice a player switch.
        /// </summary>
        static Character _player;
        /// <summary>
        /// The bundle attached to _player. Null means it is rebuilt from the totals on the next
        /// tick.
        /// </summary>
        static Characters.Stat.Values _values;
        static readonly DamageBonus Bonus = new();
        /// <summary>
        /// A private object whose identity keys this class's own entry in the gold multiplier
        /// collection, so the entry can be updated or removed on its own.
        /// </summary>
        static readonly object GoldKey = new();
        static bool _goldOn;
        /// <summary>
        /// Stored in unscaled time, so the half-second throttle in Tick keeps running while the
        /// game's timeScale is changed.
        /// </summary>
        static float _nextTick;
        /// <summary>
        /// Starts at -1 so the first read of Totals recomputes, unless the store's version is
        /// itself -1.
        /// </summary>
        static int _totalsVersion = -1;
        static RewardTotals _totals = new();
        /// <summary>
        /// The stat string that _values was built from. A different string on a later tick forces a
        /// rebuild.
        /// </summary>
        static string _valuesKey = "";

        // The damage bonus is applied by a delegate placed at the head of the player's list.
        public sealed class DamageBonus
        {
            /// <summary>
            /// Scales only damage.percentMultiplier and returns false on every path. Any exception
            /// is swallowed, so a failure here never breaks the hit itself.
            /// </summary>
            internal bool OnGiveDamage(ITarget target, ref Damage damage)
            {
                try
                {
                    if (!AchievementsOn) return false;
                    // Null targets and targets without a Character are skipped.
                    if (target?.character is not Character hit) return false;
                    var factor = MultiplierAgainst(hit);
                    if (factor != 1) damage.percentMultiplier *= factor;
                }
                catch (Exception)
                {
                }
                return false;
            }
        }

        /// <summary>
        /// Missing config entries count as off. Rewards also stay off during the daily slot and
        /// while the codex tracker is paused.
        /// </summary>
        public static bool On => (Plugin.RewardsEnabled?.Value ?? false) && !DailyRun.InDailySlot && !CodexTracker.Paused;
        public static bool AchievementsOn => On && (Plugin.RewardsAchievements?.Value ?? false);
        /// <summary>
        /// Recomputes only when AchievementStore.Version differs from the version last seen;
        /// otherwise the same RewardTotals instance is returned.
        /// </summary>
        public static RewardTotals Totals
        {
            get
            {
                if (_totalsVersion != AchievementStore.Version)
                {
                    _totalsVersion = AchievementStore.Version;
                    _totals = RewardCatalog.Sum(AchievementStore.All.Select(e => e.Id));
                }
                return _totals;
            }
        }

        /// <summary>
        /// When the player changes, the old player is cleaned up first: its bundle and gold entry
        /// are removed, then its delegate. Then the target-key cache is cleared and the delegate is
        /// added at index 0 of the new player's list. The delegate stays attached even while
        /// rewards are off, because it checks AchievementsOn on every hit.
        /// </summary>
        public static void Tick(Character player)
        {
            if (player != _player)
            {
                // Detach reads _player, so it has to run before _player is reassigned.
                Detach();
                if (_player != null) Safe(() => _player.onGiveDamage.Remove(Bonus.OnGiveDamage));
                _player = player;
                TargetKeys.Clear();
                if (player != null) player.onGiveDamage.Add(0, Bonus.OnGiveDamage);
            }
            // Runs at most once every 0.5 unscaled seconds; player-switch handling above is not
            // throttled.
            if (player == null || Time.unscaledTime < _nextTick) return;
            _nextTick = Time.unscaledTime + 0.5f;
            if (!AchievementsOn)
            {
                Detach();
                return;
            }
            var totals = Totals;
            // Lists every stat and amount in a fixed key order, so equal totals always give the
            // same string.
            var key = string.Join(",", totals.Stats.OrderBy(p => p.Key).Select(p => p.Key + "=" + p.Value));
            // Detaches only when a bundle exists and the totals changed. Detach also drops the
            // gold entry, which is re-added below if gold is still positive.
            if (_values != null && key != _valuesKey) Detach();
            _values ??= ValuesOf(totals);
            _valuesKey = key;
            // An empty bundle is never attached. The Contains check stops repeated ticks from
            // attaching it twice, and re-attaches it if it was removed elsewhere.
            if (_values.values.Length > 0 && !player.stat.Contains(_values))
            {
                player.stat.AttachValues(_values);
                player.stat.SetNeedUpdate();
            }
            // Gold points become a fraction. For example, three shop achievements give 3 points,
            // so 0.03 is stored under GoldKey.
            var gold = totals.Stat(RewardStat.Gold) / 100;
            if (gold > 0)
            {
                GameData.Currency.gold.multiplier.AddOrUpdate(GoldKey, gold);
                _goldOn = true;
            }
            else if (_goldOn)
            {
                // Removes the entry when gold falls back to zero after having been positive.
                GameData.Currency.gold.multiplier.Remove(GoldKey);
                _goldOn = false;
            }
        }

        /// <summary>
        /// Removes the bundle from the player if it is present and drops the gold entry. Failures
        /// are swallowed by Safe, and the flags are reset either way, so the next Tick starts
        /// clean.
        /// </summary>
        static void Detach()
        {
            if (_values != null && _player != null) Safe(() =>
            {
                if (_player.stat.Contains(_values))
                {
                    _player.stat.DetachValues(_values);
                    _player.stat.SetNeedUpdate();
                }
            });
            _values = null;
            if (_goldOn)
            {
                Safe(() => GameData.Currency.gold.multiplier.Remove(GoldKey));
                _goldOn = false;
            }
        }

        // Flat points are turned into the game's own percentage units.
        static Characters.Stat.Values ValuesOf(RewardTotals totals)
        {
            // Each nonzero stat becomes a PercentPoint value of points/100. For example, 7.5
            // points of physical attack become 0.075. Zero stats are left out, so all-zero totals
            // give an empty array, which Tick does not attach.
            var values = new List<Value>();
            void Point(RewardStat stat, Characters.Stat.Kind kind)
            {
                var points = totals.Stat(stat);
                if (points != 0) values.Add(new Value(Category.PercentPoint, kind, points / 100));
            }
            Point(RewardStat.PhysicalAttack, Characters.Stat.Kind.PhysicalAttackDamage);
            Point(RewardStat.MagicAttack, Characters.Stat.Kind.MagicAttackDamage);
            Point(RewardStat.AttackSpeed, Characters.Stat.Kind.AttackSpeed);
            Point(RewardStat.MovementSpeed, Characters.Stat.Kind.MovementSpeed);
            Point(RewardStat.CooldownSpeed, Characters.Stat.Kind.CooldownSpeed);
            Point(RewardStat.CriticalChance, Characters.Stat.Kind.CriticalChance);
            Point(RewardStat.CriticalDamage, Characters.Stat.Kind.CriticalDamage);
            Point(RewardStat.Healing, Characters.Stat.Kind.TakingHealAmount);
            var taken = totals.Stat(RewardStat.DamageTaken);
            // Damage taken is a Percent value of 1 + points/100, with a floor of 0.5. Three danger
            // achievements at -1 each give 0.97; the floor is reached at -50 points.
            if (taken != 0) values.Add(new Value(Category.Percent, Characters.Stat.Kind.TakingDamage, Math.Max(0.5, 1 + taken / 100)));
            return new Characters.Stat.Values(values.ToArray());
        }

        // Damage multiplier for one enemy: against a boss its personal reward, against an
        // adventurer the hunting reward, and while holding Little Bone the skull's reward.
        public static double MultiplierAgainst(Character target)
        {
            // Returns 1 at once when no target factors exist. Otherwise the boss, Dark Mirror
            // variant, adventurer and Little Bone factors multiply together. For example, a boss
            // beaten (1.03) and beaten untouched (1.10) gives 1.133 for that boss; holding Little
            // Bone with SkeletonKing earned raises it to about 1.246.
            var t = Totals;
            if (t.Targets.Count == 0) return 1;
            double factor = 1;
            // The key is empty for characters with no codex entry; then only the adventurer and
            // weapon factors can apply.
            var key = TargetKey(target);
            if (key.Length > 0)
            {
                factor *= t.Target(key);
                // The literal prefix here has to stay equal to RewardCatalog.DarkMirrorPrefix,
                // which Build uses to store these keys.
                if (CodexMode.DarkMirrorNow) factor *= t.Target("darkmirror:" + key);
            }
            if (target.type == Character.Type.Adventurer) factor *= t.Target(RewardCatalog.Adventurers);
            if (HoldingLittleBone()) factor *= t.Target(RewardCatalog.LittleBone);
            return factor;
        }

        /// <summary>
        /// Caches the key per Unity instance id. Empty keys are cached too, so non-boss targets are
        /// not looked up again.
        /// </summary>
        static string TargetKey(Character target)
        {
            var id = target.GetInstanceID();
            if (TargetKeys.TryGetValue(id, out var key)) return key;
            key = "";
            // The key is whatever BossPageOf returns for the first item of the target's codex
            // entry.
            if (CodexTracker.EntryOf(target) is { } entry) key = CodexCatalog.BossPageOf(entry.Item1);
            // Once the cache holds more than 500 entries, it is emptied before the next insert.
            if (TargetKeys.Count > 500) TargetKeys.Clear();
            TargetKeys[id] = key;
            return key;
        }

        // One weapon lookup per frame is enough.
        static readonly Dictionary<int, string> TargetKeys = new();
        /// <summary>
        /// Starts at -1 so the first call always looks up the weapon.
        /// </summary>
        static int _skullFrame = -1;
        static bool _littleBone;
        static bool HoldingLittleBone()
        {
            if (_skullFrame == Time.frameCount) return _littleBone;
            _skullFrame = Time.frameCount;
            var weapon = _player?.playerComponents?.inventory?.weapon?.current;
            // Strips "(Clone)" and whitespace, so an instantiated "Skul(Clone)" still matches. The
            // result is reused for the rest of the frame.
            return _littleBone = weapon != null && weapon.name.Replace("(Clone)", "").Trim() == "Skul";
        }

        /// <summary>
        /// Runs the action and discards any exception it throws.
        /// </summary>
        static void Safe(Action action)
        {
            try { action(); } catch (Exception) { }
        }
    }

    // One earned achievement and what it gives in combat.
    public sealed class AchievementReward
    {
        public string AchievementId = "";
        public string Group = "";
        /// <summary>
        /// Amounts are percentage points, which Sum adds per stat across achievements.
        /// </summary>
        public readonly List<(RewardStat, double)> Stats = new();
        /// <summary>
        /// An empty Target means no damage factor. Sum reads Target.Length, so it must not be null.
        /// </summary>
        public string Target = "";
        /// <summary>
        /// Sum multiplies this into the factor stored under Target.
        /// </summary>
        public double Multiplier = 1;
    }

    // What is active right now: percentage points per stat for the player, and damage factors
    // against enemies by key.
    public sealed class RewardTotals
    {
        /// <summary>
        /// Missing stats read as 0, and missing or null target keys read as 1, so absent entries
        /// are neutral.
        /// </summary>
        public readonly Dictionary<RewardStat, double> Stats = new();
        public readonly Dictionary<string, double> Targets = new();
        /// <summary>
        /// The number of distinct achievement ids that had a reward.
        /// </summary>
        public int Count;

        public double Stat(RewardStat stat) => Stats.TryGetValue(stat, out var v) ? v : 0;
        public double Target(string key) => key != null && Targets.TryGetValue(key, out var v) ? v : 1;
    }

    // The reward table: which achievement buys what. What an achievement gives follows its kind -
    // a bonus against a boss for beating it, a larger one for beating it untouched, a small bonus on each
    // Dark Mirror clear, and the group sets below for the specific achievements.
    public static class RewardCatalog
    {
        /// <summary>
        /// These key strings are matched by MultiplierAgainst and TargetText, so both must use the
        /// same values.
        /// </summary>
        public const string Adventurers = "adventurers";
        public const string LittleBone = "skull:Skul";
        public const string DarkMirrorPrefix = "darkmirror:";
        /// <summary>
        /// Factors rather than points: 1.03 is +3 % damage against that boss, and 1.10 is +10 % for
        /// a no-hit clear.
        /// </summary>
        public const double BossMultiplier = 1.03;
        public const double NoHitMultiplier = 1.10;

        /// <summary>
        /// Each row gives a group, the stats it raises, the points per stat, and the achievement
        /// ids it covers. Build uses the first row that contains an id. "special" and "skull"
        /// repeat with different stats, and danger's -1 lowers damage taken.
        /// </summary>
        static readonly (string Group, RewardStat[] Stats, double Amount, string[] Ids)[] StatGroups =
        {
            ("danger", new[] { RewardStat.DamageTaken }, -1, new[] { "TheLegendBegins", "Concentration", "NewBeginning" }),
            ("shops", new[] { RewardStat.Gold }, 1, new[] { "WhattoBuy", "BrainPoolOperation", "StockManagement", "SpecialGuest", "Allin" }),
            ("world", new[] { RewardStat.MovementSpeed }, 1, new[] { "GoHome", "DemonCastleRestoration", "DwarfChandelier", "Manners", "Chatterbox", "HallofGods", "ThePowerofScience", "TheWarBegins" }),
            ("dark", new[] { RewardStat.CooldownSpeed }, 1, new[] { "BestCondition", "TheCursedOne", "DarkAbility", "HateTheSinnerButLoveTheSin", "TerribleOmen", "CareerChoice", "WitchsHelp", "Darkheart", "BlessingOfSpiderGod" }),
            ("hidden", new[] { RewardStat.CriticalChance }, 1, new[] { "AnotherHarmonia", "HiddenExistence", "DarkTechTank", "BoneSpecialist" }),
            ("special", new[] { RewardStat.CriticalDamage }, 3, new[] { "ColdBlood" }),
            ("special", new[] { RewardStat.Healing }, 5, new[] { "RookieWelcome" }),
            ("skull", new[] { RewardStat.PhysicalAttack }, .5, new[] { "Skeleton_Shield", "EntSkul", "Ghoul", "Minotaurus", "AquaSkull", "Warrior", "Genie", "LivingArmor", "Berserker", "Predator", "Yaksha", "GraveDigger", "DavyJones", "GuanYu", "Hercules" }),
            ("skull", new[] { RewardStat.AttackSpeed }, .5, new[] { "Skeleton_Spear", "WereWolf", "Thief", "Clown", "GhostRider", "BombSkul", "RockStar", "Ninja", "Samurai", "Fighter", "StoneMonkey", "Prisoner", "KingArthur", "Dominator" }),
            ("skull", new[] { RewardStat.MagicAttack }, .5, new[] { "Skeleton_Sword", "Recruit", "Gargoyle", "Mummy", "GlacialSkull", "Alchemist", "Hunter", "DarkPaladin", "HighWarlock", "ArchLich", "GrimReaper", "Gambler", "Wizard", "Thor", "Spartan" }),
        };

        static Dictionary<string, AchievementReward> _byId;
        /// <summary>
        /// Built lazily on first access, then reused.
        /// </summary>
        static Dictionary<string, AchievementReward> ById => _byId ??= Build();

        public static IEnumerable<AchievementReward> All => ById.Values;
        /// <summary>
        /// Returns null for a null id or one that has no reward.
        /// </summary>
        public static AchievementReward For(string achievementId) =>
            achievementId != null && ById.TryGetValue(achievementId, out var r) ? r : null;

        /// <summary>
        /// Kinds are checked in a fixed order: boss kill, no-hit, Dark Mirror level, the two
        /// special ids, then StatGroups. Achievements that match none of these get no entry. A
        /// repeated id in the catalog overwrites the earlier entry.
        /// </summary>
        static Dictionary<string, AchievementReward> Build()
        {
            var map = new Dictionary<string, AchievementReward>();
            foreach (var info in AchievementCatalog.All)
            {
                AchievementReward reward = null;
                // One bonus against that boss for beating it.
                if (info.Kind == AchievementKind.Boss && info.Boss.Length > 0)
                    reward = new AchievementReward { Group = "boss", Target = info.Boss, Multiplier = BossMultiplier };
                else if (info.Kind == AchievementKind.NoHit && info.Boss.Length > 0)
                    reward = new AchievementReward
                    {
                        Group = "nohit", Multiplier = NoHitMultiplier,
                        Target = info.Id == "WorldsBest" ? DarkMirrorPrefix + info.Boss : info.Boss,
                    };
                else if (info.DarkMirrorLevel >= 0)
                {
                    // Each Dark Mirror level achievement adds 1 point each to physical and magic
                    // attack.
                    reward = new AchievementReward { Group = "darkmirror" };
                    reward.Stats.Add((RewardStat.PhysicalAttack, 1));
                    reward.Stats.Add((RewardStat.MagicAttack, 1));
                }
                else if (info.Id == "HeroSlayer")
                    reward = new AchievementReward { Group = "special", Target = RewardCatalog.Adventurers, Multiplier = 1.05 };
                else if (info.Id == "SkeletonKing")
                    reward = new AchievementReward { Group = "special", Target = RewardCatalog.LittleBone, Multiplier = RewardCatalog.NoHitMultiplier };
                else foreach (var (g, s, v, ids) in StatGroups)
                {
                    // Ordinal string equality on the achievement id.
                    if (System.Array.IndexOf(ids, info.Id) >= 0)
                    {
                        reward = new AchievementReward { Group = g };
                        foreach (var stat in s) reward.Stats.Add((stat, v));
                        break;
                    }
                }
                if (reward != null)
                {
                    reward.AchievementId = info.Id;
                    map[info.Id] = reward;
                }
            }
            return map;
        }

        public static RewardTotals Sum(IEnumerable<string> achievementIds)
        {
            var totals = new RewardTotals();
            // Duplicate ids are counted once, and ids with no reward are skipped.
            foreach (var id in achievementIds.Distinct())
            {
                var reward = For(id);
                if (reward == null) continue;
                totals.Count++;
                foreach (var (stat, amount) in reward.Stats) totals.Stats[stat] = totals.Stat(stat) + amount;
                // Target factors multiply, starting from the neutral 1, so two rewards on one key
                // give 1.03 × 1.10 = 1.133.
                if (reward.Target.Length > 0) totals.Targets[reward.Target] = totals.Target(reward.Target) * reward.Multiplier;
            }
            return totals;
        }

        /// <summary>
        /// Unknown group keys fall back to the raw key.
        /// </summary>
        public static string GroupName(string group) => group switch
        {
            "boss" => Lang.Loc.T("Bosses defeated"),
            "nohit" => Lang.Loc.T("Bosses without getting hit"),
            "darkmirror" => Lang.Loc.T("Dark Mirror levels"),
            "skull" => Lang.Loc.T("Legendary skulls"),
            "danger" => Lang.Loc.T("Danger"),
            "shops" => Lang.Loc.T("Shops"),
            "world" => Lang.Loc.T("The castle and the world"),
            "dark" => Lang.Loc.T("Dark abilities and inscriptions"),
            "hidden" => Lang.Loc.T("The hidden boss's trail"),
            "special" => Lang.Loc.T("Special"),
            _ => group,
        };
        /// <summary>
        /// The same ten keys that GroupName translates.
        /// </summary>
        public static readonly string[] Groups = { "boss", "nohit", "darkmirror", "skull", "danger", "shops", "world", "dark", "hidden", "special" };

        /// <summary>
        /// Shows the magnitude rounded to one decimal, using invariant culture and dropping a
        /// trailing ".0": -3 gives "3" and 0.5 gives "0.5". The sign comes from the text template.
        /// </summary>
        public static string Number(double percent) =>
            Math.Round(Math.Abs(percent), 1).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// DamageTaken has a fixed minus sign in its template, so the -1 from the danger group
        /// reads "Damage taken -1 %".
        /// </summary>
        public static string StatText(RewardStat stat, double percent)
        {
            var n = Number(percent);
            return stat switch
            {
                RewardStat.PhysicalAttack => Lang.Loc.F("Physical attack +{0} %", n),
                RewardStat.MagicAttack => Lang.Loc.F("Magic attack +{0} %", n),
                RewardStat.AttackSpeed => Lang.Loc.F("Attack speed +{0} %", n),
                RewardStat.MovementSpeed => Lang.Loc.F("Movement speed +{0} %", n),
                RewardStat.CooldownSpeed => Lang.Loc.F("Cooldown speed +{0} %", n),
                RewardStat.CriticalChance => Lang.Loc.F("Critical chance +{0} %", n),
                RewardStat.CriticalDamage => Lang.Loc.F("Critical damage +{0} %", n),
                RewardStat.DamageTaken => Lang.Loc.F("Damage taken -{0} %", n),
                RewardStat.Healing => Lang.Loc.F("Healing received +{0} %", n),
                RewardStat.Gold => Lang.Loc.F("Gold gained +{0} %", n),
                _ => stat.ToString(),
            };
        }
        public static string TargetText(string target, double multiplier, Func<string, string> bossName)
        {
            // Converts the factor to percent: (1.10 - 1) × 100 gives about 10.000000000000009,
            // which Number shows as "10".
            var n = Number((multiplier - 1) * 100);
            if (target == Adventurers) return Lang.Loc.F("Damage to adventurers +{0} %", n);
            if (target == LittleBone) return Lang.Loc.F("Damage while holding Little Bone +{0} %", n);
            // The prefix is stripped before the boss-name lookup, so the same name function serves
            // both forms.
            if (target.StartsWith(DarkMirrorPrefix, StringComparison.Ordinal))
                return Lang.Loc.F("Damage to {0} in the Dark Mirror +{1} %", bossName(target.Substring(DarkMirrorPrefix.Length)), n);
            return Lang.Loc.F("Damage to {0} +{1} %", bossName(target), n);
        }
        public static string Text(AchievementReward reward, Func<string, string> bossName)
        {
            // A pair of equal physical and magic amounts, as a Dark Mirror clear gives, is merged
            // into one phrase.
            if (reward.Stats.Count == 2 && reward.Stats.All(s => s.Item2 == reward.Stats[0].Item2)
                && reward.Stats.Any(s => s.Item1 == RewardStat.PhysicalAttack) && reward.Stats.Any(s => s.Item1 == RewardStat.MagicAttack))
                return Lang.Loc.F("Physical and magic attack +{0} %", Number(reward.Stats[0].Item2));
            var parts = reward.Stats.Select(s => StatText(s.Item1, s.Item2)).ToList();
            if (reward.Target.Length > 0) parts.Add(TargetText(reward.Target, reward.Multiplier, bossName));
            // Stat texts come first, then the target text. A reward with neither gives an empty
            // string.
            return string.Join(" · ", parts);
        }
    }

    // Everything the rewards page reads, with harmless defaults.
    public sealed class RewardContext
    {
        public Func<DamageInsight.Achievements.AchievementInfo, bool> Veiled = _ => false;
        /// <summary>
        /// Defaults to the identity function, so raw ids are shown until a real name lookup is set.
        /// </summary>
        public Func<string, string> Name = id => id;
        public Func<CoinKind, string> WhyNoSummon = _ => "";
        public string WhyNoActivation = "";
        public double QuestsPerRun;
        public int SummonLimit = 1;
        public int ActivationLimit = 2;
        public int AdventurerKills = 5;
        public int CoinsPerSummon = 3;
        public string Off = "";
        public List<string> OmenChoices = new();
        public List<(string Key, string Name)> ActivationChoices = new();
        public HashSet<string> Earned = new();
        public List<(string Id, string Name)> Enemies = new();
        /// <summary>
        /// By default every key gets the same step of 10.
        /// </summary>
        public Func<string, int> QuestStep = _ => 10;
        public int QuestDarkQuartz = 25;
        public int QuestGold = 50;
        public string Message = "";
        /// <summary>
        /// Empty by default, so every stat reads 0 and every target factor reads 1.
        /// </summary>
        public RewardTotals Totals = new();
    }
}
