using System.Collections.Generic;
using Characters;

namespace DamageInsight.Coop
{
    /// <summary>
    /// One representative character per name under a root, the pooled (monster) ones apart, as
    /// EnemySync.AddRepresentative fills it.
    /// </summary>
    internal struct EnemyCensus
    {
        public Dictionary<string, Character> byName;
        public Dictionary<string, Character> pooledByName;
    }
}
