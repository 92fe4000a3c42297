using System;
using System.IO;
using System.Linq;
using Characters;
using Characters.Gear.Items;
using Characters.Gear.Weapons;
using DamageInsight.Codex;
using DamageInsight.Achievements;
using DamageInsight.History;
using DamageInsight.SaveSlots;
using DamageInsight.UI;
using Level;
using Platforms;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace DamageInsight.Tests
{
    /// <summary>Run history, records, achievements, save slots and the room restart, as the started program does them.</summary>
    [Collection("Program")]
    public class HistoryTests
    {
        readonly StartedProgram _program;

        public HistoryTests(StartedProgram program)
        {
            _program = program;
        }

        static LevelManager Levels => Singletons.Singleton<Services.Service>.Instance.levelManager;

        static T Gear<T>(string name, Characters.Gear.Gear.Type type) where T : Characters.Gear.Gear
        {
            var gear = new GameObject(name).AddComponent<T>();
            gear.type = type;
            return gear;
        }

        [Fact]
        public void ARunPlayedToDeathIsKeptAndShowsOnRunsWithItsGearDamageStarringKeepsIt()
        {
            var inventory = Levels.player.playerComponents.inventory;
            var heldItems = inventory.item.items.ToList();
            var ring = Gear<Item>("TestRing", Characters.Gear.Gear.Type.Item);
            var cape = Gear<Item>("TestCape", Characters.Gear.Gear.Type.Item);
            try
            {
                // Into chapter 1 with an item; the first room's enemy killed with the skull, an item picked up in place of
                // the other; then the player stands before the boss until it kills them: the result screen.
                inventory.item.items.Add(ring);
                _program.Play(StartedProgram.ToTheFirstEnemy.Concat(StartedProgram.Repeat(180)).Concat(StartedProgram.KillTheFirstEnemy).Concat(StartedProgram.Repeat(30)).ToArray());
                Assert.NotNull(RunJournal.Current);
                inventory.item.Change(ring, cape);
                var screen = _program.Play(StartedProgram.ToTheBoss.Concat(StartedProgram.Repeat(2500)).ToArray());
                Assert.True(Levels.player.health.dead);
                Assert.Contains("Game over", screen);

                var run = RunJournal.Runs().First();
                Assert.Equal(RunResult.Death, run.Result);
                // Written to the run history: the rooms with their kills, the killer, the item picked up.
                var kept = RunRecord.FromJson(File.ReadAllText(RunJournal.PathOf(run.Id)));
                Assert.Equal(new[] { ("Chapter1", "Room 1", 1), ("Chapter1", "Room 2", 0), ("Chapter2", "Room 1", 0) }, kept.Maps.Select(m => (m.Chapter, m.Map, m.Kills)));
                Assert.Equal(1, kept.Number("kills"));
                Assert.Equal("enemy:Yggdrasil", kept.KillerId);
                Assert.Contains(kept.Events, e => e.Id == "item:TestCape" && e.Other == "item:TestRing");

                // The result closes on F: the castle. Codex, You, Runs: the run, its damage by gear, and the star that keeps it.
                _program.Play("F", "");
                Assert.Equal(Chapter.Type.Castle, Levels.currentChapter.type);
                var page = _program.Frames(5, "K", "click You", "click Runs", "click " + RunPages.Date(run.Started) + "  " + RunPages.ResultWord(run));
                Assert.Contains("Killed by <link=\"enemy:Yggdrasil\">", page);
                Assert.Contains("Kills<pos=83%>1", page);
                Assert.Contains("Skull: Basic attack", _program.Frames(2, "click Damage"));
                _program.Frames(1, "click Keep (star)");
                Assert.True(RunRecord.FromJson(File.ReadAllText(RunJournal.PathOf(run.Id))).Favourite);

                // Records: the run counts, and its killer is among the deaths.
                var records = _program.Frames(3, "click Records", "click Deaths");
                Assert.Contains("Who killed you", records);
                Assert.Contains("<u>Yggdrasil</u>", records);

                // Back on the run's page (two clicks on Back, a line between them), its end screen shows again.
                _program.Frames(4, "click Back", "", "click Back", "click End screen");
                Assert.True(EndScreenView.IsOpen);
                var end = _program.Frames(30);
                Assert.Contains("--- DamageInsight_EndScreen", end);
                Assert.Contains("Chapter2 stage 1", end);
                _program.Frames(1, "Escape");
                Assert.False(EndScreenView.IsOpen);
            }
            finally
            {
                if (CodexWindow.IsOpen) _program.Frames(1, "K");
                Scenes.Scene<Scenes.GameBase>.instance.uiManager.gameResult.Close();
                _program.BackToTheCastle();
                inventory.item.items.Clear();
                inventory.item.items.AddRange(heldItems);
                foreach (var g in new Characters.Gear.Gear[] { ring, cape })
                    Object.Destroy(g.gameObject);
                _program.Frames(40);
            }
            Assert.Null(RunJournal.Current);
        }

        void StartFromTitle() => PlayTests.StartFromTitle(_program);

        /// <summary>The settings page's slot row: the slot picked, then Play.</summary>
        string PlaySlot(int slot)
        {
            Plugin.SaveSlotSelected.Value = slot;
            string said = "";
            SettingsCatalog.Run("slot-play", null, s => said = s);
            if (said == null) StartFromTitle();
            return said;
        }

        [Fact]
        public void AnAchievementTheGameSetsIsTheActiveSlotsOnlyAndASlotSwitchMovesTheSlotsFiles()
        {
            int own = SlotStore.Active, picked = Plugin.SaveSlotSelected.Value;
            int other = own == 2 ? 3 : 2;
            const string id = nameof(Achievement.Type.HiddenExistence);
            try
            {
                // The game sets it: this slot has it, in its own folder.
                Singletons.PersistentSingleton<PlatformManager>.Instance.SetAchievement(Achievement.Type.HiddenExistence);
                Assert.True(AchievementStore.IsEarned(id));
                Assert.Contains("\"" + id + "\"", File.ReadAllText(Path.Combine(CodexTracker.Folder, "achievements.json")));
                Assert.Contains("+ Hidden Existence", _program.Frames(5, "K", "click You", "click Achievements", "click >"));
                _program.Frames(1, "K");

                // Another slot: the own slot's files are parked in its slot folder, and the achievement is not the other's.
                Assert.Null(PlaySlot(other));
                Assert.Equal(other, SlotStore.Active);
                Assert.Contains("\"" + id + "\"", File.ReadAllText(Path.Combine(SlotStore.CodexPath(own), "achievements.json")));
                Assert.False(AchievementStore.IsEarned(id));
                var screen = _program.Frames(5, "K", "click You", "click Achievements", "click >");
                Assert.Contains("Hidden Existence", screen);
                Assert.DoesNotContain("+ Hidden Existence", screen);
                _program.Frames(1, "K");
            }
            finally
            {
                if (CodexWindow.IsOpen) _program.Frames(1, "K");
                if (SlotStore.Active != own) Assert.Null(PlaySlot(own));
                Plugin.SaveSlotSelected.Value = picked;
            }
            // Back in the own slot, its files are in place again.
            Assert.True(AchievementStore.IsEarned(id));
            Assert.False(Directory.Exists(SlotStore.CodexPath(own)));
        }

        [Fact]
        public void SlotOneTakesOverTheSteamAccountsAchievementsOnceWhenItsListIsShown()
        {
            Assert.Equal(1, SlotStore.Active);
            // Slot 1's record is put aside, so that its take-over is still to come.
            string file = Path.Combine(AchievementStore.Folder, "achievements.json"), aside = file + ".aside";
            if (File.Exists(file)) File.Move(file, aside, true);
            AchievementStore.ForgetSlot();
            // A Steam account of its own, which holds one achievement.
            string steam = Environment.GetEnvironmentVariable("STEAM_STANDIN_DIR");
            Environment.SetEnvironmentVariable("STEAM_STANDIN_DIR", Path.Combine(_program.Game, "steam-takeover"));
            try
            {
                Steamworks.SteamUserStats.SetAchievement("RookieWelcome");
                Assert.Contains("Taken over from your Steam account", _program.Frames(4, "K", "click You", "click Achievements", "click + Rookie Welcome"));

                // Once: what the Steam account earns later is slot 1's only when slot 1 earns it.
                Steamworks.SteamUserStats.SetAchievement("NewBeginning");
                Assert.Contains("--- Codex", _program.Frames(3, "K", "K", "click Achievements"));
                Assert.True(AchievementStore.IsEarned("RookieWelcome"));
                Assert.False(AchievementStore.IsEarned("NewBeginning"));
            }
            finally
            {
                if (CodexWindow.IsOpen) _program.Frames(1, "K");
                Environment.SetEnvironmentVariable("STEAM_STANDIN_DIR", steam);
                if (File.Exists(file)) File.Delete(file);
                if (File.Exists(aside)) File.Move(aside, file);
                AchievementStore.ForgetSlot();
            }
        }

        [Fact]
        public void F5TwiceInARoomGoesBackToTheRoomWithItsGear()
        {
            try
            {
                // A run's id is the second it starts in: another test's run may have started in this one.
                System.Threading.Thread.Sleep(1000);
                // Into a run: the first room cleared, the item room's item taken, on through its door.
                PlayTests.ClearFirstRoom(_program);
                PlayTests.ToItemRoom(_program);
                string item = Map.Instance.GetComponentsInChildren<Item>().Single().name;
                _program.Frames(7, "F", "RightArrow", "RightArrow", "RightArrow", "RightArrow", "RightArrow", "RightArrow");
                _program.Frames(40, "F");
                Assert.Equal(Chapter.Type.Chapter2, Levels.currentChapter.type);
                var run = RunJournal.Current;
                Assert.NotNull(run);

                // What changes later in the room is undone by F5, F5.
                _program.Play(StartedProgram.Repeat(5, "RightArrow"));
                _program.Frames(1, "F5");
                Assert.False(RoomRestart.Restarting);
                _program.Frames(1, "F5");
                Assert.True(RoomRestart.Restarting);
                Assert.True(DailyTests.Until(_program, () => !RoomRestart.Restarting));
                Assert.Equal(Chapter.Type.Chapter2, Levels.currentChapter.type);
                Assert.Equal(0, Levels.currentChapter.currentStage.pathIndex);
                Assert.Equal(0f, Levels.player.transform.position.x);
                Assert.Equal(item, Levels.player.playerComponents.inventory.item.items.Single().name);

                // The run counts the restart, in its file once written.
                Assert.True(DailyTests.Until(_program, () => RunJournal.Load(run.Id)?.Number("roomRestarts") == 1));
            }
            finally
            {
                // The game fades in once its scene has started.
                var fade = Singletons.Singleton<Services.Service>.Instance.fadeInOut;
                fade.StartCoroutine(fade.CFadeIn());
                PlayTests.BackToCastle(_program);
            }
        }

        static RunRecord Run(string id, RunResult result, int seconds = 100, bool dark = false)
        {
            var started = new DateTime(2026, 1, 1).AddMinutes(int.Parse(id));
            return new RunRecord { Id = id, Started = started, Result = result, DarkMirror = dark, StartPlay = 0, EndPlay = seconds };
        }

        [Fact]
        public void RecordsCountEndedRunsOfTheFilterAndTakeBestsOnlyFromRunsPlayedFromTheirStart()
        {
            var fast = Run("1", RunResult.Ending, 600);
            var late = Run("2", RunResult.Ending, 300);
            late.Numbers["joinedLate"] = 1;
            var death = Run("3", RunResult.Death, 50, dark: true);
            death.Killer = "Dark Skul";
            death.KillerId = "enemy:DarkSkul1";
            death.EndChapter = "HardmodeChapter2";
            death.EndStage = 3;
            var runs = new[] { fast, late, death, Run("4", RunResult.Abandoned), Run("5", RunResult.InProgress) };

            var all = RunRecords.Of(runs);
            Assert.Equal((4, 2, 1, 1), (all.Runs, all.Wins, all.Deaths, all.Abandoned));
            Assert.Equal(2.0 / 3, all.WinRate);
            Assert.Same(fast, all.FastestWin.Run);
            Assert.Equal(1, all.Bosses.Single(b => b.Id == "enemy:DarkSkul1").KilledYou);
            Assert.Equal("Chapter2/3", all.Places.Single().Id);

            Assert.Equal((3, 0), (RunRecords.Of(runs, RecordFilter.Normal).Runs, RunRecords.Of(runs, RecordFilter.Normal).Deaths));
            Assert.Equal(1, RunRecords.Of(runs, RecordFilter.DarkMirror).Runs);
        }

        [Fact]
        public void PruningShrinksOnlyTheOldestRunsPastTheKeptNumberAndNeverAStarredOne()
        {
            var runs = Enumerable.Range(10, 25).Select(i => Run(i.ToString(), RunResult.Death)).ToList();
            runs[0].Favourite = true;
            runs[1].Shrunk = true;
            runs.Add(Run("9", RunResult.Unknown));
            Assert.Equal(new[] { "14", "13", "12" }, RunIndex.ToShrink(runs, 20));
        }

        [Theory]
        [InlineData("{\"active\": 3}", 3)]
        [InlineData("{\"active\": 9}", 9)]
        [InlineData("{\"active\": 6}", 1)]
        [InlineData("{\"active\": 0}", 1)]
        [InlineData("not json", 1)]
        public void TheSlotsStateKeepsASlotOfTheListOrTheDailySlotElseSlotOne(string state, int active)
        {
            string live = SlotStore.Folder;
            string folder = Path.Combine(_program.Game, "slots-" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "slots.json"), state);
                SlotStore.Folder = folder;
                SlotStore.Load();
                Assert.Equal(active, SlotStore.Active);
                Assert.Equal(Path.Combine(folder, "slot2", "Codex"), SlotStore.CodexPath(2));
            }
            finally
            {
                SlotStore.Folder = live;
                SlotStore.Load();
            }
        }
    }
}