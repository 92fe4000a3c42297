using System.Collections.Generic;

namespace DamageInsight.Coop
{
    /// <summary>
    /// The last rooms added, up to a capacity, the oldest forgotten first. Room zero is never kept.
    /// Pure, so the rule can be tested without the game.
    /// </summary>
    public sealed class RecentRooms
    {
        private readonly int _capacity;
        private readonly Queue<uint> _order = new Queue<uint>();
        private readonly HashSet<uint> _rooms = new HashSet<uint>();

        /// <summary>
        /// A capacity below 1 is raised to 1.
        /// </summary>
        public RecentRooms(int capacity = 8) { _capacity = capacity < 1 ? 1 : capacity; }

        public void Add(uint room)
        {
            // A room already kept is not queued again, so adding it does not renew its place.
            if (room == 0 || !_rooms.Add(room)) { return; }
            _order.Enqueue(room);
            // The oldest rooms leave the set and the queue together, so both always hold the same
            // rooms.
            while (_order.Count > _capacity) { _rooms.Remove(_order.Dequeue()); }
        }

        public bool Contains(uint room) => room != 0 && _rooms.Contains(room);

        public void Clear() { _order.Clear(); _rooms.Clear(); }
    }
}
