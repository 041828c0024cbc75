using System;

namespace Rodnarok
{
    /// <summary>
    /// How a fish closes the last of the way to the hook: near it, the cruise is cut
    /// down so the fish can still make its turn onto the hook.
    /// </summary>
    internal static class BiteApproach
    {
        /// <summary>The distance inside which a turn slows the cruise.</summary>
        public const float From = 3f;

        /// <summary>The cruise for a fish turning toward the hook, down from
        /// <paramref name="own"/> where it is inside <see cref="From"/>.</summary>
        public static float Speed(float own, float turnDegrees, float reach, float metresToHook)
        {
            // Far from the hook, or going straight at it, the fish keeps its own cruise.
            if (metresToHook > From || turnDegrees <= 0f) return own;
            var radians = turnDegrees * (float)Math.PI / 180f;
            // Speed that turns the heading through the angle over half the remaining distance,
            // never below reach; e.g. 90 degrees at 2 m gives about 1.57.
            return Math.Min(own, radians * Math.Max(metresToHook, reach) / 2f);
        }
    }
}
