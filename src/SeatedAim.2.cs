using System;

namespace Rodnarok
{
    /// <summary>
    /// Aiming a cast while seated: the throw follows the look but stays within
    /// <see cref="ChairArc"/> degrees either way of the body's facing. Off the seat
    /// the look's yaw passes through, wrapped to 0..360.
    /// </summary>
    internal static class SeatedAim
    {
        /// <summary>Degrees either way from the body's facing.</summary>
        public const float ChairArc = 60f;

        /// <summary>
        /// Yaws are in degrees.
        /// </summary>
        public static float ThrowYaw(float bodyYaw, float lookYaw, bool onChair)
        {
            if (!onChair) return Wrap(lookYaw);
            var gap = Wrap(lookYaw - bodyYaw);
            // The gap is taken as the short way round, -180..180, so clamping works on either
            // side.
            if (gap > 180f) gap -= 360f;
            // E.g. body 350 and look 90 clamp to 50.
            return Wrap(bodyYaw + Math.Max(-ChairArc, Math.Min(ChairArc, gap)));
        }

        private static float Wrap(float degrees)
        {
            // The C# remainder keeps the sign, hence the fix-up for negatives.
            var wrapped = degrees % 360f;
            return wrapped < 0 ? wrapped + 360f : wrapped;
        }
    }
}
