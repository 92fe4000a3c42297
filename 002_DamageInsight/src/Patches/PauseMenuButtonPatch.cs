using DamageInsight.UI;
using HarmonyLib;

namespace DamageInsight.Patches
{
    [HarmonyPatch(typeof(global::UI.Pause.Menu), "Awake")]
    public static class PauseMenuButtonPatch
    {
        static void Postfix(global::UI.Pause.Menu __instance)
        {
            Guard.Run("Pause menu button", () => SettingsPage.AttachTo(__instance));
        }
    }

    // The Back press the settings page (and the manager) reserve for themselves
    // must not reach anything of the game underneath.
    [HarmonyPatch(typeof(global::UI.Pause.Panel), "Return")]
    public static class PauseReturnPatch
    {
        static bool Prefix()
        {
            bool handled = false;
            // The first window to claim Back takes it and later ones are not asked, so this order
            // decides which closes first.
            Guard.Run("Settings page (back)", () =>
                handled = DamageInsight.UI.ReportWindow.HandleBack()
                || ModManagerWindow.HandleBack()
                || DamageInsight.UI.CoopWindow.HandleBack()
                || SettingsPage.HandleBack());
            // Returning false keeps the game's Return from also acting on the press.
            return !handled;
        }
    }

    // While the chat has the keyboard, the pause menu does not open — that
    // would take the text field from under the typist.
    [HarmonyPatch(typeof(global::UI.Pause.PauseEventSystem), "Run")]
    public static class PauseForChatPatch
    {
        static bool Prefix()
        {
            bool blocked = false;
            Guard.Run("Co-op chat (pause)", () =>
                blocked = DamageInsight.UI.CoopChat.BlocksPause);
            // If the check fails, blocked stays false and the menu opens as usual.
            return !blocked;
        }
    }
}
