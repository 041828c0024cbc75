using System;

namespace Rodnarok;

// How the water itself takes a sign: calm water shows it at full strength, rough water fainter
// and broken, and the wind carries what floats on it. Numbers only, like SignLight.
internal static class WaterMood
{
    // How much of a sign the roughest water takes away.
    public const float MostLost = 0.6f;

    // Metres a second that full wind carries a sign downwind.
    public const float DriftSpeed = 0.3f;

    // Within this many metres of the camera a sign rides the waves; beyond it lies flat.
    public const float WaveReach = 30f;

    // How many gaps the roughest water breaks a ring into.
    public const int Breaks = 3;

    /// <summary>
    /// 0 for calm water, 1 for the roughest: the water's wave depth times the wind, each held to
    /// 0..1. A calmed tile, a shallow one or a still day is calm; NaN counts as calm.
    /// </summary>
    public static float Roughness(float depth, float wind) => Clamp01(Clamp01(depth) * Clamp01(wind));

    /// <summary>
    /// 1 on calm water, falling to 0.4 on the roughest.
    /// </summary>
    public static float Clarity(float roughness) => 1f - MostLost * Clamp01(roughness);

    /// <summary>
    /// Metres a sign is carried downwind over the given seconds; none with no wind.
    /// </summary>
    public static float Drift(float wind, float seconds) => DriftSpeed * Clamp01(wind) * Math.Max(0f, seconds);

    public static bool FollowsWaves(float metresFromCamera) => metresFromCamera <= WaveReach;

    /// <summary>
    /// The height at a share of the way round a loop sampled at even steps, read straight
    /// between the two samples either side; 1 is back at the start. No samples give 0.
    /// </summary>
    public static float AroundLoop(float[] heights, float along)
    {
        if (heights == null || heights.Length == 0)
        {
            return 0f;
        }
        var at = (along - (float)Math.Floor(along)) * heights.Length;
        var from = Math.Min((int)Math.Floor(at), heights.Length - 1);
        var to = (from + 1) % heights.Length;
        return heights[from] + (heights[to] - heights[from]) * (at - from);
    }

    /// <summary>
    /// The share of a line left at a point along its loop: whole on calm water; on rough water
    /// Breaks gaps open, as deep as the water is rough. The same seed always gives the same
    /// gaps, and 0 and 1 along meet, so a ring closes on one value.
    /// </summary>
    public static float Broken(float roughness, float along, float seed)
    {
        var wave = 0.5f + 0.5f * (float)Math.Sin(2.0 * Math.PI * (Breaks * along + seed));
        return 1f - Clamp01(roughness) * wave;
    }

    /// <summary>
    /// NaN gives 0.
    /// </summary>
    private static float Clamp01(float v) => v > 0f ? (v < 1f ? v : 1f) : 0f;
}
