using DamageInsight.Crash;
using HarmonyLib;
using UserInput;

namespace DamageInsight.Patches
{
    // The controls page subscribes its "last input changed" handler in OnEnable and never unsubscribes,
    // so each opening adds another copy. Removing the handler before OnEnable and after OnDisable keeps
    // at most one.
    public static class GameBugFixes
    {
        private static void Safe(global::UI.Pause.Controls page)
        {
            Unsubscribe(page);
        }

        private static void Unsubscribe(global::UI.Pause.Controls page)
        {
            try
            {
                KeyMap map = KeyMapper.Map;
                if (map != null && page != null) map.OnSimplifiedLastInputTypeChanged -= page.OnSimplifiedLastInputTypeChanged;
            }
            catch (System.Exception e)
            {
                // A failure is reported, not thrown, so the game's OnEnable or OnDisable still
                // runs.
                Guard.Report("Controls page fix", e);
            }
        }

        [HarmonyPatch(typeof(global::UI.Pause.Controls), nameof(global::UI.Pause.Controls.OnEnable))]
        public static class ControlsPageSubscribesOnce
        {
            /// <summary>
            /// Runs before OnEnable subscribes, so the handler it adds is the only copy.
            /// </summary>
            private static void Prefix(global::UI.Pause.Controls __instance) => GameBugFixes.Safe(__instance);
        }

        [HarmonyPatch(typeof(global::UI.Pause.Controls), nameof(global::UI.Pause.Controls.OnDisable))]
        public static class ControlsPageLetsGo
        {
            /// <summary>
            /// Runs after OnDisable, so no copy stays subscribed while the page is hidden.
            /// </summary>
            private static void Postfix(global::UI.Pause.Controls __instance) => GameBugFixes.Safe(__instance);
        }
    }
}
