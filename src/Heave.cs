using System;

namespace Rodnarok;

// The line as the fingers feel it. A lift is told in distance rather than clicks: each
// press hauls the fish Metres toward the boat over LiftSeconds, so the distance does not
// depend on where the wheel happens to sit. Slack out is refused rather than lifted, and
// a fish that does not let go costs strain.
internal static class Heave
{
    // Metres: what one press hauls the hook toward you.
    public const float Metres = 3f;
    // Seconds eased across a lift, rod down and back.
    public const float LiftSeconds = 0.3f;
    // How much faster a lift is while the line is slack.
    public const float WindFactor = 3f;
    // Below this much slack there is nothing to wind in.
    public const float SlackFrom = 0.3f;
    // Slack makes a lift jerkier: this much extra jolt for each metre of it.
    public const float JoltPerMetre = 0.35f;
    // A fish still resisting does not let go, it stiffens the line instead: this much
    // added strain.
    public const float StruggleStrain = 0.25f;
    // The hold-down: the rod must stay lowered this long before it counts as raised.
    public const float DipSeconds = 0.15f;
    // The least the rod is ever seen out, so one frame of input cannot read as a cast.
    public const float TwitchSeconds = 0.1f;
    // How long the rod tip shakes.
    public const float ShakeSeconds = 0.25f;
    // Degrees its extremes swing to either side.
    public const float ShakeAmplitude = 4f;
    // How far a lift may bring the next struggle forward.
    public const float RestCut = 2f;

    // The lift's speed.
    public static float LiftSpeed => 10f;

    // Whether the rod is raised: held, once the dip has been; let go, until the lift is over.
    public static bool RodRaised(bool holding, float since) =>
        !holding ? since < LiftSeconds : since >= DipSeconds;

    /// <summary>
    /// The pose is over once the hold-down has run while held, or the whole lift once let go: 0.15
    /// s against 0.3 s.
    /// </summary>
    public static bool PoseOver(bool holding, float since) =>
        since >= (holding ? DipSeconds : LiftSeconds);

    // What a press on the wheel means with every input to hand.
    public static Pressed OnPress(bool on, bool hooked, bool struggling,
        bool lifting, bool tension, bool staminaEnough, bool slackOut = false)
    {
        // Checked first, so a press while a lift is running never starts a second one on top of
        // it.
        if (!on || !hooked || lifting) return Pressed.Nothing;
        // A struggle outranks slack and stamina. With tension on, the press strains the line;
        // without it, the press does nothing.
        if (struggling) return tension ? Pressed.Strains : Pressed.Nothing;
        // Slack is tested before stamina, so a slack line reads as Refused even when stamina is
        // short.
        if (slackOut) return Pressed.Refused;
        return staminaEnough ? Pressed.Lifts : Pressed.NoStamina;
    }

    /// <summary>
    /// A cost of zero or less always passes. Otherwise stamina must beat the cost by TwitchSeconds:
    /// a cost of 5 needs more than 5.1.
    /// </summary>
    public static bool StaminaEnough(float stamina, float cost) => cost <= 0f || stamina > cost + TwitchSeconds;

    // How much of the line is still wound: 1 with no slack worth the name, 0 at a full lift's worth.
    public static float Wound(float unwound) => 1f - Clamp01((unwound - SlackFrom) / (Metres - SlackFrom));

    // Held, the twitch counts as raised once it has lasted; let go, until it has.
    public static bool TwitchRaised(bool holding, float since) =>
        !holding ? since < TwitchSeconds : since >= TwitchSeconds;

    /// <summary>
    /// Unlike TwitchRaised, this ignores whether the wheel is held.
    /// </summary>
    public static bool TwitchOver(float since) => since >= TwitchSeconds;

    // The rod tip's shake, dying away over ShakeSeconds.
    public static float Shake(float since) =>
        since <= 0f || since >= ShakeSeconds
            ? 0f
            : (float)Math.Sin(since * 60.0) * ShakeAmplitude * (1f - since / ShakeSeconds);

    // A struggle due during a lift waits until the lift ends. One further off is brought
    // forward by at most RestCut, but never to less than one and a half seconds past the lift.
    public static float ShortenRest(float nextStruggle, float liftEnds)
    {
        // lifted is when the lift began. A struggle due within 1.5 s of that is put at the lift's
        // end: with a lift from 10.0 to 10.3, a struggle at 10.1 or at 11.0 becomes 10.3.
        var lifted = liftEnds - LiftSeconds;
        if (nextStruggle - lifted <= 1.5f) return liftEnds;
        // With a lift ending at 10.3, a struggle at 15 becomes max(11.8, 13) = 13, and one at 12
        // becomes 11.8.
        return Math.Min(nextStruggle, Math.Max(liftEnds + 1.5f, nextStruggle - RestCut));
    }

    // What a press to lift costs in stamina, of which skill takes back up to a third.
    public static float Cost(float attackStamina, float skill) => Math.Max(0, attackStamina) * (1f - 0.33f * Clamp01(skill));

    // The line's amount over the straight run, and what of it is left after this lift.
    public static float Slack(float line, float distance) => Math.Max(0f, line - distance);

    /// <summary>
    /// Between lifts the unwound length can only shrink to the slack, never grow. During a lift it
    /// follows the slack directly.
    /// </summary>
    public static float Unwound(float unwound, float slack, bool lifting) =>
        !lifting ? Math.Min(unwound, slack) : slack;

    /// <summary>
    /// Strictly above, so exactly SlackFrom counts as no slack.
    /// </summary>
    public static bool HasSlack(float slack) => slack > SlackFrom;

    // The extra haul a lift gets while slack is out, and no more than was out: the line
    // never comes in further than its own slack.
    public static float WindExtra(float slack, float reelSpeed, float seconds) =>
        !HasSlack(slack) ? 0f : Math.Min(slack, reelSpeed * 2f * seconds);

    // What a slack lift does to strain, counted only over SlackFrom.
    public static float Jolt(float strain, float slack) =>
        Clamp01(strain + Math.Max(0f, slack - SlackFrom) * JoltPerMetre);

    // The struggle's answer to a held wheel: a neat tug rather than Jolt.
    public static float StruggleHeave(float strain) => Clamp01(strain + StruggleStrain);

    private static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;

    /// <summary>
    /// Strains is a press held against a struggle, Refused is slack out, and NoStamina is a lift
    /// that stamina cannot pay for.
    /// </summary>
    public enum Pressed { Nothing, Lifts, Strains, Refused, NoStamina }
}
