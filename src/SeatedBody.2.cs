namespace Rodnarok
{
    /// <summary>
    /// The decisions of the seated overlay about when the body keeps its sitting
    /// pose, when it puts it back, and when it forgets it.
    /// </summary>
    internal static class SeatedBody
    {
        /// <summary>
        /// Not read by any code shown in this class.
        /// </summary>
        public const float SettleSeconds = 1f;

        /// <summary>How long a switch-off has run before it counts as one.</summary>
        public const float SwitchGrace = 0.5f;

        /// <summary>
        /// The pose is kept only once fully in it and not mid-crossfade.
        /// </summary>
        public static bool Keeps(bool seated, bool sittingPose, bool crossing, float inPose)
            => seated && sittingPose && !crossing && inPose >= 1f;
        /// <summary>
        /// Puts back only what was kept, once the pose is lost or crossfading.
        /// </summary>
        public static bool PutsBack(bool seated, bool sittingPose, bool crossing, float inPose, bool kept)
            => seated && kept && (!sittingPose || crossing || inPose < 1f);
        /// <summary>
        /// A brief switch-off under SwitchGrace keeps the stored pose.
        /// </summary>
        public static bool Forgets(float switchOffFor) => switchOffFor >= SwitchGrace;
    }
}
