/*
 * Holds a hooked fish's stamina rates and quality as a read-only value that Fight.Hold reads to
 * price each resting step.
 */
namespace Rodnarok
{
    /// <summary>What a hooked fish costs to hold.</summary>
    internal readonly struct FishPull
    {
        public FishPull(float restStamina, float struggleStamina, int quality)
        {
            RestStamina = restStamina;
            StruggleStamina = struggleStamina;
            Quality = quality;
        }

        /// <summary>
        /// Fight.Hold scales this by Quality, the skill cost share and seconds, so quality 2
        /// doubles a resting fish's cost.
        /// </summary>
        public float RestStamina { get; }
        public float StruggleStamina { get; }
        public int Quality { get; }
    }
}
