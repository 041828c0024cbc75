namespace Rodnarok;

// How the seated body is kept through a pose, and when it is put back.
internal static class SeatedBody
{
    /// <summary>
    /// One second, the same length Keeps and PutsBack test inPose against.
    /// </summary>
    public const float SettleSeconds = 1f;

    // How long a seated angler's switch may be off before it counts as leaving.
    public const float SwitchGrace = 0.5f;

    // Whether this holding is one the body is kept through: seated, sitting, not crossing,
    // and in the pose for at least a second.
    public static bool Keeps(bool seated, bool sittingPose, bool crossing, float inPose)
        => seated && sittingPose && !crossing && inPose >= SettleSeconds;

    // Whether a holding that kept the body keeps it no longer.
    public static bool PutsBack(bool seated, bool sittingPose, bool crossing, float inPose, bool kept)
        => seated && kept && (!sittingPose || crossing || inPose < SettleSeconds);

    // Whether a switch held off past its grace is the angler meaning to leave.
    public static bool Forgets(float switchOffFor) => switchOffFor >= SwitchGrace;
}
