namespace Rodnarok
{
    /// <summary>
    /// What the ring around the float should show for this player's own rod.
    /// </summary>
    internal readonly struct Ring
    {
        /// <param name="look">How the ring looks.</param>
        /// <param name="open">How much of the hook window is left, 0..1.</param>
        /// <param name="strain">The strain of the fish's pull, if known.</param>
        private Ring(RingLook look, float open, float? strain)
        {
            // Open is taken as given; ForBite keeps it in 0..1.
            Look = look;
            Open = open;
            Strain = strain;
        }

        public RingLook Look { get; }
        public float Open { get; }
        public float? Strain { get; }

        /// <summary>Nothing to show.</summary>
        public static Ring Hidden => new Ring(RingLook.Hidden, 0f, null);

        /// <summary>A fish is biting: the ring starts full and closes as the window runs down.</summary>
        public static Ring ForBite(float sinceBite, float window)
        {
            // Before the bite or past the window the ring is hidden.
            if (!Bite.InHookWindow(sinceBite, window)) return Hidden;
            // A zero window counts as already closed.
            return new Ring(RingLook.Closing, window <= 0f ? 0f : 1f - sinceBite / window, null);
        }

        /// <summary>A fish is hooked: struggling or resting.</summary>
        public static Ring ForFight(bool struggling) =>
            new Ring(struggling ? RingLook.Struggle : RingLook.Rest, 1f, null);

        /// <summary>A fish is hooked, with the strain of its pull.</summary>
        public static Ring ForFight(bool struggling, float strain) =>
            new Ring(struggling ? RingLook.Struggle : RingLook.Rest, 1f, strain);
    }
}
