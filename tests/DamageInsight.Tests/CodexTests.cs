/*
 * Drives the running program shared by the "Program" collection through scripted frames of keys,
 * clicks and typed text to check the Codex from end to end, and calls its navigation, search and
 * tier helpers directly for the rules underneath. Enemy and Hit build a character at full health
 * and land one physical melee hit on it from the player, so the Codex has a boss to count as met.
 * The first test then walks the window's sections, Back and search, and checks that the progress
 * survives a save and a reload from the slot's folder. Each test that opens the window closes it
 * in a finally block, so the shared program is not left with the Codex open.
 */
using System.IO;
using System.Linq;
using Characters;
using DamageInsight.Codex;
using UnityEngine;
using Xunit;

namespace DamageInsight.Tests
{
    /// <summary>The Codex (K): its window, its pages, search, Back, and the progress kept in the slot's folder.</summary>
    [Collection("Program")]
    public class CodexTests
    {
        readonly StartedProgram _program;

        public CodexTests(StartedProgram program)
        {
            _program = program;
        }

        /// <summary>A character of the stand-in game, hit once by the player.</summary>
        internal static Character Enemy(Key key, Character.Type type, double health = 1000)
        {
            // The GameObject takes the key's name; current health starts equal to the maximum,
            // 1000 unless given, so the enemy begins untouched.
            var body = new GameObject(key.ToString());
            var enemy = body.AddComponent<Character>();
            enemy.type = type;
            enemy.key = key;
            enemy.stat = new Stat();
            enemy.health = body.AddComponent<Health>();
            enemy.health.owner = enemy;
            enemy.health.maximumHealth = health;
            enemy.health.currentHealth = health;
            return enemy;
        }

        internal static void Hit(Character attacker, Character target, double amount)
        {
            // A physical melee hit of the given amount from attacker; every other argument has the
            // same fixed value on each call.
            var damage = new Damage(attacker, amount, Vector2.zero, Damage.Attribute.Physical, Damage.AttackType.Melee, Damage.MotionType.Basic,
                1, 0f, 0, 1, 1, false, false, 0, 0, 0, null, 1);
            target.health.TakeDamage(ref damage, out _);
        }

        static Character Player => Singletons.Singleton<Services.Service>.Instance.levelManager.player;

        [Fact]
        public void KOpensTheCodexWhereAnEnemyHitIsMetFoundByAMisspeltNameBackReturnsAndTheProgressIsKeptInTheSlotsFolder()
        {
            var enemy = Enemy(Key.Yggdrasil, Character.Type.Boss);
            // Read before the hit, because an earlier test in the shared program may already have
            // met this boss: the expected text is the page's Seen plus one, or "Met: 1" when Page
            // gives null.
            var met = "Met: " + ((CodexTracker.Page("enemy:Yggdrasil")?.Seen ?? 0) + 1);
            try
            {
                Hit(Player, enemy, 5);
                var screen = _program.Frames(2, "K");
                Assert.True(CodexWindow.IsOpen);
                foreach (var section in new[] { "You", "Bestiary", "Arsenal", "Daily" })
                    Assert.Contains(section, screen);

                // The Bestiary's bosses: the boss hit is met, its page counts it.
                screen = _program.Frames(4, "click Bestiary", "click Bosses", "click Yggdrasil");
                Assert.Contains(met, screen);

                // Another section, then Back returns to the page.
                Assert.DoesNotContain(met, _program.Frames(2, "click Arsenal"));
                Assert.Contains(met, _program.Frames(2, "click Back"));

                // From another section, a search by a misspelt name finds it among the pages met and opens it.
                Assert.Contains("Yggdrasil  · Bosses", _program.Frames(4, "click Arsenal", "click Search by name…", "type ygdrasl"));
                Assert.Contains(met, _program.Frames(4, "click Yggdrasil  · Bosses", "click ygdrasl", "type"));
                // Escape leaves the search field, so that K closes the Codex again.
                _program.Frames(1, "Escape");

                // The progress is written in the slot's Codex folder and read again from it, as the next start reads it.
                CodexTracker.SaveIfNeeded(true);
                // The file is checked for the page id in quotes; ForgetSlot then drops what is
                // held, so the equal Seen read after it tests the reload from the folder.
                Assert.Contains("\"enemy:Yggdrasil\"", File.ReadAllText(Path.Combine(CodexTracker.Folder, CodexProgress.FileName)));
                int seen = CodexTracker.Page("enemy:Yggdrasil").Seen;
                CodexTracker.ForgetSlot();
                Assert.Equal(seen, CodexTracker.Page("enemy:Yggdrasil").Seen);
            }
            finally
            {
                // This runs even when an assertion fails, so a failure does not leave the enemy
                // alive or the window open for the next test.
                Object.Destroy(enemy.gameObject);
                if (CodexWindow.IsOpen) _program.Frames(1, "K");
            }
            Assert.False(CodexWindow.IsOpen);
        }

        [Fact]
        public void TypingInTheSearchFieldMovesNothing()
        {
            _program.BackToTheCastle();
            var skill = Player.actions.Single(a => a.type == Characters.Actions.Action.Type.Skill);
            // Waits until the skill is off cooldown, so that a remaining time still at 0 after
            // typing shows that the A in "fa" did not fire it.
            Assert.True(DailyTests.Until(_program, () => skill.cooldown.time.remainTime <= 0));
            try
            {
                // F would take the castle's exit beside the player, A fire the skill.
                _program.Frames(3, "K", "click Search by name…", "type fa");
                Assert.Equal(Level.Chapter.Type.Castle, DailyTests.Levels.currentChapter.type);
                Assert.Equal(0f, skill.cooldown.time.remainTime);
            }
            finally
            {
                _program.Frames(2, "type", "Escape");
                if (CodexWindow.IsOpen) _program.Frames(1, "K");
            }
        }

        [Fact]
        public void SearchRanksWholeWordsFirstThenWithinWordsThenLettersInOrderAndDropsTheRest()
        {
            var names = new[] { "Rust Magic", "Trusty Dart", "Rusty Dart", "Zombie" };
            // "rusty" is a whole word of "Rusty Dart" and lies within the word "Trusty", so Rusty
            // comes first; "Rust Magic" has no y and "Zombie" none of the letters, so both are
            // dropped.
            Assert.Equal(new[] { "Rusty Dart", "Trusty Dart" }, FuzzySearch.Filter(names, "rusty", n => n));
            // The letters z, o, m, i, e appear in that order in "Zombie", with the b skipped, so a
            // letters-in-order match keeps it.
            Assert.Equal(new[] { "Zombie" }, FuzzySearch.Filter(names, "zomie", n => n));
            // A query of blanks only filters nothing: every name comes back in its given order.
            Assert.Equal(names, FuzzySearch.Filter(names, "  ", n => n));
            // Clustered letters beat scattered ones.
            Assert.True(FuzzySearch.Score("rsty", "Rusty Dart") > FuzzySearch.Score("rsty", "Rose of Sty"));
        }

        [Fact]
        public void BackReturnsToTheLastPagesSkipsOverviewsAndRepeatsAndKeepsTheNewestThirty()
        {
            var nav = new CodexNavigation();
            Assert.False(nav.Back());
            nav.SwitchCategory(CodexCategory.Bosses);
            // The Bosses overview before the first Pope is not pushed, and the repeated Pope is
            // skipped, so Open pushes Pope alone.
            nav.Select("enemy:Pope");
            nav.Select("enemy:Pope");
            nav.Open(CodexCategory.Skulls, "skull:A");
            // Each section lands where it was left.
            nav.SwitchSection(CodexSection.Bestiary);
            Assert.Equal("enemy:Pope", nav.SelectedId);
            Assert.True(nav.Back());
            Assert.Equal("skull:A", nav.SelectedId);
            Assert.True(nav.Back());
            Assert.Equal("enemy:Pope", nav.SelectedId);
            // The overviews before it were never pushed.
            Assert.False(nav.Back());

            // With Pope still selected, these MaxHistory + 5 selects push Pope and then enemy:0 up
            // to enemy:(MaxHistory + 3); only the newest MaxHistory are kept, so Pope and enemy:0
            // to enemy:3 are dropped and the last Back lands on enemy:4.
            for (int i = 0; i < CodexNavigation.MaxHistory + 5; i++) nav.Select("enemy:" + i);
            Assert.Equal(CodexNavigation.MaxHistory, nav.HistoryCount);
            while (nav.Back()) { }
            Assert.Equal("enemy:4", nav.SelectedId);
        }

        [Theory]
        [InlineData(CodexCategory.Enemies, 0, 1, 0, 1)]
        [InlineData(CodexCategory.Enemies, 0, 10, 0, 2)]
        [InlineData(CodexCategory.Enemies, 0, 40, 0, 3)]
        [InlineData(CodexCategory.Bosses, 0, 1, 0, 0)]
        [InlineData(CodexCategory.Bosses, 1, 2, 0, 2)]
        [InlineData(CodexCategory.Bosses, 1, 5, 0, 3)]
        [InlineData(CodexCategory.Elites, 0, 3, 0, 2)]
        [InlineData(CodexCategory.Items, 1, 9, 1, 1)]
        [InlineData(CodexCategory.Items, 1, 0, 5, 3)]
        public void TiersCountDefeatsInTheBestiaryAndPickUpsInTheArsenal(CodexCategory category, int seen, int kills, int picked, int tier)
        {
            var progress = new EntryProgress { Seen = seen, Kills = kills, PickedUp = picked };
            // The rows show Bestiary categories tiered by kills and Items by pickups: Enemies
            // reach tier 3 at 40 kills, a boss never seen stays at 0 despite a kill, and Items
            // reach 3 at 5 pickups with no kills. A null progress gives tier 0 in every category.
            Assert.Equal(tier, CodexTiers.Tier(category, progress, "enemy:None"));
            Assert.Equal(0, CodexTiers.Tier(category, null, "enemy:None"));
        }
    }
}
