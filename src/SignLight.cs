using System;

namespace Rodnarok;

// What a sign is lit with. Unity's lines and quads take no lighting, so the shading is
// computed here instead: the sun by its height, the scene's ambient term, and a floor.

// A colour in linear light.
internal readonly struct Shade : IEquatable<Shade>
{
    public Shade(float r, float g, float b) { R = r; G = g; B = b; }

    public float R { get; }

    public float G { get; }

    public float B { get; }

    // Rec.709 weights on linear light.
    public float Luminance => 0.2126f * R + 0.7152f * G + 0.0722f * B;

    public Shade Times(float k) => new(R * k, G * k, B * k);

    public bool Equals(Shade other) => R.Equals(other.R) && G.Equals(other.G) && B.Equals(other.B);

    public override bool Equals(object obj) => obj is Shade a && Equals(a);

    public override int GetHashCode() => (R.GetHashCode() * 397 ^ G.GetHashCode()) * 397 ^ B.GetHashCode();

    public static bool operator ==(Shade left, Shade right) => left.Equals(right);

    public static bool operator !=(Shade left, Shade right) => !left.Equals(right);

    /// <summary>
    /// Invariant culture, so the decimal point never depends on the locale.
    /// </summary>
    public override string ToString() => FormattableString.Invariant($"({R:0.###}, {G:0.###}, {B:0.###})");
}

internal static class SignLight
{
    // How much of the light falling on the crest the foam gives back.
    public const float Foam = 0.9f;

    // The least luminance a crest is ever lit with.
    public const float MinLight = 0.2f;

    // What the trough gets of the ambient light.
    public const float TroughShare = 0.3f;

    // How far above the sky's luminance the crest is kept.
    public const float SkyMargin = 1.15f;

    // The range a contrast setting is held to.
    public const float MinContrast = 0.5f;
    public const float MaxContrast = 2f;

    // The crest's shading. sunUp is the sun's height above the horizon, negative at night,
    // so the sun's share falls away as it sinks.
    public static Shade Crest(Shade sun, float intensity, float sunUp, Shade ambient, Shade sky = default)
    {
        // A sun below the horizon, or a negative intensity, takes the sun's share away and leaves
        // only the ambient.
        var beams = Math.Max(0f, intensity) * Math.Max(0f, sunUp);
        var d = new Shade(
            Foam * (sun.R * beams + ambient.R),
            Foam * (sun.G * beams + ambient.G),
            Foam * (sun.B * beams + ambient.B));
        // Floored at MinLight, or above the sky by SkyMargin where that is brighter, so the
        // crest stays readable against what is behind it.
        var above = Math.Max(MinLight, sky.Luminance * SkyMargin);
        var made = d.Luminance;
        // Scaled by luminance rather than channel by channel, so the hue is kept. A crest with
        // almost no light has no hue to keep and is lifted as grey.
        if (made < above)
            d = made > 0.0001f ? d.Times(above / made) : new Shade(above, above, above);
        // Each channel is capped at 1 after the lift, so a high floor can clip a bright channel.
        return new Shade(Math.Min(1f, d.R), Math.Min(1f, d.G), Math.Min(1f, d.B));
    }

    // The trough: the ambient share alone.
    public static Shade Trough(Shade ambient) => ambient.Times(TroughShare);

    // The sun's share by how the crest's slope faces it: a crest the sun grazes side-on is
    // still lit.
    public static float SunSide(float facing) => 0.55f + 0.45f * Math.Max(0f, Math.Min(1f, facing));

    // How much of a colour the fog takes between the angler and a point, by the fog's mode.
    public static float FogShare(SignFog mode, float density, float start, float end, float metres)
    {
        // A negative distance reads as zero, which takes no fog.
        var d = Math.Max(0f, metres);
        switch (mode)
        {
            case SignFog.Linear:
                // If end is not past start there is no range to spread over, and the result is no
                // fog rather than a division by zero.
                return end > start ? Clamp01((d - start) / (end - start)) : 0f;
            case SignFog.Exponential:
                // Density 0.02 at 50 m gives 1 - e^-1, about 0.63.
                return 1f - (float)Math.Exp(-Math.Max(0f, density) * d);
            case SignFog.ExponentialSquared:
                var x = Math.Max(0f, density) * d;
                // The same 0.02 at 50 m also gives about 0.63, but less fog nearer than that and
                // more further out.
                return 1f - (float)Math.Exp(-x * x);
            default:
                // Any mode not listed takes no fog.
                return 0f;
        }
    }

    /// <summary>
    /// A share of 0 keeps the colour and 1 is all fog; a share outside that range is clamped.
    /// </summary>
    public static Shade Through(Shade colour, Shade fog, float share)
    {
        var t = Clamp01(share);
        return new Shade(
            colour.R * (1f - t) + fog.R * t,
            colour.G * (1f - t) + fog.G * t,
            colour.B * (1f - t) + fog.B * t);
    }

    // A sign's opacity under the contrast setting.
    public static float Shown(float alpha, float contrast) => Clamp01(alpha * Contrast(contrast));

    // The line's width under the contrast setting: one at normal contrast, widening above it.
    public static float LineWidth(float contrast) => 1f + 0.5f * Math.Max(0f, Contrast(contrast) - 1f) / (MaxContrast - 1f);

    /// <summary>
    /// A setting of 3 acts as 2, which gives LineWidth its largest value of 1.5. A setting of 0.2
    /// acts as 0.5 and halves opacity.
    /// </summary>
    private static float Contrast(float contrast)
        => contrast < MinContrast ? MinContrast : contrast > MaxContrast ? MaxContrast : contrast;

    // The sign ends at a feather rather than a flat edge.
    public static float Taper(float q) => 1f - 0.6f * Clamp01(q);

    private static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
}
