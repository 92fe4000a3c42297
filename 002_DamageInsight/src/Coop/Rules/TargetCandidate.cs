namespace DamageInsight.Coop.Rules
{
    /// <summary>
    /// One thing the AI could fight this tick: a party member's slot, whether it
    /// can be fought, and how close.
    /// </summary>
    public struct TargetCandidate
    {
        public int Slot;

        /// Alive now.
        public bool Targetable;

        /// Away from play; never kept or chosen.
        public bool Hidden;

        /// Seen this tick. Needed to be chosen, not to be kept.
        public bool Noticed;

        /// Close enough to fight now.
        public bool InReach;

        /// Used to <i>choose</i> a target only, where nearness is the point.
        public float Distance;

        /// <summary>
        /// The defaults make a candidate noticed, in reach and not hidden, so one built from slot,
        /// targetable and distance alone can be chosen if it is targetable.
        /// </summary>
        public TargetCandidate(int slot, bool targetable, float distance,
                               bool noticed = true, bool inReach = true, bool hidden = false)
        {
            Slot = slot;
            Targetable = targetable;
            Distance = distance;
            Noticed = noticed;
            InReach = inReach;
            Hidden = hidden;
        }

        /// Good enough to keep as the target.
        internal bool CanKeep => Targetable && !Hidden && InReach;

        /// Good enough to choose: keepable, and someone we know is there.
        internal bool CanNotice => CanKeep && Noticed;

        // Index of the candidate in the given slot, or -1.
        internal static int Find(System.Collections.Generic.IReadOnlyList<TargetCandidate> players, int slot)
        {
            // -1, used for "nobody", finds nothing without scanning the list.
            if (slot < 0) return -1;
            // If slots repeat, the first match wins.
            for (int i = 0; i < players.Count; i++) if (players[i].Slot == slot) return i;
            return -1;
        }
    }
}
