using System;
using DamageInsight.Coop.Net;
using DamageInsight.Coop.Sync;

namespace DamageInsight.Coop
{
    /// <summary>
    /// The wire form of a player state snapshot: the sender's time, the map key, then the state.
    /// </summary>
    public static class PlayerStateMessage
    {
        public static void Write(NetWriter w, double senderTime, uint mapKey, in PlayerState state)
        {
            // Field order here must match Read: time, map key, state.
            w.WriteDouble(senderTime);
            w.WriteUInt32(mapKey);
            state.Write(w);
        }

        public static PlayerState Read(NetReader r, out double senderTime, out uint mapKey)
        {
            senderTime = r.ReadDouble();
            mapKey = r.ReadUInt32();
            return PlayerState.Read(r);
        }

        /// <summary>
        /// A key for the map's name without the (Clone) suffix instances carry, so the host's map and a client's instantiated copy agree.
        /// Zero is kept for no map.
        /// </summary>
        public static uint MapKey(string mapName)
        {
            if (string.IsNullOrEmpty(mapName))
            {
                return 0u;
            }

            // "Cave (Clone)" becomes "Cave"; TrimEnd drops the space before the suffix.
            var name = mapName.EndsWith("(Clone)", StringComparison.Ordinal)
                ? mapName.Substring(0, mapName.Length - "(Clone)".Length).TrimEnd()
                : mapName;

            // FNV-1a over the name's characters.
            var hash = 2166136261u;
            foreach (var ch in name)
            {
                // There is one step per UTF-16 character, not per byte. The multiply relies on
                // unchecked wrap-around modulo 2^32.
                hash = (hash ^ ch) * 16777619u;
            }

            // Zero means no map, so a name that hashes to 0 is moved to 1.
            return hash == 0u ? 1u : hash;
        }
    }
}
