using System;

namespace DamageInsight.Coop.Sync
{
    /// <summary>
    /// The received snapshots of one remote thing, by sender time, sampled at a render time
    /// behind the newest: between two samples it blends, past the newest it carries the last one
    /// forward for <see cref="MaxExtrapolation"/> and then holds it.
    /// </summary>
    public sealed class SnapshotBuffer<T> where T : struct, ISnapshot<T>
    {
        /// <summary>Seconds past the newest sample that it is carried along its velocity.</summary>
        public const double MaxExtrapolation = 0.25;

        /// <summary>A shown position that moves farther than this from one sample to the next
        /// is a snap (a teleport or a lost stretch), not a move.</summary>
        public const float SnapDistance = 6f;

        readonly double[] _times;
        readonly T[] _states;
        int _count;
        Vec2 _lastShown;
        bool _shown;

        public SnapshotBuffer(int capacity)
        {
            _times = new double[Math.Max(2, capacity)];
            _states = new T[_times.Length];
        }

        public int Count => _count;

        /// <summary>Whether the last <see cref="Sample"/> jumped by more than
        /// <see cref="SnapDistance"/> from the one before.</summary>
        public bool Snapped { get; private set; }

        /// <summary>
        /// Keeps the samples in time order. A sample of a time already held replaces it; when
        /// full, the oldest goes, and a sample older than all of a full buffer is dropped.
        /// </summary>
        public void Add(double time, in T state)
        {
            int at = _count;
            while (at > 0 && _times[at - 1] > time) at--;
            if (at > 0 && _times[at - 1] == time)
            {
                _states[at - 1] = state;
                return;
            }
            if (_count == _times.Length)
            {
                if (at == 0) return;
                Array.Copy(_times, 1, _times, 0, _count - 1);
                Array.Copy(_states, 1, _states, 0, _count - 1);
                _count--;
                at--;
            }
            Array.Copy(_times, at, _times, at + 1, _count - at);
            Array.Copy(_states, at, _states, at + 1, _count - at);
            _times[at] = time;
            _states[at] = state;
            _count++;
        }

        public void Clear()
        {
            _count = 0;
            _shown = false;
            Snapped = false;
        }

        public SampleKind Sample(double at, out T state)
        {
            SampleKind kind;
            if (_count == 0)
            {
                state = default;
                Snapped = false;
                return SampleKind.None;
            }
            if (at < _times[0])
            {
                // Nothing old enough yet: the render time has not reached the first sample.
                state = _states[0];
                Snapped = false;
                return SampleKind.Waiting;
            }
            int last = _count - 1;
            if (at >= _times[last])
            {
                double past = at - _times[last];
                kind = past <= MaxExtrapolation ? SampleKind.Extrapolated : SampleKind.Held;
                state = _states[last].Extrapolate((float)Math.Min(past, MaxExtrapolation));
            }
            else
            {
                int i = 0;
                while (_times[i + 1] <= at) i++;
                double span = _times[i + 1] - _times[i];
                state = _states[i].Lerp(in _states[i + 1], (float)((at - _times[i]) / span), (float)span);
                kind = SampleKind.Interpolated;
                // Samples before the pair in use are not needed again.
                if (i > 0)
                {
                    Array.Copy(_times, i, _times, 0, _count - i);
                    Array.Copy(_states, i, _states, 0, _count - i);
                    _count -= i;
                }
            }
            Snapped = _shown && Vec2.Distance(_lastShown, state.Position) > SnapDistance;
            _lastShown = state.Position;
            _shown = true;
            return kind;
        }
    }
}
