namespace DamageInsight.Rewards
{
    /// <summary>
    /// The kinds of coin a summon is paid with. Saved by name (rewards.json, summonsThisRun) and listed in
    /// this order.
    /// </summary>
    public enum CoinKind
    {
        Skull,
        Item,
        Adventurer,
        Omen,
    }
}
