/*
 * Builds the text lines a slot picker shows for one save, reading its key/value pairs through a
 * caller-supplied lookup. Lines turns each value it needs into an integer or a boolean. An
 * untouched save gets the title line and one more line. Any other save gets lines for the run, the
 * story, rescues, upgrades, currency, hard-mode progress, deaths and the last-played time.
 * WitchLevels totals the upgrade levels, and the caller passes that total into Lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DamageInsight.Lang;

namespace DamageInsight.SaveSlots
{
    /// <summary>
    /// What a slot picker shows, line by line.
    /// </summary>
    public static class SlotSummary
    {
        public delegate string Lookup(string key);

        private static int Int(Lookup value, string key)
        {
            int number;
            // A missing or non-numeric value counts as 0, because TryParse returns false on null
            // or bad text.
            return int.TryParse(value(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out number) ? number : 0;
        }

        private static bool Bool(Lookup value, string key)
        {
            // Only "true", in any letter case, counts as true; null or any other text is false.
            return string.Equals(value(key), "true", StringComparison.OrdinalIgnoreCase);
        }

        public static List<string> Lines(int slot, bool playing, DateTime? lastPlayed, Lookup value, int witchLevels, Func<int, int, int, string> place)
        {
            var lines = new List<string>();
            lines.Add(playing ? Loc.F("Slot {0} (playing now)", slot) : Loc.F("Slot {0}", slot));

            // A save is untouched only when all three hold: no tutorial, zero deaths and no saved
            // run. For example, deaths "3" makes it a played save.
            if (!Bool(value, "Generic/tutorialPlayed") && Int(value, "Progress/deaths") == 0 && !Bool(value, "Save/hasSave"))
            {
                lines.Add(Loc.T("A new game: the tutorial isn't done yet."));
                return lines;
            }

            lines.Add(Bool(value, "Save/hasSave")
                ? Loc.F("Run in progress: {0}", place(Int(value, "Save/chapterIndex"), Int(value, "Save/stageIndex"), Int(value, "Save/pathIndex")))
                : Loc.T("No run in progress."));
            lines.Add(Bool(value, "Generic/normalEnding") ? Loc.T("Story: the ending was reached.") : Loc.T("Story: the ending wasn't reached yet."));

            var npcs = new[] { "fox", "ogre", "druid", "deathknight" };
            // Each name builds a key such as "Progress/foxRescued", so the count runs from 0 to 4.
            var rescued = npcs.Count(npc => Bool(value, "Progress/" + npc + "Rescued"));
            lines.Add(Loc.F("NPCs rescued: {0} of 4", rescued));

            lines.Add(Loc.F("Witch upgrades: {0} levels", witchLevels));
            lines.Add(Loc.F("Dark quartz: {0}", Int(value, "Currency/darkQuartz/balance")));

            // The hard-mode level is shown only once clearedCount is above 0.
            if (Int(value, "HardmodeProgress/clearedCount") > 0)
                lines.Add(Loc.F("Dark Mirror: cleared up to level {0}", Int(value, "HardmodeProgress/clearedLevel")));

            lines.Add(Loc.F("Deaths: {0}", Int(value, "Progress/deaths")));

            if (lastPlayed != null)
                lines.Add(Loc.F("Last played: {0}", lastPlayed.Value.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)));

            return lines;
        }

        /// <summary>
        /// The witch's own upgrades: each one is an integer under Progress/WitchMastery/.
        /// </summary>
        public static int WitchLevels(IEnumerable<(string Key, string Value)> values)
        {
            const string Prefix = "Progress/WitchMastery/";
            // The prefix match ignores case, and each matching value that fails to parse adds 0.
            // For example, values "2", "3" and "x" give 5.
            return values
                .Where(v => v.Key.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
                .Sum(v => int.TryParse(v.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var level) ? level : 0);
        }
    }
}
