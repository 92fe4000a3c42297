using System;
using System.Collections.Generic;
using DamageInsight.Rewards;

namespace DamageInsight.Codex
{
    /// <summary>
    /// Where the codex is, as an address plus a back stack. Pure on purpose (no Unity,
    /// no game types): the overlay renders whatever this says and every click calls back into it,
    /// so the address bar, Back and the tests all read one state.
    /// <para>The address space: a place is a section + a category + an optional entry id
    /// ("Section > Category > Identifier?"): the identifier is an entry key, a page constant
    /// such as "records:totals", or null for a category overview.</para>
    /// </summary>
    public sealed class CodexNavigation
    {
        /// <summary>
        /// Equality drives Go's no-op check and the history, so two places are equal only when
        /// section, category and id all match. Ids are compared by string value.
        /// </summary>
        public readonly struct Place : IEquatable<Place>
        {
            public readonly CodexSection Section;
            public readonly CodexCategory Category;
            public readonly string Id;
            public Place(CodexSection section, CodexCategory category, string id)
            { Section = section; Category = category; Id = id; }
            public bool Equals(Place other)
                => Section == other.Section && Category == other.Category && Id == other.Id;
            public override bool Equals(object obj) => obj is Place p && Equals(p);
            /// <summary>
            /// The id hash joins the enum hashes so that entries in one category spread out.
            /// </summary>
            public override int GetHashCode() => ((int)Section * 397) ^ ((int)Category * 31) ^ (Id?.GetHashCode() ?? 0);
            public override string ToString() => $"{Section}/{Category}/{Id ?? "-"}";
        }

        /// <summary>The tab rows of each section.</summary>
        public static readonly CodexCategory[] YouTabs = { CodexCategory.YouBuild, CodexCategory.Records, CodexCategory.Runs, CodexCategory.Achievements, CodexCategory.Rewards };
        public static readonly CodexCategory[] DailyTabs = { CodexCategory.DailyToday, CodexCategory.DailyMonth };
        public static readonly CodexCategory[] BestiaryTabs = { CodexCategory.Enemies, CodexCategory.Bosses, CodexCategory.Elites };
        public static readonly CodexCategory[] ArsenalTabs = { CodexCategory.Skulls, CodexCategory.Items, CodexCategory.Essences, CodexCategory.Inscriptions, CodexCategory.DarkAbilities };

        /// <summary>
        /// The history is capped so long browsing cannot grow it without bound; the oldest frame
        /// drops first.
        /// </summary>
        public const int MaxHistory = 30;
        public const string YouDefault = "you:skull0";
        public const string RecordsDefault = "records:totals";
        public const string DailyPage = "daily";
        public CodexSection Section => Current.Section;
        public CodexCategory Category => Current.Category;
        public string SelectedId => Current.Id;
        public bool CanGoBack => _history.Count > 0;
        public int HistoryCount => _history.Count;

        /// <summary>Which section a category lives under - the codex's internal mapping, written
        /// down once here rather than re-derived per call site.</summary>
        public static CodexSection SectionOf(CodexCategory category)
        {
            switch (category)
            {
                case CodexCategory.YouBuild:
                case CodexCategory.Runs:
                case CodexCategory.Records:
                case CodexCategory.Achievements:
                case CodexCategory.Rewards:
                    return CodexSection.You;
                case CodexCategory.DailyToday:
                case CodexCategory.DailyMonth:
                    return CodexSection.Daily;
                case CodexCategory.Enemies:
                case CodexCategory.Bosses:
                case CodexCategory.Elites:
                    return CodexSection.Bestiary;
                default:
                    return CodexSection.Arsenal;
            }
        }
        /// <summary>The section's tab row.</summary>
        public static IReadOnlyList<CodexCategory> TabsOf(CodexSection section)
        {
            switch (section)
            {
                case CodexSection.You: return YouTabs;
                case CodexSection.Daily: return DailyTabs;
                case CodexSection.Bestiary: return BestiaryTabs;
                case CodexSection.Arsenal: return ArsenalTabs;
                default: return Array.Empty<CodexCategory>();
            }
        }
        /// <summary>The default place of a section (You opens at its build tab; Daily at its first
        /// one, today's wear).</summary>
        public static Place DefaultOf(CodexSection section)
        {
            switch (section)
            {
                case CodexSection.You: return new Place(CodexSection.You, CodexCategory.YouBuild, YouDefault);
                case CodexSection.Daily: return new Place(CodexSection.Daily, CodexCategory.DailyToday, DailyPage);
                // Any other section opens its first tab as an overview, so every section's tab row
                // must be non-empty or this index throws.
                default: return new Place(section, TabsOf(section)[0], null);
            }
        }

        /// <summary>The category's own singleton identifier, when it has one (build / totals /
        /// rewards index); null when the overview itself is the place to go.</summary>
        public static string FirstOf(CodexCategory category)
        {
            switch (category)
            {
                case CodexCategory.YouBuild: return YouDefault;
                case CodexCategory.Records: return RecordsDefault;
                case CodexCategory.Rewards: return RewardPages.Default;
                case CodexCategory.DailyToday:
                case CodexCategory.DailyMonth: return DailyPage;   // the singleton root page
                default: return null;
            }
        }

        /// <summary>Go somewhere: pushes the current place (when it had an address worth keeping) and
        /// remembers the destination as its section's last place.</summary>
        public void Go(Place place)
        {
            // Re-opening the current place pushes nothing, so repeated clicks never add Back
            // frames.
            if (place.Equals(Current)) return;
            // Overview places (null id) are not pushed, so Back skips category overviews and
            // returns to the last concrete entry or page.
            if (Current.Id != null)
            {
                _history.Add(Current);
                // Removing the first element keeps the newest frames and drops the oldest.
                if (_history.Count > MaxHistory) _history.RemoveAt(0);
            }
            SetCurrent(place);
        }

        /// <summary>Entry row pressed: open that entry in its own category's tab.</summary>
        public void Open(CodexCategory category, string id) => Go(new Place(SectionOf(category), category, id));
        /// <summary>Same category, new entry.</summary>
        public void Select(string id) => Go(new Place(Current.Section, Current.Category, id));

        /// <summary>Switch to another section, landing wherever you last were there (first visit:
        /// its default place).</summary>
        public void SwitchSection(CodexSection section)
        {
            if (section == Current.Section) return;
            // The last-place map is updated on every SetCurrent, including Back and SelectQuietly,
            // so returning to a section restores its most recent place.
            Go(_lastIn.TryGetValue(section, out Place p) ? p : DefaultOf(section));
        }

        /// <summary>Switch to another category, landing on its own first page (Records always
        /// opens at its totals page).</summary>
        public void SwitchCategory(CodexCategory category)
        {
            // The section is checked as well as the category, so a tab shared across sections
            // still switches.
            if (category == Current.Category && SectionOf(category) == Current.Section) return;
            Go(new Place(SectionOf(category), category, FirstOf(category)));
        }

        /// <summary>Keep the address in sync WITHOUT a history frame: the reward/exchange cards
        /// mutate in place as you claim them, and every step must not mean a Back-press each.</summary>
        public void SelectQuietly(string id) => SetCurrent(new Place(Current.Section, Current.Category, id));

        /// <summary>Step back one place; false when there is nowhere to go (the panel then closes -
        /// one Back press, not two).</summary>
        public bool Back()
        {
            // An empty history returns false without changing Current, leaving the caller to close
            // the panel.
            if (_history.Count == 0) return false;
            Place p = _history[_history.Count - 1];
            _history.RemoveAt(_history.Count - 1);
            SetCurrent(p);
            return true;
        }

        /// <summary>Current place - assigned only so address/last-place sync can never be skipped
        /// (one write site, no mixed state).</summary>
        public Place Current { get; private set; } = new Place(CodexSection.Bestiary, CodexCategory.Enemies, null);
        /// <summary>
        /// This is the only writer of Current, and it always updates the section's last place too.
        /// </summary>
        private void SetCurrent(Place place)
        {
            Current = place;
            _lastIn[place.Section] = place;
        }

        private readonly List<Place> _history = new List<Place>();
        private readonly Dictionary<CodexSection, Place> _lastIn = new Dictionary<CodexSection, Place>();
    }
}
