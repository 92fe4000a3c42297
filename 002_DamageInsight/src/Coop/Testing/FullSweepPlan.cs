using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DamageInsight.Coop.Testing
{
    /// <summary>
    /// The plan of a sweep over every level name, read from an option of the
    /// form "fullsweep:half:pair:seconds:names". The sorted names are split
    /// between two instances, which take turns in slots of fixed length.
    /// </summary>
    public sealed class FullSweepPlan
    {
        public const string Mode = "fullsweep";
        public const float DefaultSlotSeconds = 80f;

        public int Half { get; private set; }
        public int FirstPair { get; private set; }
        public float SlotSeconds { get; private set; } = DefaultSlotSeconds;
        public IReadOnlyList<string> Only { get; private set; }

        public static FullSweepPlan Parse(string option)
        {
            if (string.IsNullOrWhiteSpace(option))
            {
                return null;
            }
            // Split always returns at least one part, so parts[0] exists.
            var parts = option.Trim().Split(':');
            if (!parts[0].Equals(Mode, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            var plan = new FullSweepPlan();
            if (parts.Length > 1 && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int half))
            {
                // Only the low bit is kept: 3 gives 1, and -2 gives 0.
                plan.Half = half & 1;
            }
            if (parts.Length > 2 && int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int pair))
            {
                plan.FirstPair = Math.Max(0, pair);
            }
            // An unparsable value or one outside 30–600 keeps the default of 80.
            if (parts.Length > 3 && float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds)
                && seconds >= 30f && seconds <= 600f)
            {
                plan.SlotSeconds = seconds;
            }
            if (parts.Length > 4)
            {
                // Names are separated by '+', then trimmed and deduplicated. If every name is
                // empty, Only stays null, which means all levels.
                var only = parts[4].Split('+').Select(n => n.Trim()).Where(n => n.Length > 0).Distinct().ToList();
                if (only.Count > 0)
                {
                    plan.Only = only;
                }
            }
            return plan;
        }

        /// <summary>
        /// Which names this instance visits, in the order it visits them: the
        /// distinct non-empty names, limited to Only when it is set, sorted
        /// ordinally, every other one starting at Half.
        /// </summary>
        public List<string> Playlist(IEnumerable<string> all)
        {
            IEnumerable<string> names = all.Where(n => !string.IsNullOrEmpty(n)).Distinct();
            if (Only != null)
            {
                var keep = new HashSet<string>(Only, StringComparer.Ordinal);
                names = names.Where(keep.Contains);
            }
            // Filtering happens before sorting, so the split covers only the kept names. For
            // example, d, a, c, b sort to a, b, c, d; Half 0 visits a and c, and Half 1 visits b
            // and d.
            return names.OrderBy(n => n, StringComparer.Ordinal)
                .Where((n, i) => i % 2 == Half).ToList();
        }

        public long Slot(double sessionTime)
        {
            // With 80-second slots, time 250 falls in slot 3, which starts at 240.
            return (long)Math.Floor(sessionTime / SlotSeconds);
        }

        public double SlotStart(long slot)
        {
            return slot * (double)SlotSeconds;
        }

        public bool Mine(long slot)
        {
            // Half 0 owns the even slots and Half 1 the odd ones, matching the split of the names.
            return (slot & 1L) == Half;
        }

        public const float StartDelay = 1.5f;
        public const float StartWindow = 4f;
        public const float EndMargin = 6f;

        /// <summary>
        /// A turn begins only in one of this instance's own slots, between
        /// StartDelay and StartDelay + StartWindow seconds after the slot opens.
        /// </summary>
        public bool CanBegin(double sessionTime)
        {
            long slot = Slot(sessionTime);
            double into = sessionTime - SlotStart(slot);
            // With 80-second slots and Half 0, slot 2 opens at 160, so a turn can begin from 161.5
            // to 165.5. That turn ends at 234.
            return Mine(slot) && into >= StartDelay && into <= StartDelay + StartWindow;
        }

        /// <summary>
        /// When the turn in this slot ends: EndMargin seconds before the slot
        /// closes.
        /// </summary>
        public double TurnEnd(long slot)
        {
            return SlotStart(slot) + SlotSeconds - EndMargin;
        }
    }
}
