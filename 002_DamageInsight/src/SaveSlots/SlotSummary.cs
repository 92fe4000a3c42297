using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DamageInsight.Lang;

namespace DamageInsight.SaveSlots
{
    /// <summary>
    /// Reads a slot's save at a glance, without loading it into the game: the card of each slot in the
    /// switch menu. Booleans are read as <c>"true"</c>, numbers as decimal; anything else counts as
    /// false or 0.
    /// </summary>
    public static class SlotSummary
    {
        /// <summary>Key → raw value lookup.</summary>
        public delegate string Lookup(string key);

        /// <summary>
        /// A missing or non-integer value reads as 0. For example, "12.5" gives 0.
        /// </summary>
        private static int Int(Lookup s, string key) =>
            int.TryParse(s(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : 0;
        /// <summary>
        /// The match ignores case, so "True" counts, while "1" or null is false.
        /// </summary>
        private static bool Bool(Lookup s, string key) =>
            string.Equals(s(key), "true", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The card lines for a slot, read through <paramref name="value"/>.
        /// </summary>
        public static List<string> Lines(int slot, bool playing, DateTime? lastPlayed, Lookup value, int witchLevels, Func<int, int, int, string> place)
        {
            var lines = new List<string> { playing ? Loc.F("Slot {0} (playing now)", slot) : Loc.F("Slot {0}", slot) };
            // Only a slot showing none of these three signs counts as new; its card stops after
            // the title line.
            if (!Bool(value, "Generic/tutorialPlayed") && Int(value, "Progress/deaths") == 0 && !Bool(value, "Save/hasSave"))
            {
                lines.Add(Loc.T("A new game: the tutorial isn't done yet."));
                return lines;
            }
            lines.Add(Bool(value, "Save/hasSave")
                ? Loc.F("Run in progress: {0}", place(Int(value, "Save/chapterIndex"), Int(value, "Save/stageIndex"), Int(value, "Save/pathIndex")))
                : Loc.T("No run in progress."));
            lines.Add(Bool(value, "Generic/normalEnding") ? Loc.T("Story: the ending was reached.") : Loc.T("Story: the ending wasn't reached yet."));
            // Keys take the form "Progress/foxRescued", one per NPC; the "of 4" below matches this
            // list.
            int npcs = new[] { "fox", "ogre", "druid", "deathknight" }.Count(npc => Bool(value, $"Progress/{npc}Rescued"));
            lines.Add(Loc.F("NPCs rescued: {0} of 4", npcs));
            lines.Add(Loc.F("Witch upgrades: {0} levels", witchLevels));
            lines.Add(Loc.F("Dark quartz: {0}", Int(value, "Currency/darkQuartz/balance")));
            // The Dark Mirror line only appears once at least one clear is recorded.
            if (Int(value, "HardmodeProgress/clearedCount") > 0)
                lines.Add(Loc.F("Dark Mirror: cleared up to level {0}", Int(value, "HardmodeProgress/clearedLevel")));
            lines.Add(Loc.F("Deaths: {0}", Int(value, "Progress/deaths")));
            // LastPlayedAt returns null for the active slot, so the active slot's card has no such
            // line.
            if (lastPlayed.HasValue)
                lines.Add(Loc.F("Last played: {0}", lastPlayed.Value.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)));
            return lines;
        }

        /// <summary>How many witch upgrade levels a slot holds.</summary>
        public static int WitchLevels(IEnumerable<(string key, string value)> values) =>
            values.Where(v => v.key.StartsWith("Progress/WitchMastery/", StringComparison.OrdinalIgnoreCase))
                  .Sum(v => int.TryParse(v.value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : 0);
    }
}
