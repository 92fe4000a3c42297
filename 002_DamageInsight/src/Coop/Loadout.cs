/*
 * Holds a player's two weapon slots with their skills, the active slot, an essence name and item
 * names, and moves them to and from a byte stream: Write and Read visit the fields in the same
 * order and cap the same counts. GearName and PrefabName shorten game object names by removing
 * "(Clone)" suffixes, and Equals compares loadouts with null strings treated as empty.
 */
using System;
using System.Linq;
using DamageInsight.Coop.Net;

namespace DamageInsight.Coop
{
    public sealed class Loadout : IEquatable<Loadout>
    {
        public const int Slots = 2;

        public int Current;
        public string[] Weapons = new string[Slots];
        public string[][] Skills = new string[Slots][];
        public string Essence = "";
        public string[] Items = Array.Empty<string>();

        // --- The wire ---
        // Up to eight skills a weapon and thirty-two items go out; the rest is cut off.

        public void Write(NetWriter w)
        {
            for (int slot = 0; slot < Slots; slot++)
            {
                w.WriteString(Weapons[slot] ?? "", 128);
                var skills = Skills[slot] ?? Array.Empty<string>();
                // The count is capped before the byte cast, so a slot with 10 skills writes 8 and
                // then only its first 8 names, which keeps the count and the names in step.
                w.WriteByte((byte)Math.Min(skills.Length, 8));
                foreach (var skill in skills.Take(8)) w.WriteString(skill ?? "", 128);
            }
            // With Slots at 2, a Current of 5 goes out as 1 and a Current of -3 as 0.
            w.WriteByte((byte)Math.Max(0, Math.Min(Slots - 1, Current)));
            w.WriteString(Essence ?? "", 128);
            w.WriteByte((byte)Math.Min(Items.Length, 32));
            foreach (var item in Items.Take(32)) w.WriteString(item ?? "", 128);
        }

        public static Loadout Read(NetReader r)
        {
            var loadout = new Loadout();
            for (int slot = 0; slot < Slots; slot++)
            {
                loadout.Weapons[slot] = r.ReadString(128);
                var skills = new string[Math.Min((int)r.ReadByte(), 8)];
                for (int i = 0; i < skills.Length; i++) skills[i] = r.ReadString(128);
                loadout.Skills[slot] = skills;
            }
            // The received byte is capped as well, so a 7 becomes 1.
            loadout.Current = Math.Min(r.ReadByte(), (byte)(Slots - 1));
            loadout.Essence = r.ReadString(128);
            var items = new string[Math.Min((int)r.ReadByte(), 32)];
            for (int i = 0; i < items.Length; i++) items[i] = r.ReadString(128);
            loadout.Items = items;
            return loadout;
        }

        // --- One name for what is in a slot ---
        // The game names its copies of a prefab "...(Clone)": GearName takes one
        // such suffix off, PrefabName all of them.

        public static string GearName(string objectName)
        {
            if (string.IsNullOrEmpty(objectName)) return "";
            if (!objectName.EndsWith("(Clone)", StringComparison.Ordinal)) return objectName;
            // Removes one suffix and trims trailing spaces, so "Bow (Clone)" gives "Bow".
            return objectName.Substring(0, objectName.Length - "(Clone)".Length).TrimEnd();
        }

        public static string PrefabName(string objectName)
        {
            var name = objectName ?? "";
            string stripped;
            while ((stripped = GearName(name)) != name) name = stripped;
            return name;
        }

        public bool Equals(Loadout other)
        {
            if (other == null || Current != other.Current || (Essence ?? "") != (other.Essence ?? "")) return false;
            for (int slot = 0; slot < Slots; slot++)
            {
                if ((Weapons[slot] ?? "") != (other.Weapons[slot] ?? "") ||
                    !(Skills[slot] ?? Array.Empty<string>()).SequenceEqual(other.Skills[slot] ?? Array.Empty<string>()))
                    return false;
            }
            return (Items ?? Array.Empty<string>()).Select(i => i ?? "").SequenceEqual((other.Items ?? Array.Empty<string>()).Select(i => i ?? ""));
        }

        public override bool Equals(object obj) => Equals(obj as Loadout);

        /// <summary>
        /// Only the first weapon and Current are hashed. Equals compares both the same way, so
        /// equal loadouts get equal hashes.
        /// </summary>
        public override int GetHashCode() => (Weapons[0] ?? "").GetHashCode() ^ Current;

        public override string ToString() =>
            Weapons[0] + $"[{string.Join(",", Skills[0] ?? Array.Empty<string>())}] / " +
            $"{Weapons[1]}[{string.Join(",", Skills[1] ?? Array.Empty<string>())}] " +
            $"(current {Current}), essence {Essence}, {Items.Length} items";
    }
}
