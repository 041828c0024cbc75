namespace Rodnarok
{
    /// <summary>Line wound in and stamina spent over one step of the fight.</summary>
    internal readonly struct ReelStep
    {
        /// <summary>
        /// Both amounts are for the whole step, not per second.
        /// </summary>
        public ReelStep(float line, float stamina)
        {
            Line = line;
            Stamina = stamina;
        }

        public float Line { get; }
        public float Stamina { get; }
    }
}
