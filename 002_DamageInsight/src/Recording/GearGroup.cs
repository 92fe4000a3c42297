namespace DamageInsight.Recording
{
    /// <summary>
    /// The groups of the damage table, in the order GearTable.Text and the run pages list them.
    /// Stored by name in run records, so names must not change.
    /// </summary>
    public enum GearGroup
    {
        Skulls,
        Items,
        Quintessences,
        Inscriptions,
        DarkAbilities,
        Statuses,
        Summons,
        Other,
    }
}
