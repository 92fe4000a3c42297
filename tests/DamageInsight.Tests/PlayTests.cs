using DamageInsight.SaveSlots;
using Level;
using Scenes;
using Xunit;

namespace DamageInsight.Tests
{
    /// <summary>The game's plain play that the mod's jobs rest on, from the start's input: loot, the gear popup, taking
    /// and swapping, the Codex's Arsenal, the save and the title, the sounds.</summary>
    [Collection("Program")]
    public class PlayTests
    {
        readonly StartedProgram _program;

        public PlayTests(StartedProgram program)
        {
            _program = program;
        }

        static LevelManager Levels => Singletons.Singleton<Services.Service>.Instance.levelManager;

        [Fact]
        public void AMenuClickLogsItsSound()
        {
            int before = _program.Log.Split("Sound: Close").Length;
            _program.Frames(4, "Escape", "click SkulInsight QoL", "click X", "Escape");
            Assert.Equal(before + 1, _program.Log.Split("Sound: Close").Length);
        }

        /// <summary>The pause menu's settings page plays the slot picked; the title is up after it.</summary>
        internal static string PlaySlot(StartedProgram program, int slot)
        {
            Plugin.SaveSlotSelected.Value = slot;
            return program.Frames(8, "Escape", "click SkulInsight QoL", "click Save slots", "click Play");
        }

        /// <summary>Back at the title after a slot switch, the player starts the game with a key.</summary>
        internal static void StartFromTitle(StartedProgram program)
        {
            Assert.True(DailyTests.Until(program, () => Scene<Main>.instance != null));
            program.Frames(3, "", "Space");
        }

        [Fact]
        public void ASwitchedSlotsTitleStartsTheGameOnAKey()
        {
            int own = SlotStore.Active, picked = Plugin.SaveSlotSelected.Value;
            try
            {
                string screen = PlaySlot(_program, own == 2 ? 3 : 2);
                Assert.Contains("Press any key", screen);
                Assert.Null(Levels.player);
                Assert.Contains("Press any key", _program.Frames(5));

                screen = _program.Frames(2, "Space");
                Assert.Null(Scene<Main>.instance);
                Assert.DoesNotContain("Press any key", screen);
                Assert.Equal(Chapter.Type.Castle, Levels.currentChapter.type);
                Assert.NotNull(Levels.player);
            }
            finally
            {
                if (SlotStore.Active != own) PlaySlot(_program, own);
                if (Scene<Main>.instance != null) StartFromTitle(_program);
                Plugin.SaveSlotSelected.Value = picked;
            }
        }
    }
}
