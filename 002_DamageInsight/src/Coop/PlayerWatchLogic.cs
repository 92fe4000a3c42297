using System;
using System.Globalization;

namespace DamageInsight.Coop
{
    /// <summary>
    /// Turns the samples of the local player's state into three independent tracks: what keeps him hidden, what
    /// blocks his controls, and what he is parented to. Each change is reported, and a hidden or blocked state
    /// that lasts past its limit is reported as an anomaly. UI-free so a test can feed a timestamp and a label.
    /// </summary>
    public sealed class PlayerWatchLogic
    {
        public enum Part { Hidden, Controls, Parent }

        public const double HiddenLimit   = 3.0;
        public const double BlockedLimit  = 15.0;
        public const int    MaxChangesPerMinute = 40;

        private readonly Action<Part, string> _change;
        private readonly Action<string> _anomaly;
        private int _changes;
        private int _dropped;
        private readonly Track[] _tracks = { new Track(), new Track(), new Track() };
        /// <summary>
        /// Negative infinity makes the very first Sample open a new minute.
        /// </summary>
        private double _minuteStart = double.NegativeInfinity;

        public PlayerWatchLogic(Action<Part, string> change, Action<string> anomaly)
        {
            _change  = change  ?? ((_, __) => { });
            _anomaly = anomaly ?? (_ => { });
        }

        public int Anomalies { get; private set; }

        /// <summary>One frame's sample. An empty string means the part shows nothing.</summary>
        public void Sample(double now, string hidden, string controls, string parent)
        {
            // Once a minute the count of swallowed changes is reported under Hidden. This goes
            // straight to the callback, so it is never counted itself.
            if (now - _minuteStart >= 60.0)
            {
                if (_dropped > 0) { _change(Part.Hidden, Inv($"({_dropped} more player state changes in the last minute)")); }
                _minuteStart = now; _changes = 0; _dropped = 0;
            }
            Step(now, Part.Hidden,   hidden,   HiddenLimit);
            Step(now, Part.Controls, controls, BlockedLimit);
            Step(now, Part.Parent,   parent,   double.PositiveInfinity);
        }

        /// <summary>How long the part has shown its current value, or zero.</summary>
        public double For(Part part, double now)
        {
            var track = _tracks[(int)part];
            // Zero while the part is empty. Since is NaN then and would make the difference NaN.
            return track.Value.Length > 0 && !double.IsNaN(track.Since) ? now - track.Since : 0;
        }

        public string Current(Part part) => _tracks[(int)part].Value;

        private void Step(double now, Part part, string value, double limit)
        {
            // Null is treated as empty, meaning the part shows nothing.
            if (value == null) { value = ""; }
            var track = _tracks[(int)part];
            if (!string.Equals(value, track.Value, StringComparison.Ordinal))
            {
                bool was = track.Value.Length > 0;
                double spanFor = was && !double.IsNaN(track.Since) ? now - track.Since : 0;
                track.Value = value;
                if (value.Length == 0)
                {
                    Change(part, Inv($"normal again after {Span(spanFor)}"));
                    // "over" is reported only for a state that had reached its limit.
                    if (track.Reported) { Anomaly(Inv($"{Label(part)}: over after {Span(spanFor)}")); }
                    track.Since = double.NaN; track.Reported = false;
                }
                else
                {
                    // Since is kept when one non-empty value replaces another. Hidden from 0 s
                    // that changes text at 2 s is still an anomaly at 3 s.
                    if (!was) { track.Since = now; }
                    Change(part, value);
                }
            }
            // Parent has an infinite limit, so it never raises an anomaly. Reported makes each
            // episode raise at most one anomaly.
            if (value.Length > 0 && !track.Reported && now - track.Since >= limit)
            {
                track.Reported = true;
                Anomaly(Inv($"{Label(part)} for {Span(now - track.Since)}: {value}"));
            }
        }

        private void Change(Part part, string text)
        {
            // After 40 changes in a minute the rest are only counted. Anomalies are never dropped.
            if (_changes >= MaxChangesPerMinute) { _dropped++; return; }
            _changes++;
            _change(part, text);
        }

        private void Anomaly(string text) { Anomalies++; _anomaly(text); }

        private static string Label(Part part) => part switch
        {
            Part.Hidden   => "this player hidden",
            Part.Controls => "controls blocked without a dialogue",
            _             => "this player parented",
        };

        /// <summary>
        /// 45 gives "45 s" and 150 gives "2.5 min".
        /// </summary>
        public static string Span(double seconds) =>
            seconds < 90 ? Inv($"{seconds:0.#} s") : Inv($"{seconds / 60:0.#} min");

        /// <summary>
        /// The invariant culture keeps the decimal point a dot whatever the machine's locale.
        /// </summary>
        private static string Inv(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);

        private sealed class Track
        {
            public string Value = "";
            public double Since = double.NaN;
            public bool Reported;
        }
    }
}
