namespace DamageInsight.Recording
{
    /// <summary>What dealt a hit, by the game's character types.</summary>
    public enum EntityKind
    {
        Player,
        PlayerMinion,
        Enemy,
        Boss,
        Adventurer,
        Trap,
        Other,
    }

    /// <summary>
    /// Where a hit came from beside its damage source: the gear it is credited to.
    /// OriginKind is "Skull", "Item", "Quintessence", "Inscription", "DarkAbility" or "Status".
    /// </summary>
    public sealed class DamageTrace
    {
        public string Origin = "";
        public string OriginKind = "";
    }

    /// <summary>One hit of the combat log: dealt by the player (or a minion), or taken by the player.</summary>
    public struct DamageRecord
    {
        public float Time;
        /// <summary>Index into DamageLog.Rooms.</summary>
        public int Room;
        public double Amount;
        public bool Critical;
        public bool ByPlayer;
        public bool ToPlayer;
        public DamageSource Source;
        public EntityKind AttackerKind;
        public string Attacker;
        public string Target;
        /// <summary>Null when nothing beside the source tells where the hit came from.</summary>
        public DamageTrace Trace;
    }
}
