using FX;
using Scenes;
using Singletons;
using UI.Pause;
using UnityEngine;

namespace DamageInsight.UI
{
    /// <summary>
    /// Plays the pause menu's own select or close sound through the game's
    /// sound manager, when menu sounds are enabled.
    /// </summary>
    internal static class MenuSounds
    {
        public enum Kind { Select, Close }

        public static void Play(Kind kind)
        {
            // A missing setting is treated as sounds off.
            if (Plugin.MenuSoundsEnabled == null || !Plugin.MenuSoundsEnabled.Value)
                return;

            // Stays silent when there is no game scene, UI manager or pause panel.
            Panel panel = Scene<GameBase>.instance?.uiManager?._pause;
            if (panel == null)
                return;

            // Only Close picks the close sound; every other kind plays select.
            SoundInfo sound = kind == Kind.Close ? panel._closeSound : panel._selectSound;
            if (sound?.audioClip != null)
                PersistentSingleton<SoundManager>.Instance?.PlaySound(sound, Vector3.zero);
        }
    }
}
