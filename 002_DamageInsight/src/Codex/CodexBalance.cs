using System;
using System.Collections.Generic;

namespace DamageInsight.Codex
{
    /// <summary>
    /// The Codex's balance rows: how many defeats and pick-ups each tier of a page takes, and how
    /// many of each enemy a run meets (which sizes an enemy's tiers and its kill quest).
    /// </summary>
    public static class CodexBalance
    {
        /// <summary>One balance number.</summary>
        public sealed class Row
        {
            public float Value;
            public Row(float value) { Value = value; }
        }

        /// <summary>Boss wins to learn (tier 2) and to master (tier 3) its page.</summary>
        public static readonly Row BossWins2 = new Row(2), BossWins3 = new Row(5);
        /// <summary>Dark enemies killed with an ability to learn and to master its page.</summary>
        public static readonly Row EliteKills2 = new Row(3), EliteKills3 = new Row(10);
        /// <summary>Pick-ups to learn and to master a gear page.</summary>
        public static readonly Row GearPicks2 = new Row(2), GearPicks3 = new Row(5);

        /// <summary>Runs' worth of kills an enemy's page takes to learn and to master.</summary>
        private const float EnemyRuns2 = 1f, EnemyRuns3 = 4f;

        /// <summary>How many of an enemy a run meets, by page id; enemies not listed use <see cref="DefaultKillsPerRun"/>.</summary>
        public static readonly Dictionary<string, float> KillsPerRun = new Dictionary<string, float>();
        public static readonly Row DefaultKillsPerRun = new Row(10);

        /// <summary>The kills an enemy's page takes for a tier (2 or 3): that many runs' worth, at least one.</summary>
        public static int EnemyKillsFor(string id, int tier)
        {
            float perRun = id != null && KillsPerRun.TryGetValue(id, out float n) ? n : DefaultKillsPerRun.Value;
            float runs = tier >= 3 ? EnemyRuns3 : EnemyRuns2;
            return Math.Max(1, (int)Math.Round(perRun * runs));
        }
    }
}
