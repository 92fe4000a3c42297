using System;
using Achievements = DamageInsight.Achievements;
using HarmonyLib;
using Platforms;

namespace DamageInsight.Patches
{
    public static class AchievementPatches
    {
        /// <summary>
        /// Every achievement the game grants goes through PlatformManager.SetAchievement; each one is handed to the tracker.
        /// </summary>
        [HarmonyPatch(typeof(PlatformManager), nameof(PlatformManager.SetAchievement))]
        [HarmonyPriority(Priority.First)]
        public static class SlotAchievements
        {
            private static void Prefix(Achievement.Type achievementType)
            {
                // Guard keeps a tracker failure from reaching the game's own achievement call.
                Guard.Run("Achievements", () => Achievements.AchievementTracker.OnSet(achievementType));
            }
        }
    }
}
