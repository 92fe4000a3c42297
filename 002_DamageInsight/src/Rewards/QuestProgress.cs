using DamageInsight.Codex;
using UnityEngine;

namespace DamageInsight.Rewards {
    /// <summary>A quest in progress for one enemy: the kills counted and the quests done.</summary>
    public sealed class QuestProgress {
        /// <summary>
        /// Plain fields, both zero for a new instance.
        /// </summary>
        public int Kills, Done;
    }
}
