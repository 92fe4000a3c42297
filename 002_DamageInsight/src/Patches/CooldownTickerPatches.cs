/*
 * Harmony postfixes write a remaining-seconds label onto the cooldown masks of skill icons and of
 * the weapon-swap icon, and keep the mouse cursor visible while the mod's windows are open. Each
 * ticker patch computes real seconds through CooldownFormat.RealSeconds, formats them and passes
 * the text to CooldownLabel.Set with a font borrowed from the game's own text. Each ticker has its
 * own failure flag.
 */
using HarmonyLib;
using System;
using UI;
using UnityEngine;

namespace DamageInsight.Patches
{
    [HarmonyPatch(typeof(IconWithCooldown), "Update")]
    public static class SkillCooldownTickerPatch
    {
        /// <summary>
        /// Set on the first exception and never cleared here, so a failing ticker stops for the
        /// rest of the session instead of logging every frame.
        /// </summary>
        private static bool _failed;

        private static void Postfix(IconWithCooldown __instance)
        {
            using (Crash.Perf.Measure("Cooldown numbers"))
            {
                if (_failed || (UnityEngine.Object)__instance == (UnityEngine.Object)null || (UnityEngine.Object)__instance._cooldownMask == (UnityEngine.Object)null)
                    return;
                try
                {
                    Characters.Cooldowns.CooldownSerializer c = __instance.cooldown;
                    double sec = 0;
                    // Only skill cooldowns with timing data and more than 0.1% remaining get a
                    // value. Otherwise sec stays 0 and the label is still set with the formatted
                    // zero, so it is refreshed rather than left stale.
                    if (Plugin.CooldownTicker.Value && c != null && c.type == Characters.Cooldowns.CooldownSerializer.Type.Skill && c.time != null && c.remainPercent > 0.001f)
                        sec = UI.CooldownFormat.RealSeconds(c.time.remainTime, c.time.GetCooldownSpeed());
                    // Reusing the icon's streak font makes the label match the game's text, and
                    // null is passed when there is none.
                    TMPro.TMP_FontAsset font = __instance._remainStreaks != null ? __instance._remainStreaks.font : null;
                    UI.CooldownLabel.Set(__instance._cooldownMask.transform, UI.CooldownFormat.Format(sec, Plugin.CooldownTickerUnit?.Value ?? false), font);
                }
                catch (Exception ex)
                {
                    _failed = true;
                    Plugin.Log.LogWarning($"Skill cooldown ticker switched off after an error: {ex}");
                }
            }
        }
    }

    [HarmonyPatch(typeof(global::UI.Hud.HeadupDisplay), "Update")]
    public static class SwapCooldownTickerPatch
    {
        private static bool _failed;

        /// <summary>
        /// Harmony fills each parameter from the private field named after the three leading
        /// underscores.
        /// </summary>
        private static void Postfix(UnityEngine.UI.Image ____changeWeaponCooldown, Characters.Player.WeaponInventory ____weaponInventory, Characters.Character ____character, ActionIcon[] ____skills)
        {
            using (Crash.Perf.Measure("Cooldown numbers"))
            {
                if (_failed || (UnityEngine.Object)____changeWeaponCooldown == (UnityEngine.Object)null)
                    return;
                try
                {
                    double sec = 0;
                    // Swap time is shown only while a next weapon exists, scaled by the
                    // character's swap cooldown speed.
                    if (Plugin.CooldownTicker.Value && (UnityEngine.Object)____character != (UnityEngine.Object)null && (UnityEngine.Object)____weaponInventory != (UnityEngine.Object)null && ____weaponInventory.next != null)
                        sec = UI.CooldownFormat.RealSeconds(____weaponInventory._remainCooldown, ____character.stat.GetSwapCooldownSpeed());
                    // The first skill icon's streak text supplies the font, and the label gets
                    // null if no skill icon exists.
                    TMPro.TMP_Text text = ____skills != null && ____skills.Length > 0 && ____skills[0] != (UnityEngine.Object)null ? ((IconWithCooldown)____skills[0])._remainStreaks : null;
                    UI.CooldownLabel.Set(____changeWeaponCooldown.transform, UI.CooldownFormat.Format(sec, Plugin.CooldownTickerUnit?.Value ?? false), (UnityEngine.Object)text != null ? text.font : null);
                }
                catch (Exception ex)
                {
                    _failed = true;
                    Plugin.Log.LogWarning($"Swap cooldown ticker switched off after an error: {ex}");
                }
            }
        }
    }

    [HarmonyPatch(typeof(CursorManager), "Update")]
    public static class CursorPatch
    {
        private static void Postfix()
        {
            // Running after CursorManager's own Update, this re-shows the cursor every frame that
            // any of these windows is open.
            if (UI.CombatLogWindow.IsOpen || Codex.CodexWindow.IsOpen || UI.WhatsNew.IsOpen || UI.UpdateNotice.IsOpen || UI.CoopConflictNotice.IsOpen || UI.ReportWindow.IsOpen || Crash.RunLogs.AskOpen)
                Cursor.visible = true;
        }
    }
}
