using System;

namespace Rodnarok
{

    // How hard the pull on the line is, from 0 (slack) to 1
    // (snapping).
    //
    // Rises while the fish is struggling and the tip is being
    // held, eases back otherwise. Snaps at 1, never before.
    internal static class Tension
    {
        // The speed a fish's pull is measured against.
        public const float PerchSpeed = 3f;

        // How much harder a fish pulls as it moves faster.
        //
        // The fourth root of its speed against PerchSpeed; 1 when
        // the rules leave speed out or the speed is not usable.
        public static float Pull(float fishSpeed, FishingRules rules)
        {
            // The negated test also catches NaN, along with zero and negative speeds.
            if (!rules.PullBySpeed
                || !(fishSpeed > 0f)
                || float.IsInfinity(fishSpeed))
            {
                return 1f;
            }

            // At speed 48, 48 / 3 is 16, and its fourth root is 2, so the fish pulls twice as
            // hard.
            return (float)Math.Sqrt(Math.Sqrt(fishSpeed / PerchSpeed));
        }

        // How long a struggle like this one takes to snap the line,
        // at full strength.
        public static float SnapSeconds(float fishSpeed, FishingRules rules)
        {
            // With rules.SnapSeconds 4 and a pull of 2, the line snaps in 2 seconds.
            return rules.SnapSeconds / Pull(fishSpeed, rules);
        }

        // How fast the line is taken out by a fish at full flail.
        public static float RunSpeed(float fishSpeed, FishingRules rules)
        {
            return rules.RunSpeed * Pull(fishSpeed, rules);
        }

        public static float Step(
            float strain,
            bool struggling,
            bool holding,
            float seconds,
            float fishSpeed,
            FishingRules rules)
        {
            // A NaN strain resets to slack, so it does not carry into later steps.
            if (!rules.Tension || float.IsNaN(strain))
            {
                return 0f;
            }

            if (struggling && holding)
            {
                var snap = SnapSeconds(fishSpeed, rules);
                // A snap time of zero, below zero or NaN snaps at once. With a snap time of 2 s, a
                // 0.5 s step adds 0.25.
                return !(snap <= 0f)
                    ? Math.Min(1f, strain + (seconds / snap))
                    : 1f;
            }

            // An EaseSeconds of zero, below zero or NaN drops straight to slack.
            return !(rules.EaseSeconds <= 0f)
                ? Math.Max(0f, strain - (seconds / rules.EaseSeconds))
                : 0f;
        }

        // Whether the line has gone at this strain.
        public static bool Snaps(float strain)
        {
            return strain >= 1f;
        }

        // How fast the line is being taken out at a strain.
        //
        // Nothing unless the knob is on, the full rate while the
        // line is slack, less of it as the strain grows, and none
        // at all once it reaches 1.
        public static float Running(float strain, float fishSpeed, FishingRules rules)
        {
            if (!rules.Tension || float.IsNaN(strain))
            {
                return 0f;
            }

            // Strain is clamped, so out-of-range values never run faster than the full rate or go
            // negative. At strain 0.25 the line runs at three quarters of the rate.
            return RunSpeed(fishSpeed, rules)
                * (1f - Math.Max(0f, Math.Min(1f, strain)));
        }

        // How much line a struggling fish takes over some seconds.
        //
        // The same as Running, except that holding the tip gives
        // none up, and a fish that is not struggling takes none.
        public static float LineOut(
            float strain,
            bool struggling,
            bool holding,
            float seconds,
            float fishSpeed,
            FishingRules rules)
        {
            if (!struggling || holding)
            {
                return 0f;
            }

            return Running(strain, fishSpeed, rules) * seconds;
        }
    }
}
