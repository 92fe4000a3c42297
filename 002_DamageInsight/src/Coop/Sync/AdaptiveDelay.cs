using System;

namespace DamageInsight.Coop.Sync
{
    /// <summary>
    /// How far behind the sender a receiver draws: the render time, on the sender's clock, is
    /// <c>now - lag</c>, where the lag is the quickest recent transit (with the clocks' offset)
    /// plus a delay that covers one send interval and the spread of the recent transits. The lag
    /// follows its target slowly, so the render time runs on without jumps; only a target more
    /// than <see cref="JumpGap"/> away is taken at once.
    /// </summary>
    public sealed class AdaptiveDelay
    {
        /// <summary>Transits remembered for the quickest one and the spread.</summary>
        public const int Window = 32;

        /// <summary>Seconds of lag change per second of time while following the target.</summary>
        public const double Slew = 0.1;

        public const double JumpGap = 0.5;

        readonly double _minDelay;
        readonly double _maxDelay;
        readonly double[] _transits = new double[Window];
        int _count;
        int _next;
        double _quickest;
        double _target;
        double _lag;
        double _lastAdvance = double.NaN;

        public AdaptiveDelay(double minDelay, double maxDelay)
        {
            _minDelay = minDelay;
            _maxDelay = Math.Max(minDelay, maxDelay);
        }

        /// <summary>
        /// For snapshots sent every <paramref name="interval"/> seconds over the internet: at least
        /// one and a half intervals behind, at most half a second more.
        /// </summary>
        public static AdaptiveDelay ForInternet(float interval)
        {
            return new AdaptiveDelay(interval * 1.5, interval * 1.5 + 0.5);
        }

        public bool HasData => _count > 0;

        /// <summary>Seconds the render time is behind the quickest transit.</summary>
        public double Delay => HasData ? _lag - _quickest : 0;

        public void OnReceive(double senderTime, double now)
        {
            double transit = now - senderTime;
            if (double.IsNaN(transit) || double.IsInfinity(transit)) return;
            _transits[_next] = transit;
            _next = (_next + 1) % Window;
            if (_count < Window) _count++;
            double lowest = double.MaxValue;
            double highest = double.MinValue;
            for (int i = 0; i < _count; i++)
            {
                lowest = Math.Min(lowest, _transits[i]);
                highest = Math.Max(highest, _transits[i]);
            }
            _quickest = lowest;
            _target = lowest + Math.Min(_maxDelay, _minDelay + (highest - lowest));
            if (_count == 1) _lag = _target;
        }

        /// <summary>The render time for <paramref name="now"/>, on the sender's clock; negative
        /// infinity before anything was received.</summary>
        public double Advance(double now)
        {
            if (!HasData) return double.NegativeInfinity;
            double elapsed = double.IsNaN(_lastAdvance) ? 0 : Math.Max(0, now - _lastAdvance);
            _lastAdvance = now;
            double gap = _target - _lag;
            if (Math.Abs(gap) > JumpGap)
                _lag = _target;
            else
                _lag += Math.Max(-elapsed * Slew, Math.Min(elapsed * Slew, gap));
            return now - _lag;
        }
    }
}
