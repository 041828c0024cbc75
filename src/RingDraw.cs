using UnityEngine;

namespace Rodnarok;

// How one Ring reaches the paint: size, fill, colour and track for each look, so the look
// is one decision.
internal readonly struct RingDraw
{
    // The ring's size, the faint track's opacity, and the under-arc's opacity.
    private const float Size = 0.4f;
    private const float Track = 0.25f;
    private const float Under = 0.06f;

    /// <summary>
    /// By default the faint track is drawn whole, with no under-arc, the usual way round.
    /// </summary>
    private RingDraw(bool shown, float scale, float fill, float r, float g, float b,
        float a, float trackA, float trackFill = 1f, float underA = 0f, bool arcCounter = false)
    {
        TrackFill = trackFill;
        UnderA = underA;
        ArcCounter = arcCounter;
        Shown = shown; Scale = scale; Fill = fill; R = r; G = g; B = b; A = a; TrackA = trackA;
    }

    public bool Shown { get; }
    public float Scale { get; }

    // How much of the arc is drawn.
    public float Fill { get; }
    public float R { get; }
    public float G { get; }
    public float B { get; }
    public float A { get; }
    public float TrackA { get; }

    // How much of the faint track is drawn.
    public float TrackFill { get; }
    public bool TrackClockwise => false;

    // Whether the arc is drawn the other way round.
    public bool ArcCounter { get; }

    // The part the arc has left, drawn faintly underneath.
    public float UnderA { get; }
    /// <summary>
    /// The under-arc fills what is left of the main arc when that is drawn counter, and otherwise
    /// what the track leaves. Wound 0.7 leaves 0.3 under either way.
    /// </summary>
    public float UnderFill => 1f - (ArcCounter ? Fill : TrackFill);

    public static RingDraw For(Ring ring)
    {
        switch (ring.Look)
        {
            // The closing window: white with the bite, turning yellow as it ends.
            case RingLook.Closing:
            {
                // shut is the share of the window left, and fresh rises from 0 to 1 as it runs
                // out. Half gone gives G 0.96 and B about 0.51.
                var shut = Clamp01(ring.Open);
                var fresh = 1f - shut;
                return new RingDraw(true, Size, shut, 1f, Lerp(1f, YellowG, fresh), Lerp(1f, YellowB, fresh), 1f, 0f);
            }

            case RingLook.Struggle:  // The struggle is red.
                return Fight(ring, 1f, RedG, RedB);

            case RingLook.Rest:
                return Rest(ring);

            // The approach count: fading with its strength.
            case RingLook.Waiting:
                // Both the ring's opacity and its track's come from ApproachRing.Strength, so the
                // track fades with the ring at a quarter of its opacity.
                var hidden = ApproachRing.Strength(ring.Open);
                return new RingDraw(true, Size, 1f, 1f, 1f, 1f, hidden, Track * hidden);

            default:
                // Hidden and any look not listed give a default draw, whose Shown is false.
                return default;
        }
    }

    // The yellow shared by the closing window and the rest, and the struggle's red.
    internal const float YellowG = 0.92f;
    internal const float YellowB = 0.016f;
    private const float RedG = 0.25f;
    private const float RedB = 0.22f;

    private static RingDraw Rest(Ring ring)
    {
        // With a strain: the tension arc over the faint track, the wound share under it.
        // Without: the wound share itself, drawn the other way while any is unwound.
        var wound = Clamp01(ring.Wound);
        // Any unwound line turns the under-arc on; a fully wound reel draws none.
        var under = wound < 1f;
        return ring.Strain.HasValue
            ? new RingDraw(true, Size, Clamp01(ring.Strain.Value), 1f, YellowG, YellowB, 1f, Track,
                wound, under ? Under : 0f)
            : new RingDraw(true, Size, wound, 1f, YellowG, YellowB, 1f, 0f, 1f, under ? Track : 0f, under);
    }

    // The tension arc over the faint track, or a full ring where no strain is known.
    private static RingDraw Fight(Ring ring, float r, float g, float b)
        => ring.Strain.HasValue
            ? new RingDraw(true, Size, Clamp01(ring.Strain.Value), r, g, b, 1f, Track)
            : new RingDraw(true, Size, 1f, r, g, b, 1f, 0f);

    private static float Lerp(float from, float to, float t) => from + (to - from) * t;
    private static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
}
