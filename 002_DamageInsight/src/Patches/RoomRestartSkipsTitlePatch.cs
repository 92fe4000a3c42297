using DamageInsight.SaveSlots;
using HarmonyLib;

namespace DamageInsight.Patches
{
    // An armed restart must not introduce itself: once the logo animations
    // are done, the title is skipped while the restart is continuing.
    [HarmonyPatch(typeof(global::Scenes.Main), "LogoAnimationsCompleted")]
    public static class RoomRestartSkipsTitlePatch
    {
        static bool Prefix()
        {
            bool skip = false;
            Guard.Run("Restart room (title)", () => skip = RoomRestart.Restarting);
            // Returning false skips the game's handler. Should the check fail, skip stays false
            // and the title shows.
            return !skip;
        }
    }
}
