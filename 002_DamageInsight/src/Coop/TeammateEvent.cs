/*
 * Carries one teammate event of a single kind and serializes it. Write puts the sender's time and
 * the kind byte first, then only the fields that kind uses. Read takes the same two values and
 * switches on the kind to read those fields in the same order. The static For... methods build an
 * event with the fields each kind needs and turn null strings into empty ones, and Read returns
 * its results through them. Fields a kind does not use keep their defaults.
 */
using System;
using System.Linq;
using DamageInsight.Coop.Net;

namespace DamageInsight.Coop
{
    public sealed class TeammateEvent
    {
        public TeammateEventKind Kind;
        public string ActionPath = ""; // Motion: the action's path
        public int MotionIndex;        // Motion: which of the action's Motions to play
        public float Speed = 1f;       // Motion: the cast's speed
        public string ProjectileName = ""; // Projectile: the prefab's name
        public float OffsetX;          // Projectile / Corpse / Grave: position relative to the sender's origin
        public float OffsetY;
        public float Direction;        // Projectile: facing
        public ShotFlags Flags;
        public float SpeedMultiplier = 1f;
        public float ScaleX = 1f;
        public float ScaleY = 1f;
        public float Delay;
        public string GearName = "";  // Essence / Follower: what the sender has slotted, by name; empty = none
        public Loadout Loadout;       // Loadout: both kits + the current one
        public TeammateBuild Build;   // Build: the build

        // --- Writing ---
        // Speed only travels with a cast.

        public void Write(NetWriter w, double senderTime)
        {
            // Time and kind come first for every kind, because Read needs the kind before it can
            // tell what follows.
            w.WriteDouble(senderTime);
            w.WriteByte((byte)Kind);
            switch (Kind)
            {
                case TeammateEventKind.Loadout:
                    (Loadout ?? new Loadout()).Write(w);
                    return;
                case TeammateEventKind.Build:
                    (Build ?? new TeammateBuild()).Write(w);
                    return;
                case TeammateEventKind.Projectile:
                    // The order here is the name, three floats, the flags byte, then four floats.
                    // Read takes them in that same order.
                    w.WriteString(ProjectileName, 128);
                    w.WriteFloat(OffsetX);
                    w.WriteFloat(OffsetY);
                    w.WriteFloat(Direction);
                    w.WriteByte((byte)Flags);
                    w.WriteFloat(SpeedMultiplier);
                    w.WriteFloat(ScaleX);
                    w.WriteFloat(ScaleY);
                    w.WriteFloat(Delay);
                    return;
                case TeammateEventKind.Essence:
                case TeammateEventKind.Follower:
                    w.WriteString(GearName, 128);
                    return;
                case TeammateEventKind.Corpse:
                case TeammateEventKind.Grave:
                    w.WriteFloat(OffsetX);
                    w.WriteFloat(OffsetY);
                    return;
                // Motion, NonblockMotion and any kind not named above are written as a motion:
                // path, index and speed. Read decodes only Motion and NonblockMotion this way and
                // returns null for other kinds.
                default:
                    w.WriteString(ActionPath, 512);
                    // The index must fit in a byte, so 300 goes out as 255 and -1 as 0.
                    w.WriteByte((byte)Math.Max(0, Math.Min(255, MotionIndex)));
                    w.WriteFloat(Speed);
                    return;
            }
        }

        /// <summary>
        /// Mirrors Write. The time is handed back through the out parameter because the event
        /// itself does not store it.
        /// </summary>
        public static TeammateEvent Read(NetReader r, out double senderTime)
        {
            senderTime = r.ReadDouble();
            // A kind byte that matches none of the cases below still has its time read, but it
            // yields null and nothing more is read.
            var kind = (TeammateEventKind)r.ReadByte();
            switch (kind)
            {
                case TeammateEventKind.Loadout:
                    return ForLoadout(DamageInsight.Coop.Loadout.Read(r));
                case TeammateEventKind.Build:
                    return ForBuild(TeammateBuild.Read(r));
                case TeammateEventKind.Motion:
                case TeammateEventKind.NonblockMotion:
                {
                    var path = r.ReadString(512);
                    int index = r.ReadByte();
                    float speed = r.ReadFloat();
                    // Both motion kinds share one payload. Only the flag passed to ForMotion tells
                    // them apart again.
                    return ForMotion(path, index, speed, kind == TeammateEventKind.NonblockMotion);
                }
                case TeammateEventKind.Projectile:
                {
                    var name = r.ReadString(128);
                    float x = r.ReadFloat();
                    float y = r.ReadFloat();
                    float dir = r.ReadFloat();
                    var flags = (ShotFlags)r.ReadByte();
                    float mul = r.ReadFloat();
                    float sx = r.ReadFloat();
                    float sy = r.ReadFloat();
                    float delay = r.ReadFloat();
                    return ForProjectile(name, x, y, dir, flags, mul, sx, sy, delay);
                }
                case TeammateEventKind.Essence:
                    return ForEssence(r.ReadString(128));
                case TeammateEventKind.Follower:
                    return ForFollower(r.ReadString(128));
                case TeammateEventKind.Corpse:
                case TeammateEventKind.Grave:
                {
                    float x = r.ReadFloat();
                    // Reads x and then y, the order Write uses.
                    return ForSpot(kind, x, r.ReadFloat());
                }
                default:
                    return null;
            }
        }

        public static TeammateEvent ForEssence(string name) =>
            new TeammateEvent { Kind = TeammateEventKind.Essence, GearName = name ?? "" };

        public static TeammateEvent ForFollower(string name) =>
            new TeammateEvent { Kind = TeammateEventKind.Follower, GearName = name ?? "" };

        /// <summary>
        /// Used for Corpse and Grave. The kind is taken as given, and only the offsets are set.
        /// </summary>
        public static TeammateEvent ForSpot(TeammateEventKind kind, float x, float y) =>
            new TeammateEvent { Kind = kind, OffsetX = x, OffsetY = y };

        public static TeammateEvent ForLoadout(Loadout loadout) =>
            new TeammateEvent { Kind = TeammateEventKind.Loadout, Loadout = loadout };

        public static TeammateEvent ForBuild(TeammateBuild build) =>
            new TeammateEvent { Kind = TeammateEventKind.Build, Build = build };

        /// <summary>
        /// nonblock selects NonblockMotion over Motion. A null path becomes empty, and the index is
        /// stored as given; Write clamps it later.
        /// </summary>
        public static TeammateEvent ForMotion(string actionPath, int motionIndex, float speed, bool nonblock = false) =>
            new TeammateEvent { Kind = nonblock ? TeammateEventKind.NonblockMotion : TeammateEventKind.Motion,
                                ActionPath = actionPath ?? "", MotionIndex = motionIndex, Speed = speed };

        public static TeammateEvent ForProjectile(string name, float offsetX, float offsetY, float direction,
            ShotFlags flags, float speedMultiplier, float scaleX, float scaleY, float delay) =>
            new TeammateEvent
            {
                Kind = TeammateEventKind.Projectile,
                ProjectileName = name ?? "",
                OffsetX = offsetX, OffsetY = offsetY,
                Direction = direction,
                Flags = flags,
                SpeedMultiplier = speedMultiplier, ScaleX = scaleX, ScaleY = scaleY,
                Delay = delay,
            };
    }
}
