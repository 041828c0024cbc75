using System;

namespace Rodnarok
{
    /// <summary>How a called fish swims in toward the float.</summary>
    internal static class Drift
    {
        /// <summary>No fish on its way in moves faster than this.</summary>
        public const float MaxCruise = 3f;

        /// <summary>How much longer the swim is than the straight distance.</summary>
        private const float Lead = 1.5f;

        /// <summary>
        /// Not read by any code shown in this class.
        /// </summary>
        public const float Spread = 4f;

        /// <summary>The range a swim starts with.</summary>
        public const float Loose = 6f;

        /// <summary>A fish that has not yet arrived swims at no more than
        /// <see cref="MaxCruise"/>; once arrived, at its own pace.</summary>
        public static float Speed(float own, float share)
            => share >= 1f ? own : Math.Min(own, MaxCruise);

        /// <summary>How long the swim takes: at least <paramref name="wait"/>, longer
        /// when the distance needs it.</summary>
        public static float Swim(float distance, float wait, float ownSpeed)
        {
            // Negative waits count as no wait.
            var cruise = Math.Max(0f, wait);
            // A share of 0 means the capped en-route cruise is used.
            var speed = Speed(ownSpeed, 0f);
            // A fish that cannot move or is already there takes just the wait.
            if (speed <= 0f || distance <= 0f) return cruise;
            // E.g. 12 m at a capped 3 m/s with the 1.5 lead takes 6 s, unless the wait is longer.
            return Math.Max(cruise, distance * Lead / speed);
        }

        /// <summary>The share of the travel done at <paramref name="sinceCame"/> of
        /// a <paramref name="seconds"/> swim.</summary>
        public static float Share(float sinceCame, float seconds)
        {
            // NaN or no time yet means the swim has not started.
            if (float.IsNaN(sinceCame) || sinceCame <= 0f) return 0f;
            // A zero-length swim is done at once.
            if (seconds <= 0f) return 1f;
            return (float)Math.Min(1.0, sinceCame / seconds);
        }

        /// <summary>The fish's depth <paramref name="share"/> of the way through the
        /// swim, from its start depth to its swim depth.</summary>
        public static float Depth(float share, float startUnder, float swimUnder)
        {
            // Shares outside 0..1 are held to the ends so the depth never overshoots.
            var part = (float)Math.Min(1.0, Math.Max(0.0, share));
            return startUnder + (swimUnder - startUnder) * part;
        }

        /// <summary>The swim's range <paramref name="share"/> of the way through it:
        /// <see cref="Loose"/> at the start, <paramref name="circle"/> at the end.</summary>
        public static float SwimRange(float share, float circle)
        {
            // Held like Depth, so the range runs from Loose to circle and no further.
            var part = (float)Math.Min(1.0, Math.Max(0.0, share));
            return Loose + (circle - Loose) * part;
        }
    }
}
