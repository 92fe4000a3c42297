namespace DamageInsight.Rewards
{
    /// <summary>
    /// The player stats an achievement reward raises, in percentage points; the rewards page lists them
    /// in this order.
    /// </summary>
    public enum RewardStat
    {
        PhysicalAttack,
        MagicAttack,
        AttackSpeed,
        MovementSpeed,
        CooldownSpeed,
        CriticalChance,
        CriticalDamage,
        DamageTaken,
        Healing,
        Gold,
    }
}
