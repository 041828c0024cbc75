using System;

namespace Rodnarok;

// How taxing a fish is, and what running and strain follow from that.
internal static class Tension
{
    // The fish speed the scalings below are measured from.
    public const float PerchSpeed = 3f;

    // How much harder a fish pulls than one at PerchSpeed: the fourth root of their speeds.
    public static float Pull(float fishSpeed, FishingRules rules) =>
        !rules.PullBySpeed || !(fishSpeed > 0f) || float.IsInfinity(fishSpeed)
            ? 1f
            : (float)Math.Sqrt(Math.Sqrt(fishSpeed / PerchSpeed));

    /// <summary>
    /// A fish that pulls twice as hard snaps the line in half the time.
    /// </summary>
    public static float SnapSeconds(float fishSpeed, FishingRules rules)
        => rules.SnapSeconds / Pull(fishSpeed, rules);

    /// <summary>
    /// It also runs twice as fast.
    /// </summary>
    public static float RunSpeed(float fishSpeed, FishingRules rules)
        => rules.RunSpeed * Pull(fishSpeed, rules);

    // Strain rises while the line is held against a struggle, and eases off otherwise.
    public static float Step(float strain, bool struggling, bool holding,
        float seconds, float fishSpeed, FishingRules rules)
    {
        // Tension off, or a NaN strain, gives zero rather than passing the NaN on.
        if (!rules.Tension || float.IsNaN(strain)) return 0f;
        if (struggling && holding)
        {
            var snapSeconds = SnapSeconds(fishSpeed, rules);
            // A snap time of zero or less snaps the line at once.
            return snapSeconds <= 0f ? 1f : Math.Min(1f, strain + seconds / snapSeconds);
        }
        // An ease time of zero or less drops the strain at once.
        return rules.EaseSeconds <= 0f ? 0f : Math.Max(0f, strain - seconds / rules.EaseSeconds);
    }

    // At full strain the line breaks.
    public static bool Snaps(float strain) => strain >= 1f;

    // The speed a struggling fish gets away at: the full RunSpeed on a slack line, down to
    // nothing at full strain.
    public static float Running(float strain, float fishSpeed, FishingRules rules)
    {
        if (!rules.Tension || float.IsNaN(strain)) return 0f;
        // Strain 0.75 leaves a quarter of the run speed.
        return RunSpeed(fishSpeed, rules) * (1f - Math.Max(0f, Math.Min(1f, strain)));
    }

    // The line a struggling fish takes out over this stretch of time. Zero while the line
    // is held or the fish is not struggling.
    public static float LineOut(float strain, bool struggling, bool holding,
        float seconds, float fishSpeed, FishingRules rules)
        => !struggling || holding ? 0f : Running(strain, fishSpeed, rules) * seconds;
}
