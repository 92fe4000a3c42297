using Characters;

namespace DamageInsight
{
    /// <summary>
    /// Where a damage number came from.
    /// </summary>
    public enum DamageSource
    {
        Basic,
        Skill,
        Item,
        Quintessence,
        /// <summary>
        /// Poison through Ember are the values the status patches set around GiveDamage; Status is
        /// a separate value.
        /// </summary>
        Poison,
        Burn,
        Bleed,
        Shock,
        Ember,
        Status,
        Dash,
        Swap,
        DarkAbility,
        Other,
    }
}
