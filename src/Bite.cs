namespace Rodnarok
{
    /// <summary>When a fish bites, and how long the player has to answer it.</summary>
    internal static class Bite
    {
        /// <summary>How long the rod bends while a fish pulls.</summary>
        public const float PullSeconds = 1f;

        /// <summary>Degrees of rod bend while a fish pulls.</summary>
        public const float Pull = 14f;

        /// <summary>Whether a fish is close enough to the hook to bite.</summary>
        public static bool FishAtHook(Spot fish, Spot hook, float reach)
            => fish.To(hook) <= reach;

        /// <summary>Whether the player has answered the bite in time.</summary>
        public static bool InHookWindow(float sinceBite, float window)
            => sinceBite >= 0f && sinceBite <= window;
    }
}
