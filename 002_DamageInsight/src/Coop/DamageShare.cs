using System;
using System.Collections.Generic;
using DamageInsight.Coop.Net;

namespace DamageInsight.Coop
{
    /// <summary>
    /// What a client needs to show the Hitting part of its overlay:
    /// its own hits ride <see cref="HitMessage.Dps"/> (recent-window rate), and the
    /// party's share of the room's damage comes in one of these, pushed a few times a second - per
    /// attacker (peer slot for players, the host's rule-id space for monsters), their summed
    /// damage. Owner-authoritative like everything else: the host sums hits it applied plus those
    /// <see cref="DamageForwardMessage"/> carried, and tenths of a point could drift between
    /// PCs, so the client never sums its own view (except empty-room zeros), and a lost push is
    /// caught up by the next.
    /// </summary>
    public sealed class DamageShare
    {
        // Sources written per push, worst case: a full 4-player room (3 other players + up to 4
        // monster types); the count byte keeps the read honest either way
        public const int MaxSources = 8;

        /// <summary>
        /// The wire order is RunTotal, RoomTotal, Room as a ushort, Dps as a float, then a count
        /// byte and that many (source byte, total double) pairs. Write and Read must change
        /// together.
        /// </summary>
        public double RunTotal;
        public double RoomTotal;
        public int Room;
        public float Dps;
        /// <summary>(peer slot for players / host type id for monsters, total).</summary>
        public List<(byte Source, double Total)> Sources = new List<(byte, double)>();

        public void Write(NetWriter w)
        {
            w.WriteDouble(RunTotal);
            w.WriteDouble(RoomTotal);
            // Room is clamped into 0..65535 so the cast cannot wrap. A negative room reads back as
            // 0, and one above 65535 reads back as 65535.
            w.WriteUInt16((ushort)Math.Max(0, Math.Min(ushort.MaxValue, Room)));
            w.WriteFloat(Dps);
            // Sources past MaxSources are dropped without notice. The count byte tells the reader
            // how many pairs follow.
            int n = Math.Min(Sources.Count, MaxSources);
            w.WriteByte((byte)n);
            for (int i = 0; i < n; i++) { w.WriteByte(Sources[i].Source); w.WriteDouble(Sources[i].Total); }
        }

        public static DamageShare Read(NetReader r)
        {
            var s = new DamageShare { RunTotal = r.ReadDouble(), RoomTotal = r.ReadDouble(), Room = r.ReadUInt16(), Dps = r.ReadFloat() };
            int n = Math.Min((int)r.ReadByte(), MaxSources);
            for (int i = 0; i < n; i++) { byte src = r.ReadByte(); s.Sources.Add((src, r.ReadDouble())); }
            return s;
        }

        /// <summary>
        /// Damage per second over the trailing <paramref name="window"/>s, over the span of hits
        /// actually in it (so a lone hit doesn't read as infinite rate).
        /// </summary>
        public static float DpsOf(IReadOnlyList<(float At, double Damage)> hits, float now, float window = 8f)
        {
            double total = 0;
            float from = float.MaxValue;
            // Stopping at the first hit older than the window assumes the list is ordered oldest
            // to newest by At.
            for (int i = hits.Count - 1; i >= 0; i--)   // newest to oldest; stop at the window edge
            {
                var (at, d) = hits[i];
                if (at < now - window) break;
                if (at > now) continue;   // clock skew (host's vs ours) shouldn't count
                total += d;
                if (at < from) from = at;
            }
            // This returns 0 for an empty list, an all-future list, or hits totalling zero or
            // less. In those cases `from` never moves off MaxValue.
            if (total <= 0) return 0f;
            // The span is clamped to 1..window seconds. For example, 30 damage whose oldest hit is
            // 0.4 s old gives 30 / 1 = 30. 40 damage spread over 4 s gives 10.
            float span = Math.Max(1f, Math.Min(window, now - from));
            return (float)(total / span);
        }
    }
}
