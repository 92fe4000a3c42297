using DamageInsight.UI;
using HarmonyLib;
using UI.Pause;

namespace DamageInsight.Patches;

/// <summary>Adds the mod settings page's button to the pause menu.</summary>
[HarmonyPatch(typeof(Menu), nameof(Menu.Awake))]
public static class PauseMenuButtonPatch
{
    static void Postfix(Menu __instance)
    {
        Guard.Run("Pause menu button", () => SettingsPage.AttachTo(__instance));
    }
}

/// <summary>Going back first closes the mod's own windows when one of them handles it.</summary>
[HarmonyPatch(typeof(Panel), nameof(Panel.Return))]
public static class PauseReturnPatch
{
    static bool Prefix()
    {
        bool handled = false;
        // The mod manager window gets the first chance and the settings page only if the window
        // did not handle it. If this throws, handled stays false.
        Guard.Run("Settings page (back)", () => handled = ModManagerWindow.HandleBack() || SettingsPage.HandleBack());
        // Returning false from a Harmony prefix skips the game's Return, so one back press closes
        // only the mod's window.
        return !handled;
    }
}
