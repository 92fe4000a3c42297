using System.IO;
using System.Linq;
using System.Reflection;
using Characters.Projectiles;
using DamageInsight.Achievements;
using DamageInsight.History;
using DamageInsight.UI;
using Level;
using Platforms;
using Services;
using Singletons;
using TMPro;
using UnityEngine;
using Xunit;

namespace DamageInsight.Tests
{
    /// <summary>The overlays the plugin adds: the welcome and what's new, the achievement notice, clear view.</summary>
    [Collection("Program")]
    public class UiTests
    {
        readonly StartedProgram _program;

        public UiTests(StartedProgram program)
        {
            _program = program;
        }

        string ConfigFile => File.ReadAllText(Path.Combine(_program.Game, "BepInEx", "config", MyPluginInfo.PLUGIN_GUID + ".cfg"));

        static TextMeshProUGUI Text(string name) => Object.FindObjectsOfType<TextMeshProUGUI>().First(t => t.name == name);

        static readonly FieldInfo Shown = typeof(WhatsNew).GetField("_shown", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly FieldInfo CastleSince = typeof(WhatsNew).GetField("_castleSince", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>A start of the game with <paramref name="lastSeen"/> as the version whose what's new was seen last:
        /// what WhatsNew reads (the setting, and that it has not shown this session nor started its castle timer).</summary>
        static void StartWith(string lastSeen)
        {
            WhatsNew.CloseIfOpen();
            Plugin.LastVersionSeen.Value = lastSeen;
            var whatsNew = Plugin.Instance.GetComponent<WhatsNew>();
            Shown.SetValue(whatsNew, false);
            CastleSince.SetValue(whatsNew, -1f);
        }

        /// <summary>Puts back what <see cref="StartWith"/> changed.</summary>
        static void PutBack(string lastSeen, bool shown)
        {
            WhatsNew.CloseIfOpen();
            Plugin.LastVersionSeen.Value = lastSeen;
            var whatsNew = Plugin.Instance.GetComponent<WhatsNew>();
            Shown.SetValue(whatsNew, shown);
            CastleSince.SetValue(whatsNew, -1f);
        }

        [Fact]
        public void AFirstStartInTheCastleShowsTheWelcomeAfterThreeSecondsAndTheChoiceWritesBothSettings()
        {
            var seen = Plugin.LastVersionSeen.Value;
            var shown = (bool)Shown.GetValue(Plugin.Instance.GetComponent<WhatsNew>());
            var rewards = Plugin.RewardsEnabled.Value;
            var restart = Plugin.RoomRestartEnabled.Value;
            try
            {
                Plugin.RewardsEnabled.Value = false;
                Plugin.RoomRestartEnabled.Value = false;
                StartWith("");
                _program.Frames(170);
                Assert.False(WhatsNew.IsOpen);
                var screen = _program.Frames(20);
                Assert.True(WhatsNew.IsOpen);
                Assert.Contains("Welcome", screen);
                Assert.Contains("Do you want those too?", screen);

                _program.Frames(1, "click Information and gameplay");
                Assert.False(WhatsNew.IsOpen);
                Assert.True(Plugin.RewardsEnabled.Value);
                Assert.True(Plugin.RoomRestartEnabled.Value);
                var cfg = ConfigFile;
                Assert.Contains("RewardsEnabled = true", cfg);
                Assert.Contains("RoomRestartEnabled = true", cfg);
                Assert.Contains("LastVersionSeen = " + MyPluginInfo.PLUGIN_VERSION, cfg);
            }
            finally
            {
                PutBack(seen, shown);
                Plugin.RewardsEnabled.Value = rewards;
                Plugin.RoomRestartEnabled.Value = restart;
            }
        }

        [Fact]
        public void TheWelcomeWaitsForThreeUnbrokenSecondsInTheCastleNotInARunNorPaused()
        {
            var seen = Plugin.LastVersionSeen.Value;
            var shown = (bool)Shown.GetValue(Plugin.Instance.GetComponent<WhatsNew>());
            var history = Plugin.RunHistory.Value;
            var levels = Singleton<Service>.Instance.levelManager;
            var chapter = levels.currentChapter.type;
            var pause = Scenes.Scene<Scenes.GameBase>.instance.uiManager;
            try
            {
                // The run history would keep this pretend run.
                Plugin.RunHistory.Value = false;
                StartWith("");
                levels.Load(Chapter.Type.Chapter1);
                _program.Frames(200);
                Assert.False(WhatsNew.IsOpen);
                levels.Load(chapter);
                _program.Frames(120);
                // The game's pause window opened and closed: the three seconds start again.
                pause.ShowPausePopup();
                _program.Frames(1);
                pause._pause.Return();
                _program.Frames(170);
                Assert.False(WhatsNew.IsOpen);
                _program.Frames(20);
                Assert.True(WhatsNew.IsOpen);
            }
            finally
            {
                levels.Load(chapter);
                if (pause._pause.gameObject.activeSelf)
                    pause._pause.Return();
                PutBack(seen, shown);
                Plugin.RunHistory.Value = history;
            }
        }

        [Fact]
        public void AfterAnUpdateWhatsNewShowsTheNewerVersionsAndClosingRecordsTheVersion()
        {
            var seen = Plugin.LastVersionSeen.Value;
            var shown = (bool)Shown.GetValue(Plugin.Instance.GetComponent<WhatsNew>());
            try
            {
                StartWith("0.17.1");
                var screen = _program.Frames(190);
                Assert.True(WhatsNew.IsOpen);
                Assert.Contains("what's new", screen);
                var fresh = Text("New text").text;
                Assert.Contains(MyPluginInfo.PLUGIN_VERSION, fresh);
                Assert.Contains("0.17.2", fresh);
                Assert.DoesNotContain("0.17.1", fresh);
                Assert.Contains("0.17.1", Text("Earlier text").text);

                _program.Frames(1, "Return");
                Assert.False(WhatsNew.IsOpen);
                Assert.Equal(MyPluginInfo.PLUGIN_VERSION, Plugin.LastVersionSeen.Value);
                Assert.Contains("LastVersionSeen = " + MyPluginInfo.PLUGIN_VERSION, ConfigFile);
            }
            finally
            {
                PutBack(seen, shown);
            }
        }

        /// <summary>Which versions count as new after which version seen last: numbers compare part by part, the newest
        /// is always new, and the rest are earlier.</summary>
        [Theory]
        [InlineData("", "0.18.1", "0.18.0")]
        [InlineData("0.18.1", "0.18.1", "0.18.0")]
        [InlineData("0.19.0", "0.18.1", "0.18.0")]
        [InlineData("0.17.1", "0.17.2", "0.17.1")]
        [InlineData("0.9.3", "0.10.0", "0.9.3")]
        public void WhatsNewSplitsTheChangelogAtTheVersionSeenLast(string lastSeen, string oldestNew, string newestEarlier)
        {
            var (fresh, before) = Changelog.Split(lastSeen);
            Assert.Equal(MyPluginInfo.PLUGIN_VERSION, fresh[0].version);
            Assert.Equal(oldestNew, fresh[fresh.Count - 1].version);
            Assert.Equal(newestEarlier, before[0].version);
        }

        [Fact]
        public void ARunEndsAtTheBossRoomsExitWithTheEndingTheGamesAchievementAndItsNoticeTheKillsQuestCountAndTheRunsBossKillAndDamage()
        {
            var file = Path.Combine(AchievementStore.Folder, "achievements.json");
            var saved = File.Exists(file) ? File.ReadAllText(file) : null;
            var settings = (Plugin.RewardsEnabled.Value, Plugin.RewardsQuests.Value);
            var clock = DamageInsight.Rewards.RewardStore.Clock;
            const string quest = "enemy:Soldier";
            // The Steam account keeps the achievement on this machine: a new one for the test, taken back after it.
            var steam = Path.Combine(System.Environment.GetEnvironmentVariable("STEAM_STANDIN_DIR") is string dir && dir.Length > 0 ? dir : Path.Combine(Path.GetTempPath(), "steam-standin"),
                "achievements", Steamworks.SteamUser.GetSteamID().m_SteamID + ".txt");
            void ForgetOnSteam()
            {
                if (File.Exists(steam)) File.WriteAllLines(steam, File.ReadAllLines(steam).Where(l => !l.StartsWith("SavedElderEnt=")));
            }
            ForgetOnSteam();
            try
            {
                Plugin.RewardsEnabled.Value = true;
                Plugin.RewardsQuests.Value = true;
                int kills = DamageInsight.Rewards.RewardStore.Quest(quest).Kills;

                // The first room's enemy, once it has hit the player, and then the boss killed with the skull, and the
                // room's exit taken: the run's ending, and the game's achievement with the mod's notice.
                var screen = _program.Play(StartedProgram.ToTheFirstEnemy.Concat(StartedProgram.Repeat(130)).Concat(StartedProgram.KillTheFirstEnemy).Concat(new[] { "" }).Concat(StartedProgram.ToTheBoss)
                    .Concat(StartedProgram.Repeat(20, "X")).Concat(StartedProgram.TheExit).ToArray());
                Assert.Contains("Ending", screen);
                Assert.Contains("Achievement unlocked", screen);
                Assert.Contains(AchievementCatalog.Get("SavedElderEnt").Name, screen);
                Assert.True(AchievementStore.IsEarned("SavedElderEnt"));
                Assert.Contains("SavedElderEnt=", File.ReadAllText(steam));

                // The enemy's kill quest counts it, written a little later.
                Assert.Equal(kills + 1, DamageInsight.Rewards.RewardStore.Quest(quest).Kills);
                DamageInsight.Rewards.RewardStore.Clock = () => clock() + 10;
                _program.Frames(70);
                Assert.Contains("\"" + quest + "\": [" + (kills + 1) + ", ", File.ReadAllText(Path.Combine(DamageInsight.Rewards.RewardStore.Folder, "rewards.json")));
                // The run's record has the boss's kill, counted before the ending, and its Overview the damage dealt and taken.
                var run = RunRecord.FromJson(File.ReadAllText(RunJournal.PathOf(RunJournal.Runs().First().Id)));
                Assert.Equal((RunResult.Ending, "enemy:Yggdrasil", 1.0), (run.Result, run.LastBossId, run.Number("bossKills")));
                Assert.Contains(run.Events, e => e.Kind == "boss" && e.Id == "enemy:Yggdrasil");
                var page = _program.Frames(4, "K", "click You", "click Runs", "click " + RunPages.Date(run.Started) + "  " + RunPages.ResultWord(run));
                // The two kills' health (300), each of the thirty-odd hits counted rounded.
                Assert.InRange(run.Number("totalDamage"), 285, 315);
                Assert.Contains("Damage dealt<pos=83%>" + RunPages.N(run.Number("totalDamage")), page);
                Assert.True(run.Number("damageTaken") > 0);
                Assert.Contains("Damage taken<pos=83%>" + run.Number("damageTaken"), page);
                _program.Frames(1, "K");

                // The notice has slid out: no longer on the screen.
                Assert.DoesNotContain("Achievement unlocked", _program.Frames(330, "F"));
            }
            finally
            {
                // The notice slides out by itself; the achievement is taken back off the save.
                _program.Frames(330, "F");
                _program.BackToTheCastle();
                DamageInsight.Rewards.RewardStore.Clock = clock;
                (Plugin.RewardsEnabled.Value, Plugin.RewardsQuests.Value) = settings;
                PersistentSingleton<PlatformManager>.Instance._achievements.Remove(Achievement.Type.SavedElderEnt);
                if (saved == null)
                    File.Delete(file);
                else
                    File.WriteAllText(file, saved);
                AchievementStore.ForgetSlot();
                ForgetOnSteam();
            }
        }

        [Fact]
        public void WithClearViewOnAShotOfThePlayerFadesAsTheRunGoesOn()
        {
            var settings = new[] { Plugin.ClearViewEnabled, Plugin.ClearViewProjectiles, Plugin.ClearViewOverRun, Plugin.ClearViewWhenBusy, Plugin.RunHistory };
            var before = settings.Select(s => s.Value).ToArray();
            var lowest = Plugin.ClearViewLowest.Value;
            var levels = Singleton<Service>.Instance.levelManager;
            var chapter = levels.currentChapter.type;
            var shot = new GameObject("Clear view test shot").AddComponent<Projectile>();
            var sprite = new GameObject("Sprite").AddComponent<SpriteRenderer>();
            sprite.transform.SetParent(shot.transform, false);
            try
            {
                Plugin.ClearViewEnabled.Value = true;
                Plugin.ClearViewProjectiles.Value = true;
                Plugin.ClearViewOverRun.Value = true;
                Plugin.ClearViewWhenBusy.Value = false;
                Plugin.ClearViewLowest.Value = 0.4f;
                // The run history would keep this pretend run.
                Plugin.RunHistory.Value = false;
                // A shot fired without speed stays where it is.
                shot.Fire(levels.player, 10f, 0f, false, false, 0f, null, 0f);
                _program.Frames(60);
                var castle = sprite.color.a;
                levels.Load(Chapter.Type.Chapter1);
                _program.Frames(60);
                var first = sprite.color.a;
                levels.Load(Chapter.Type.Chapter3);
                _program.Frames(60);
                var third = sprite.color.a;

                // From its own opacity toward the faintest, 0.4, by how far the run has got: a quarter, then three.
                Assert.Equal(1f, castle, 3);
                Assert.Equal(0.85f, first, 3);
                Assert.Equal(0.55f, third, 3);
                // Gone, the shot gives its renderers their own opacity back.
                shot.Despawn();
                Assert.Equal(1f, sprite.color.a, 3);
            }
            finally
            {
                if (shot != null)
                    shot.Despawn();
                levels.Load(chapter);
                for (var i = 0; i < settings.Length; i++)
                    settings[i].Value = before[i];
                Plugin.ClearViewLowest.Value = lowest;
                _program.Frames(1);
            }
        }
    }
}
