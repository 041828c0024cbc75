using System;

namespace Rodnarok
{
    /// <summary>
    /// Clips baked to frames at a fixed rate, and where a moment falls between them.
    /// </summary>
    internal static class ClipFrames
    {
        /// <summary>
        /// Bake rate; a one-second clip gives 31 frames, both ends included.
        /// </summary>
        public const float PerSecond = 30f;

        /// <summary>
        /// The small epsilon keeps float error from adding a frame, and even a zero-length clip
        /// gets two frames.
        /// </summary>
        public static int Count(float length)
            => Math.Max(2, (int)Math.Ceiling(Math.Max(0f, length) * PerSecond - 1e-4f) + 1);

        /// <summary>Which two baked frames a moment falls between, and how far past the
        /// earlier one it sits.</summary>
        public static void At(float time, float length, int count, bool loop,
            out int from, out int to, out float between)
        {
            // A count below 2 is treated as two frames so from and to stay distinct.
            var last = Math.Max(1, count - 1);
            var share = length > 0f ? time / length : 0f;
            // Looping clips wrap past the end; others hold at the first or last frame.
            share = loop ? share - (float)Math.Floor(share)
                         : Math.Max(0f, Math.Min(1f, share));
            var at = share * last;
            // At the very end from stays one short of the last frame, and between becomes 1.
            from = Math.Min((int)Math.Floor(at), last - 1);
            to = from + 1;
            between = at - from;
        }
    }
}
