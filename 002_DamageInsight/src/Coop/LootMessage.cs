using System;
using DamageInsight.Coop.Net;

namespace DamageInsight.Coop
{
    /// <summary>
    /// One currency drop: the currency type, the amount each piece carries, and how many pieces.
    /// </summary>
    public readonly struct LootDrop
    {
        /// <summary>The largest amount one drop may carry.</summary>
        public const int MaxAmount = 1000000;
        /// <summary>The most pieces one drop may have.</summary>
        public const int MaxCount = 100;

        /// <param name="currency">Clamped into the one byte the wire carries.</param>
        /// <param name="amount">Clamped like <see cref="MaxAmount"/>, so a forged packet cannot make us mint a billion.</param>
        /// <param name="count">Clamped like <see cref="MaxCount"/>, and at least one: zero drops is no drop.</param>
        public LootDrop(int currency, int amount, int count)
        {
            // Out-of-range values saturate instead of wrapping as a bare byte cast would: 300
            // becomes 255 and -4 becomes 0.
            Currency = (byte)Math.Min(255, Math.Max(0, currency));
            Amount = Math.Min(MaxAmount, Math.Max(0, amount));
            // Count is at least 1 and at most 100, so WriteDrop's byte cast of it never loses
            // bits.
            Count = Math.Min(MaxCount, Math.Max(1, count));
        }

        public readonly byte Currency;
        public readonly int Amount;
        public readonly int Count;
    }

    /// <summary>
    /// One instance of loot that came out of someone's own run and lands in this one, in the room it belongs to.
    /// </summary>
    public struct LootMessage
    {
        /// <summary>The most drops one broken message carries.</summary>
        public const int MaxDrops = 8;

        public LootMessageKind Kind;
        public uint Room;
        public float X;
        public float Y;
        public LootDrop Drop;
        public float ForceX;
        public float ForceY;
        public byte PotionSize;
        public LootDrop[] Drops;

        /// <summary>A single drop with the force it was thrown with.</summary>
        public static LootMessage OfDrop(uint room, float x, float y, LootDrop drop, float forceX, float forceY)
        {
            return new LootMessage
            {
                Kind = LootMessageKind.Drop,
                Room = room,
                X = x,
                Y = y,
                Drop = drop,
                ForceX = forceX,
                ForceY = forceY,
            };
        }

        /// <summary>A potion at the size it rolled, clamped to the sizes there are.</summary>
        public static LootMessage OfPotion(uint room, float x, float y, int size)
        {
            return new LootMessage
            {
                Kind = LootMessageKind.Potion,
                Room = room,
                X = x,
                Y = y,
                PotionSize = (byte)Math.Min(2, Math.Max(0, size)),
            };
        }

        /// <summary>A breakable's drops.</summary>
        public static LootMessage OfBroken(uint room, float x, float y, LootDrop[] drops)
        {
            return new LootMessage
            {
                Kind = LootMessageKind.Broken,
                Room = room,
                X = x,
                Y = y,
                Drops = drops ?? Array.Empty<LootDrop>(),
            };
        }
    }

    /// <summary>
    /// The wire form of one loot message: kind, room, position, then whatever the kind carries.
    /// </summary>
    public static class LootMessages
    {
        public static void Write(NetWriter w, in LootMessage m)
        {
            w.WriteByte((byte)m.Kind);
            w.WriteUInt32(m.Room);
            w.WriteFloat(m.X);
            w.WriteFloat(m.Y);
            switch (m.Kind)
            {
                case LootMessageKind.Drop:
                    WriteDrop(w, m.Drop);
                    w.WriteFloat(m.ForceX);
                    w.WriteFloat(m.ForceY);
                    break;
                case LootMessageKind.Potion:
                    w.WriteByte(m.PotionSize);
                    break;
                case LootMessageKind.Broken:
                    // At most MaxDrops drops go out, and any beyond that are left off without
                    // notice. A null Drops array writes a zero count, and since count is at most 8
                    // the byte cast is exact.
                    var count = Math.Min(LootMessage.MaxDrops, m.Drops?.Length ?? 0);
                    w.WriteByte((byte)count);
                    for (var i = 0; i < count; i++)
                    {
                        WriteDrop(w, m.Drops[i]);
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>False (and the message unused) for a foreign kind, a non-finite position, a bad potion size or too many drops.</summary>
        public static bool TryRead(NetReader r, out LootMessage m)
        {
            // The kind is read first and checked before anything else. Every value from Drop to
            // Broken is accepted; anything outside that range rejects the message.
            m = new LootMessage { Kind = (LootMessageKind)r.ReadByte() };
            if (m.Kind < LootMessageKind.Drop || m.Kind > LootMessageKind.Broken)
            {
                return false;
            }

            m.Room = r.ReadUInt32();
            m.X = r.ReadFloat();
            m.Y = r.ReadFloat();
            // A non-finite position rejects the whole message, because the loot would have nowhere
            // to land. A non-finite force only zeroes the force, further down.
            if (!Finite(m.X) || !Finite(m.Y))
            {
                return false;
            }

            switch (m.Kind)
            {
                case LootMessageKind.Drop:
                    m.Drop = ReadDrop(r);
                    m.ForceX = r.ReadFloat();
                    m.ForceY = r.ReadFloat();
                    if (!Finite(m.ForceX) || !Finite(m.ForceY))
                    {
                        // The drop is kept and simply lands without being thrown.
                        m.ForceX = m.ForceY = 0f;
                    }
                    return true;
                case LootMessageKind.Potion:
                    m.PotionSize = r.ReadByte();
                    // Only sizes 0 to 2 are accepted, the same range OfPotion clamps to.
                    return m.PotionSize <= 2;
                // Any kind that passed the range check and is neither Drop nor Potion is read as
                // Broken.
                default:
                    var n = r.ReadByte();
                    // A count above MaxDrops rejects the message rather than being trimmed, so a
                    // reader never allocates more than eight drops.
                    if (n > LootMessage.MaxDrops)
                    {
                        return false;
                    }

                    m.Drops = new LootDrop[n];
                    for (var i = 0; i < n; i++)
                    {
                        m.Drops[i] = ReadDrop(r);
                    }
                    return true;
            }
        }

        private static void WriteDrop(NetWriter w, in LootDrop drop)
        {
            w.WriteByte(drop.Currency);
            // Amount is never negative after the constructor's clamp, so the ulong cast cannot
            // sign-extend. The varint keeps small amounts to a byte or two.
            w.WriteVarUInt((ulong)drop.Amount);
            w.WriteByte((byte)drop.Count);
        }

        private static LootDrop ReadDrop(NetReader r)
        {
            var currency = r.ReadByte();
            // The clamp comes before the int cast: 4,000,000,000 as uint would turn negative as an
            // int, but it becomes 1,000,000 here.
            var amount = Math.Min(r.ReadVarUInt32(), LootDrop.MaxAmount);
            // A count of 0 on the wire becomes 1 in the constructor.
            var count = r.ReadByte();
            return new LootDrop(currency, (int)amount, count);
        }

        /// <summary>Neither NaN nor an infinity.</summary>
        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
