namespace DamageInsight.Coop.Rules
{
    /// <summary>
    /// One revive state change for a player.
    ///
    /// <b>Raw facts, no policy.</b> What to show for it is decided elsewhere.
    /// </summary>
    public readonly struct ReviveEvent
    {
        public readonly ReviveEventKind Kind;
        public readonly int Slot;
        public readonly int BySlot;
        public readonly int RoomIndex;
        public readonly double Time;
        public readonly float HealthFraction;
        public readonly bool CanBeRevived;

        /// <summary>
        /// Every value is stored as given, with no range checks on slots or the health fraction.
        /// </summary>
        public ReviveEvent(ReviveEventKind kind, int slot, int bySlot, int roomIndex, double time, float healthFraction, bool canBeRevived)
        {
            Kind = kind;
            Slot = slot;
            BySlot = bySlot;
            RoomIndex = roomIndex;
            Time = time;
            HealthFraction = healthFraction;
            CanBeRevived = canBeRevived;
        }
    }
}
