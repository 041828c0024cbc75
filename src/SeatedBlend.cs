using System;

namespace Rodnarok;

// The rod's own posing while seated: how much of the overlay is shown, and how it is shared
// between throwing, reeling and holding.
internal sealed class SeatedBlend
{
    // Seconds to cross from one shape to another, and to fade the overlay in or out; and the
    // share of a throw a draw may wind up before the cast sets it going.
    public const float CrossSeconds = 0.25f;
    public const float FadeSeconds = 0.25f;
    public const float WindUp = 0.3f;

    public float Overlay { get; private set; }
    public float Throw { get; private set; }
    public float Reel { get; private set; }
    public float Hold { get; private set; }

    // How far through a throw the rod has been lifted.
    public float ThrowShare { get; private set; }

    // The pose last stepped, so only a step into a different one starts a wind-up afresh.
    public SeatedPose Showing { get; private set; }

    /// <summary>
    /// Called once a frame with the frame's seconds. A throwLength of zero or less lifts the whole
    /// throw in one step.
    /// </summary>
    public void Step(SeatedPose pose, float seconds, float throwLength)
    {
        // Stepped toward, not set, from where the angler already is.
        Overlay = Toward(Overlay, pose == SeatedPose.None ? 0f : 1f, seconds / FadeSeconds);
        // With no pose the shape weights are left as they were, so the overlay fades out over the
        // last shape shown.
        if (pose == SeatedPose.None) return;

        // Entering either shape fresh forgets any share the last one had built; a draw winds
        // up to WindUp at most, and a throw carries on from there.
        if (pose == SeatedPose.Draw && Showing != SeatedPose.Draw) ThrowShare = 0f;
        // A throw goes on from a draw's wind-up, and a throw already running is not restarted.
        if (pose == SeatedPose.Throw && Showing != SeatedPose.Draw && Showing != SeatedPose.Throw) ThrowShare = 0f;
        var lifting = throwLength > 0f ? seconds / throwLength : 1f;
        // Max stops a share already past WindUp from being pulled back down to it.
        if (pose == SeatedPose.Draw) ThrowShare = Math.Max(ThrowShare, Math.Min(ThrowShare + lifting, WindUp));
        if (pose == SeatedPose.Throw) ThrowShare = Math.Min(ThrowShare + lifting, 1f);

        var wanted = (pose == SeatedPose.Draw || pose == SeatedPose.Throw) ? 1f : 0f;
        var reeling = pose == SeatedPose.Reel ? 1f : 0f;
        var armed = pose == SeatedPose.Hold ? 1f : 0f;

        // Set straight on from nothing; otherwise crossed over toward the wanted shape and
        // kept summing to one, so letting the rod go or bringing in the line is no snap.
        if (Throw + Reel + Hold <= 0f)
        { Throw = wanted; Reel = reeling; Hold = armed; }
        else
        {
            var step = seconds / CrossSeconds;
            Throw = Toward(Throw, wanted, step);
            Reel = Toward(Reel, reeling, step);
            Hold = Toward(Hold, armed, step);
            var sum = Throw + Reel + Hold;
            // Divided back so the three always sum to one: 0.5, 0.5 and 0.25 become 0.4, 0.4 and
            // 0.2.
            Throw /= sum; Reel /= sum; Hold /= sum;
        }

        Showing = pose;
    }

    /// <summary>
    /// Never overshoots the target, whichever side it lies on.
    /// </summary>
    private static float Toward(float from, float to, float step)
        => from < to ? Math.Min(from + step, to) : Math.Max(from - step, to);
}
