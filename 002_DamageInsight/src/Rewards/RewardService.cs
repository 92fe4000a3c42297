using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DamageInsight.Codex;
using DamageInsight.History;
using DamageInsight.Lang;
using UnityEngine;

namespace DamageInsight.Rewards {
    /// <summary>Optional, off by default: coins for destroying a legendary skull or item and for
    /// killing adventurers, spent to summon gear; quests, an enemy's kills paid back as dark
    /// quartz and gold; and inscription activations for maxed inscriptions.</summary>
    public static class RewardService {
        /// <summary>
        /// Compared with unscaled time, so the half-second rhythm continues while the game's time
        /// scale is changed.
        /// </summary>
        static float _nextTick;
        static Characters.Gear.Synergy.Synergy _synergy;
        /// <summary>
        /// The synergy object and run key that Added belongs to. A change in either means the
        /// additions are rebuilt.
        /// </summary>
        static string _synergyRun = "";
        // Raised by rewards (bonusCount) and remembered per inscription, so leaving the run takes
        // off exactly what was added.
        static readonly Dictionary<Characters.Gear.Synergy.Inscriptions.Inscription.Key, int>
            Added = new Dictionary<Characters.Gear.Synergy.Inscriptions.Inscription.Key, int>();

        static void Raise(Characters.Gear.Synergy.Synergy synergy, Characters.Gear.Synergy.Inscriptions.Inscription.Key key) {
            synergy.inscriptions[key].bonusCount++;
            // Only raises on the tracked synergy are remembered for removal, so callers set
            // _synergy before raising.
            if (ReferenceEquals(synergy, _synergy)) Added[key] = Added.TryGetValue(key, out int n) ? n + 1 : 1;
        }

        /// <summary>
        /// A setting that is not bound yet counts as off.
        /// </summary>
        static bool CoinsOn => RewardApplier.On && (Plugin.RewardsCoins?.Value ?? false);
        static bool QuestsOn => RewardApplier.On && (Plugin.RewardsQuests?.Value ?? false);
        static bool ActivationsOn => RewardApplier.On && (Plugin.RewardsActivations?.Value ?? false);
        static int SummonLimit => Plugin.RewardsSummonsPerRun?.Value ?? 1;

        /// <summary>Coins one summon costs for this kind, read off the settings.</summary>
        public static int CoinCost(CoinKind kind) =>
            RewardRules.CoinCost(kind, Plugin.RewardsCoinsPerSummon?.Value ?? 3);
        static int ActivationLimit => Plugin.RewardsActivationsPerRun?.Value ?? 2;
        /// <summary>Developer mode is off: always false.</summary>
        static bool Developer => false;

        // ---- the run ----------------------------------------------------------------

        static Characters.Character Player => Services.Service.Instance?.levelManager?.player;

        /// <summary>The run's key, "seed:" and the save's random seed. Outside a run chapter
        /// there is no run, so nothing is raised or paid then: "".</summary>
        public static string RunNow {
            get {
                var chapter = Services.Service.Instance?.levelManager?.currentChapter;
                if (chapter == null || Player == null) return "";
                if (!IsRunChapter(chapter.type)) return "";
                return "seed:" + Data.GameData.Save.instance.randomSeed;
            }
        }

        /// <summary>The chapter types where a run can take place (see Level.Chapter.Type).</summary>
        static bool IsRunChapter(Level.Chapter.Type type) =>
            (type >= Level.Chapter.Type.Chapter1 && type <= Level.Chapter.Type.Chapter5)
            || (type >= Level.Chapter.Type.HardmodeChapter1 && type <= Level.Chapter.Type.HardmodeTrueEnding);

        /// <summary>Every half second: follows the run and the inventory's synergy, puts this run's
        /// activations back on a new one, and notes the inscriptions that reach their top step.</summary>
        public static void Tick(Characters.Character player) {
            // Checked before RunNow, so the level lookups run at most twice a second.
            if (player == null || Time.unscaledTime < _nextTick
                || !RewardApplier.On) return;
            // Set before the run checks, so ticks outside a run are throttled too.
            _nextTick = Time.unscaledTime + 0.5f;
            string run = RunNow;
            if (run.Length == 0) return;
            RewardStore.BeginRun(run);
            var synergy = player.playerComponents?.inventory?.synergy;
            if (synergy == null) return;
            // A new inventory object or a new run key both rebuild the raises.
            if (!ReferenceEquals(synergy, _synergy) || _synergyRun != run) {
                // Leaving another inventory or run: what this run raised comes off first
                bool changed = false;
                // Raises come off only when the same synergy enters a new run. A replaced synergy
                // is no longer the inventory's, so its counts are left as they are.
                if (ReferenceEquals(synergy, _synergy))
                    foreach (var kv in Added) {
                        // Floored at zero in case the game lowered the count meanwhile.
                        synergy.inscriptions[kv.Key].bonusCount = Math.Max(0,
                            synergy.inscriptions[kv.Key].bonusCount - kv.Value);
                        changed = true;
                    }
                _synergy = synergy;
                _synergyRun = run;
                // Cleared before re-raising, so Added holds exactly this run's activations on this
                // synergy.
                Added.Clear();
                foreach (var name in RewardStore.ActivatedThisRun)
                    if (Enum.TryParse(name, out Characters.Gear.Synergy.Inscriptions.Inscription.Key key)) {
                        Raise(synergy, key);
                        changed = true;
                    }
                // UpdateSynergy runs only when a count moved.
                if (changed) {
                    player.playerComponents.inventory.UpdateSynergy();
                    Plugin.Log.LogInfo("Rewards: inscription activations of this run on this inventory: "
                        + string.Join(", ", RewardStore.ActivatedThisRun));
                }
            }

            // Maxed: noted once and named; the activation is paid when the run ends.
            if (!ActivationsOn) return;
            for (int i = 0; i < synergy.inscriptions.Count; i++) {
                var inscription = synergy.inscriptions.Array[i];
                // Only inscriptions at their top step and carried by at least one item are noted.
                if (inscription == null || !inscription.isMaxStep || inscription.count <= 0) continue;
                string id = synergy.inscriptions.Keys[i].ToString();
                // An inscription already activated this run is never noted. NoteMaxed is reached
                // only otherwise, and a false return skips the text, so it shows once.
                if (RewardStore.ActivatedThisRun.Contains(id) || !RewardStore.NoteMaxed(id)) continue;
                Float(Loc.F("{0} completed: an inscription activation when this run ends!",
                    InscriptionName(synergy.inscriptions.Keys[i])), "#C9A2FF");
            }
        }

        // ---- coins (legendary skulls and items, destroyed) ----

        /// <summary>Discarded: same reward as destroyed, never while the game quits.</summary>
        public static void OnGearDiscarded(Characters.Gear.Gear gear) {
            // Gear torn down while the game quits gives no coin.
            if (Services.Service.quitting) return;
            // Logged, never fatal
            Guard.Run("Rewards: gear discarded", () => OnGearDestroyed(gear));
        }

        public static void OnGearDestroyed(Characters.Gear.Gear gear) {
            // Only equipped, destructible legendary weapons and equipment pay.
            if (!CoinsOn || gear == null || gear.state != Characters.Gear.Gear.State.Equipped
                || gear.rarity != Rarity.Legendary || !gear.destructible) return;
            if (gear.type != Characters.Gear.Gear.Type.Weapon && gear.type != Characters.Gear.Gear.Type.Item) return;
            var player = Player;
            if (player == null || !player.liveAndActive || RunNow.Length == 0) return;
            // Gear with a price still belongs to a shop.
            if (gear.dropped != null && gear.dropped.price > 0) return; // a shop item

            // Instantiated objects carry "(Clone)" in their names; without stripping it, the ids
            // would not match the catalog.
            string name = gear.name.Replace("(Clone)", "").Trim();
            // Gear summoned in this run pays no coin
            if (RewardStore.SummonedThisRun(CodexCatalog.GearId(gear.type, name))) return;
            string gearId;
            if (gear is Characters.Gear.Weapons.Weapon) {
                // A skull can sit mid-path (FrostSword_2): its coin goes to the first step of
                // its awakening path.
                var entry = CodexCatalog.Entries.FirstOrDefault(e => e.Id == CodexCatalog.GearId(
                    Characters.Gear.Gear.Type.Weapon, name));
                // With no catalog entry, firstTier stays null and BaseSkull strips the tier suffix
                // instead.
                string firstTier = entry == null ? null :
                    CodexPages.AwakeningPath(entry).FirstOrDefault()?.Key;
                gearId = CodexCatalog.GearId(Characters.Gear.Gear.Type.Weapon,
                    RewardRules.BaseSkull(name, firstTier));
            }
            else gearId = CodexCatalog.GearId(Characters.Gear.Gear.Type.Item, name);
            RewardStore.AddCoin(gearId);
            RunJournal.AddNumber("coinsEarned", 1);
            Plugin.Log.LogInfo($"Rewards: a coin for {gearId} (legendary {gear.type} {name} destroyed)");
            Float(Loc.F("Coin earned: {0}", GearName(gearId)), "#FFD86B");
        }

        // ---- coins for the Chosen items, and quests: kills ----

        // What the player killed in this run, by instance, so a kill counts once however often it is hit.
        static readonly HashSet<int> Killed = new HashSet<int>();
        static string _killedRun = "";

        /// <summary>A hit that landed (the damage patch): one that killed its target, dealt by the
        /// player or one of its minions, is a kill, given to OnKilled with the target's codex entry.</summary>
        public static void OnHit(Characters.Character target, in Characters.Damage damage) {
            var attacker = damage.attacker.character;
            if (!RewardApplier.On || target == null || target.health == null || !target.health.dead || attacker == null
                || (attacker.type != Characters.Character.Type.Player
                    && attacker.type != Characters.Character.Type.PlayerMinion)) return;
            string run = RunNow;
            if (run != _killedRun) { Killed.Clear(); _killedRun = run; }
            if (!Killed.Add(target.GetInstanceID())) return;
            var entry = CodexTracker.EntryOf(target);
            // Without a codex entry only an adventurer counts (by its own name): nothing else has a quest.
            if (entry != null || target.type == Characters.Character.Type.Adventurer)
                OnKilled(target, entry?.Item1 ?? "", entry?.Item2 ?? default);
        }

        /// <summary>A kill during a run: an adventurer or veteran counts toward a coin for its
        /// Chosen item; any other enemy but a boss or a named one counts toward its quest,
        /// paid at the kill in dark quartz and gold per quest done.</summary>
        public static void OnKilled(Characters.Character target, string entryId,
                CodexCategory category) {
            if (!RewardApplier.On || target == null || RunNow.Length == 0) return;
            if (target.type == Characters.Character.Type.Adventurer) {
                // The name after the first colon. With no colon, IndexOf gives -1 and the whole id
                // is used.
                string who = RewardRules.AdventurerOf(entryId?.Substring(entryId.IndexOf(':') + 1));
                if (who.Length == 0)
                    who = RewardRules.AdventurerOf(CodexCatalog.CleanName(target.name));
                if (CoinsOn && who.Length > 0 && RewardStore.CountAdventurerKill(
                        who, Plugin.RewardsAdventurerKills.Value)) {
                    string gearId = CodexCatalog.GearId(Characters.Gear.Gear.Type.Item,
                        RewardRules.ChosenItem(who));
                    RewardStore.AddCoin(gearId);
                    RunJournal.AddNumber("coinsEarned", 1);
                    Float(Loc.F("Coin earned: {0}", GearName(gearId)), "#FFD86B");
                }
                // Adventurers return here even with coins off, so they never count toward a quest.
                return;
            }
            // Only codex enemies count, and never a boss or a named one.
            if (!QuestsOn || category != CodexCategory.Enemies
                || target.type == Characters.Character.Type.Boss
                || target.type == Characters.Character.Type.Named) return;
            // A dark enemy counts double toward its quest
            int step = QuestStepOf(entryId);
            // Done can exceed one when a double count crosses a step, so the pay below is
            // multiplied.
            int done = RewardStore.CountKill(entryId, step, IsDark(target) ? RewardRules.DarkEnemyKills : 1);
            if (done <= 0) return;
            // For example, 5 dark quartz per quest and 2 quests done pay 10.
            int darkQuartz = Plugin.RewardsQuestDarkQuartz.Value * done;
            int gold = Plugin.RewardsQuestGold.Value * done;
            var level = Services.Service.Instance.levelManager;
            var at = target.transform.position + Vector3.up;
            if (gold > 0)
                level.DropGold(gold, Math.Min(10, Math.Max(1, gold / 10)), at);
            if (darkQuartz > 0)
                level.DropDarkQuartz(darkQuartz, Math.Min(10, Math.Max(1, darkQuartz / 5)), at);
            RewardStore.AddPaid(darkQuartz, gold);
            RunJournal.AddNumber("questsDone", done);
            string label = CodexCatalog.Entries.FirstOrDefault(e => e.Id == entryId)?.Name ?? entryId;
            Float(Loc.F("Quest done: {0}", label), "#9BE8FF");
        }

        static bool IsDark(Characters.Character target) {
            // Inactive children are searched too. An enemy is dark when its attacher holds any
            // non-null ability.
            var darks = target.attach != null
                ? target.attach.GetComponentInChildren<Characters.Abilities.Darks.DarkAbilityAttacher>(true)
                : null;
            return darks?._abilities != null
                && darks._abilities.Any(a => a != null);
        }

        public static void OnRunEnded() {
            // Activations are paid only while RunNow still names a run, so this must be called
            // before the chapter changes.
            if (ActivationsOn && RunNow.Length > 0) {
                int paid = RewardStore.PayMaxed();
                if (paid > 0)
                    Plugin.Log.LogInfo($"Rewards: {paid} inscription activation(s) for this run "
                        + $"({string.Join(", ", RewardStore.MaxedThisRun)})");
            }
            if (!CoinsOn) return;
            var player = Player;
            if (player is null) return;
            var items = player.playerComponents?.inventory?.item?.items;
            if (items == null) return;
            // Omen items held at the end, none of them summoned in this run
            int count = items.Count(i => i != null
                && (i.gearTag & (Characters.Gear.Gear.Tag.Roguelike | Characters.Gear.Gear.Tag.Omen)) != 0
                && !RewardStore.SummonedThisRun(CodexCatalog.GearId(Characters.Gear.Gear.Type.Item,
                    i.name.Replace("(Clone)", "").Trim())));
            if (count <= 0) return;
            RewardStore.AddOmenCoins(count);
            RunJournal.AddNumber("coinsEarned", count);
            Plugin.Log.LogInfo($"Rewards: {count} Omen coin(s) for the Omen items held at the run's end");
        }

        // ---- summon ----------------------------------------------------------------

        /// <summary>Why the reward is not available right now ("" when it is).</summary>
        public static string WhyNoSummon(CoinKind kind) {
            // Checks run in this order, and the first one that fails gives the text shown.
            if (!CoinsOn) return Lang.Loc.T("Coins are off (settings, Rewards).");
            if (RunNow.Length == 0) return Lang.Loc.T("Coins work during a run.");
            // A Chosen item coin works only in a Dark Mirror run.
            if (kind == CoinKind.Adventurer && !DamageInsight.Codex.CodexMode.DarkMirrorNow)
                return Lang.Loc.T("The Chosen items only come in the Dark Mirror: use this coin in a Dark Mirror run.");
            // The limit is counted per coin kind.
            if (RewardStore.SummonsThisRun(kind) >= SummonLimit)
                return Lang.Loc.P("{0} summon per run: used.", "{0} summons per run: used.", SummonLimit);
            // A map whose waves are under way is refused; one not started or cleared is not.
            if (Level.Map.Instance?.waveContainer != null
                && Level.Map.Instance.waveContainer.state == Level.EnemyWaveContainer.State.Waiting)
                return Lang.Loc.T("Clear the map first.");
            return "";
        }

        /// <summary>Lets the game itself set up and drop the gear.</summary>
        public static string Summon(string gearId) {
            string why = WhyNoSummon(RewardRules.KindOf(gearId));
            if (why.Length > 0) return why;
            // The reference is looked up before any coin is taken, so unknown gear costs nothing.
            var reference = ReferenceOf(gearId);
            if (reference == null) return Lang.Loc.T("This gear isn't in the game's data.");
            int need = CoinCost(RewardRules.KindOf(gearId));
            // Coins are taken here, while the gear drops only once the asynchronous load is done.
            if (!RewardStore.UseCoin(gearId, need))
                return RewardPages.NeedCoins(need);
            Plugin.Instance.StartCoroutine(Drop(reference));
            return Lang.Loc.F("{0} summoned at your feet.", GearName(gearId));
        }

        // ---- Omen coins, Omen items only ---------------------------------------------

        /// <summary>The Omen items seen or picked up so far, sorted by name.</summary>
        public static List<string> OmenChoices() =>
            GameResources.GearResource.instance.items
                .Where(r => (r.gearTag & Characters.Gear.Gear.Tag.Roguelike) != 0)
                .Select(r => CodexCatalog.GearId(Characters.Gear.Gear.Type.Item, r.name))
                .Where(id => Developer ? true : Codex.CodexTracker.Progress.Peek(id) is Codex.EntryProgress p
                    && (p.Seen > 0 || p.PickedUp > 0)) // seen or picked up
                .OrderBy(GearName, StringComparer.CurrentCulture)
                .ToList();

        /// <summary>Lets the game set up and drop the Omen item.</summary>
        public static string SummonOmen(string gearId) {
            string why = WhyNoSummon(CoinKind.Omen);
            if (why.Length > 0) return why;
            var reference = ReferenceOf(gearId);
            // A coin can't summon gear without the Roguelike tag, even through a crafted link.
            if (reference == null || (reference.gearTag & Characters.Gear.Gear.Tag.Roguelike) == 0)
                return Lang.Loc.T("This gear isn't in the game's data.");
            int need = CoinCost(CoinKind.Omen);
            if (!RewardStore.UseOmenCoin(gearId, need))
                return RewardPages.NeedCoins(need);
            Plugin.Instance.StartCoroutine(Drop(reference));
            return Lang.Loc.F("{0} summoned at your feet.", GearName(gearId));
        }

        // ---- inscription activation ------------------------------------------------------

        /// <summary>Why an activation is not available right now ("" when it is).</summary>
        public static string WhyNoActivation() {
            if (!ActivationsOn) return Lang.Loc.T("Inscription activations are off (settings, Rewards).");
            if (RunNow.Length == 0) return Lang.Loc.T("Activations work during a run.");
            // Counts the activations used this run against the per-run limit.
            if (RewardStore.ActivatedThisRun.Count >= ActivationLimit)
                return Lang.Loc.P("{0} activation per run: used.", "{0} activations per run: used.",
                    ActivationLimit);
            // Checked after the run limit, so a player out of activations sees the limit text
            // first once it is reached.
            if (RewardStore.Activations <= 0) return Lang.Loc.T("No activation left.");
            return "";
        }

        // The four inscriptions an activation is refused on
        static readonly Characters.Gear.Synergy.Inscriptions.Inscription.Key[] Broken = {
            Characters.Gear.Synergy.Inscriptions.Inscription.Key.ThreeBrave,
            Characters.Gear.Synergy.Inscriptions.Inscription.Key.Landfall,
            Characters.Gear.Synergy.Inscriptions.Inscription.Key.WarlockLv3,
            Characters.Gear.Synergy.Inscriptions.Inscription.Key.RagnarokCounter,
        };

        /// <summary>The inscriptions the interface offers: in the player's inventory, not raised
        /// this run, and not among the broken four.</summary>
        public static List<Characters.Gear.Synergy.Inscriptions.Inscription.Key> ActivationChoices() {
            var list = new List<Characters.Gear.Synergy.Inscriptions.Inscription.Key>();
            var synergy = Player?.playerComponents?.inventory?.synergy;
            if (synergy == null) return list;
            for (int i = 0; i < synergy.inscriptions.Count; i++) {
                var key = synergy.inscriptions.Keys[i];
                var inscription = synergy.inscriptions.Array[i];
                // A count below one means no carried item has this inscription.
                if (inscription == null || inscription.count < 1) continue;
                if (RewardStore.ActivatedThisRun.Contains(key.ToString())) continue;
                if (Broken.Contains(key)) continue;
                list.Add(key);
            }
            return list;
        }

        /// <summary>Adds a step to an inscription for this run (bonusCount + 1), then lets the
        /// inventory update its synergy. Returns the outcome text.</summary>
        public static string Activate(Characters.Gear.Synergy.Inscriptions.Inscription.Key key) {
            string why = WhyNoActivation();
            if (why.Length > 0) return why;
            // Tested first for its own message, since ActivationChoices would also leave this key
            // out.
            if (RewardStore.ActivatedThisRun.Contains(key.ToString())) return Lang.Loc.T("Already raised in this run.");
            if (!ActivationChoices().Contains(key)) return Lang.Loc.T("You need an item with this inscription.");
            var inventory = Player.playerComponents.inventory;
            // The activation is spent only after every check has passed.
            if (!RewardStore.UseActivation(key.ToString())) return Lang.Loc.T("No activation left.");
            // Adopting the new synergy here means the next Tick finds a match. Otherwise Tick
            // would rebuild and raise this key a second time.
            if (!ReferenceEquals(inventory.synergy, _synergy)) {
                _synergy = inventory.synergy;
                _synergyRun = RunNow;
                Added.Clear();
            }
            Raise(inventory.synergy, key);
            // The raised bonusCount takes effect only after UpdateSynergy.
            inventory.UpdateSynergy();
            Plugin.Log.LogInfo($"Rewards: inscription activation on {key}");
            return Lang.Loc.F("{0} +1 for this run.", InscriptionName(key));
        }

        /// <summary>The entry point of the reward links: rewards:summon:, rewards:omen: with a
        /// gear id (CodexCatalog.GearId), rewards:activate: with an inscription key.</summary>
        public static string Use(string link) {
            // Prefixes are compared ordinally. An unknown link or an unparsable key gives "".
            if (link.StartsWith("rewards:summon:", StringComparison.Ordinal))
                return Summon(link.Substring("rewards:summon:".Length));
            if (link.StartsWith("rewards:omen:", StringComparison.Ordinal))
                return SummonOmen(link.Substring("rewards:omen:".Length));
            if (link.StartsWith("rewards:activate:", StringComparison.Ordinal)
                && Enum.TryParse(link.Substring("rewards:activate:".Length),
                    out Characters.Gear.Synergy.Inscriptions.Inscription.Key key))
                return Activate(key);
            return "";
        }

        // ---- quests ------------------------------------------------------------

        /// <summary>Quests per run over every enemy in the codex: the sum of kills per run over
        /// kills per quest.</summary>
        public static double QuestsPerRun() =>
            RewardRules.QuestsPerRun(CodexCatalog.Entries
                .Where(e => e.Category == CodexCategory.Enemies)
                .Select(e => (double)(CodexBalance.KillsPerRun.TryGetValue(e.Id, out float n) ? n : 0)),
                Plugin.RewardsQuestRuns?.Value ?? 2);

        /// <summary>
        /// Null or unknown entries use the default kills per run, and runs default to 2.
        /// </summary>
        public static int QuestStepOf(string entryId) =>
            RewardRules.QuestStep(entryId != null && CodexBalance.KillsPerRun.TryGetValue(entryId, out float n)
                ? n : CodexBalance.DefaultKillsPerRun.Value,
                Plugin.RewardsQuestRuns?.Value ?? 2f, Developer);

        static GameResources.GearReference ReferenceOf(string gearId) {
            if (string.IsNullOrEmpty(gearId) || GameResources.GearResource.instance == null) return null;
            int colon = gearId.IndexOf(':');
            // Without a colon, the type is "" and the whole id is the name, so the lookup goes to
            // the items.
            string type = gearId.Substring(0, Math.Max(0, colon));
            string name = gearId.Substring(colon + 1);
            // Only "skull" ids search the weapons; every other type searches the items.
            if (type == "skull")
                return GameResources.GearResource.instance.weapons.FirstOrDefault(r => r.name == name);
            return GameResources.GearResource.instance.items.FirstOrDefault(r => r.name == name);
        }

        static IEnumerator Drop(GameResources.GearReference reference) {
            var request = reference.LoadAsync();
            while (!request.isDone) yield return null;
            // A coroutine runs outside the guarded Update loop: a missing player between
            // the first yield and the drop would null-ref the host.
            Guard.Run("Rewards: summon", () => {
                var level = Services.Service.Instance.levelManager;
                if (level?.player == null) return;
                // The drop lands at the player's position when loading ends, not where the summon
                // was made.
                level.DropGear(request, level.player.transform.position + Vector3.up);
                Plugin.Log.LogInfo($"Rewards: {reference.name} summoned");
            });
        }

        public static string GearName(string gearId) =>
            CodexCatalog.Entries.FirstOrDefault(e => e.Id == gearId)?.Name
            ?? gearId.Substring(gearId.IndexOf(':') + 1);

        static string InscriptionName(Characters.Gear.Synergy.Inscriptions.Inscription.Key key) =>
            CodexCatalog.Entries.FirstOrDefault(
                e => e.Id == CodexCatalog.InscriptionId(key))?.Name ?? key.ToString();

        /// <summary>
        /// A failure only loses the text: every error is swallowed.
        /// </summary>
        static void Float(string text, string color) {
            try {
                var player = Player;
                if (player != null)
                    Services.Service.Instance?.floatingTextSpawner?.SpawnBuff(text,
                        player.transform.position + Vector3.up * 2.4f, color);
            } catch (Exception) {
                // Floating text must never fail the reward
            }
        }
    }
}
