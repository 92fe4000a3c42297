/*
 * Plays the pause menu's select or close clip through SoundManager, and does nothing when the
 * setting is off or unset or when the scene, menu or clip is missing.
 */
using UnityEngine;

namespace DamageInsight.UI
{
    internal static class MenuSounds
    {
        public enum Kind { Select, Close }

        // Play the pause menu's clip for the requested event.
        public static void Play(Kind kind)
        {
            if (Plugin.MenuSoundsEnabled == null || !Plugin.MenuSoundsEnabled.Value) return;

            var pause = Scenes.Scene<Scenes.GameBase>.instance?.uiManager?._pause;
            if (pause == null) return;

            // Any kind other than Close plays the select clip.
            var sound = kind == Kind.Close ? pause._closeSound : pause._selectSound;
            if (sound?.audioClip != null)
                SoundManager.Instance?.PlaySound(sound, Vector3.zero);
        }
    }
}
