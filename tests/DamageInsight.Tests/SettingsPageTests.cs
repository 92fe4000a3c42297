using System.IO;
using System.Linq;
using BepInEx.Configuration;
using DamageInsight.UI;
using Scenes;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace DamageInsight.Tests
{
    /// <summary>The settings page in the game's pause menu: its button, its groups and rows, the values' steps and Back.</summary>
    [Collection("Program")]
    public class SettingsPageTests
    {
        readonly StartedProgram _program;

        public SettingsPageTests(StartedProgram program)
        {
            _program = program;
        }

        static global::UI.UIManager Ui => Scene<GameBase>.instance.uiManager;

        static bool PauseOpen => Ui._pause.gameObject.activeSelf;

        /// <summary>The game's pause menu opened, and the mod's button on it pressed.</summary>
        void OpenPage()
        {
            Ui.ShowPausePopup();
            _program.Frames(2, "", "click " + MyPluginInfo.PLUGIN_NAME);
            Assert.True(SettingsPage.IsOpen);
        }

        /// <summary>Back (the game's Return) until the page and the pause menu are closed.</summary>
        void CloseAll()
        {
            for (var i = 0; i < 4 && PauseOpen; i++)
            {
                Ui._pause.Return();
                _program.Frames(1);
            }
        }

        static void Press(Component button)
        {
            button.GetComponent<Button>().onClick.Invoke();
        }

        /// <summary>The mouse comes over a chip.</summary>
        static void Hover(Component chip)
        {
            chip.GetComponent<IPointerEnterHandler>().OnPointerEnter(null);
        }

        static Transform Panel => Object.FindObjectOfType<SettingsPage>().transform.Find("Panel");

        /// <summary>A feature's name on the left.</summary>
        static Transform Feature(string name) => Panel.Cast<Transform>().First(c => c.name == "Chip" && c.Find("Label").GetComponent<TextMeshProUGUI>().text == name);

        /// <summary>The control of a row on the right: the <paramref name="nth"/> one after its label.</summary>
        static Transform Control(string label, int nth = 1)
        {
            var rows = Panel.Find("Settings").Cast<Transform>().ToList();
            var at = rows.FindIndex(c => c.name == "Label" && c.GetComponent<TextMeshProUGUI>().text == label);
            Assert.True(at >= 0, label + " is not on the page");
            return rows[at + nth];
        }

        static ConfigEntryBase Setting(string name) => (ConfigEntryBase)typeof(Plugin).GetField(name).GetValue(null);

        string ConfigFile => File.ReadAllText(Path.Combine(_program.Game, "BepInEx", "config", MyPluginInfo.PLUGIN_GUID + ".cfg"));

        [Fact]
        public void PauseMenuButtonOpensThePageASwitchIsWrittenAndBackClosesThePageFirst()
        {
            var before = Plugin.RewardsAchievements.Value;
            try
            {
                // The game's pause key opens its pause menu, which gains the mod's button.
                var screen = _program.Frames(1, "Escape");
                Assert.True(PauseOpen);
                Assert.Contains(MyPluginInfo.PLUGIN_NAME, screen);
                screen = _program.Frames(1, "click " + MyPluginInfo.PLUGIN_NAME);
                Assert.True(SettingsPage.IsOpen);
                // The groups and their features on the left, the first feature's settings on the right.
                foreach (var group in new[] { "Gameplay", "Information", "Helpers", "Online", "General" })
                    Assert.Contains(group, screen);
                Assert.Contains("Clear view", screen);
                Assert.Contains("Achievement bonuses", screen);
                Assert.Contains("Kill quests", screen);

                // A switch pressed is written to the config file at once.
                Press(Control("Achievement bonuses"));
                _program.Frames(1);
                Assert.Equal(!before, Plugin.RewardsAchievements.Value);
                Assert.Contains("RewardsAchievements = " + (!before).ToString().ToLowerInvariant(), ConfigFile);

                // Back closes the page first, the pause menu stays; Back again closes that.
                _program.Frames(1, "Escape");
                Assert.False(SettingsPage.IsOpen);
                Assert.True(PauseOpen);
                _program.Frames(1, "Escape");
                Assert.False(PauseOpen);
            }
            finally
            {
                CloseAll();
                Plugin.RewardsAchievements.Value = before;
            }
        }

        /// <summary>A value steps through its row's values: numbers stop at their ends, names and switches go round, and a
        /// value that is not one of the steps takes its place among them.</summary>
        [Theory]
        [InlineData("Rewards", "Coins a summon costs", "RewardsCoinsPerSummon", "5", 3, "5")]
        [InlineData("Rewards", "Coins a summon costs", "RewardsCoinsPerSummon", "1", 1, "1")]
        [InlineData("Rewards", "Coins a summon costs", "RewardsCoinsPerSummon", "7", 1, "5")]
        [InlineData("Rewards", "Coins a summon costs", "RewardsCoinsPerSummon", "0", 3, "1")]
        [InlineData("Clear view", "Faintest", "ClearViewLowest", "1", 3, "1")]
        [InlineData("Heal orbs", "Look", "HealOrbLookSetting", "Plus", 3, "Game")]
        [InlineData("Online co-op (open beta)", "Send run logs", "CoopSendRunLogs", "Ask", 1, "No")]
        [InlineData("Rewards", "Kill quests", "RewardsQuests", "true", 1, "false")]
        public void AValueStepsThroughItsRowsValues(string feature, string label, string setting, string from, int control, string to)
        {
            var entry = Setting(setting);
            var before = entry.GetSerializedValue();
            try
            {
                entry.SetSerializedValue(from);
                OpenPage();
                Hover(Feature(feature));
                _program.Frames(1);
                Press(Control(label, control));
                _program.Frames(1);
                Assert.Equal(to, entry.GetSerializedValue());
            }
            finally
            {
                CloseAll();
                entry.SetSerializedValue(before);
            }
        }

        [Fact]
        public void AKeyRowTakesTheNextKeyAndBackCancelsTheWaitBeforeThePage()
        {
            var before = Plugin.RoomRestartKey.Value;
            try
            {
                OpenPage();
                Assert.Contains("Press a key", _program.Frames(2, "click Restart room", "click " + Plugin.RoomRestartKey.Value));
                _program.Frames(1, "F7");
                Assert.Equal(KeyCode.F7, Plugin.RoomRestartKey.Value.MainKey);

                // Back while a key is awaited ends the wait; the key and the page stay.
                _program.Frames(2, "click F7", "Escape");
                Assert.True(SettingsPage.IsOpen);
                Assert.Equal(KeyCode.F7, Plugin.RoomRestartKey.Value.MainKey);
                Assert.DoesNotContain("Press a key", _program.Frames(1));
            }
            finally
            {
                CloseAll();
                Plugin.RoomRestartKey.Value = before;
            }
        }

        [Fact]
        public void KOnAWaitingKeyRowSetsTheKeyAndOpensNothing()
        {
            var before = Plugin.RoomRestartKey.Value;
            try
            {
                Plugin.RoomRestartKey.Value = new KeyboardShortcut(KeyCode.F5);
                var screen = _program.Frames(5, "Escape", "click SkulInsight QoL", "click Restart room", "click F5", "K");
                Assert.Equal(KeyCode.K, Plugin.RoomRestartKey.Value.MainKey);
                Assert.False(DamageInsight.Codex.CodexWindow.IsOpen);
                Assert.DoesNotContain("--- Codex", screen);
            }
            finally
            {
                CloseAll();
                Plugin.RoomRestartKey.Value = before;
                if (DamageInsight.Codex.CodexWindow.IsOpen) _program.Frames(1, "K");
            }
        }

        [Fact]
        public void TheLanguageRowShowsThePageInKoreanAndAKoreanRunTextReadsBackInEnglish()
        {
            var before = Plugin.Language.Value;
            try
            {
                Plugin.Language.Value = "";
                // The game's → English → Korean, on the General group's Language row.
                _program.Frames(5, "Escape", "click " + MyPluginInfo.PLUGIN_NAME, "click General", "click The game's", "click English");
                Assert.Equal("ko", Plugin.Language.Value);
                CloseAll();
                _program.Frames(1);
                var general = DamageInsight.Lang.Loc.T("General");
                var sounds = DamageInsight.Lang.Loc.T("Menu sounds");
                Assert.NotEqual("Menu sounds", sounds);
                var screen = _program.Frames(3, "Escape", "click " + MyPluginInfo.PLUGIN_NAME, "click " + general);
                Assert.Contains(sounds, screen);
                Assert.DoesNotContain("Menu sounds", screen);
                // A text with no row stays English.
                Assert.Equal("Not a text of the mod", DamageInsight.Lang.Loc.T("Not a text of the mod"));
                var attack = DamageInsight.Lang.Loc.T("Basic attack");

                // Back in English, a run's text written in Korean (a damage source) reads in English.
                Plugin.Language.Value = "en";
                _program.Frames(1);
                Assert.Equal("Basic attack", DamageInsight.Lang.AnyLanguage.Here(attack));
            }
            finally
            {
                CloseAll();
                Plugin.Language.Value = before;
                _program.Frames(1);
            }
        }

        [Fact]
        public void TheChangelogOpensFromGeneralAndBackClosesItBeforeThePage()
        {
            var seen = Plugin.LastVersionSeen.Value;
            try
            {
                OpenPage();
                var screen = _program.Frames(2, "click General", "click Open");
                Assert.True(WhatsNew.IsOpen);
                Assert.Contains(MyPluginInfo.PLUGIN_VERSION + "  ·  Changelog", screen);
                Assert.Contains("0.9.0", screen);

                Ui._pause.Return();
                _program.Frames(1);
                Assert.False(WhatsNew.IsOpen);
                Assert.True(SettingsPage.IsOpen);
                // Opened from the settings, it records no version.
                Assert.Equal(seen, Plugin.LastVersionSeen.Value);
            }
            finally
            {
                CloseAll();
                Plugin.LastVersionSeen.Value = seen;
            }
        }
    }
}
