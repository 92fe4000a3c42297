/*
 * Keeps each slot's files in its own folder under Folder: save.json and a Codex subfolder, with
 * slots.json beside the slot folders holding the selected slot and when each slot was last left.
 * Load rebuilds that state from slots.json. SetActive and Clear change it in memory and then
 * rewrite the whole file. Every path is combined from Folder, so changing Folder sends the same
 * calls to a different place. Writes to slots.json and save.json go through WriteFile.
 */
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
    /// <summary>Five game slots plus a Daily slot, one folder each: the save game and its own
    /// Codex folder. Which slot is selected and when each was last played is kept beside them.</summary>
    public static class SlotStore
    {
        public const int MaxSlots = 5;
        /// <summary>
        /// Lies outside 1..MaxSlots on purpose, so Load accepts it as a valid selection alongside
        /// slots 1 to 5.
        /// </summary>
        public const int DailySlot = 9;

        public static int Active { get; private set; } = 1;
        public static string Folder = "";

        /// <summary>When the game playing a slot was last active — the slot screen's "last
        /// played".</summary>
        private static readonly Dictionary<int, DateTime> LastPlayed = new Dictionary<int, DateTime>();

        // ----- layout -----

        public static string SlotFolder(int slot)
        {
            return Path.Combine(Folder, "slot" + slot.ToString(CultureInfo.InvariantCulture));
        }

        public static string SavePath(int slot)
        {
            return Path.Combine(SlotFolder(slot), "save.json");
        }

        public static string CodexPath(int slot)
        {
            return Path.Combine(SlotFolder(slot), "Codex");
        }

        private static string StatePath
        {
            get { return Path.Combine(Folder, "slots.json"); }
        }

        // ----- remembered state -----

        public static void Load()
        {
            // Defaults are set before reading, so a missing or unreadable file leaves slot 1
            // selected and no times. A failure partway keeps whatever was already read.
            Active = 1;
            LastPlayed.Clear();
            try
            {
                if (!File.Exists(StatePath)) return;
                var doc = GearDoc.ParseNode(File.ReadAllText(StatePath, Encoding.UTF8));
                int active = (int)doc.Num("active", 1);
                // && binds tighter than ||, so a stored 3 or 9 is kept, while 0, 6 or 7 fall back
                // to 1.
                Active = active >= 1 && active <= MaxSlots || active == DailySlot ? active : 1;
                var lastPlayed = doc.Raw("lastPlayed") as Dictionary<string, object>;
                if (lastPlayed == null) return;
                foreach (var entry in lastPlayed)
                {
                    int slot;
                    var at = entry.Value as string;
                    DateTime when;
                    // Entries with a non-numeric key or an unparsable time are skipped.
                    // RoundtripKind keeps the DateTimeKind that the "o" format wrote.
                    if (int.TryParse(entry.Key, out slot) && at != null && DateTime.TryParse(at,
                        CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out when))
                        LastPlayed[slot] = when;
                }
            }
            catch (Exception) { }
        }

        private static void Save()
        {
            if (Folder.Length > 0) Directory.CreateDirectory(Folder);
            var sb = new StringBuilder();
            // The JSON is built by hand. Slots are written in key order, so the file's layout does
            // not depend on dictionary order.
            sb.Append("{\n  \"active\": " + Active + ",\n  \"lastPlayed\": {");
            bool first = true;
            foreach (var entry in LastPlayed.OrderBy(p => p.Key))
            {
                sb.Append(first ? "\n" : ",\n")
                    .Append("    \"" + entry.Key + "\": " + LogJson.Quote(
                        entry.Value.ToString("o", CultureInfo.InvariantCulture)));
                first = false;
            }
            sb.Append("\n  }\n}\n");
            WriteFile(StatePath, sb.ToString());
        }

        /// <summary>The game stopped being played — back to the menu or quit: the slot just left
        /// is from now on "last played" at this moment, and another slot is selected.</summary>
        public static void SetActive(int slot, DateTime leftAt)
        {
            // The time goes to the slot being left, not the new one. Re-selecting the same slot
            // stamps it anyway, but LastPlayedAt hides the active slot.
            LastPlayed[Active] = leftAt;
            Active = slot;
            Save();
        }

        public static DateTime? LastPlayedAt(int slot)
        {
            DateTime at;
            // The slot being played has no "last played", so it gives null, the same as a slot
            // never left.
            return slot == Active || !LastPlayed.TryGetValue(slot, out at) ? (DateTime?)null : at;
        }

        public static bool HasGame(int slot)
        {
            // The active slot counts as holding a game even before its first save.json is written.
            return slot == Active || File.Exists(SavePath(slot));
        }

        // ----- the slot's save -----

        public static string ReadSave(int slot)
        {
            return File.Exists(SavePath(slot)) ? File.ReadAllText(SavePath(slot), Encoding.UTF8) : null;
        }

        public static void WriteSave(int slot, string json)
        {
            Directory.CreateDirectory(SlotFolder(slot));
            WriteFile(SavePath(slot), json);
        }

        public static void Clear(int slot)
        {
            if (slot == Active) throw new InvalidOperationException("The slot being played can't be cleared.");
            if (Directory.Exists(SlotFolder(slot))) Directory.Delete(SlotFolder(slot), true);
            LastPlayed.Remove(slot);
            Save();
        }

        public static void CopyFolder(string from, string to)
        {
            // The target is removed first so stale files cannot survive the copy. If the source is
            // missing, the target stays removed.
            if (Directory.Exists(to)) Directory.Delete(to, true);
            if (!Directory.Exists(from)) return;
            // Relative paths come from stripping the source prefix and leading separators. For
            // example, from "a/b" the folder "a/b/c" becomes "c" under the target.
            foreach (var dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(Path.Combine(to, dir.Substring(from.Length).TrimStart(
                    Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)));
            // Ensures the target exists even when the source has no subfolders.
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
                File.Copy(file, Path.Combine(to, file.Substring(from.Length).TrimStart(
                    Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)), true);
        }

        private static void WriteFile(string path, string text)
        {
            // Writing to a .tmp file first means a failed write leaves the previous file
            // untouched. UTF8Encoding(false) writes no byte-order mark.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, text, new UTF8Encoding(false));
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }
    }
}
