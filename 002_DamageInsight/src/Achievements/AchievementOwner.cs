using System.Collections.Concurrent;
using HarmonyLib;
using DamageInsight.Crash;
using DamageInsight.Recording;
using Platforms;

namespace DamageInsight.Achievements
{
    /// <summary>
    /// What kind of achievement it is.
    /// </summary>
    public enum AchievementKind
    {
        /// <summary>
        /// Other is zero, so a default AchievementKind is Other.
        /// </summary>
        Other,
        Boss,
        NoHit,
        Skull,
        DarkMirror,
        Daily,
    }
}
