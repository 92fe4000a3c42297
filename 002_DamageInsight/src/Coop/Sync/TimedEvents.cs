using System.Collections.Generic;

namespace DamageInsight.Coop.Sync
{
    /// <summary>
    /// Events stamped with a time, taken in time order once the render time reaches them.
    /// Events of the same time keep the order they were added in.
    /// </summary>
    public sealed class TimedEvents<T>
    {
        readonly List<(double Time, T Item)> _items;

        public TimedEvents(int capacity)
        {
            _items = new List<(double Time, T Item)>(capacity);
        }

        public int Count => _items.Count;

        public void Add(double time, T item)
        {
            int at = _items.Count;
            while (at > 0 && _items[at - 1].Time > time) at--;
            _items.Insert(at, (time, item));
        }

        public bool TryTakeDue(double now, out (double Time, T Item) due)
        {
            if (_items.Count > 0 && _items[0].Time <= now)
            {
                due = _items[0];
                _items.RemoveAt(0);
                return true;
            }
            due = default;
            return false;
        }

        public void Clear()
        {
            _items.Clear();
        }
    }
}
