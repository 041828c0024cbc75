namespace Rodnarok
{
    /// <summary>A fish's declared group size; all zero when not known.</summary>
    internal readonly struct GroupSize
    {
        /// <summary>
        /// No order is enforced; School sorts min and max.
        /// </summary>
        public GroupSize(int min, int max)
        {
            Min = min;
            Max = max;
        }

        public int Min { get; }
        public int Max { get; }

        /// <summary>
        /// Both bounds zero, so Known is false.
        /// </summary>
        public static GroupSize Unknown => default;

        /// <summary>
        /// A fish that declares either bound counts as known.
        /// </summary>
        public bool Known => Max > 0 || Min > 0;
    }
}
