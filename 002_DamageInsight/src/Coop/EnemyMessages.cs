/*
 * Serializes co-op enemy traffic into byte messages: push forces, per-room enemy snapshots, typed
 * enemy events, hits and status changes. Every message starts with the room as a u32, and
 * snapshots and events follow it with a double time. Each Write method has a Read partner that
 * must consume the same fields in the same order, because the reader has no field tags. Counts are
 * capped on both sides, so a capped list is shortened and never rejected. ReadEvent returns null
 * for a kind it does not know.
 */
using System;
using System.Collections.Generic;
using DamageInsight.Coop.Net;
using DamageInsight.Coop.Sync;

// Wire formats for the enemy + room messages. The host sends authoritative
// positions / health / events, clients apply.
namespace DamageInsight.Coop
{
    /// <summary>
    /// One enemy event of any kind. Only the fields that its Kind writes travel, and the rest keep
    /// their defaults on the receiving side.
    /// </summary>
    public sealed class EnemyEvent
    {
        /// <summary>
        /// Chooses the wire body in WriteEvent and ReadEvent. It is sent as a single byte.
        /// </summary>
        public EnemyEventKind Kind;
        public ushort NetId;
        /// <summary>
        /// A wave number in WaveSpawn events, sent as a byte. Summon events reuse it for the editor
        /// index, sent as a u16.
        /// </summary>
        public int Wave;
        /// <summary>
        /// Clamped to 0–255 when written, because it travels as a single byte.
        /// </summary>
        public int MotionIndex;
        /// <summary>
        /// The player slot an event names, for a Target event the one the
        /// enemy is now targeting.
        /// </summary>
        public byte TargetSlot = 255;
        /// <summary>
        /// The catalogued animation an enemy is playing.
        /// </summary>
        public string ActionPath = "";
        /// <summary>
        /// The timeScale the enemy's action ran at.
        /// </summary>
        public float Speed = 1f;
        /// <summary>
        /// A kind-dependent byte carried by Behaviour, Phase, Call, Summon, DarkElite and Trap
        /// events.
        /// </summary>
        public byte Extra;
        /// <summary>
        /// Effect marker changes during the action, index into the clip's
        /// marker list and its position, so a guest's body marker sits where
        /// the host's does instead of at the default pose.
        /// </summary>
        public List<EnemyMarker> Markers;
        /// <summary>
        /// Call events carry the host's swing identity.
        /// </summary>
        public ushort Seq;
        /// <summary>
        /// The enemy's position at the moment the event was raised. The
        /// snapshot the client holds is half a tick or more stale, and a shot
        /// left on it would be fired from where the enemy stood rather than
        /// where the host fired it.
        /// </summary>
        public float X;
        public float Y;
    }

    /// <summary>
    /// One incoming push, the fields of an enemy's hit force the wire carries.
    /// </summary>
    public sealed class EnemyPush
    {
        /// <summary>
        /// Counts groups of four floats, not single floats, so one part carries at most 64 key
        /// values.
        /// </summary>
        public const int MaxKeys = 16;
        public ushort Id;
        /// <summary>
        /// Always exactly two parts. The reader fills these existing instances in place, and both
        /// the writer and the reader loop over both of them.
        /// </summary>
        public readonly PushPart[] Parts = { new PushPart(), new PushPart() };
        /// <summary>
        /// Packed into one flag byte as bits 1, 2 and 4 by WritePush.
        /// </summary>
        public bool Smash, IgnoreOtherForce, ExpireOnGround;
    }

    public sealed class PushPart
    {
        public float X, Y, ValueMultiplier, Duration;
        /// <summary>
        /// Read in groups of four. Any trailing floats that do not fill a whole group are not sent.
        /// </summary>
        public float[] Keys = Array.Empty<float>();
    }

    public static class EnemyMessages
    {
        /// <summary>
        /// Caps the enemy count in a snapshot. It is also passed as the string byte limit for
        /// ActionPath.
        /// </summary>
        public const int MaxEnemies = 512;

        /// <summary>
        /// Layout is room, id and flags, then for each of the two parts four floats, a group count
        /// byte and the key floats.
        /// </summary>
        public static void WritePush(NetWriter w, uint room, EnemyPush push)
        {
            w.WriteUInt32(room); w.WriteUInt16(push.Id);
            w.WriteByte((byte)((push.Smash ? 1 : 0) | (push.IgnoreOtherForce ? 2 : 0)
                | (push.ExpireOnGround ? 4 : 0)));
            foreach (PushPart p in push.Parts)
            {
                w.WriteFloat(p.X); w.WriteFloat(p.Y);
                w.WriteFloat(p.ValueMultiplier); w.WriteFloat(p.Duration);
                // For example, 10 keys give 10 / 4 = 2 groups, so 8 floats are written and the
                // last 2 are dropped. 100 keys give 25 groups, which is capped to 16.
                int n = Math.Min(p.Keys.Length / 4, EnemyPush.MaxKeys);
                w.WriteByte((byte)n);
                for (int i = 0; i < n * 4; i++)
                {
                    w.WriteFloat(p.Keys[i]);
                }
            }
        }

        /// <summary>
        /// Mirrors WritePush. Each part gets a new key array sized from the group count.
        /// </summary>
        public static EnemyPush ReadPush(NetReader r, out uint room)
        {
            room = r.ReadUInt32();
            var push = new EnemyPush { Id = r.ReadUInt16() };
            byte flags = r.ReadByte();
            push.Smash = (flags & 1) != 0;
            push.IgnoreOtherForce = (flags & 2) != 0;
            push.ExpireOnGround = (flags & 4) != 0;
            foreach (PushPart p in push.Parts)
            {
                p.X = r.ReadFloat(); p.Y = r.ReadFloat();
                p.ValueMultiplier = r.ReadFloat(); p.Duration = r.ReadFloat();
                // The cap repeats the writer's limit, so a count byte above 16 still allocates at
                // most 64 floats.
                var keys = new float[Math.Min((int)r.ReadByte(), EnemyPush.MaxKeys) * 4];
                for (int i = 0; i < keys.Length; i++)
                {
                    keys[i] = r.ReadFloat();
                }
                p.Keys = keys;
            }
            return push;
        }

        /// <summary>
        /// Enemies past the first 512 are not sent. The capped count always fits the u16 header.
        /// </summary>
        public static void WriteSnapshot(NetWriter w, uint room, double time,
            IReadOnlyList<EnemyState> states)
        {
            w.WriteUInt32(room);
            w.WriteDouble(time);
            int n = Math.Min(states.Count, MaxEnemies);
            w.WriteUInt16((ushort)n);
            for (int i = 0; i < n; i++)
            {
                states[i].Write(w);
            }
        }

        /// <summary>
        /// Clears and refills the caller's list, so the list can be reused across packets.
        /// </summary>
        public static void ReadSnapshot(NetReader r, out uint room, out double time,
            List<EnemyState> into)
        {
            room = r.ReadUInt32();
            time = r.ReadDouble();
            int n = Math.Min((int)r.ReadUInt16(), MaxEnemies);
            into.Clear();
            for (int i = 0; i < n; i++)
            {
                into.Add(EnemyState.Read(r));
            }
        }

        /// <summary>
        /// The header is room, time and a kind byte, followed by a body that depends on the kind.
        /// RoomCleared and unlisted kinds send the header alone.
        /// </summary>
        public static void WriteEvent(NetWriter w, uint room, double time, EnemyEvent e)
        {
            w.WriteUInt32(room);
            w.WriteDouble(time);
            w.WriteByte((byte)e.Kind);
            switch (e.Kind)
            {
                case EnemyEventKind.Motion:
                    w.WriteUInt16(e.NetId);
                    w.WriteString(e.ActionPath ?? "", MaxEnemies);
                    // Clamps before the byte cast, so 300 is sent as 255 and -3 as 0, instead of
                    // wrapping around.
                    w.WriteByte((byte)Math.Max(0, Math.Min(255, e.MotionIndex)));
                    w.WriteFloat(e.Speed);
                    w.WriteByte(e.TargetSlot);
                    w.WriteFloat(e.X); w.WriteFloat(e.Y);
                    // The marker block is optional and comes last. With no markers, not even a
                    // count byte is written.
                    if (e.Markers is { Count: > 0 })
                    {
                        // At most 32 markers go out, each as an index byte followed by two floats.
                        int mc = Math.Min(e.Markers.Count, 32);
                        w.WriteByte((byte)mc);
                        for (int i = 0; i < mc; i++)
                        {
                            w.WriteByte(e.Markers[i].Index);
                            w.WriteFloat(e.Markers[i].X); w.WriteFloat(e.Markers[i].Y);
                        }
                    }
                    break;
                case EnemyEventKind.Died:
                    w.WriteUInt16(e.NetId);
                    w.WriteByte(e.TargetSlot);
                    break;
                case EnemyEventKind.WaveSpawn:
                    w.WriteByte((byte)e.Wave);
                    break;
                case EnemyEventKind.Behaviour:
                    w.WriteUInt16(e.NetId);
                    w.WriteString(e.ActionPath ?? "", MaxEnemies);
                    w.WriteByte(e.TargetSlot);
                    w.WriteByte(e.Extra);
                    break;
                case EnemyEventKind.Phase:
                    w.WriteUInt16(e.NetId);
                    w.WriteByte(e.Extra);
                    break;
                case EnemyEventKind.Call:
                    w.WriteUInt16(e.NetId);
                    w.WriteString(e.ActionPath ?? "", MaxEnemies);
                    w.WriteByte(e.TargetSlot);
                    w.WriteByte(e.Extra);
                    w.WriteFloat(e.Speed);
                    w.WriteUInt16(e.Seq);
                    break;
                case EnemyEventKind.Target:
                    w.WriteUInt16(e.NetId);
                    w.WriteByte(e.TargetSlot);
                    break;
                case EnemyEventKind.Summon:
                    w.WriteUInt16(e.NetId);
                    // The editor index rides as a u16, these come back far above 255.
                    w.WriteUInt16((ushort)e.Wave);
                    w.WriteString(e.ActionPath ?? "", MaxEnemies);
                    w.WriteFloat(e.X); w.WriteFloat(e.Y);
                    w.WriteByte(e.Extra);
                    break;
                case EnemyEventKind.DarkElite:
                    w.WriteUInt16(e.NetId);
                    w.WriteString(e.ActionPath ?? "", MaxEnemies);
                    w.WriteByte(e.Extra);
                    break;
                case EnemyEventKind.Trap:
                    w.WriteUInt16(e.NetId);
                    w.WriteByte(e.Extra);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Reads the header, then the fields in the same order as the matching WriteEvent case.
        /// </summary>
        public static EnemyEvent ReadEvent(NetReader r, out uint room, out double time)
        {
            room = r.ReadUInt32();
            time = r.ReadDouble();
            var e = new EnemyEvent { Kind = (EnemyEventKind)r.ReadByte() };
            switch (e.Kind)
            {
                case EnemyEventKind.Motion:
                    e.NetId = r.ReadUInt16();
                    e.ActionPath = r.ReadString(MaxEnemies);
                    e.MotionIndex = r.ReadByte();
                    e.Speed = r.ReadFloat();
                    e.TargetSlot = r.ReadByte();
                    e.X = r.ReadFloat(); e.Y = r.ReadFloat();
                    // Markers exist only if bytes remain after the position. This works because
                    // the marker block is the final part of a Motion body.
                    if (!r.IsAtEnd)
                    {
                        int mc = r.ReadByte();
                        e.Markers = new List<EnemyMarker>(mc);
                        for (int i = 0; i < mc; i++)
                        {
                            e.Markers.Add(new EnemyMarker
                            { Index = r.ReadByte(), X = r.ReadFloat(), Y = r.ReadFloat() });
                        }
                    }
                    break;
                case EnemyEventKind.Died:
                    e.NetId = r.ReadUInt16();
                    e.TargetSlot = r.ReadByte();
                    break;
                case EnemyEventKind.WaveSpawn:
                    e.Wave = r.ReadByte();
                    break;
                case EnemyEventKind.Behaviour:
                    e.NetId = r.ReadUInt16();
                    e.ActionPath = r.ReadString(MaxEnemies);
                    e.TargetSlot = r.ReadByte();
                    e.Extra = r.ReadByte();
                    break;
                case EnemyEventKind.Phase:
                    e.NetId = r.ReadUInt16();
                    e.Extra = r.ReadByte();
                    break;
                case EnemyEventKind.Call:
                    e.NetId = r.ReadUInt16();
                    e.ActionPath = r.ReadString(MaxEnemies);
                    e.TargetSlot = r.ReadByte();
                    e.Extra = r.ReadByte();
                    e.Speed = r.ReadFloat();
                    e.Seq = r.ReadUInt16();
                    break;
                case EnemyEventKind.Target:
                    e.NetId = r.ReadUInt16();
                    e.TargetSlot = r.ReadByte();
                    break;
                case EnemyEventKind.Summon:
                    e.NetId = r.ReadUInt16();
                    // Read as a u16 to match the Summon writer, unlike the byte used for
                    // WaveSpawn.
                    e.Wave = r.ReadUInt16();
                    e.ActionPath = r.ReadString(MaxEnemies);
                    e.X = r.ReadFloat(); e.Y = r.ReadFloat();
                    e.Extra = r.ReadByte();
                    break;
                case EnemyEventKind.DarkElite:
                    e.NetId = r.ReadUInt16();
                    e.ActionPath = r.ReadString(MaxEnemies);
                    e.Extra = r.ReadByte();
                    break;
                case EnemyEventKind.Trap:
                    e.NetId = r.ReadUInt16();
                    e.Extra = r.ReadByte();
                    break;
                // The header carries everything a RoomCleared event needs, so it has no body to
                // read.
                case EnemyEventKind.RoomCleared:
                    break;
                default:
                    // An unknown kind byte gives null rather than an event, so callers must check
                    // for null.
                    return null;
            }
            return e;
        }

        /// <summary>
        /// The layout is room, id, a double amount, a critical flag, three type bytes and a float
        /// stopping power. Unlike events and snapshots, it carries no time.
        /// </summary>
        public static void WriteHit(NetWriter w, uint room, in EnemyHit hit)
        {
            w.WriteUInt32(room);
            w.WriteUInt16(hit.NetId);
            w.WriteDouble(hit.Amount);
            w.WriteBool(hit.Critical);
            w.WriteByte(hit.AttackType);
            w.WriteByte(hit.MotionType);
            w.WriteByte(hit.Attribute);
            w.WriteFloat(hit.StoppingPower);
        }

        /// <summary>
        /// Three fields: room, enemy id and one kind byte. ReadStatus reads them back in the same
        /// order.
        /// </summary>
        public static void WriteStatus(NetWriter w, uint room, ushort id, byte kind)
        {
            w.WriteUInt32(room);
            w.WriteUInt16(id);
            w.WriteByte(kind);
        }

        public static void ReadStatus(NetReader r, out uint room, out ushort id, out byte kind)
        {
            room = r.ReadUInt32();
            id = r.ReadUInt16();
            kind = r.ReadByte();
        }

        /// <summary>
        /// Object initializers evaluate in source order, so these reads follow the field order that
        /// WriteHit uses.
        /// </summary>
        public static EnemyHit ReadHit(NetReader r, out uint room)
        {
            room = r.ReadUInt32();
            return new EnemyHit
            {
                NetId = r.ReadUInt16(),
                Amount = r.ReadDouble(),
                Critical = r.ReadBool(),
                AttackType = r.ReadByte(),
                MotionType = r.ReadByte(),
                Attribute = r.ReadByte(),
                StoppingPower = r.ReadFloat(),
            };
        }
    }
}
