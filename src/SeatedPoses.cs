namespace Rodnarok;

// What the angler's own rod is doing this frame, told from this frame's state alone,
// not from remembering anything between frames.
internal static class SeatedPoses
{
    public const bool OnByDefault = true;

    /// <summary>
    /// Drawing outranks casting, casting outranks reeling, and reeling outranks a float out. Seated
    /// with the rod but doing none of these shows no pose.
    /// </summary>
    public static SeatedPose For(bool seatedWithRod, bool drawing, bool casting,
        bool reeling, bool floatOut)
    {
        if (!seatedWithRod) return SeatedPose.None;
        if (drawing) return SeatedPose.Draw;
        if (casting) return SeatedPose.Throw;
        if (reeling) return SeatedPose.Reel;
        return floatOut ? SeatedPose.Hold : SeatedPose.None;
    }
}
