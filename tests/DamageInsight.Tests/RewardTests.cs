using System.IO;
using System.Linq;
using Characters;
using DamageInsight.Rewards;
using Xunit;

namespace DamageInsight.Tests
{
    /// <summary>Rewards: kill quests counted through the game's hits, kept in the slot's savings and paid.</summary>
    [Collection("Program")]
    public class RewardTests
    {
        readonly StartedProgram _program;

        public RewardTests(StartedProgram program)
        {
            _program = program;
        }

        static Level.LevelManager Levels => DailyTests.Levels;

        /// <summary>A run begins with its own seed, as the game gives each run.</summary>
        void NewRun(int seed)
        {
            Data.GameData.Save.instance.randomSeed = seed;
            Levels.Load(Level.Chapter.Type.Chapter1);
            _program.Frames(2);
        }

        [Fact]
        public void KillsAdvanceAnEnemysQuestThatIsKeptIntoTheNextRunAndPaidThere()
        {
            var settings = (Plugin.RewardsEnabled.Value, Plugin.RewardsQuests.Value);
            var clock = RewardStore.Clock;
            int seed = Data.GameData.Save.instance.randomSeed;
            const string id = "enemy:10077";
            try
            {
                Plugin.RewardsEnabled.Value = true;
                Plugin.RewardsQuests.Value = true;
                int step = RewardService.QuestStepOf(id);
                var before = RewardStore.QuestTotals;

                // A run that ends one kill short of the quest's step: nothing is paid, the count is written a little later.
                NewRun(7001);
                for (int left = step - RewardStore.Quest(id).Kills; left > 1; left--)
                    DailyTests.Kill((Key)10077);
                Assert.Equal(before, RewardStore.QuestTotals);
                RewardStore.Clock = () => clock() + 10;
                _program.Frames(70);
                Assert.Contains("\"" + id + "\": [" + (step - 1) + ", ", File.ReadAllText(Path.Combine(RewardStore.Folder, "rewards.json")));
                Levels.Load(Level.Chapter.Type.Castle);
                _program.Frames(2);

                // The next run: its first kill of that enemy completes the quest, which pays dark quartz and gold.
                NewRun(7002);
                int wallet = Data.GameData.Currency.gold.balance;
                DailyTests.Kill((Key)10077);
                Assert.Equal(wallet + Plugin.RewardsQuestGold.Value, Data.GameData.Currency.gold.balance);
                Assert.Equal(0, RewardStore.Quest(id).Kills);
                var paid = (before.Done + 1, before.DarkQuartz + Plugin.RewardsQuestDarkQuartz.Value, before.Gold + Plugin.RewardsQuestGold.Value);
                Assert.Equal(paid, RewardStore.QuestTotals);

                // The Codex's rewards page says so.
                Assert.Contains($"Quests done: {paid.Item1} · paid {paid.Item2:N0} dark quartz and {paid.Item3:N0} gold", _program.Frames(5, "K", "click You", "click Rewards", "click Kill quests"));
            }
            finally
            {
                DamageInsight.Codex.CodexWindow.TestClose();
                RewardStore.Clock = clock;
                (Plugin.RewardsEnabled.Value, Plugin.RewardsQuests.Value) = settings;
                Data.GameData.Save.instance.randomSeed = seed;
                Levels.Load(Level.Chapter.Type.Castle);
                _program.Frames(2);
            }
        }

        [Fact]
        public void ASummonUsedInARunIsThereAgainInTheNextRunStartedFromTheCastle()
        {
            var settings = (Plugin.RewardsEnabled.Value, Plugin.RewardsCoins.Value);
            try
            {
                (Plugin.RewardsEnabled.Value, Plugin.RewardsCoins.Value) = (true, true);
                // Two summons' coins of a legendary item, earned in runs before.
                for (int i = 0; i < 2 * RewardService.CoinCost(CoinKind.Item); i++) RewardStore.AddCoin("item:OldCrown");
                PlayTests.ClearFirstRoom(_program);
                PlayTests.ToItemRoom(_program);
                string screen = _program.Frames(6, "K", "click You", "click Rewards", "click Coins", "click Summon");
                Assert.Contains("Old Crown summoned at your feet.", screen);
                Assert.Contains("1 summon per run: used.", screen);

                // The run ends in the castle; its exit starts the next run, which has every kind's summons again.
                _program.Frames(1, "K");
                _program.BackToTheCastle();
                _program.Frames(32, "F");
                Assert.Contains("Summons left in this run: " + RewardRules.CoinKinds.Length * Plugin.RewardsSummonsPerRun.Value,
                    _program.Frames(5, "K", "click You", "click Rewards", "click Coins"));
            }
            finally
            {
                DamageInsight.Codex.CodexWindow.TestClose();
                (Plugin.RewardsEnabled.Value, Plugin.RewardsCoins.Value) = settings;
                PlayTests.BackToCastle(_program);
            }
        }

        [Fact]
        public void AnInscriptionCompletedInARunPaysAnActivationAtItsEndThatTheRewardsPageUsesInTheNext()
        {
            var settings = (Plugin.RewardsEnabled.Value, Plugin.RewardsActivations.Value);
            int held = RewardStore.Activations;
            try
            {
                (Plugin.RewardsEnabled.Value, Plugin.RewardsActivations.Value) = (true, true);
                // The item room's item and the boss's (each carries Fairy Tale) bring it to its last step.
                PlayTests.ClearFirstRoom(_program);
                PlayTests.ToItemRoom(_program);
                _program.Play(new[] { "F" }.Concat(StartedProgram.ToTheBoss.Skip(4)).ToArray());
                _program.Play(StartedProgram.Repeat(20, "X").Append("F").Concat(StartedProgram.Repeat(30)).Concat(StartedProgram.TheExit).ToArray());
                Assert.Equal(held + 1, RewardStore.Activations);

                // The result closed: the next run, which begins with the starting skull alone; the page's link uses it on the
                // Fairy Tale of the item that run's item room holds.
                _program.Frames(2, "F", "");
                PlayTests.ClearFirstRoom(_program);
                PlayTests.ToItemRoom(_program);
                string screen = _program.Frames(8, "F", "", "K", "click You", "click Rewards", "click Inscription activations", "click +1 for this run");
                Assert.Contains("FairyTale +1 for this run.", screen);
                Assert.Equal(held, RewardStore.Activations);
            }
            finally
            {
                DamageInsight.Codex.CodexWindow.TestClose();
                (Plugin.RewardsEnabled.Value, Plugin.RewardsActivations.Value) = settings;
                PlayTests.BackToCastle(_program);
            }
        }

        [Fact]
        public void AKillMadeJustBeforeTheGameQuitsIsInTheSlotsRewardsAtTheNextStart()
        {
            var game = Path.Combine(Path.GetTempPath(), "di-rewardsquit-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(game, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(game, "BepInEx", "config", MyPluginInfo.PLUGIN_GUID + ".cfg"), "[Rewards]\nRewardsEnabled = true\n");
            try
            {
                // The game started as the player starts it: into chapter 1, nine steps to its first enemy, blows until it
                // falls, and the game quits well within the three seconds its count waits to be written.
                StartedProgram.RunHost(game, "F\n\n" + string.Concat(Enumerable.Repeat("RightArrow\n", 9)) + string.Concat(Enumerable.Repeat("X\n\n\n", 12)));
                // Beside the tests' own program, the copy keeps its data in a folder of its own under the mod's.
                var rewards = Directory.GetFiles(Path.Combine(game, "BepInEx", "DamageInsight"), "rewards.json", SearchOption.AllDirectories).Single();
                Assert.Contains("\"enemy:Soldier\": [1, ", File.ReadAllText(rewards));
            }
            finally
            {
                try { Directory.Delete(game, true); }
                catch (IOException) { }
            }
        }

        [Theory]
        [InlineData(4.3, 2, false, 10)]
        [InlineData(30, 2, false, 60)]
        [InlineData(100, 2, false, 150)]
        [InlineData(100, 2, true, 30)]
        [InlineData(1, 2, true, 2)]
        public void AQuestStepIsTheKillsOfItsRunsBetweenTenAndAHundredAndFifty(double killsPerRun, double runs, bool developer, int step)
        {
            Assert.Equal(step, RewardRules.QuestStep(killsPerRun, runs, developer));
        }

        [Fact]
        public void TheSavingsAreReadBackWithTheRunsStateAndABadFileIsSetAsideForEmptySavings()
        {
            var folder = RewardStore.Folder;
            var scratch = Path.Combine(Path.GetTempPath(), "di-rewards-" + System.Guid.NewGuid().ToString("N"));
            try
            {
                RewardStore.Flush();
                RewardStore.Folder = scratch;
                RewardStore.ForgetSlot();
                Assert.Equal(0, RewardStore.CountKill("enemy:10001", 5, 3));
                Assert.Equal(1, RewardStore.CountKill("enemy:10001", 5, RewardRules.DarkEnemyKills * 2));
                RewardStore.AddCoin("skull:Dagger");
                RewardStore.BeginRun("seed:1");
                RewardStore.AddActivations(2);
                Assert.True(RewardStore.UseActivation("FairyTale"));

                // Read again, as after a slot switch: the quest's remainder, the coin and this run's activation stand.
                RewardStore.ForgetSlot();
                Assert.Equal((2, 1), (RewardStore.Quest("enemy:10001").Kills, RewardStore.Quest("enemy:10001").Done));
                Assert.Equal(1, RewardStore.Coins("skull:Dagger"));
                Assert.Equal(new[] { "FairyTale" }, RewardStore.ActivatedThisRun);
                Assert.Equal(1, RewardStore.Activations);
                RewardStore.BeginRun("seed:2");
                Assert.Empty(RewardStore.ActivatedThisRun);
                Assert.Equal(1, RewardStore.Coins("skull:Dagger"));

                // A file that can't be read is kept as .bak and the savings start empty.
                var file = Path.Combine(scratch, "rewards.json");
                File.WriteAllText(file, "{\"coins\": [");
                RewardStore.ForgetSlot();
                Assert.Equal(0, RewardStore.Coins("skull:Dagger"));
                Assert.Equal("{\"coins\": [", File.ReadAllText(file + ".bak"));
            }
            finally
            {
                RewardStore.Folder = folder;
                RewardStore.ForgetSlot();
                if (Directory.Exists(scratch)) Directory.Delete(scratch, true);
            }
        }
    }
}
