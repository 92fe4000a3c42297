using Characters.Gear.Items;

namespace DamageInsight.Describe
{
    /// <summary>
    /// "If I take this, what do I become?": while a preview is on, GearDescriptions.CurrentStats
    /// reads the player's stats as if Item were carried, in place of Replaced when one is given.
    /// Previews nest: the swap menu begins one with the item it would replace and then sets the
    /// popup, whose own patch begins and ends a plain pick-up inside it. An inner Begin keeps the
    /// outer item and Replaced, and only the outermost End ends the preview.
    /// </summary>
    public static class PickupPreview
    {
        private static int _depth;

        /// <summary>The item previewed as taken; null when no preview is on.</summary>
        public static Item Item { get; private set; }

        /// <summary>The carried item it would take the place of; null for a plain pick-up.</summary>
        public static Item Replaced { get; private set; }

        public static bool Active => _depth > 0 && Item != null;

        public static void Begin(Item item, Item replaced = null)
        {
            if (_depth++ > 0) return;
            Item = item;
            Replaced = replaced;
        }

        /// <summary>
        /// An End with no preview on does nothing: the pick-up patch's finalizer ends even when
        /// its prefix began nothing (an item already carried).
        /// </summary>
        public static void End()
        {
            if (_depth == 0) return;
            if (--_depth > 0) return;
            Item = null;
            Replaced = null;
        }
    }
}
