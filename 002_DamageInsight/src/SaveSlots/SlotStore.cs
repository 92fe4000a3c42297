using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using DamageInsight.Describe;
using DamageInsight.Recording;

namespace DamageInsight.SaveSlots
{
    /// <summary>
    /// The extra save slots, beside the game's own. Every other slot is a copy of the game's save kept
    /// by the mod, moved in and out when the player switches (see <see cref="SlotSwitcher"/>).
    /// </summary>
    /// <remarks>
    /// <para>Layout: <c>slots.json</c> holds the active slot and the switch times;
    /// <c>slot{n}/save.json</c> holds slot n's save; <c>slot{n}/Codex/</c> holds slot n's codex.</para>
    /// </remarks>
    public static class SlotStore
    {
        /// <summary>
        /// The daily slot (9) lies outside this range, so it is never part of the switch list.
        /// </summary>
        public const int MaxSlots = 5;                      // slots 1 .. MaxSlots

        /// <summary>The slot for daily runs only, never part of the 1-5 switch list.</summary>
        public const int DailySlot = 9;

        public static string SlotFolder(int slot) => Path.Combine(Folder, "slot" + slot.ToString(CultureInfo.InvariantCulture));
        public static string SavePath(int slot) => Path.Combine(SlotFolder(slot), "save.json");
        public static string CodexPath(int slot) => Path.Combine(SlotFolder(slot), "Codex");

        /// <summary>Folder holding all the slot folders.</summary>
        public static string Folder = "";

        private static string StatePath => Path.Combine(Folder, "slots.json");

        /// <summary>The slot being played.</summary>
        public static int Active { get; private set; } = 1;

        /// <summary>When each slot was last played (the moment of the switch away from it).</summary>
        private static readonly Dictionary<int, DateTime> LastPlayed = new Dictionary<int, DateTime>();

        /// <summary>Loads the active slot. A missing or unreadable <c>slots.json</c> means slot 1.</summary>
        public static void Load()
        {
            Active = 1;
            LastPlayed.Clear();
            try
            {
                if (!File.Exists(StatePath)) return;
                Node root = GearDoc.ParseNode(File.ReadAllText(StatePath, Encoding.UTF8));
                int active = (int)root.Num("active", 1);
                // Only 1..MaxSlots or DailySlot is kept. For example, 0 or 6 falls back to slot 1,
                // while 9 stays 9.
                Active = active >= 1 && active <= MaxSlots || active == DailySlot ? active : 1;
                // Entries whose key isn't an integer or whose time doesn't parse are skipped one
                // by one; the rest are kept.
                if (root.Raw("lastPlayed") is Dictionary<string, object> times)
                    foreach (var kv in times)
                        if (int.TryParse(kv.Key, out int slot) && kv.Value is string text
                            && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime when))
                            LastPlayed[slot] = when;
            }
            catch (Exception)
            {
                // A broken state file must not lock anyone out of their save: start from slot 1.
            }
        }

        /// <summary>Writes the state file.</summary>
        private static void Save()
        {
            if (Folder.Length > 0) Directory.CreateDirectory(Folder);
            var sb = new StringBuilder();
            sb.Append("{\n  \"active\": ").Append(Active).Append(",\n  \"lastPlayed\": {");
            bool first = true;
            // Ordered by slot so the file's content doesn't depend on dictionary order.
            foreach (var e in LastPlayed.OrderBy(p => p.Key))
            {
                sb.Append(first ? "\n" : ",\n").Append("    \"").Append(e.Key).Append("\": ")
                  .Append(LogJson.Quote(e.Value.ToString("o", CultureInfo.InvariantCulture)));
                first = false;
            }
            sb.Append("\n  }\n}\n");
            WriteFile(StatePath, sb.ToString());
        }

        /// <summary>Who is being played from now: the previous slot is stamped with the time it was left.</summary>
        public static void SetActive(int slot, DateTime leftAt)
        {
            // The stamp goes on the slot being left, so it must be written before Active changes.
            // If the slot doesn't change, the active slot is stamped, but LastPlayedAt hides it.
            LastPlayed[Active] = leftAt;
            Active = slot;
            Save();
        }

        /// <summary>Time the slot was last played; null for the active one.</summary>
        public static DateTime? LastPlayedAt(int slot) => slot != Active && LastPlayed.TryGetValue(slot, out DateTime at) ? at : (DateTime?)null;

        /// <summary>Whether a slot holds a game. The active one always does, whatever its file says.</summary>
        public static bool HasGame(int slot) => slot == Active || File.Exists(SavePath(slot));

        /// <summary>The stored save JSON of a slot, or null when it has none.</summary>
        public static string ReadSave(int slot)
        {
            if (!File.Exists(SavePath(slot))) return null;
            return File.ReadAllText(SavePath(slot), Encoding.UTF8);
        }

        public static void WriteSave(int slot, string json)
        {
            Directory.CreateDirectory(SlotFolder(slot));
            WriteFile(SavePath(slot), json);
        }

        /// <summary>Removes a stored slot entirely: save and codex. The active slot can't be cleared.</summary>
        public static void Clear(int slot)
        {
            // HasGame always reports the active slot as holding a game, so its folder must not
            // vanish underneath it.
            if (slot == Active) throw new InvalidOperationException("The slot being played can't be cleared.");
            // Deleting the folder recursively removes the save and the codex together.
            if (Directory.Exists(SlotFolder(slot))) Directory.Delete(SlotFolder(slot), true);
            LastPlayed.Remove(slot);
            Save();
        }

        /// <summary>Copies a folder onto another: the destination is emptied first, this makes an exact
        /// copy of its source.</summary>
        public static void CopyFolder(string from, string to)
        {
            // The destination goes first, so a missing source leaves no destination at all.
            if (Directory.Exists(to)) Directory.Delete(to, true);
            if (!Directory.Exists(from)) return;
            foreach (string dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(Path.Combine(to, dir.Substring(from.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)));
            // Ensures the root exists even when the source has no subfolders.
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
                File.Copy(file, Path.Combine(to, file.Substring(from.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)), true);
        }

        /// <summary>Write-then-replace: a crash while writing leaves the old file intact.</summary>
        private static void WriteFile(string path, string text)
        {
            // The write goes to a side file first; the real file is only replaced once the text is
            // fully written.
            string temp = path + ".tmp";
            File.WriteAllText(temp, text, new UTF8Encoding(false));
            if (File.Exists(path)) File.Delete(path);
            File.Move(temp, path);
        }
    }
}
