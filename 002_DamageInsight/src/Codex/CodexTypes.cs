using UnityEngine;

namespace DamageInsight.Codex
{
    /// <summary>
    /// The tabs of the codex.
    /// </summary>
    public enum CodexCategory
    {
        /// <summary>
        /// Enemies is zero, so a default CodexCategory points at it.
        /// </summary>
        Enemies,
        Bosses,
        Skulls,
        Items,
        Essences,
        Inscriptions,
        DarkAbilities,
        Elites,
        YouBuild,
        Runs,
        Records,
        DailyToday,
        DailyMonth,
        Achievements,
        Rewards,
    }

    /// <summary>
    /// The sections the tabs are grouped in.
    /// </summary>
    public enum CodexSection
    {
        /// <summary>
        /// You is zero, so a default CodexSection points at it.
        /// </summary>
        You,
        Bestiary,
        Arsenal,
        Daily,
    }

    /// <summary>
    /// One triangle to draw: positions A, B and C, texture coordinates UA, UB
    /// and UC, the atlas region, its tint and how it blends.
    /// </summary>
    public struct CapTri
    {
        public Vector2 A, B, C;
        public Vector2 UA, UB, UC;
        public int Region;
        public Color Tint;
        /// <summary>
        /// Additive and Premultiplied are separate flags; both may be set together.
        /// </summary>
        public bool Additive;
        public bool Premultiplied;
    }
}
