using System;
using System.Collections.Generic;
using System.Linq;
using Characters;
using GameResources;
using Level;
using Services;
using UnityEngine;

namespace DamageInsight.Coop.Testing
{
    /// <summary>
    /// Puts quintessences on the test bot, one at a time, and walks through runs so they take effect. Only a
    /// quintessence does anything about abilities; items hit from the stat list.
    /// </summary>
    internal sealed class BotEssences
    {
        /// <summary>
        /// How long each quintessence is worn, in unscaled seconds.
        /// </summary>
        public const float EssenceSeconds = 14f;
        // Each one is worn for three uses and replaced: a score against anything that keeps the original,
        // and a way through each of them when one misbehaves
        public const int Uses = 3;
        public const float TrySeconds = 2.5f;

        private readonly int _half;
        private int _index;
        private int _used;
        private float _nextTry;
        private List<EssenceReference> _list;
        private EssenceRequest _request;
        private Characters.Gear.Quintessences.Quintessence _current;
        private float _since;
        private bool _done;
        /// <summary>
        /// TryUse counts a use only when this number grows during UseAt.
        /// </summary>
        internal static int Sent;

        private BotEssences(int half, int first) { _half = half; _index = first; }

        /// <summary>
        /// Takes any option starting with "essences", as "essences[:half[:skip]]". Skip is the
        /// starting index in this half's list, and a part that isn't a number counts as 0.
        /// </summary>
        public static BotEssences From(string option)
        {
            if (string.IsNullOrEmpty(option) || !option.StartsWith("essences")) return null;
            var parts = option.Split(':');
            int half = parts.Length > 1 && int.TryParse(parts[1], out var h) ? h : 0;
            int skip = parts.Length > 2 && int.TryParse(parts[2], out var s) ? s : 0;
            // Holds the bot in the room for the whole sweep, just as an item sweep does.
            BotItems.Active = true;
            // Any odd half picks the odd positions of the sorted list; any even one picks the even
            // positions.
            return new BotEssences(half & 1, skip);
        }

        public void Tick(Characters.Character player)
        {
            if (_done || player == null) return;
            var levels = Service.Instance?.levelManager;
            var chapter = levels?.currentChapter;
            if (chapter == null || chapter.type == Chapter.Type.Castle || chapter.type == Chapter.Type.HardmodeCastle
                || Map.Instance == null || GearResource.instance?.essences == null) return;

            // Built once, on the first tick inside a run. Example: sorted names A, B, C, D give A,
            // C to half 0 and B, D to half 1.
            if (_list == null)
                // Stable order so both bots take the same half without talking
                _list = GearResource.instance.essences.Where(r => r != null && r.obtainable)
                    .OrderBy(r => r.name, StringComparer.Ordinal)
                    .Where((r, i) => (i & 1) == _half)
                    .ToList();

            float now = Time.unscaledTime;
            if (_request != null)
            {
                // Only one load is in flight at a time; Tick waits here until it finishes.
                if (!_request.isDone) return;
                Take(levels, player, _request);
                _request = null;
                // The wear timer starts when the essence is taken. The first use comes a second
                // later, and the use count starts again.
                _since = now;
                _nextTry = now + 1f;
                _used = 0;
                return;
            }
            if (_current != null && now - _since < EssenceSeconds)
            {
                // Some skills only answer within a few frames of the button, so the skill is pressed again
                // while the essence is worn - up to the number of uses counted above
                if (_used < Uses && now >= _nextTry)
                {
                    _nextTry = now + TrySeconds;
                    TryUse(player);
                }
                return;
            }

            // Whatever was worn comes off before the next one loads, including after the last
            // entry.
            Drop(player);
            if (_index >= _list.Count)
            {
                _done = true;
                Plugin.Log.LogInfo($"[CoopTest] quintessence sweep: all {_list.Count} of this half done");
                CoopTrace.Write("bot-items-done", EnemySync.TraceRoom, -1, null, null, _list.Count, double.NaN, double.NaN, -1);
                return;
            }
            // _index moves past this entry now, so Take finds its name at _index - 1.
            _request = _list[_index++].LoadAsync();
        }

        private void Take(LevelManager levels, Characters.Character player, EssenceRequest request)
        {
            string name = _list[_index - 1].name;
            try
            {
                var q = levels.DropQuintessence(request, player.transform.position);
                var inventory = player.playerComponents?.inventory?.quintessence;
                // On failure _current stays null, so the next tick moves straight on to the next
                // entry.
                if (q == null || inventory == null)
                {
                    CoopTrace.Write("bot-item-failed", EnemySync.TraceRoom, -1, null, "Q:" + name, double.NaN, double.NaN, double.NaN, -1);
                    return;
                }
                inventory.EquipAt(q, 0);
                _current = q;
                CoopTrace.Write("bot-item", EnemySync.TraceRoom, -1, null, "Q:" + Loadout.GearName(name), _index - 1, double.NaN, double.NaN, -1);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[CoopTest] quintessence sweep: {name} failed: {ex.Message}");
                CoopTrace.Write("bot-item-failed", EnemySync.TraceRoom, -1, null, "Q:" + name, double.NaN, double.NaN, double.NaN, -1);
            }
        }

        // The cooldown is cleared first so the use isn't refused; a use only counts once something was sent
        private void TryUse(Characters.Character player)
        {
            // Nothing is used once the essence is no longer on this player.
            if (_current == null || _current.owner != player) return;
            try
            {
                var cooldown = _current.cooldown;
                if (cooldown.time != null) cooldown.time.remainTime = 0;
                if (cooldown.stacks < 1) cooldown.stacks = 1;
                int before = Sent;
                player.playerComponents.inventory.quintessence.UseAt(0);
                // A press that sends nothing isn't counted, so it is tried again every TrySeconds
                // until the wear time ends.
                if (Sent > before) _used++;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[CoopTest] quintessence sweep: using {Loadout.GearName(_current.name)} failed: {ex.Message}");
            }
        }

        private void Drop(Characters.Character player)
        {
            var inventory = player.playerComponents?.inventory?.quintessence;
            if (inventory != null)
                for (int i = 0; i < inventory.items.Count; i++)
                    if (inventory.items[i] != null) inventory.Remove(i);
            _current = null;
        }
    }

    /// <summary>
    /// Puts items on the test bot, one at a time, so each effect can be seen on its own. They're taken
    /// through the game's usual pick-up path, the same call that listens for SetOwner, so what runs is what
    /// a player gets.
    /// </summary>
    internal sealed class BotItems
    {
        public const float ItemSeconds = 25f;   // long enough for an item to shape a burst of attacks

        // The game refuses a second copy of an item (Inventory.Obtain: ContainsType), so this walks the
        // world's pool instead; within one run the two halves aren't allowed to overlap
        private readonly int _half;
        private int _index;
        private List<ItemReference> _list;
        private ItemRequest _request;
        private Characters.Gear.Items.Item _current;
        private float _since;
        private bool _done;

        /// <summary>A sweep run holds the bot in the room for as long as the sweep takes.</summary>
        public static bool Active { get; internal set; }

        private BotItems(int half, int first) { _half = half; _index = first; Active = true; }

        public static BotItems From(string option)
        {
            // Takes any option starting with "sweep", as "sweep[:half[:skip]]", with the same half
            // and skip rules as the quintessence sweep.
            if (string.IsNullOrEmpty(option) || !option.StartsWith("sweep")) return null;
            var parts = option.Split(':');
            int half = parts.Length > 1 && int.TryParse(parts[1], out var h) ? h : 0;
            int skip = parts.Length > 2 && int.TryParse(parts[2], out var s) ? s : 0;
            return new BotItems(half & 1, skip);
        }

        public void Tick(Characters.Character player)
        {
            if (_done || player == null) return;
            var levels = Service.Instance?.levelManager;
            var chapter = levels?.currentChapter;
            // Only in a run: not in the castle or the dark castle
            if (chapter == null || chapter.type == Chapter.Type.Castle || chapter.type == Chapter.Type.HardmodeCastle
                || Map.Instance == null || GearResource.instance?.items == null) return;

            if (_list == null)
                // Stable order so both bots (started from the same build, about forty seconds apart) take the
                // same half without talking to one another
                _list = GearResource.instance.items.Where(r => r != null && r.obtainable)
                    .OrderBy(r => r.name, StringComparer.Ordinal)
                    .Where((r, i) => (i & 1) == _half)
                    .ToList();

            float now = Time.unscaledTime;
            if (_request != null)
            {
                if (!_request.isDone) return;
                Take(levels, player, _request);
                _request = null;
                _since = now;
                return;
            }
            // A failed take leaves _current null, so the sweep moves on at once and doesn't wait
            // out ItemSeconds.
            if (_current != null && now - _since < ItemSeconds) return;

            Drop(player);
            if (_index >= _list.Count)
            {
                _done = true;
                Plugin.Log.LogInfo($"[CoopTest] item sweep: all {_list.Count} items of this half done");
                CoopTrace.Write("bot-items-done", EnemySync.TraceRoom, -1, null, null, _list.Count, double.NaN, double.NaN, -1);
                return;
            }
            _request = _list[_index++].LoadAsync();
        }

        private void Take(LevelManager levels, Characters.Character player, ItemRequest request)
        {
            string name = _list[_index - 1].name;
            try
            {
                var item = levels.DropItem(request, player.transform.position);
                if (item == null || item.dropped == null)
                {
                    CoopTrace.Write("bot-item-failed", EnemySync.TraceRoom, -1, null, name, double.NaN, double.NaN, double.NaN, -1);
                    return;
                }
                // Same path as walking over a dropped item: Player.SetOwner reaches the inventory
                var before = player.playerComponents.inventory.item.items.ToList();
                item.dropped.InteractWith(player);
                _current = player.playerComponents.inventory.item.items
                    .FirstOrDefault(i => i != null && !before.Contains(i)) ?? item;
                CoopTrace.Write("bot-item", EnemySync.TraceRoom, -1, null, Loadout.GearName(name), _index - 1, double.NaN, double.NaN, -1);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[CoopTest] item sweep: {name} failed: {ex.Message}");
                CoopTrace.Write("bot-item-failed", EnemySync.TraceRoom, -1, null, name, double.NaN, double.NaN, double.NaN, -1);
            }
        }

        private void Drop(Characters.Character player)
        {
            var inventory = player.playerComponents?.inventory?.item;
            if (inventory == null) return;
            // Discard from the back, skipping empty slots
            for (int i = inventory.items.Count - 1; i >= 0; i--)
                if (inventory.items[i] != null) inventory.Discard(i);
            inventory.Trim();
            _current = null;
        }
    }
}
