using System;

namespace DamageInsight.Coop.Sync
{
    /// <summary>
    /// One snapshot of an enemy the host runs, by its net id: position relative to the map,
    /// velocity, flags, facing and health.
    /// On the wire: the id, one <see cref="EnemyFields"/> byte naming what follows, then each
    /// field in the order of its bit. A position or velocity that fits a short in steps of
    /// 1/<see cref="PositionSteps"/> or 1/<see cref="VelocitySteps"/> is sent as a step, else as
    /// floats. The flags go as one byte whose bit 128 is the facing; past a byte WireMore is set
    /// and the high byte follows.
    /// </summary>
    public struct EnemyState : ISnapshot<EnemyState>
    {
        public const float PositionSteps = 32f;
        public const float VelocitySteps = 256f;
        const int FacingBit = 128;

        public ushort NetId;
        public EnemyFlags Flags;
        public Vec2 Position { get; init; }
        public Vec2 Velocity;
        public bool FacingRight;
        public float Health;

        /// <summary>
        /// Position and velocity blend; flags, facing and health are those of this, the earlier
        /// sample, until the next one is reached.
        /// </summary>
        public EnemyState Lerp(in EnemyState next, float t, float span)
        {
            return this with
            {
                Position = Vec2.Lerp(Position, next.Position, t),
                Velocity = Vec2.Lerp(Velocity, next.Velocity, t),
            };
        }

        /// <summary>Carried forward along its velocity.</summary>
        public EnemyState Extrapolate(float seconds)
        {
            return this with { Position = new Vec2(Position.X + Velocity.X * seconds, Position.Y + Velocity.Y * seconds) };
        }

        public EnemyState Moved(Vec2 offset)
        {
            return this with { Position = new Vec2(Position.X + offset.X, Position.Y + offset.Y) };
        }

        public void Write(IStateWriter w)
        {
            bool positionStep = Fits(Position, PositionSteps);
            bool velocityStep = Fits(Velocity, VelocitySteps);
            int bits = (int)Flags & 0x7F & ~(int)EnemyFlags.WireMore;
            int high = (int)Flags >> 8;
            if (high != 0) bits |= (int)EnemyFlags.WireMore;
            if (FacingRight) bits |= FacingBit;
            var fields = (positionStep ? EnemyFields.PositionStep : EnemyFields.PositionFull)
                | (velocityStep ? EnemyFields.VelocityStep : EnemyFields.VelocityFull)
                | (bits != 0 ? EnemyFields.Bits : EnemyFields.None)
                | EnemyFields.Health;

            w.WriteUInt16(NetId);
            w.WriteByte((byte)fields);
            WriteVec(w, Position, positionStep, PositionSteps);
            WriteVec(w, Velocity, velocityStep, VelocitySteps);
            if (bits != 0)
            {
                w.WriteByte((byte)bits);
                if (high != 0) w.WriteByte((byte)high);
            }
            w.WriteFloat(Health);
        }

        public static EnemyState Read(IStateReader r)
        {
            ushort id = r.ReadUInt16();
            var fields = (EnemyFields)r.ReadByte();
            var position = ReadVec(r, fields, EnemyFields.PositionFull, EnemyFields.PositionStep, PositionSteps);
            var velocity = ReadVec(r, fields, EnemyFields.VelocityFull, EnemyFields.VelocityStep, VelocitySteps);
            int bits = (fields & EnemyFields.Bits) != 0 ? r.ReadByte() : 0;
            int high = (bits & (int)EnemyFlags.WireMore) != 0 ? r.ReadByte() : 0;
            return new EnemyState
            {
                NetId = id,
                Flags = (EnemyFlags)((bits & 0x7F & ~(int)EnemyFlags.WireMore) | (high << 8)),
                Position = position,
                Velocity = velocity,
                FacingRight = (bits & FacingBit) != 0,
                Health = (fields & EnemyFields.Health) != 0 ? r.ReadFloat() : 0f,
            };
        }

        static bool Fits(Vec2 v, float steps)
        {
            float limit = short.MaxValue / steps;
            return Math.Abs(v.X) < limit && Math.Abs(v.Y) < limit;
        }

        static void WriteVec(IStateWriter w, Vec2 v, bool step, float steps)
        {
            if (step)
            {
                w.WriteInt16((short)Math.Round(v.X * steps));
                w.WriteInt16((short)Math.Round(v.Y * steps));
            }
            else
            {
                w.WriteFloat(v.X);
                w.WriteFloat(v.Y);
            }
        }

        static Vec2 ReadVec(IStateReader r, EnemyFields fields, EnemyFields full, EnemyFields step, float steps)
        {
            if ((fields & step) != 0)
                return new Vec2(r.ReadInt16() / steps, r.ReadInt16() / steps);
            if ((fields & full) != 0)
                return new Vec2(r.ReadFloat(), r.ReadFloat());
            return default;
        }
    }
}
