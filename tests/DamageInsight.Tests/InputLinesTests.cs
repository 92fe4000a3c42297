using System;
using System.IO;
using Characters;
using DamageInsight.Codex;
using DamageInsight.UI;
using UnityEngine;
using Xunit;

namespace DamageInsight.Tests
{
    /// <summary>The start's mouse and text lines (click, type) as a player uses them on the mod's windows.</summary>
    [Collection("Program")]
    public class InputLinesTests
    {
        readonly StartedProgram _program;

        public InputLinesTests(StartedProgram program)
        {
            _program = program;
        }

        static global::UI.Pause.Panel Pause => Scenes.Scene<Scenes.GameBase>.instance.uiManager._pause;

        [Fact]
        public void TheSettingsPagesSecondOpenOpensTheModsWindowAndTheCodexSearchIsTypedIntoAndEmptied()
        {
            var boss = CodexTests.Enemy(Key.Chimera, Character.Type.Boss);
            try
            {
                // Esc, the mod's button on the pause menu, General, and its second "Open" (Mods; the first is the changelog).
                _program.Frames(4, "Escape", "click " + MyPluginInfo.PLUGIN_NAME, "click General", "click Open #2");
                Assert.True(ModManagerWindow.IsOpen);
                Assert.False(WhatsNew.IsOpen);
                _program.Frames(1, "click Close");
                for (var i = 0; i < 3 && Pause.gameObject.activeSelf; i++)
                    _program.Frames(1, "Escape");

                // The Codex's search field clicked and a misspelt name typed: the boss met is listed; emptied, it is not.
                CodexTests.Hit(Singletons.Singleton<Services.Service>.Instance.levelManager.player, boss, 5);
                Assert.Contains("Chimera  · Bosses", _program.Frames(3, "K", "click Search by name…", "type chimra"));
                Assert.DoesNotContain("Chimera  · Bosses", _program.Frames(1, "type"));
                _program.Frames(2, "Escape", "K");
            }
            finally
            {
                UnityEngine.Object.Destroy(boss.gameObject);
                if (CodexWindow.IsOpen) CodexWindow.TestClose();
                for (var i = 0; i < 4 && (ModManagerWindow.IsOpen || Pause.gameObject.activeSelf); i++)
                    _program.Frames(1, "Escape");
            }
            Assert.False(CodexWindow.IsOpen);
        }

        [Fact]
        public void AChipThatShowsOnlyAnIconIsClickedByTheIconsNameAndALabelNothingShowsTakesNoFrame()
        {
            var canvas = UiKit.OverlayCanvas("tests icon chip " + Guid.NewGuid().ToString("N"), 0);
            try
            {
                // As the co-op window's player rows build theirs: a chip without text, a pixel icon on it.
                var clicks = 0;
                var chip = new UiKit.Chip(canvas.transform, "", 0f, 0f, 40f, () => clicks++) { ClickSound = false };
                UiKit.Image("Icon", chip.Background.transform, Color.white, PixelIcons.Get("heart"));
                _program.Frames(1, "click heart");
                Assert.Equal(1, clicks);

                Assert.Equal(0, Host.Program.Run(-1, new StringReader("click Nothing reads this\n"), TextWriter.Null));
                Assert.Contains("Nothing shown for: click Nothing reads this", _program.Log);
            }
            finally
            {
                UnityEngine.Object.Destroy(canvas.gameObject);
                _program.Frames(1);
            }
        }
    }
}
