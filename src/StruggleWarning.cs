using System;

namespace Rodnarok;

// What a fish already known to struggle shows before it does, so a player can be ready
// for it: the wheel restless from RestlessFrom seconds out, the line taut shortly before,
// and the line quivering while taut or struggling.
internal static class StruggleWarning
{
    // Seconds before a scheduled struggle from which the wheel grows restless.
    public const float RestlessFrom = 1.5f;

    // Seconds before a struggle the line goes taut, at the base fish speed.
    public const float TautBefore = 0.6f;

    // How much each star above the first shortens the taut warning, and the least it lasts.
    public const float StarShare = 0.1f;
    public const float ShortestTaut = 0.25f;

    // The quiver while taut, and the base it rises from while struggling.
    public const float WarnQuiver = 0.2f;

    // The quiver's largest sideways swing, and how fast it shakes.
    public const float MaxQuiverMetres = 0.25f;
    public const float QuiverHz = 9f;

    // Easing on either side: the line tightens faster than it slackens.
    public const float TautenSeconds = 0.3f;
    public const float SlackenSeconds = 0.6f;
    public const float QuiverSwellSeconds = 0.3f;

    // The shown tautness, eased toward taut or slack.
    public static float EaseTaut(float tautness, bool taut, float seconds)
    {
        // A 0.1 s frame tightens by a third and slackens by a sixth.
        var step = seconds / (taut ? TautenSeconds : SlackenSeconds);
        return taut ? Math.Min(1f, tautness + step) : Math.Max(0f, tautness - step);
    }

    // How straight the line is drawn: an ease-in-out of the tautness.
    public static float Straightness(float tautness)
    {
        var t = Clamp01(tautness);
        // Smoothstep: 0.5 stays 0.5, and 0.25 gives about 0.16.
        return t * t * (3f - 2f * t);
    }

    public static float EaseQuiver(float shown, float due, float seconds)
    {
        var step = seconds / QuiverSwellSeconds;
        // Moves toward due at 1/QuiverSwellSeconds a second, and never past it.
        return shown < due ? Math.Min(due, shown + step) : Math.Max(due, shown - step);
    }

    // 0 from RestlessFrom seconds out and beyond, rising to 1 as the struggle arrives.
    public static float Restlessness(float untilStruggle)
    {
        // NaN gives none.
        if (float.IsNaN(untilStruggle) || untilStruggle >= RestlessFrom) return 0f;
        var u = Clamp01((RestlessFrom - untilStruggle) / RestlessFrom);
        // Eases out: 0.75 s out, u is 0.5 and the restlessness 0.75.
        return u * (2f - u);
    }

    // How long before a struggle the line goes taut: shorter for a faster fish and for each
    // star above the first, but never below ShortestTaut.
    public static float TautSeconds(float fishSpeed, int quality, FishingRules rules)
    {
        // A quality of one or less earns no shortening.
        var bonus = Math.Max(0, quality - 1);
        var faster = Math.Max(0f, 1f - StarShare * bonus);
        // A fish at speed 48 pulls twice as hard as at PerchSpeed when pull by speed is on. At
        // three stars that gives 0.6 / 2 × 0.8 = 0.24, held to 0.25.
        return Math.Max(ShortestTaut, TautBefore / Tension.Pull(fishSpeed, rules) * faster);
    }

    /// <summary>
    /// A struggle always counts as taut. A NaN time until the next one never does.
    /// </summary>
    public static bool Taut(bool struggling, float untilStruggle, float tautSeconds)
        => struggling || (!float.IsNaN(untilStruggle) && untilStruggle <= tautSeconds);

    // The quiver's amount: WarnQuiver while taut, rising with the strain while struggling.
    public static float Quiver(bool struggling, bool taut, float strain)
        => struggling ? WarnQuiver + (1f - WarnQuiver) * Clamp01(strain) : (taut ? WarnQuiver : 0f);

    // The quiver's sideways offset at a point along the line: none at either end, most in
    // the middle, shaking at QuiverHz.
    public static float QuiverOffset(float quiver, float along, float seconds)
    {
        // belly is a half sine, 0 at both ends and 1 mid-line. At quiver 1, the middle swings
        // ±0.25 m.
        var belly = (float)Math.Sin(Math.PI * Clamp01(along));
        var shake = (float)Math.Sin(2 * Math.PI * QuiverHz * seconds);
        return MaxQuiverMetres * Clamp01(quiver) * belly * shake;
    }

    private static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
}
