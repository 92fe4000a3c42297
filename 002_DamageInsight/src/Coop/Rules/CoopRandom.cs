namespace DamageInsight.Coop.Rules
{
    /// <summary>
    /// A tiny deterministic random source for mod-owned choices.
    /// </summary>
    public sealed class CoopRandom : ICoopRandom
    {
        /// <summary>
        /// The room-owned random sequences this mod draws — a tag apiece, so no draw can collide with another.
        /// </summary>
        public enum Purpose : uint
        {
            /// <summary>The door vote's coin flip.</summary>
            DoorFlip = 1,
            /// <summary>The Sanctuary room choice.</summary>
            SanctuaryRoom = 2,
        }

        private ulong _state;

        public CoopRandom(ulong seed)
        {
            _state = seed;
        }

        public static CoopRandom ForRoom(int runSeed, int roomIndex,
                                         CoopRandom.Purpose purpose)
        {
            // Overflow in Mix is intended. The uint casts keep a negative seed or index from
            // sign-extending, so runSeed fills the low 32 bits and roomIndex the high.
            unchecked
            {
                // Avoid seed+index collisions between adjacent runs/rooms.
                ulong seed = Mix(Mix((uint)runSeed ^
                                     ((ulong)(uint)roomIndex << 32)) ^ (uint)purpose);
                return new CoopRandom(seed);
            }
        }

        public ulong NextULong()
        {
            // The state advances before mixing, so seed 0 still yields varied output.
            _state += 0x9E3779B97F4A7C15UL;
            return Mix(_state);
        }

        public double NextDouble()
        {
            // The top 53 bits divided by 2^53 give [0, 1), so 1.0 is never returned.
            return (NextULong() >> 11) * (1.0 / (1UL << 53));
        }

        private static ulong Mix(ulong z)
        {
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }
    }
}
