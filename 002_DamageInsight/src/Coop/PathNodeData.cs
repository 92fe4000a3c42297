using System;
using DamageInsight.Coop.Net;

namespace DamageInsight.Coop
{
    // One node of the host's run route, as data rather than as the live map: the map holds scene
    // handles and reaches into UI and object pools, none of which a client should hold.
    public sealed class PathNodeData : IEquatable<PathNodeData>
    {
        // The id the clients agree a node by; empty for no node.
        public string Guid = "";

        // The node's map type.
        public byte MapType;

        // The node's special type.
        public byte SpecialType;

        // The node's reward and gate.
        public byte Reward, Gate;

        // Whether the node's enemies are dark ones.
        public bool DarkEnemy;

        // The scene asset to open for this node, empty when the node is not one we know how to open.
        public string AssetPath = "";

        /// <summary>
        /// A null or empty Guid both mean no node.
        /// </summary>
        public bool Empty => string.IsNullOrEmpty(Guid);

        public void Write(NetWriter w)
        {
            // Field order and length limits must match Read exactly.
            w.WriteString(Guid ?? "", 64);
            w.WriteString(AssetPath ?? "", 256);
            w.WriteByte(MapType); w.WriteByte(SpecialType);
            w.WriteBool(DarkEnemy);
            w.WriteByte(Reward); w.WriteByte(Gate);
        }

        public static PathNodeData Read(NetReader r) => new PathNodeData
        {
            Guid = r.ReadString(64), AssetPath = r.ReadString(256), MapType = r.ReadByte(), SpecialType = r.ReadByte(),
            DarkEnemy = r.ReadBool(), Reward = r.ReadByte(), Gate = r.ReadByte(),
        };

        /// <summary>
        /// Every field is compared; null never equals a node.
        /// </summary>
        public bool Equals(PathNodeData o) => o != null && Guid == o.Guid && AssetPath == o.AssetPath
            && MapType == o.MapType && SpecialType == o.SpecialType
            && DarkEnemy == o.DarkEnemy && Reward == o.Reward && Gate == o.Gate;

        public override bool Equals(object obj) => Equals(obj as PathNodeData);
        /// <summary>
        /// Only Guid, Reward and Gate feed the hash; all three are compared in Equals, so equal
        /// nodes hash alike. Gate is shifted so it cannot cancel Reward in the XOR.
        /// </summary>
        public override int GetHashCode() => (Guid ?? "").GetHashCode() ^ Reward ^ (Gate << 8);
    }
}
