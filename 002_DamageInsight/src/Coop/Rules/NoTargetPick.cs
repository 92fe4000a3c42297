using System.Collections.Generic;

namespace DamageInsight.Coop.Rules
{
    /// <summary>
    /// Which party member a monster without a target should go for: the nearest
    /// measurable one, unless the one it had last is not much further away.
    /// </summary>
    public static class NoTargetPick
    {
        /// <summary>How many times further than the nearest the last pick may be
        /// and still be kept.</summary>
        public const float KeepRatio = 1.5f;

        /// <summary>How much further than the nearest the last pick may be and
        /// still be kept; whichever of this and <see cref="KeepRatio"/> allows
        /// more wins.</summary>
        public const float KeepSlack = 3.0f;

        /// <summary>The index of the nearest player with a non-negative
        /// distance, or -1 if there is none; the last pick when it is close enough
        /// to keep.</summary>
        /// <param name="distances">Distance of each player by index; negative or
        /// NaN for one that cannot be picked.</param>
        /// <param name="last">The index picked last time, or -1 for none.</param>
        /// <remarks>When nothing is measurable: -1.</remarks>
        public static int Pick(IReadOnlyList<float> distances, int last)
        {
            int nearest = -1;
            float nearestDistance = float.MaxValue;

            for (int i = 0; i < distances.Count; i++)
            {
                float d = distances[i];
                // On a tie, the lower index wins.
                if (!CanPick(d) || d >= nearestDistance) continue;
                nearest = i;
                nearestDistance = d;
            }
            // This happens for an empty list or one with no measurable distance.
            if (nearest < 0) return -1;

            // Keep the last pick while it is not much further than the nearest.
            if (last >= 0 && last < distances.Count && last != nearest
                && CanPick(distances[last]))
            {
                float ahead = nearestDistance * KeepRatio;
                float clear = nearestDistance + KeepSlack;
                // The slack decides below a nearest distance of 6 and the ratio above it. At
                // nearest 4 the last pick is kept up to 7; at nearest 10, up to 15.
                if (distances[last] <= (ahead > clear ? ahead : clear)) return last;
            }
            return nearest;
        }

        // NaN is not measurable. `d >= nearestDistance` is false for NaN, so
        // without this it would replace a good candidate as the "nearest".
        private static bool CanPick(float distance) => distance >= 0f && !float.IsNaN(distance);
    }
}
