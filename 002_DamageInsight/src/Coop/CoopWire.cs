/*
 * Wire-level tags and records for co-op messages: byte-backed enums that label door votes, enemy
 * events, loot, revives and teammate events, plus the structs for one enemy hit and one enemy
 * marker. Every numbered kind starts at 1, so a zero byte matches no named kind.
 */
using System;

namespace DamageInsight.Coop
{
    public enum DoorVoteMessageKind : byte
    {
        Vote = 1,
        State = 2,
        Ready = 3,
        Withdraw = 4,
        Hold = 5,
    }

    public enum EnemyEventKind : byte
    {
        Motion = 1,
        Died = 2,
        WaveSpawn = 3,
        RoomCleared = 4,
        Behaviour = 5,
        Phase = 6,
        Call = 7,
        Summon = 8,
        Target = 9,
        DarkElite = 10,
        Trap = 11,
    }

    /// <summary>
    /// One hit on an enemy, as it is sent.
    /// </summary>
    public struct EnemyHit
    {
        /// <summary>
        /// NetId is 16 bits, so ids run from 0 to 65535.
        /// </summary>
        public ushort NetId;
        public double Amount;
        public bool Critical;
        public byte AttackType;
        public byte MotionType;
        public byte Attribute;
        public float StoppingPower;
    }

    public struct EnemyMarker
    {
        public byte Index;
        public float X;
        public float Y;
    }

    public enum LootMessageKind : byte
    {
        Drop = 1,
        Potion = 2,
        Broken = 3,
    }

    public enum ReviveMessageKind : byte
    {
        Down = 1,
        Request = 2,
        Event = 3,
        Hold = 4,
        Final = 5,
    }

    /// <summary>
    /// The bits can be combined: FlipX | FlipY is 3, mirrored on both axes.
    /// </summary>
    [Flags]
    public enum ShotFlags : byte
    {
        None = 0,
        FlipX = 1,
        FlipY = 2,
    }

    public enum TeammateEventKind : byte
    {
        Loadout = 1,
        Motion = 2,
        Projectile = 3,
        NonblockMotion = 4,
        Essence = 5,
        Corpse = 6,
        Grave = 7,
        Follower = 8,
        Build = 9,
    }
}
