using System;
using System.Collections.Generic;
using System.Globalization;
using DamageInsight.Coop.Net;

namespace DamageInsight.Coop
{
    /// <summary>
    /// The host tells everyone the run's room and the map chosen in it.
    /// </summary>
    public static class WorldMessages
    {
        /// <summary>
        /// Both the writer and the reader cap a path at this many pairs, so the count always fits
        /// in one byte.
        /// </summary>
        public const int MaxPathLength = 64;

        /// <summary>
        /// Layout: seed (Int32), chapter (one byte, so values above 255 wrap), level (one byte,
        /// clamped to 0..255).
        /// </summary>
        public static void WriteRunStart(NetWriter w, int seed, int chapter, int darkMirrorLevel = 0)
        {
            w.WriteInt32(seed);
            w.WriteByte((byte)chapter);
            w.WriteByte((byte)Math.Max(0, Math.Min(255, darkMirrorLevel)));
        }

        public static ValueTuple<int, int> ReadRunStart(NetReader r) { return ReadRunStart(r, out int _); }

        public static ValueTuple<int, int> ReadRunStart(NetReader r, out int darkMirrorLevel)
        {
            int seed = r.ReadInt32();
            int chapter = r.ReadByte();
            darkMirrorLevel = r.ReadByte();
            return new ValueTuple<int, int>(seed, chapter);
        }

        /// <summary>
        /// A null stage goes out as an empty string and a null node as a default PathNodeData, so
        /// the reader always finds complete pairs. Entries past MaxPathLength are not sent.
        /// </summary>
        public static void WriteStagePath(NetWriter w, int seed, string stage, IReadOnlyList<ValueTuple<PathNodeData, PathNodeData>> path)
        {
            w.WriteInt32(seed);
            w.WriteString(stage ?? "", 128);
            int count = Math.Min(path.Count, MaxPathLength);
            w.WriteByte((byte)count);
            for (int i = 0; i < count; i++)
            {
                (path[i].Item1 ?? new PathNodeData()).Write(w);
                (path[i].Item2 ?? new PathNodeData()).Write(w);
            }
        }

        public static ValueTuple<int, string, List<(PathNodeData A, PathNodeData B)>> ReadStagePath(NetReader r)
        {
            int seed = r.ReadInt32();
            string stage = r.ReadString(128);
            // However large the count byte is, this never reads or allocates more than
            // MaxPathLength pairs.
            int count = Math.Min((int)r.ReadByte(), MaxPathLength);
            var path = new List<ValueTuple<PathNodeData, PathNodeData>>(count);
            for (int i = 0; i < count; i++)
                path.Add(new ValueTuple<PathNodeData, PathNodeData>(PathNodeData.Read(r), PathNodeData.Read(r)));
            return new ValueTuple<int, string, List<ValueTuple<PathNodeData, PathNodeData>>>(seed, stage, path);
        }

        public static void WriteNextMap(NetWriter w, int seed, string stage, int pathIndex, int node)
        {
            w.WriteInt32(seed);
            w.WriteString(stage ?? "", 128);
            // The path index travels as Int16 and the node as one byte; larger values wrap.
            w.WriteInt16((short)pathIndex);
            w.WriteByte((byte)node);
        }

        public static ValueTuple<int, string, int, int> ReadNextMap(NetReader r)
        {
            // C# evaluates arguments left to right, so these reads follow the order WriteNextMap
            // writes in.
            return new ValueTuple<int, string, int, int>(r.ReadInt32(), r.ReadString(128), r.ReadInt16(), r.ReadByte());
        }

        public static void WriteHostRoom(NetWriter w, RunSpot spot, bool inScene = false,
                                        int darkMirrorLevel = 0, ulong runId = 0)
        {
            w.WriteBool(spot.Castle);
            w.WriteInt32(spot.Seed);
            w.WriteByte((byte)spot.Chapter);
            w.WriteByte((byte)spot.Stage);
            w.WriteInt16((short)spot.Path);
            w.WriteByte((byte)spot.Node);
            w.WriteBool(inScene);
            w.WriteByte((byte)Math.Max(0, Math.Min(255, darkMirrorLevel)));
            // The run's id (wiki-run), for members who joined after the start. Written only after a run: the
            // castle-to-castle packet keeps its old length, and every reader tests for the bytes it needs
            if (runId != 0)
                w.WriteUInt64(runId);
        }

        public static RunSpot ReadHostRoom(NetReader r) { return ReadHostRoom(r, out bool _); }
        public static RunSpot ReadHostRoom(NetReader r, out bool inScene) { return ReadHostRoom(r, out inScene, out int _); }
        public static RunSpot ReadHostRoom(NetReader r, out bool inScene, out int darkMirrorLevel)
        { return ReadHostRoom(r, out inScene, out darkMirrorLevel, out ulong _); }
        public static RunSpot ReadHostRoom(NetReader r, out bool inScene, out int darkMirrorLevel,
                                           out ulong runId)
        {
            // Constructor arguments are evaluated left to right, so this matches the order written
            // above: castle, seed, chapter, stage, path, node.
            var spot = new RunSpot(r.ReadBool(), r.ReadInt32(), r.ReadByte(), r.ReadByte(), r.ReadInt16(), r.ReadByte());
            inScene = r.ReadBool();
            darkMirrorLevel = r.ReadByte();
            runId = r.Remaining >= 8 ? r.ReadUInt64() : 0;
            return spot;
        }

        public static void WriteRoomReady(NetWriter w, uint room) { w.WriteUInt32(room); }
        public static uint ReadRoomReady(NetReader r) { return r.ReadUInt32(); }

        /// <summary>
        /// The map's identity, made up only of what every copy of the game knows (the room is already fixed
        /// both by the seed and by where in the stages you are). It can't be taken from the loaded scene:
        /// mod-made maps have the same name as their portal, so the scene name doesn't tell the old map from
        /// its replacement there. Never 0 — that number means "no hold yet" everywhere.
        /// </summary>
        public static uint RoomId(int seed, string stage, int pathIndex, string mapName)
        {
            // FNV-1a over whole UTF-16 chars. A '|' follows every field, so seed 12 with stage "3"
            // hashes "12|3|" and seed 1 with stage "23" hashes "1|23|".
            uint hash = 2166136261u;
            void Add(string text)
            {
                string source = text ?? "";
                for (int i = 0; i < source.Length; i++)
                {
                    hash ^= source[i];
                    hash *= 16777619u;
                }
                hash ^= (byte)'|';
                hash *= 16777619u;
            }
            // Invariant formatting keeps a negative seed's text the same on every machine,
            // whatever its culture.
            Add(seed.ToString(CultureInfo.InvariantCulture));
            Add(stage);
            Add(pathIndex.ToString(CultureInfo.InvariantCulture));
            // A mod's own folder picks a different re-made map for the same portal on each copy of the game
            Add(Loadout.GearName(mapName));
            // A real hash of 0 is moved to 1, so it shares an id with rooms that hash to 1.
            return hash == 0 ? 1u : hash;
        }
    }
}
