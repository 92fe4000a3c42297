/*
 * Types for encoding synced state: flag sets marking which enemy fields and states a snapshot
 * carries, player flags, sample kinds, and the ISnapshot, IStateReader and IStateWriter contracts
 * through which snapshot code blends, reads and writes values.
 */
using System;

namespace DamageInsight.Coop.Sync
{
    /// <summary>
    /// Each value is one bit of a byte, so all eight fit: PositionStep | Health is 130.
    /// </summary>
    [Flags]
    public enum EnemyFields : byte
    {
        None = 0,
        PositionFull = 1,
        PositionStep = 2,
        VelocityFull = 4,
        VelocityStep = 8,
        Bits = 16,
        Motion = 32,
        MotionTime = 64,
        Health = 128,
    }

    /// <summary>
    /// Backed by ushort because Wounded, at 1024, needs more than eight bits.
    /// </summary>
    [Flags]
    public enum EnemyFlags : ushort
    {
        None = 0,
        Cinematic = 1,
        WireMore = 2,
        Invulnerable = 4,
        Stunned = 8,
        Grounded = 16,
        Walking = 32,
        Frozen = 64,
        Burning = 256,
        Poisoned = 512,
        Wounded = 1024,
    }

    /// <summary>
    /// A snapshot that can be blended with the next one, carried forward in
    /// time and moved.
    /// </summary>
    public interface ISnapshot<T> where T : struct
    {
        Vec2 Position { get; }

        /// <summary>
        /// Lerp takes the next snapshot by in, a read-only reference, along with t and span.
        /// </summary>
        T Lerp(in T next, float t, float span);

        T Extrapolate(float seconds);

        T Moved(Vec2 offset);
    }

    public interface IStateReader
    {
        byte ReadByte();

        sbyte ReadSByte();

        ushort ReadUInt16();

        short ReadInt16();

        float ReadFloat();
    }

    public interface IStateWriter
    {
        void WriteByte(byte value);

        void WriteSByte(sbyte value);

        void WriteUInt16(ushort value);

        void WriteInt16(short value);

        void WriteFloat(float value);
    }

    [Flags]
    public enum PlayerFlags : byte
    {
        None = 0,
        Down = 1,
        Dashing = 2,
        Invisible = 4,
    }

    public enum SampleKind : byte
    {
        None,
        Waiting,
        Interpolated,
        Extrapolated,
        Held,
    }
}
