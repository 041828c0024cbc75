using System;

namespace Rodnarok;

// The facing a cast throws toward while the chair holds the angler: the body's, plus how far
// the view has turned within ChairArc.
internal static class SeatedAim
{
    // Either side of the body the view may turn a cast before the chair stops it.
    public const float ChairArc = 60f;

    // The yaw a cast throws with. Off the chair, the view's own yaw stands. On it, a look
    // further round than ChairArc is held to the arc's edge. The difference is taken the short
    // way round, so the seam at 180 cannot make the angler face the wrong side.
    public static float ThrowYaw(float bodyYaw, float lookYaw, bool onChair)
    {
        // Off the chair the body's yaw is ignored, and the view's yaw is wrapped to [0, 360).
        if (!onChair) return Wrap(lookYaw);
        var diff = Wrap(lookYaw - bodyYaw);
        // Wrap gives [0, 360): a look just behind the body reads as 340, not -20, so bring it
        // back to signed before clamping.
        if (diff > 180f) diff -= 360f;
        // Body 10 and look 100: the difference of 90 is held to 60, throwing at 70. Body 10 and
        // look 330: the difference of 320 becomes -40 and stands, giving 330.
        return Wrap(bodyYaw + Math.Max(-ChairArc, Math.Min(ChairArc, diff)));
    }

    private static float Wrap(float degrees)
    {
        // In C#, % keeps the sign of its left side, so a negative result is shifted up by 360.
        var w = degrees % 360f;
        return w < 0f ? w + 360f : w;
    }
}
