namespace Rodnarok
{
    /// <summary>
    /// The rules the Rodnarök runs by.
    /// <para>
    /// During play these are the rules behind the Settings, synchronised from
    /// the server; a test may set its own in <see cref="ForTest"/> instead.
    /// </para>
    /// </summary>
    internal static class PlayRules
    {
        /// <summary>A test's own rules; null while the mod is playing.</summary>
        [ForTest] public static FishingRules ForTest { get; set; }

        /// <summary>The rules in force: a test's, or the mod's.</summary>
        public static FishingRules Now => ForTest ?? Settings.Rules;
    }
}
