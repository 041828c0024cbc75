namespace Rodnarok;

internal static partial class AfterAnimation
{
    /// <summary>The mark laid after the physics of each fixed step.</summary>
    private struct AfterPhysicsStep
    {
    }

    /// <summary>The mark laid after the frame's animation.</summary>
    private struct AfterFrame
    {
    }
}
