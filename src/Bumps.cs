using System;
using System.Collections.Generic;

namespace Rodnarok
{
    /// <summary>
    /// Small nibbles on the line before the real bite: one, or for half the casts a
    /// pair, between the cast landing and shortly before the bite.
    /// </summary>
    internal static class Bumps
    {
        /// <summary>The first bump's earliest, in seconds after the cast lands.</summary>
        public const float FirstAfter = 0.4f;

        /// <summary>No bump comes later than this many seconds before the bite.</summary>
        public const float LastBefore = 0.6f;

        /// <summary>Least seconds between a pair's two.</summary>
        public const float Apart = 0.5f;

        /// <summary>How long one dip lasts.</summary>
        public const float PullSeconds = 0.25f;

        /// <summary>Degrees of bend per dip.</summary>
        public const float Pull = 12f;

        /// <summary>The times the bumps land, in seconds after the cast.
        /// <paramref name="countRoll"/> decides alone or a pair; the two others are
        /// [0..1] shares of the possible range.</summary>
        public static IReadOnlyList<float> Times(bool on, float lead, double countRoll,
            double first, double second)
        {
            // Least gap between a pair's two bumps.
            const float betweenPairs = Apart;
            var earliest = FirstAfter;
            var latest = lead - LastBefore;
            // Bumps off, or a lead shorter than 1.0 s leaving no room, gives no bumps.
            if (!on || latest < earliest) return Array.Empty<float>();
            var span = latest - earliest;
            // Below one second of room a pair cannot fit, so a single bump is placed anywhere in
            // the span.
            if (countRoll < 0.5 || span < betweenPairs)
                return new[] { earliest + (float)Clamp01(first) * span };
            // The first of a pair stops early enough to leave room for the gap; e.g. lead 5 gives
            // span 4 and a first bump in 0.4..3.9.
            var one = earliest + (float)Clamp01(first) * (span - betweenPairs);
            // The second lands at least the gap later and no later than the latest time.
            var two = one + betweenPairs + (float)Clamp01(second) * (latest - one - betweenPairs);
            return new[] { one, two };
        }

        /// <summary>
        /// Rolls outside [0..1] are held to the edges so no bump falls outside the range.
        /// </summary>
        private static double Clamp01(double v) => v < 0 ? 0 : (v > 1 ? 1 : v);
    }
}
