namespace DamageInsight.Describe
{
    /// <summary>
    /// One damaging hit of a step, as the gear's prefab sets it up: either a share of the skull's
    /// attack damage (UsesSkullDamage, Multiplier) or a fixed range (Min, Max).
    /// </summary>
    public sealed class Hit
    {
        /// <summary>"Physical", "Magic" or "Fixed", as the game names the attribute.</summary>
        public string Attribute = "Physical";
        /// <summary>"Melee", "Ranged", "Projectile", ... as the game names the attack type.</summary>
        public string AttackType = "";
        /// <summary>"Basic", "Skill", "Item", ... as the game names the motion type.</summary>
        public string MotionType = "";
        /// <summary>An enemy's hit: the enemy's stats apply, not the player's.</summary>
        public bool UsesEnemyStats;
        /// <summary>Takes the higher of the physical and magic bonuses.</summary>
        public bool AdaptiveForce;
        public bool UsesSkullDamage;
        /// <summary>Share of the skull's attack damage, 1 = 100%.</summary>
        public double Multiplier = 1;
        /// <summary>The fixed range of a hit that does not use the skull's damage.</summary>
        public double Min, Max;
        /// <summary>How many times the hit lands; 0 or less counts as once.</summary>
        public int Count = 1;
    }
}
