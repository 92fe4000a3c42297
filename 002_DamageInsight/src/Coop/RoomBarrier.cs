using System;
using System.Collections.Generic;
using System.Linq;

namespace DamageInsight.Coop
{
    /// <summary>
    /// The host waits for everyone to be loaded in before spawning enemies. Pure logic so it can be
    /// exercised without the game.
    /// </summary>
    public sealed class RoomBarrier
    {
        /// <summary>
        /// Compared against the same clock that is passed to Enter and Release.
        /// </summary>
        public double TimeoutSeconds = 10;

        // Which room each slot has reached. Zero just arrived; it isn't ready until its own room arrives
        private readonly Dictionary<int, uint> _roomOf = new Dictionary<int, uint>();
        private uint _room;
        /// <summary>
        /// -1 whenever no room is being waited for.
        /// </summary>
        private double _since = -1;

        public uint Room { get { return _room; } }
        public bool Waiting { get { return _room != 0; } }
        public double LastWaitSeconds { get; private set; }

        /// <summary>Someone has reached this room (host saw their position, or they said so).</summary>
        public void Reached(int slot, uint room) { _roomOf[slot] = room; }

        /// <summary>
        /// A slot that left has to report its room again before it counts as arrived.
        /// </summary>
        public void Forget(int slot) { _roomOf.Remove(slot); }

        /// <summary>The host has entered a room; everyone has to reach it too.</summary>
        public void Enter(int localSlot, uint room, double now)
        {
            // The host marks itself as arrived, so it is never among the missing.
            _roomOf[localSlot] = room;
            _room = room;
            _since = now;
        }

        public IEnumerable<int> Missing(IEnumerable<int> slots)
        {
            // When no room is being waited for, nobody is missing.
            if (_room == 0) return Enumerable.Empty<int>();
            return slots.Where(s => !_roomOf.TryGetValue(s, out var n) || n != _room);
        }

        /// <summary>True when the barrier can lift: everyone is here or the wait is over.</summary>
        public bool Release(IEnumerable<int> slots, double now, out bool timedOut)
        {
            timedOut = false;
            if (_room == 0) return false;
            bool settled = !Missing(slots).Any();
            // Example: Enter at now=100 with TimeoutSeconds 10. Release at 109.9 with a slot
            // missing returns false; at 110 it returns true with timedOut set.
            timedOut = !settled && now - _since >= TimeoutSeconds;
            if (!settled && !timedOut) return false;
            LastWaitSeconds = Math.Max(0, now - _since);
            // Arrivals in _roomOf are kept, so a later Enter for the same room id counts slots
            // that already reported it.
            _room = 0;
            _since = -1;
            return true;
        }
    }
}
