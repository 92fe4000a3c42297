using System.IO;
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

        static Level.LevelManager Levels => Singletons.Singleton<Services.Service>.Instance.levelManager;

        void Kill(Key key)
        {
            var enemy = CodexTests.Enemy(key, Character.Type.TrashMob, 10);
            CodexTests.Hit(Levels.player, enemy, 10);
            UnityEngine.Object.Destroy(enemy.gameObject);
        }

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
                    Kill((Key)10077);
                Assert.Equal(before, RewardStore.QuestTotals);
                RewardStore.Clock = () => clock() + 10;
                _program.Frames(70);
                Assert.Contains("\"" + id + "\": [" + (step - 1) + ", ", File.ReadAllText(Path.Combine(RewardStore.Folder, "rewards.json")));
                Levels.Load(Level.Chapter.Type.Castle);
                _program.Frames(2);

                // The next run: its first kill of that enemy completes the quest, which pays dark quartz and gold.
                NewRun(7002);
                Kill((Key)10077);
                Assert.Equal(0, RewardStore.Quest(id).Kills);
                var paid = (before.ForBest + 1, before.DarkQuartz + Plugin.RewardsQuestDarkQuartz.Value, before.Gold + Plugin.RewardsQuestGold.Value);
                Assert.Equal(paid, RewardStore.QuestTotals);

                // The Codex's rewards page says so.
                _program.Frames(1, "K");
                Assert.True(CodexTests.Click("Codex", "You"));
                Assert.True(CodexTests.Click("Codex", "Rewards"));
                Assert.True(CodexTests.Click("Codex", "Kill quests"));
                Assert.Contains($"Quests done: {paid.Item1} · paid {paid.Item2:N0} dark quartz and {paid.Item3:N0} gold", _program.Frames(1));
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
    }
}
