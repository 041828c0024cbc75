using System;

namespace Rodnarok
{
    /// <summary>
    /// Where the wisp hangs around the float, how strongly it is pulled there and how
    /// bright it is. With nothing biting it searches in a wide weave around the float
    /// and dips toward the water; a bite holds it beside the float; a hooked fish has
    /// it follow; otherwise it goes home.
    /// </summary>
    internal static class FloatWisp
    {
        /// <summary>
        /// const, so the choice is built in at compile time.
        /// </summary>
        public const bool OnByDefault = true;

        /// <summary>The search's circle around the float.</summary>
        public const float SearchRadius = 1.5f;

        /// <summary>
        /// Base height of the search above the float.
        /// </summary>
        public const float SearchHeight = 1.4f;

        /// <summary>The search's up-and-down weave.</summary>
        public const float SearchBob = 0.35f;

        /// <summary>Phase speed of the search's circle.</summary>
        public const float SearchTurn = 0.7f;

        /// <summary>The dip: the search's height eases toward <see cref="DipLow"/>
        /// for <see cref="DipLength"/> seconds once every <see cref="DipEvery"/>
        /// seconds, and back.</summary>
        public const float DipEvery = 4f;

        public const float DipLength = 1.1f;

        public const float DipLow = 0.4f;

        /// <summary>Height beside the float during a bite.</summary>
        public const float FocusHeight = 0.45f;

        /// <summary>Height while following a hooked fish.</summary>
        public const float FollowHeight = 0.8f;

        /// <summary>The brightness at a bite's start, easing to
        /// <see cref="FollowBright"/> as the hook window runs down.</summary>
        public const float FlareStart = 2.2f;

        public const float FollowBright = 1.3f;

        /// <summary>
        /// Not read by any code shown in this class.
        /// </summary>
        public const float HandBack = 6f;

        /// <summary>
        /// Not read by any code shown in this class.
        /// </summary>
        public const float PocketRange = 6f;

        /// <summary>
        /// Never below half a metre, however large the drift.
        /// </summary>
        public static float HandBackWithin(float leash, float drift)
            => Math.Max(0.5f, leash - drift);

        /// <summary>What the wisp is doing: home with no float out, following a
        /// hooked fish, holding by the float during a bite, else searching.</summary>
        public static WispTask Task(bool floatOut, bool biting, bool hooked)
        {
            // With no float out it goes home, even if a bite or hook is still flagged.
            if (!floatOut) return WispTask.Home;
            // Hooked wins over biting.
            if (hooked) return WispTask.Follow;
            return biting ? WispTask.Focus : WispTask.Search;
        }

        /// <summary>The wisp's offset from the float at <paramref name="time"/>.</summary>
        public static (float left, float up, float forward) Offset(WispTask task, float time)
        {
            switch (task)
            {
                case WispTask.Search:
                {
                    // The station circles the float; the radius swings between 0.5 and 1 times
                    // SearchRadius.
                    var angle = time * SearchTurn;
                    var radius = SearchRadius * (0.75f + 0.25f * (float)Math.Sin(time * FocusHeight));
                    var up = SearchHeight + SearchBob * (float)Math.Sin(time * FollowBright);
                    // Positive only during the last DipLength of each DipEvery cycle, here 2.9..4
                    // s.
                    var grob = time % DipEvery - (DipEvery - DipLength);
                    // The dip eases down and back along a half sine.
                    if (grob > 0f) up += (DipLow - up) * (float)Math.Sin(Math.PI * grob / DipLength);
                    // Left and forward trace the circle at height up.
                    return (radius * (float)Math.Cos(angle), up, radius * (float)Math.Sin(angle));
                }
                case WispTask.Focus:
                    // A tight fast jitter by the float during a bite.
                    return (0.05f * (float)Math.Sin(time * 9f), FocusHeight, 0.05f * (float)Math.Cos(time * 9f));
                case WispTask.Follow:
                    // Left and forward oscillate at different rates, so the follow wobble is
                    // uneven.
                    var speed = 1.7f;
                    return (0.2f * (float)Math.Sin(time * speed), FollowHeight,
                        0.2f * (float)Math.Cos(time * DipLength));
                default:
                    // Home and Return sit on the float's point.
                    return (0f, 0f, 0f);
            }
        }

        /// <summary>How strongly the wisp is pulled toward its station.</summary>
        public static float Pull(WispTask task)
        {
            switch (task)
            {
                case WispTask.Focus:
                    return 3f;
                case WispTask.Follow:
                    return 2f;
                // A stronger pull than the default 1.
                case WispTask.Return:
                    return SearchRadius;
                default:
                    return 1f;
            }
        }

        /// <summary>The wisp's brightness; during a bite it eases from
        /// <see cref="FlareStart"/> to <see cref="FollowBright"/> over the window.</summary>
        public static float Brightness(WispTask task, float sinceBite, float window)
        {
            switch (task)
            {
                case WispTask.Focus:
                    // Outside the window, or with a NaN or non-positive window, the flare is over.
                    if (!(sinceBite >= 0f) || !(window > 0f) || sinceBite >= window) return FollowBright;
                    // E.g. halfway through the window gives 1.75.
                    return FlareStart + (FollowBright - FlareStart) * (sinceBite / window);
                case WispTask.Follow:
                    return FollowBright;
                default:
                    return 1f;
            }
        }
    }

    /// <summary>The wisp's position and velocity as it is pulled toward its station.</summary>
    internal struct WispMotion
    {
        /// <summary>The step friction is defined for.</summary>
        private const float GameStep = 0.02f;

        /// <summary>
        /// Position, moved by Step.
        /// </summary>
        public float X, Y, Z;
        /// <summary>
        /// Velocity, kept between steps.
        /// </summary>
        public float VX, VY, VZ;

        public WispMotion(float x, float y, float z) { X = x; Y = y; Z = z; VX = VY = VZ = 0f; }

        /// <summary>Moves the wisp over <paramref name="seconds"/>: accelerates toward
        /// the target, caps the speed, applies friction.</summary>
        public void Step(float toX, float toY, float toZ, float acceleration, float topSpeed,
            float friction, float pull, float seconds)
        {
            var dx = toX - X;
            var dy = toY - Y;
            var dz = toZ - Z;
            // Too close for a direction, so no push; friction still applies.
            var distance = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
            if (distance > 1e-5f)
            {
                // Dividing by distance makes the push point at the target with size set by
                // acceleration and pull alone.
                var push = acceleration * pull * seconds / distance;
                VX += dx * push;
                VY += dy * push;
                VZ += dz * push;
            }
            var speed = (float)Math.Sqrt(VX * VX + VY * VY + VZ * VZ);
            // Speed is capped before friction, so friction always slows further.
            if (speed > topSpeed)
            {
                var cap = topSpeed / speed;
                VX *= cap;
                VY *= cap;
                VZ *= cap;
            }
            // Friction per 0.02 s is raised to the step's count of them, so the slowdown matches
            // at any frame rate; a factor of 1 or more stops all motion.
            var factor = (float)Math.Pow(Math.Max(0f, 1f - friction * pull), seconds / GameStep);
            VX *= factor;
            VY *= factor;
            VZ *= factor;
            X += VX * seconds;
            Y += VY * seconds;
            Z += VZ * seconds;
        }
    }
}
