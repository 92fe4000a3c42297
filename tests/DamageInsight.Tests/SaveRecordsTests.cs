using System.IO;
using System.Linq;
using DamageInsight.Achievements;
using DamageInsight.Codex;
using DamageInsight.History;
using Xunit;

namespace DamageInsight.Tests
{
    /// <summary>The Codex's records of the game's own save, and a veiled achievement revealed by holding the mouse on its picture.</summary>
    [Collection("Program")]
    public class SaveRecordsTests
    {
        readonly StartedProgram _program;

        public SaveRecordsTests(StartedProgram program)
        {
            _program = program;
        }

        [Fact]
        public void AfterARunEndedByDeathAndOneThatClearedTheStageTheGamesRecordsShowTheSavesDeathsAndTheStagesBestTime()
        {
            var file = Path.Combine(AchievementStore.Folder, "achievements.json");
            var saved = File.Exists(file) ? File.ReadAllText(file) : null;
            var steam = Path.Combine(System.Environment.GetEnvironmentVariable("STEAM_STANDIN_DIR") is string dir && dir.Length > 0 ? dir : Path.Combine(Path.GetTempPath(), "steam-standin"),
                "achievements", Steamworks.SteamUser.GetSteamID().m_SteamID + ".txt");
            var toTheBoss = StartedProgram.ToTheFirstEnemy.Concat(StartedProgram.KillTheFirstEnemy).Concat(new[] { "" }).Concat(StartedProgram.ToTheBoss);
            try
            {
                // A run that stands before the boss until it dies, and one that kills the boss and takes its room's exit: the ending.
                Assert.Contains("Game over", _program.Play(toTheBoss.Concat(StartedProgram.Repeat(2500)).ToArray()));
                _program.Play("F", "");
                Assert.Contains("Ending", _program.Play(toTheBoss.Concat(StartedProgram.Repeat(20, "X")).Concat(StartedProgram.TheExit).ToArray()));
                _program.Play("F", "");

                // Codex, You, Records, the game's records: the deaths and the stage's best time that the save keeps.
                var save = Singletons.PersistentSingleton<Platforms.PlatformManager>.Instance.platform.data;
                var page = _program.Frames(4, "K", "click You", "click Records", "click The game's records");
                Assert.Contains("Since the save began", page);
                Assert.Contains("Deaths<pos=70%><b>" + save.GetInt("Progress/deaths", 0) + "</b>", page);
                Assert.Contains("stage 1<pos=80%><b>" + RunPages.Time(save.GetInt("Record/bestTime/Chapter2/0", 0)) + "</b>", page);
            }
            finally
            {
                if (CodexWindow.IsOpen) _program.Frames(1, "K");
                // The achievement's notice slides out by itself.
                _program.Frames(330);
                _program.BackToTheCastle();
                // The boss's achievement is taken back off the save, the slot and the Steam account.
                Singletons.PersistentSingleton<Platforms.PlatformManager>.Instance._achievements.Remove(Platforms.Achievement.Type.SavedElderEnt);
                if (saved == null)
                    File.Delete(file);
                else
                    File.WriteAllText(file, saved);
                AchievementStore.ForgetSlot();
                if (File.Exists(steam)) File.WriteAllLines(steam, File.ReadAllLines(steam).Where(l => !l.StartsWith("SavedElderEnt=")));
            }
        }

        [Fact]
        public void AVeiledAchievementHeldForOneSecondOnItsTileStaysVeiledAndForFourOnThePictureAboveIsRevealed()
        {
            var file = Path.Combine(AchievementStore.Folder, "achievements.json");
            var saved = File.Exists(file) ? File.ReadAllText(file) : null;
            var info = AchievementCatalog.Get("FirstHeroLastBattle");
            // A Steam account of its own, so that slot 1's take-over when the list shows takes nothing of the shared one.
            string steam = System.Environment.GetEnvironmentVariable("STEAM_STANDIN_DIR");
            System.Environment.SetEnvironmentVariable("STEAM_STANDIN_DIR", Path.Combine(_program.Game, "steam-reveal"));
            try
            {
                // The list's first veiled tile is the first hero's last battle: held for 1 s, then the trophy above its
                // page for 4 s.
                _program.Frames(3, "K", "click You", "click Achievements");
                var screen = _program.Play(StartedProgram.Repeat(60, "click Hidden achievement").Concat(new[] { "" }).ToArray());
                Assert.DoesNotContain(info.Description, screen);
                Assert.False(AchievementStore.IsRevealed(info.Id));
                screen = _program.Play(StartedProgram.Repeat(240, "click trophy").Concat(new[] { "" }).ToArray());
                Assert.Contains(info.Description, screen);
                Assert.True(AchievementStore.IsRevealed(info.Id));
            }
            finally
            {
                // The Codex is left on Records, so that its next opening takes nothing over.
                if (CodexWindow.IsOpen) _program.Frames(2, "click Records", "K");
                System.Environment.SetEnvironmentVariable("STEAM_STANDIN_DIR", steam);
                if (saved == null)
                    File.Delete(file);
                else
                    File.WriteAllText(file, saved);
                AchievementStore.ForgetSlot();
            }
        }
    }
}
