using Characters.Abilities.Revive;
using static Characters.WitchBonus;
using HarmonyLib;
using Platforms;
using UI;
using UI.GearPopup;
using UI.Inventory;
using UI.Pause;

namespace DamageInsight.Coop
{
    /// <summary>
    /// In a party nothing on one machine is allowed to stop the action for everyone. The game
    /// pauses for its menus and slows down for a revive (revive-on-death gear, the witch's
    /// revive); in a party both are refused.
    /// </summary>
    [HarmonyPatch(typeof(ChronometerBase), nameof(ChronometerBase.AttachTimeScale),
        new System.Type[] { typeof(object), typeof(float) })]
    internal static class CoopNoPause
    {
        static bool Prefix(ChronometerBase __instance, object key, float timeScale)
        {
            // Only a full stop (scale 0) of the global clock by a menu is refused. Other clocks,
            // scales and keys pass through.
            if (timeScale != 0f || __instance != Chronometer.global || !IsMenu(key)) return true;
            if (CoopWorld.Current?.Active != true) return true;
            CoopTrace.Write("no-pause", CoopWorld.CurrentRoom(), -1, null, key.GetType().Name);
            // Skips AttachTimeScale, so the menu opens without the game stopping.
            return false;
        }

        internal static bool IsMenu(object key) =>
            key is global::UI.Pause.Panel || key is global::UI.Inventory.Panel || key is Confirm || key is ItemSelect ||
            key is Platforms.PlatformPauseHandler;
    }

    /// <summary>
    /// This is the overload with a third float. Only the key is checked, so any time scale these
    /// keys attach to the global clock is refused.
    /// </summary>
    [HarmonyPatch(typeof(ChronometerBase), nameof(ChronometerBase.AttachTimeScale),
        new System.Type[] { typeof(object), typeof(float), typeof(float) })]
    internal static class CoopNoShowSlowMotion
    {
        static bool Prefix(ChronometerBase __instance, object key)
        {
            if (__instance != Chronometer.global) return true;
            // Only keys of type Instance or ReviveOnce are refused.
            if (!(key is Instance) && !(key is ReviveOnce)) return true;
            if (CoopWorld.Current?.Active != true) return true;
            CoopTrace.Write("no-slow-motion", CoopWorld.CurrentRoom(), -1, null, key.GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// A critical hit normally plays the game's whole critical effect. In a party only its
    /// vignette is played.
    /// </summary>
    [HarmonyPatch(typeof(Characters.Player.PlayerCriticalEffect), nameof(Characters.Player.PlayerCriticalEffect.OnGaveDamage))]
    internal static class CoopNoCritSlowMotion
    {
        static bool Prefix(Characters.Player.PlayerCriticalEffect __instance, Characters.ITarget target,
            in Characters.Damage tookDamage)
        {
            if (CoopWorld.Current?.Active != true) return true;
            // In a party every branch returns false, so the original effect never runs.
            // Non-critical or zero-damage hits play nothing.
            if (!tookDamage.critical || tookDamage.amount <= 0)
                return false;
            if (target?.character == null)
                return false;
            // The flash, and nothing else.
            __instance._vignette.Run(__instance._character);
            return false;
        }
    }
}
