using System.IO;
using System.Linq;
using Characters;
using Characters.Gear.Items;
using Characters.Gear.Weapons;
using DamageInsight.Codex;
using DamageInsight.History;
using Level;
using UnityEngine;
using Xunit;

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
            var player = Levels.player;
            var inventory = player.playerComponents.inventory;
            var castle = Map.Instance;
            var skull = Gear<Weapon>("TestBoneSkull", Characters.Gear.Gear.Type.Weapon);
            var ring = Gear<Item>("TestRing", Characters.Gear.Gear.Type.Item);
            var cape = Gear<Item>("TestCape", Characters.Gear.Gear.Type.Item);
            Map room = null;
            Character trash = null, boss = null;
            try
            {
                // The run starts with the gear the game hands out, in the first room of chapter 1.
                inventory.weapon.ForceEquipAt(skull, 0);
                inventory.item.items.Add(ring);
                Levels.Load(Chapter.Type.Chapter1);
                room = new GameObject("TestRoom").AddComponent<Map>();
                Levels.InvokeOnMapChanged();
                _program.Frames(150);
                Assert.NotNull(RunJournal.Current);

                // Enemies hit and killed; an item picked up in place of another; the player killed.
                trash = CodexTests.Enemy(Key.None, Character.Type.TrashMob, 30);
                boss = CodexTests.Enemy(Key.Yggdrasil, Character.Type.Boss, 200);
                CodexTests.Hit(player, trash, 50);
                CodexTests.Hit(player, boss, 120);
                CodexTests.Hit(player, boss, 120);
                inventory.item.Change(ring, cape);
                _program.Frames(40);
                var killer = CodexTests.Enemy(Key.Pope, Character.Type.Boss);
                CodexTests.Hit(killer, player, player.health.currentHealth);
                Object.Destroy(killer.gameObject);
                Scenes.Scene<Scenes.GameBase>.instance.uiManager.gameResult.Show();

                var run = RunJournal.Runs().First();
                Assert.Equal(RunResult.Death, run.Result);
                // Written to the run history: the room with its kills, the boss, the killer, the item picked up.
                var kept = RunRecord.FromJson(File.ReadAllText(RunJournal.PathOf(run.Id)));
                Assert.Equal("TestRoom", kept.Maps.Single().Map);
                Assert.Equal(2, kept.Maps.Single().Kills);
                Assert.Equal("enemy:Yggdrasil", kept.LastBossId);
                Assert.Equal("enemy:Pope", kept.KillerId);
                Assert.Contains(kept.Events, e => e.Id == "item:TestCape" && e.Other == "item:TestRing");

                // Codex, You, Runs: the run, its damage by gear, and the star that keeps it.
                _program.Frames(1, "K");
                Assert.True(CodexTests.Click("Codex", "You"));
                Assert.True(CodexTests.Click("Codex", "Runs"));
                Assert.True(CodexTests.Click("Codex", RunPages.Date(run.Started) + "  " + RunPages.ResultWord(run)));
                Assert.Contains("Killed by", _program.Frames(1));
                Assert.True(CodexTests.Click("Codex", "Damage"));
                Assert.Contains("TestBoneSkull: Basic attack", _program.Frames(1));
                Assert.True(CodexTests.Click("Codex", "Keep (star)"));
                Assert.True(RunRecord.FromJson(File.ReadAllText(RunJournal.PathOf(run.Id))).Favourite);

                // Records: the run counts, and its killer is among the deaths.
                Assert.True(CodexTests.Click("Codex", "Records"));
                Assert.True(CodexTests.Click("Codex", "Deaths"));
                var records = _program.Frames(1);
                Assert.Contains("Who killed you", records);
                Assert.Contains("<u>Pope</u>", records);
            }
            finally
            {
                if (CodexWindow.IsOpen) _program.Frames(1, "K");
                Scenes.Scene<Scenes.GameBase>.instance.uiManager.gameResult.Close();
                player.health.Revive();
                if (room != null) Object.Destroy(room.gameObject);
                foreach (var c in new[] { trash, boss })
                    if (c != null) Object.Destroy(c.gameObject);
                Map.Instance = castle;
                Levels.Load(Chapter.Type.Castle);
                inventory.weapon.weapons[0] = null;
                inventory.item.items.Clear();
                foreach (var g in new Characters.Gear.Gear[] { skull, ring, cape })
                    Object.Destroy(g.gameObject);
                _program.Frames(40);
            }
            Assert.Null(RunJournal.Current);
        }
    }
}
