using System;
using System.Collections.Generic;

namespace DamageInsight.Coop.Rules
{
    /// <summary>
    /// Recent damage, player positions and time decide which player a new boss
    /// pattern turns toward.
    /// </summary>
    public sealed class BossThreat
    {
        private const int Buckets = 16;

        private readonly BossThreatSettings _settings;
        private readonly double _bucketSeconds;
        private readonly long[,] _bucketIndex = new long[PartyState.MaxPlayers, Buckets];
        private readonly float[,] _bucketDamage = new float[PartyState.MaxPlayers, Buckets];
        private readonly double[] _waitingSince = new double[PartyState.MaxPlayers];
        private readonly bool[] _wasTargetable = new bool[PartyState.MaxPlayers];

        public int Target { get; private set; } = -1;

        public BossThreat(BossThreatSettings settings)
        {
            _settings = settings ?? throw new ArgumentNullException("settings");
            _settings.Clamp();
            // The bucket length is fixed at construction. The default 8-second window gives
            // 0.5-second buckets.
            _bucketSeconds = _settings.WindowSeconds / Buckets;
            for (int s = 0; s < PartyState.MaxPlayers; s++)
                for (int b = 0; b < Buckets; b++)
                    _bucketIndex[s, b] = long.MinValue;
        }

        /// <summary>
        /// Record gameplay damage against a player.  Non-positive damage is
        /// ignored.
        /// </summary>
        public void OnDamage(int slot, float damage, double now)
        {
            // !(damage > 0) also refuses NaN.
            if (!PartyState.IsSlot(slot) || !(damage > 0f)) return;

            long index = (long)Math.Floor(now / _bucketSeconds);
            // The double modulo keeps the bucket non-negative for negative times. Example: at 10.3
            // s, index 20 lands in bucket 4.
            int bucket = (int)((index % Buckets + Buckets) % Buckets);
            // A bucket is reused 16 indices, one window, later, so stale damage is cleared first.
            if (_bucketIndex[slot, bucket] != index)
            {
                _bucketIndex[slot, bucket] = index;
                _bucketDamage[slot, bucket] = 0f;
            }
            _bucketDamage[slot, bucket] += damage;
        }

        /// <summary>
        /// Damage still inside the rolling window, weighted to *now* with a
        /// linear taper instead of a hard cut: a bucket's weight falls from 1
        /// at age 0 to 0 at the window's length, its age measured from the
        /// bucket's middle.  Never negative.
        /// </summary>
        public double RecentDamage(int slot, double now)
        {
            if (!PartyState.IsSlot(slot)) return 0.0;

            double total = 0.0;
            double window = _settings.WindowSeconds;
            for (int b = 0; b < Buckets; b++)
            {
                long index = _bucketIndex[slot, b];
                // This bucket has never been written.
                if (index == long.MinValue) continue;

                // Example: bucket 20 is centred at 10.25 s. At 12.25 s its age is 2 and its weight
                // 1 − 2/8 = 0.75.
                double age = now - (index + 0.5) * _bucketSeconds;
                if (age < 0) age = 0;          // recorded in the current bucket
                if (age >= window) continue;   // every point has aged out
                // Linear taper to zero at the window's end.
                total += _bucketDamage[slot, b] * (1.0 - age / window);
            }
            return total;
        }

        public int Patterns { get; private set; }
        private readonly int[] _picked = new int[PartyState.MaxPlayers];

        /// <summary>How often someone was picked.</summary>
        public int TimesPicked(int slot) { return PartyState.IsSlot(slot) ? _picked[slot] : 0; }

        /// <summary>
        /// Choose the player for a new boss pattern.  Each candidate carries its
        /// slot, and the caller supplies positions from the live scene.
        /// </summary>
        public int OnPatternStart(double now,
                                  IReadOnlyList<TargetCandidate> players)
        {
            double total = 0.0;
            for (int i = 0; i < players.Count; i++)
            {
                var c = players[i];
                if (!PartyState.IsSlot(c.Slot)) continue;
                if (!c.Targetable) { _wasTargetable[c.Slot] = false; continue; }
                // A slot that becomes targetable, including the first time it is seen, starts its
                // waiting clock now.
                if (!_wasTargetable[c.Slot])
                {
                    _wasTargetable[c.Slot] = true;
                    _waitingSince[c.Slot] = now;
                }
                total += RecentDamage(c.Slot, now);
            }

            int best = -1;
            double bestScore = double.MinValue;
            float bestDistance = float.MaxValue;
            for (int i = 0; i < players.Count; i++)
            {
                var c = players[i];
                if (!c.Targetable || !PartyState.IsSlot(c.Slot)) continue;

                double score = Threat(c, now, total);
                // Scores within 1e-6 count as a tie, won by the nearer player, then the lower
                // slot.
                if (score > bestScore + 0.000001 ||
                    (Math.Abs(score - bestScore) <= 0.000001 &&
                     (c.Distance < bestDistance ||
                      (c.Distance == bestDistance && c.Slot < best))))
                {
                    best = c.Slot;
                    bestScore = score;
                    bestDistance = c.Distance;
                }
            }

            if (best != Target)
            {
                // The dropped target's clock restarts, so its turn bonus grows again from zero.
                if (Target >= 0) _waitingSince[Target] = now;
                Target = best;
            }
            // With no targetable candidate, Target becomes -1 and nothing is counted.
            if (best >= 0) { _picked[best]++; Patterns++; }

            return best;
        }

        public double Threat(TargetCandidate c, double now, double total)
        {
            // total must be the sum over targetable candidates at the same now, as OnPatternStart
            // builds it.
            double share = total > 0.0 ? RecentDamage(c.Slot, now) / total : 0.0;
            double threat = _settings.DamageWeight * share;

            // With the defaults, 3 units away is closeness 0.5, worth +0.15. Only positive
            // closeness counts, capped at 1.
            double closeness = 1f - c.Distance / _settings.CloseDistance;
            if (closeness > 0.0)
                threat += _settings.ClosenessBonus * Math.Min(1.0, closeness);

            // The current target gets a flat bonus. Others gain 0.1 per second waited, reaching
            // the cap of 2 after 20 s by default.
            if (c.Slot == Target)
                threat += _settings.CurrentTargetBonus;
            else
                threat += Math.Min(_settings.TurnBonusMax,
                                   _settings.TurnBonusPerSecond *
                                   Math.Max(0.0, now - _waitingSince[c.Slot]));

            return threat;
        }
    }
}
