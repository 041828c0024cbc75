namespace Rodnarok
{
    /// <summary>
    /// The poses a seated character acts out while fishing. <see cref="SeatedPose.None"/>
    /// leaves the body's own pose showing.
    /// </summary>
    internal static class SeatedPoses
    {
        public const bool OnByDefault = true;

        /// <summary>
        /// Checks run in priority order: drawing before casting before reeling.
        /// </summary>
        public static SeatedPose For(bool seatedWithRod, bool drawing, bool casting, bool reeling, bool floatOut)
        {
            if (!seatedWithRod) return SeatedPose.None;
            if (drawing) return SeatedPose.Draw;
            if (casting) return SeatedPose.Throw;
            if (reeling) return SeatedPose.Reel;
            // A seated rod with no float out shows the body's own pose.
            if (!floatOut) return SeatedPose.None;
            return SeatedPose.Hold;
        }
    }
}
