using System.Collections.Generic;
using DamageInsight.Coop.Net;

namespace DamageInsight.Coop
{
    // One change to a body's time scale in a room. Keyed by `Key`, which holds the slot that caused it
    // and a hash of the source, since a body can hold more than one at once.
    public struct TimeEffect
    {
        public uint Room;
        public uint Key;
        public float Scale;
        public float Seconds;

        // A zero clock ends the effect.
        public bool Ends => Seconds == 0f;

        // A negative clock: lasts until its body is gone.
        public bool UntilEnded => Seconds < 0f;

        // The slot that caused the effect, from the key's top byte.
        public int SourceSlot => (int)(Key >> 24);

        /// <summary>
        /// The slot is masked to 8 bits and the hash to its low 24. Slot 2 with hash 0x1234567
        /// gives 0x02234567, so SourceSlot is 2, and hashes that differ only in their top bits
        /// share a key.
        /// </summary>
        public static uint KeyFor(int slot, int hash) => (uint)(((slot & 0xFF) << 24) | (hash & 0xFFFFFF));
    }

    public static class TimeEffectMessages
    {
        /// <summary>
        /// Two uints and two floats, 4 bytes each.
        /// </summary>
        public const int Size = 16;

        // Bounds checked on decode: an unbounded scale or clock would let a sender freeze a friend's body
        // or run it off the board.
        public const float MaxScale = 16f, MaxSeconds = 600f;

        public static void Write(NetWriter w, in TimeEffect m)
        {
            w.WriteUInt32(m.Room); w.WriteUInt32(m.Key);
            // NaN is replaced, the rest clamped to what TryRead accepts.
            float scale = float.IsNaN(m.Scale) ? 1f : System.Math.Max(0f, System.Math.Min(MaxScale, m.Scale));
            // A NaN clock becomes 0, which makes the receiver end the effect. Any negative clock
            // becomes -1.
            float seconds = float.IsNaN(m.Seconds) ? 0f
                : m.Seconds < 0f ? -1f // ends with its body
                : System.Math.Min(MaxSeconds, m.Seconds);
            w.WriteFloat(scale); w.WriteFloat(seconds);
        }

        public static bool TryRead(NetReader r, out TimeEffect m)
        {
            m = default;
            // A short message is rejected before anything is read, and m stays default.
            if (r.Remaining < Size) return false;
            m.Room = r.ReadUInt32(); m.Key = r.ReadUInt32();
            // What the receiver writes as a body's time scale: an unchecked scale here is a body frozen solid or running off the board.
            m.Scale = r.ReadFloat(); m.Seconds = r.ReadFloat();
            if (float.IsNaN(m.Scale) || m.Scale < 0f || m.Scale > MaxScale) return false;
            // Negative seconds mean "ends with its body"; anything else must be a real clock.
            if (float.IsNaN(m.Seconds) || m.Seconds > MaxSeconds) return false;
            // Normalised to -1, the same value Write sends.
            if (m.Seconds < 0f) m.Seconds = -1f;
            return true;
        }
    }

    // The time effects a body currently holds, each with the moment it lapses unless it is set again.
    public sealed class TimeEffectTable
    {
        /// <summary>
        /// Per key: the scale and the absolute moment it lapses, on the caller's clock.
        /// </summary>
        private readonly Dictionary<uint, (float Scale, double Until)> _effects = new Dictionary<uint, (float Scale, double Until)>();
        private readonly List<uint> _expired = new List<uint>();

        // How long an effect survives without being set again, also for one that lasts until its body is gone.
        // A body that misses the end of a freeze stays frozen at most this long, not forever.
        public const double UntilEndedCap = 60d;

        public int Count => _effects.Count;

        public IEnumerable<uint> Keys => _effects.Keys;

        public bool Set(in TimeEffect effect, double now)
        {
            // Returns false when the effect ends, even for a key that was not held, and true when
            // it is stored.
            if (effect.Ends) { _effects.Remove(effect.Key); return false; }
            // Every effect lapses within 60 seconds unless set again: 300 seconds set at now = 10
            // lapses at 70.
            double timed = effect.UntilEnded ? UntilEndedCap : System.Math.Min(effect.Seconds, UntilEndedCap);
            _effects[effect.Key] = (effect.Scale, now + timed);
            return true;
        }

        public bool TryGetScale(uint key, out float scale)
        {
            bool found = _effects.TryGetValue(key, out var held);
            // Without the effect, the scale is 1, normal speed.
            scale = found ? held.Scale : 1f;
            return found;
        }

        public bool Remove(uint key) => _effects.Remove(key);

        public void Clear() => _effects.Clear();

        /// <summary>
        /// The returned list is reused and valid only until the next call. Keys are collected first
        /// because a dictionary cannot be changed while it is enumerated.
        /// </summary>
        public IReadOnlyList<uint> Expire(double now)
        {
            _expired.Clear();
            foreach (var pair in _effects)
                if (pair.Value.Until <= now) _expired.Add(pair.Key);
            foreach (uint key in _expired) _effects.Remove(key);
            return _expired;
        }
    }
}
