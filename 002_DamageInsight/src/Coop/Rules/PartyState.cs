/*
 * Keeps two flags per player slot, connected and down, in parallel arrays sized by MaxPlayers.
 * Methods that change a flag validate the slot and throw when it is out of range; queries answer
 * false for such a slot instead. Counts scan every slot, and active means connected and not down.
 */
using System;

namespace DamageInsight.Coop.Rules
{
    /// <summary>
    /// Who is in this run, and who of them is down.
    /// </summary>
    public sealed class PartyState
    {
        public const int MaxPlayers = 4;

        /// <summary>True for a valid player slot.</summary>
        public static bool IsSlot(int slot) => slot >= 0 && slot < MaxPlayers;

        public void Join(int slot) { Check(slot); _connected[slot] = true; }

        /// <summary>
        /// Only the connected flag is cleared; a down flag survives until SetDown or Reset, so a
        /// rejoin after Join still reads as down.
        /// </summary>
        public void Leave(int slot) { Check(slot); _connected[slot] = false; }

        /// <summary>Clears the slot: neither connected nor down.</summary>
        public void Reset(int slot) { Check(slot); _connected[slot] = _down[slot] = false; }

        public bool IsConnected(int slot) => IsSlot(slot) && _connected[slot];
        public bool IsDown(int slot) => IsSlot(slot) && _down[slot];
        public bool IsActive(int slot) => IsSlot(slot) && _connected[slot] && !_down[slot];

        public int ConnectedCount => Count(activeOnly: false);
        public int ActiveCount => Count(activeOnly: true);

        internal void SetDown(int slot, bool down) { Check(slot); _down[slot] = down; }

        private readonly bool[] _connected = new bool[MaxPlayers];
        private readonly bool[] _down = new bool[MaxPlayers];

        /// <summary>
        /// Example: slots 0 and 2 connected, 2 down, gives ConnectedCount 2 and ActiveCount 1.
        /// </summary>
        private int Count(bool activeOnly)
        {
            int n = 0;
            for (int s = 0; s < MaxPlayers; s++)
                if (_connected[s] && (!activeOnly || !_down[s])) n++;
            return n;
        }

        private static void Check(int slot)
        {
            // Slot -1 or 4 throws here.
            if (!IsSlot(slot))
                throw new ArgumentOutOfRangeException(nameof(slot), slot, "player slots are 0-" + (MaxPlayers - 1));
        }
    }
}
