using System;

namespace DamageInsight.Coop.Rules
{
    /// <summary>
    /// One player's revive ring - the UI-free model behind the ring drawn around
    /// each downed player.
    /// <para>
    /// The host reports the fill now and then; between reports the fill is
    /// estimated from the hold time, and the ring eases toward that estimate so it
    /// neither jumps nor runs backwards over small differences. A report for an
    /// attempt that has already ended is ignored.
    /// </para>
    /// <para>
    /// The beat is a count of thumps, not a clock - see
    /// <see cref="Beats"/>, which is what says whether a new one
    /// landed.
    /// </para>
    /// </summary>
    public sealed class ReviveRingModel
    {
        /// <summary>
        /// How long a holding report is trusted once the next one is late.
        /// </summary>
        public const double ReportTimeout = 0.6;

        /// <summary>How long the ring takes to empty once the attempt has ended.</summary>
        public const double DrainSeconds = 0.3;

        /// <summary>How much faster than the hold itself the fill may climb toward the estimate.</summary>
        const double CatchUp = 4.0;

        /// <summary>Whether an attempt is being held.</summary>
        public bool Holding { get; private set; }

        /// <summary>Who is holding; -1 while nobody is.</summary>
        public int By { get; private set; } = -1;

        /// <summary>The fill, 0 to 1 - the number the ring draws.</summary>
        public float Progress { get; private set; }

        /// <summary>How hard the pulse is on this player right now, 0 to 1.</summary>
        public float Pulse { get; private set; }

        /// <summary>How many times the beat has landed.</summary>
        public int Beats { get; private set; }

        /// <summary>
        /// One report of a hold in progress for this player.
        /// </summary>
        public void Report(int by, int hold, float progress, float holdSeconds, double now)
        {
            // A report for an attempt we have already ended is late, not news.
            if (by == _endedBy && hold == _endedHold) return;

            // NaN is read as 0, and the fill is clamped to 0..1.
            progress = float.IsNaN(progress) ? 0f : Math.Min(1f, Math.Max(0f, progress));

            // Another player's report at a lower fill, while ours is still fresh,
            // is ignored.
            double reportAge = now - _reportAt;
            // A rival's report is ignored only while the current report is at most 0.6 s old and
            // the rival's fill is below the estimate. An equal or higher fill takes over.
            if (Holding && by != By && reportAge <= ReportTimeout && progress < Target(now))
                return;

            // An attempt beginning: the next tick beats at once.
            if (!Holding) _phase = 1;

            Holding = true;
            By = by;
            _hold = hold;
            this._reported = progress;
            this._reportAt = now;
            // Clamped to 0.1..60, with NaN read as 1, so Target's division stays finite.
            _holdSeconds = float.IsNaN(holdSeconds) ? 1f : Math.Min(60f, Math.Max(0.1f, holdSeconds));
        }

        /// <summary>
        /// Its attempt ended - whether by bringing them up or by letting go.
        ///
        /// Only the attempt being shown is ended by it; the pair is remembered so
        /// that a late report for it is ignored.
        /// </summary>
        public void Stop(int by, int hold)
        {
            // The ended pair is recorded even when it is not the attempt shown. Only the latest
            // pair is remembered.
            _endedBy = by;
            _endedHold = hold;
            if (!Holding || by != By || hold != _hold) return;

            Holding = false;
            By = -1;
        }

        /// <summary>Nobody is reviving any more. The ring empties and stops.</summary>
        public void Reset()
        {
            Holding = false;
            By = -1;
            // Beats is kept, so the count keeps rising across resets.
            _hold = _endedBy = _endedHold = -1;
            Progress = Pulse = 0f;
            _phase = 0;
            _beatAt = double.NegativeInfinity;
            _last = -1;
        }

        /// <summary>
        /// Advance to <paramref name="now"/>.
        /// </summary>
        /// <param name="beating">Whether there is a body to be beating on. Without one there is
        /// no beat, and there is no sense in making one up behind a timer.</param>
        /// <returns>True on the frame a new beat began.</returns>
        public bool Tick(double now, bool beating)
        {
            // The first tick and a clock going backwards give 0. The cap of 0.25 s stops one long
            // stall from draining the ring or skipping a beat all at once.
            double dt = _last < 0 ? 0 : Math.Min(0.25, Math.Max(0, now - _last));
            _last = now;

            // The hold ends only after the report is strictly older than 0.6 s.
            if (Holding && now - _reportAt > ReportTimeout)
            {
                // A stale report ends the hold; the fill then drains.
                Holding = false;
                By = -1;
            }

            if (Holding)
            {
                // Climb toward the estimate, or drop to it only when far above it.
                float tracked = Target(now);
                // The estimate is the last report plus the time since it divided by the hold time:
                // 0.4 reported, hold 2 s, 0.5 s later gives 0.65. The fill climbs at CatchUp
                // divided by the hold time per second (2 per second for a 2 s hold). It drops only
                // when it is more than 0.2 above the estimate, so small gaps never make it run
                // backwards.
                if (tracked >= Progress)
                    Progress = (float)Math.Min(tracked, Progress + dt * CatchUp / _holdSeconds);
                else if (tracked < Progress - 0.2f)
                    Progress = (float)Math.Max(tracked, Progress - dt / DrainSeconds);
            }
            else
            {
                // Letting go empties the ring.
                Progress = (float)Math.Max(0, Progress - dt / DrainSeconds);
            }

            if (!beating)
            {
                _phase = 0;
                Pulse = 0;
                _beatAt = double.NegativeInfinity;
                return false;
            }

            // Holding is read after the timeout check, so a stale hold already beats at the idle
            // rate.
            _phase += ReviveBeat.Rate(Holding, Progress) * dt;
            bool bigBeat = _phase >= 1;
            if (bigBeat)
            {
                // Only the fraction is kept, so at most one beat lands per tick. With dt at most
                // 0.25 and a rate of at most 2.8, one tick adds no more than 0.7.
                _phase -= Math.Floor(_phase);
                _beatAt = now;
                Beats++;
            }

            // Before any beat, the time since the beat is infinite and the pulse is 0.
            Pulse = ReviveBeat.Pulse((float)(now - _beatAt));
            return bigBeat;
        }

        /// <summary>
        /// What the fill is now believed to be: the last report plus the hold's pace since.
        /// </summary>
        float Target(double now) => (float)Math.Min(1,
            _reported + Math.Max(0, now - _reportAt) / _holdSeconds);

        private int _hold = -1;
        private int _endedBy = -1, _endedHold = -1;
        private double _last = -1, _reportAt;
        private float _reported, _holdSeconds = 1;
        private double _beatAt = double.NegativeInfinity;

        // Progress toward the next beat; a beat lands at 1.
        private double _phase;
    }
}
