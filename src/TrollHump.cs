using System;

namespace Rodnarok;

// The hump a swimming body raises on the surface, and its spray.
internal static class TrollHump
{
    public const float SurgeSeconds = 0.9f;

    // The hump's height at rest and at its crest, the share of a cycle spent rising, and
    // the share of a cycle that sprays.
    public const float Low = 0.13f;
    public const float High = 0.30f;
    private const float Rise = 0.25f;
    private const float SprayFor = 0.35f;

    // The hump's height through a cycle: rising over Rise, then easing back down so the
    // next cycle starts level; scaled by how fast the body moves.
    public static float Height(float phase, float moving)
    {
        // Only the fractional part counts, so phase may grow without bound; a negative phase wraps
        // as well.
        var p = phase - (float)Math.Floor(phase);

        // A quarter sine up to 1 at Rise, then cos² back to 0 at the cycle's end, so each cycle
        // starts and ends at Low.
        var mound = p < Rise
            ? (float)Math.Sin(p / Rise * Math.PI / 2.0)
            : (float)Math.Pow(Math.Cos((p - Rise) / (1f - Rise) * Math.PI / 2.0), 2);
        // The scale runs from 0.35 to 1, so at the crest a still body keeps 0.30 × 0.35 = 0.105.
        return (Low + (High - Low) * mound) * Share(moving);
    }

    private static float Share(float moving)
        => SprayFor + (1f - SprayFor) * Clamp01(moving);

    // Spray over the first SprayFor of a cycle, none after.
    public static float Spray(float phase)
    {
        var p = phase - (float)Math.Floor(phase);
        // One arch of sine, 0 at both ends of the spraying stretch.
        return p < SprayFor ? (float)Math.Sin(p / SprayFor * Math.PI) : 0f;
    }

    // The hump's length, longer the more it moves across.
    public static float Length(float across)
        => 0.7f + 1.0f * Clamp01(Math.Abs(across));

    // The hump's profile along its length, u from -1 to 1: a half ellipse, lower behind
    // than in front.
    public static float Arch(float u, float front)
    {
        // Beyond the hump's length the surface is flat.
        if (u <= -1f || u >= 1f) return 0f;
        var semi = (float)Math.Sqrt(1f - u * u);
        // The sign of front says which end leads, and the trailing half is 80% as high. With front
        // zero, both halves are full.
        return u * front >= 0f ? semi : semi * 0.8f;
    }

    private static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
}
