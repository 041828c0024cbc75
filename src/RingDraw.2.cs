namespace Rodnarok
{
    /// <summary>
    /// How a <see cref="Ring"/> is drawn: size, fill and colour.
    /// </summary>
    internal readonly struct RingDraw
    {
        /// <summary>The ring's size.</summary>
        private const float Size = 0.4f;

        /// <summary>Alpha of the band drawn behind a ring showing strain.</summary>
        private const float Track = 0.25f;

        /// <summary>
        /// Shared with the rest state, so a closing ring ends in the rest colour.
        /// </summary>
        internal const float YellowG = 0.92f;
        internal const float YellowB = 0.016f;
        private const float RedG = 0.25f;
        private const float RedB = 0.22f;

        private RingDraw(bool shown, float scale, float fill, float r, float g, float b, float a, float trackA)
        {
            Shown = shown;
            Scale = scale;
            Fill = fill;
            R = r;
            G = g;
            B = b;
            A = a;
            TrackA = trackA;
        }

        public bool Shown { get; }
        public float Scale { get; }
        public float Fill { get; }
        public float R { get; }
        public float G { get; }
        public float B { get; }
        public float A { get; }

        /// <summary>Alpha of the band behind the ring.</summary>
        public float TrackA { get; }

        public static RingDraw For(Ring ring)
        {
            switch (ring.Look)
            {
                case RingLook.Closing:
                    var fill = Clamp01(ring.Open);
                    // A full ring is white and it shifts to yellow as it closes.
                    return new RingDraw(true, Size, fill, 1f, Lerp(1f, YellowG, 1f - fill), Lerp(1f, YellowB, 1f - fill), 1f, 0f);
                case RingLook.Struggle:
                    return Fight(ring, 1f, RedG, RedB);
                case RingLook.Rest:
                    return Fight(ring, 1f, YellowG, YellowB);
                default:
                    // An all-default draw has Shown false, so nothing is drawn.
                    return default;
            }
        }

        /// <summary>
        /// Rest and struggle differ only in colour.
        /// </summary>
        private static RingDraw Fight(Ring ring, float r, float g, float b)
        {
            // No strain known: the full ring.
            if (ring.Strain == null) return new RingDraw(true, Size, 1f, r, g, b, 1f, 0f);
            // With strain: the fill is the strain, over a band.
            return new RingDraw(true, Size, Clamp01(ring.Strain.Value), r, g, b, 1f, Track);
        }

        private static float Lerp(float from, float to, float t) => from + (to - from) * t;

        private static float Clamp01(float v) => v < 0 ? 0 : (v > 1 ? 1 : v);
    }
}
