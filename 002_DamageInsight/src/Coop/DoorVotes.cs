using System;
using DamageInsight.Coop.Net;
using DamageInsight.Coop.Rules;

namespace DamageInsight.Coop
{
    /// <summary>
    /// One door-vote wire message, the superset of the five kinds (payload depends on Kind):
    /// <see cref="DoorVoteMessageKind.Vote"/> client to host, the cast choice (cheat-proof door
    /// index);
    /// <see cref="DoorVoteMessageKind.State"/> host to clients, the snapshot (empty votes, roster-
    /// wide hide <c>early</c>, no door index, resolve announcement), which also crosses the
    /// lock-in gate (<see cref="DoorVoteMessageKind.Hold"/>) and its end
    /// (<see cref="DoorVoteMessageKind.Withdraw"/>) so a late joiner learns it too;
    /// <see cref="DoorVoteMessageKind.Ready"/> client to host, "my scene has loaded". The
    /// live countdown rides State's tick field, because the lock-in
    /// gate holds it at the timer cap with the frozen seconds counting the pause instead
    /// </summary>
    public struct DoorVoteMessage
    {
        /// <summary>
        /// Kind and Room form a 5-byte header that every kind carries. Ready and Withdraw carry
        /// nothing else.
        /// </summary>
        public DoorVoteMessageKind Kind;
        public uint Room;

        /// <summary>
        /// Vote: the door pressed. Resolved State: the door the room's door visits.
        /// </summary>
        public int Door;

        /// <summary>
        /// For State. Accessor: vote or -1 for a player not in this room's vote (null: no votes
        /// yet, i.e. hidden).
        /// </summary>
        public int[] Votes;

        /// <summary>
        /// Running: seconds left for <i>clients' displays</i> (the live HUD ticker) - -1 when
        /// unknown (late join before the next tick) or not applicable. The vote itself lands
        /// exactly (<see cref="Resolved"/>); nothing decides against this estimate.
        /// </summary>
        public float SecondsLeft;

        /// <summary>
        /// Resolved: a door was elected (Door says which).
        /// </summary>
        public bool Resolved;

        /// <summary>
        /// Resolved (voted path): the tie-break from the sealed-off candidate doors; the cast
        /// voters' doors may differ by a frame, and this one is the decider.
        /// </summary>
        public bool CoinFlip;

        /// <summary>
        /// Resolved: nobody voted; the door came from it.
        /// </summary>
        public bool TimedOut;

        /// <summary>
        /// The chosen door's chance (UI parity with the single-player view's last readings).
        /// </summary>
        public float Chance;

        /// <summary>
        /// Door-selection bits (bit = player slot) of the players locked to a <i>real</i> pick (a
        /// real vote, or deciding without casting); used while the lock-in gate is held (see
        /// <see cref="DoorVoteMessageKind.Hold"/>) and shown on clock-stalled overlays.
        /// </summary>
        public int ReadyMask;

        /// <summary>
        /// Hold only: seconds the gate waits for host confirmation; -1 means no fallback,
        /// wait as long as the game does.
        /// </summary>
        public float GateSeconds;

        /// <summary>
        /// The full-room mask (players 0–3).
        /// </summary>
        public const int AllReady = 0b1111;

        /// <summary>
        /// What a player's message says about a player (slot → door or -1).
        /// </summary>
        public int VoteOf(int slot)
        {
            // A null Votes array or an out-of-range slot reads the same as "not voting".
            if (Votes == null || slot < 0 || slot >= Votes.Length) return -1;
            return Votes[slot];
        }

        /// <summary>
        /// Whether a player has their door-selection bit set (players 0–3 only).
        /// </summary>
        public bool IsReady(int slot) => slot >= 0 && slot < PartyState.MaxPlayers && (ReadyMask >> slot & 1) != 0;

        /// <summary>
        /// Only Kind and Room go on the wire for Ready. The -1 fields match what TryRead fills in
        /// on the other side.
        /// </summary>
        public static DoorVoteMessage Done(uint room) =>
            new DoorVoteMessage { Kind = DoorVoteMessageKind.Ready, Room = room, Door = -1, SecondsLeft = -1, GateSeconds = -1f };

        /// <summary>
        /// Host to clients: the room's games are in sync; run the lock-in gate. The busy mask is
        /// how far behind the host knows its players are (the gate holds on a paused round);
        /// GateSeconds is how long the confirmation may wait
        /// </summary>
        public static DoorVoteMessage Held(uint room, float gateSeconds, int busyMask) =>
            new DoorVoteMessage { Kind = DoorVoteMessageKind.Hold, Room = room, Door = -1, SecondsLeft = -1, GateSeconds = gateSeconds, ReadyMask = busyMask & AllReady };

        /// <summary>
        /// Like Ready, this is header-only on the wire.
        /// </summary>
        public static DoorVoteMessage Withdraw(uint room) =>
            new DoorVoteMessage { Kind = DoorVoteMessageKind.Withdraw, Room = room, Door = -1, SecondsLeft = -1, GateSeconds = -1f };

        /// <summary>
        /// Client to host: this client's choice for its cast this round
        /// </summary>
        public static DoorVoteMessage Press(uint room, int door) =>
            new DoorVoteMessage { Kind = DoorVoteMessageKind.Vote, Room = room, Door = door, SecondsLeft = -1, GateSeconds = -1f };

        /// <summary>
        /// Host to clients: snapshot of the room's vote, for a client's overlay and for applying
        /// a resolution to itself. It crosses the lock-in gate too (<see cref="Resolved"/> false,
        /// <see cref="Withdraw"/> when the room decides) - the casts are visibly in hand while the
        /// gate counts down, the host's ruling never travels early
        /// </summary>
        public static DoorVoteMessage State(uint room, DoorVote vote, double now,
            int[] early = null, int readyMask = AllReady, float gateSeconds = -1f)
        {
            // `Result` is read once so the votes, flags and countdown below all come from the same
            // resolution state.
            var result = vote.Result;
            var m = new DoorVoteMessage
            {
                Kind = DoorVoteMessageKind.State, Room = room, Door = -1,
                Votes = new int[PartyState.MaxPlayers], SecondsLeft = (float)vote.SecondsLeft(now),
                // a round the host holds has no clock either: the frozen seconds are the held
                // length, counting across frames while the timer cap shows, so say so here too
                // (the HUD's countdown otherwise freezes where it last ticked)
                ReadyMask = readyMask & AllReady, GateSeconds = result == null ? gateSeconds : -1f
            };
            // This fills all four player slots whatever the room's size. Unheld slots stay -1
            // unless `early` supplies a value.
            for (int i = 0; i < m.Votes.Length; i++)
            {
                // Once resolved, votes come from the result and `early` is ignored.
                m.Votes[i] = result != null ? result.VoteOf(i) : vote.VoteOf(i);
                // before the result lands, a player slot the vote doesn't hold takes its early
                // value, if one was given
                if (m.Votes[i] < 0 && result == null && early != null && i < early.Length) m.Votes[i] = early[i];
            }

            if (result != null)
            {
                m.Resolved = true;
                m.Door = result.Door;
                m.CoinFlip = result.CoinFlip;
                m.TimedOut = result.TimedOut;
                m.Chance = (float)result.ChanceOf(result.Door);
                // A resolved round carries no countdown. -1 goes on the wire as NoCountdown.
                m.SecondsLeft = -1;
            }

            return m;
        }
    }

    /// <summary>
    /// Bit-level codec for <see cref="DoorVoteMessage"/> (versionless within one debug build,
    /// like the other messages). A one-byte signed per player slot (-1 not voting, 0..7 doors)
    /// caps rooms at 8 doors.
    /// </summary>
    public static class DoorVoteMessages
    {
        /// <summary>
        /// This marks "no value". Tenths caps real values at 0xfffe, which is 6553.4 s.
        /// </summary>
        private const ushort NoCountdown = 0xffff;

        /// <summary>
        /// Flag bits share one byte. A new flag needs the next free bit (8) in both Write and
        /// TryRead.
        /// </summary>
        private const byte ResolvedFlag = 1;

        private const byte CoinFlipFlag = 2;

        private const byte TimedOutFlag = 4;

        public static void Write(NetWriter w, in DoorVoteMessage m)
        {
            w.WriteByte((byte)m.Kind);
            w.WriteUInt32(m.Room);
            if (m.Kind == DoorVoteMessageKind.Vote)
            {
                // A negative door writes as 0. A door of 8 or more still writes, but TryRead
                // returns false for it.
                w.WriteByte((byte)Math.Max(0, Math.Min(255, m.Door)));
                return;
            }
            if (m.Kind == DoorVoteMessageKind.Ready || m.Kind == DoorVoteMessageKind.Withdraw) return;
            if (m.Kind == DoorVoteMessageKind.Hold)
            {
                // The Hold payload is 3 bytes: ushort gate seconds plus the mask byte. It must
                // match TryRead's check of 3.
                w.WriteUInt16(Tenths(m.GateSeconds));
                w.WriteByte((byte)(m.ReadyMask & DoorVoteMessage.AllReady));
                return;
            }
            // Votes go as signed bytes clamped to -1..7. The State payload totals 12 bytes (4
            // votes, 2 seconds, flags, door, chance, mask, 2 gate), which is what TryRead
            // requires.
            for (int i = 0; i < PartyState.MaxPlayers; i++) w.WriteSByte((sbyte)Math.Max(-1, Math.Min(7, m.VoteOf(i))));
            w.WriteUInt16(Tenths(m.SecondsLeft));
            byte flags = (byte)((m.Resolved ? ResolvedFlag : 0) | (m.CoinFlip ? CoinFlipFlag : 0) | (m.TimedOut ? TimedOutFlag : 0));
            w.WriteByte(flags);
            w.WriteSByte((sbyte)Math.Max(-1, Math.Min(7, m.Door)));
            // NaN becomes 0 and the value is clamped to 0..1 before being sent as whole percent.
            // For example, 0.456 is sent as 46 and reads back as 0.46.
            float chance = float.IsNaN(m.Chance) ? 0f : Math.Max(0f, Math.Min(1f, m.Chance));
            w.WriteByte((byte)Math.Round(chance * 100f));
            w.WriteByte((byte)(m.ReadyMask & DoorVoteMessage.AllReady));
            w.WriteUInt16(Tenths(m.GateSeconds));
        }

        private static ushort Tenths(float seconds)
        {
            // Negative or NaN becomes NoCountdown, which reads back as -1. For example, 12.34 s
            // becomes 123 and reads back as 12.3.
            return seconds < 0 || float.IsNaN(seconds)
                ? NoCountdown : (ushort)Math.Min(NoCountdown - 1, (int)Math.Round(seconds * 10f));
        }

        public static bool TryRead(NetReader r, out DoorVoteMessage m)
        {
            m = default;
            // Fewer than the 5 header bytes means the message is refused before anything is read.
            if (r.Remaining < 5) return false;
            m.Kind = (DoorVoteMessageKind)r.ReadByte();
            m.Room = r.ReadUInt32();
            // These defaults are what header-only kinds return. Votes stays null, so VoteOf gives
            // -1 for every slot.
            m.SecondsLeft = m.GateSeconds = -1;
            m.Door = -1;
            if (m.Kind == DoorVoteMessageKind.Ready || m.Kind == DoorVoteMessageKind.Withdraw) return true;
            if (m.Kind == DoorVoteMessageKind.Hold)
            {
                if (r.Remaining < 3) return false;
                ushort g = r.ReadUInt16();
                m.GateSeconds = g == NoCountdown ? -1f : g / 10f;
                m.ReadyMask = r.ReadByte() & DoorVoteMessage.AllReady;
                return true;
            }
            if (m.Kind == DoorVoteMessageKind.Vote)
            {
                if (r.Remaining < 1) return false;
                // The byte is unsigned, so a door index can only fail by being 8 or more.
                m.Door = r.ReadByte();
                return m.Door < DoorVote.MaxDoors;
            }
            // An unknown kind byte is refused here, along with a State shorter than its 12-byte
            // payload.
            if (m.Kind != DoorVoteMessageKind.State || r.Remaining < 12) return false;

            m.Votes = new int[PartyState.MaxPlayers];
            for (int i = 0; i < m.Votes.Length; i++)
            {
                m.Votes[i] = r.ReadSByte();
                // One vote outside -1..7 rejects the whole message.
                if (m.Votes[i] < -1 || m.Votes[i] >= DoorVote.MaxDoors) return false;
            }
            ushort sec = r.ReadUInt16();
            m.SecondsLeft = sec == NoCountdown ? -1 : sec / 10f;
            byte flags = r.ReadByte();
            m.Resolved = (flags & ResolvedFlag) != 0;
            m.CoinFlip = (flags & CoinFlipFlag) != 0;
            m.TimedOut = (flags & TimedOutFlag) != 0;
            m.Door = r.ReadSByte();
            m.Chance = r.ReadByte() / 100f;
            m.ReadyMask = r.ReadByte() & DoorVoteMessage.AllReady;
            ushort gateTenths = r.ReadUInt16();
            m.GateSeconds = gateTenths == NoCountdown ? -1f : gateTenths / 10f;
            if (m.Door < -1 || m.Door >= DoorVote.MaxDoors) return false;
            // A State is only accepted when Resolved and a door agree. A resolved state without a
            // door, or an unresolved one with a door, is refused.
            return m.Resolved == (m.Door >= 0);
        }
    }
}
