using System;

namespace DamageInsight.Coop.Sync
{
    /// <summary>
    /// One snapshot of a player: position relative to the map, velocity, facing, ground contact
    /// and health. On the wire: position and velocity as floats, one byte of bits, then health
    /// and max health.
    /// </summary>
    public struct PlayerState : ISnapshot<PlayerState>
    {
        const byte FacingBit = 1;
        const byte GroundedBit = 2;

        public Vec2 Position { get; init; }
        public Vec2 Velocity;
        public bool FacingRight;
        public bool Grounded;
        public float Health;
        public float MaxHealth;

        /// <summary>
        /// Position and velocity blend; facing, ground and health are those of this, the earlier
        /// sample, until the next one is reached.
        /// </summary>
        public PlayerState Lerp(in PlayerState next, float t, float span)
        {
            return this with
            {
                Position = Vec2.Lerp(Position, next.Position, t),
                Velocity = Vec2.Lerp(Velocity, next.Velocity, t),
            };
        }

        /// <summary>Carried forward along its velocity.</summary>
        public PlayerState Extrapolate(float seconds)
        {
            return this with { Position = new Vec2(Position.X + Velocity.X * seconds, Position.Y + Velocity.Y * seconds) };
        }

        public PlayerState Moved(Vec2 offset)
        {
            return this with { Position = new Vec2(Position.X + offset.X, Position.Y + offset.Y) };
        }

        public void Write(IStateWriter w)
        {
            w.WriteFloat(Position.X);
            w.WriteFloat(Position.Y);
            w.WriteFloat(Velocity.X);
            w.WriteFloat(Velocity.Y);
            w.WriteByte((byte)((FacingRight ? FacingBit : 0) | (Grounded ? GroundedBit : 0)));
            w.WriteFloat(Health);
            w.WriteFloat(MaxHealth);
        }

        public static PlayerState Read(IStateReader r)
        {
            var position = new Vec2(r.ReadFloat(), r.ReadFloat());
            var velocity = new Vec2(r.ReadFloat(), r.ReadFloat());
            byte bits = r.ReadByte();
            return new PlayerState
            {
                Position = position,
                Velocity = velocity,
                FacingRight = (bits & FacingBit) != 0,
                Grounded = (bits & GroundedBit) != 0,
                Health = r.ReadFloat(),
                MaxHealth = r.ReadFloat(),
            };
        }
    }
}
