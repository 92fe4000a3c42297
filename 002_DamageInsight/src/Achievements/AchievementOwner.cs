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

    /// <summary>
    /// How an achievement came to be marked earned: <see cref="Run"/> by this
    /// machine's own run, <see cref="Save"/> from a game save file,
    /// <see cref="Steam"/> from Steam.
    /// </summary>
    public enum EarnedHow
    {
        /// <summary>
        /// Run is zero, so an EarnedHow left unset reads as earned by this machine's own run.
        /// </summary>
        Run,
        Save,
        Steam,
    }
}
