using System;

namespace Rodnarok
{
    internal static class BaitLoss
    {
        /// <summary>
        /// A miss is a bite left unhooked past the window; exactly at the window is not yet a miss.
        /// </summary>
        public static bool Missed(bool bitten, bool hooked, float sinceBite, float window) =>
            bitten && !hooked && sinceBite > window;

        // Ten per cent for the first miss, 40 for the second, 90 for the third and 98 from the fourth on.
        private static readonly double[] Chances = { 0.1, 0.4, 0.9, 0.98 };

        /// <summary>
        /// Zero or negative misses give 0; counts past four stay at the last entry.
        /// </summary>
        public static double TakeChance(int misses) => misses >= 1 ? Chances[Math.Min(misses, Chances.Length) - 1] : 0;

        /// <summary>
        /// Fails when roll equals the chance, so a roll in [0,1) gives exactly the chance.
        /// </summary>
        public static bool Taken(bool on, int misses, double roll) => on && roll < TakeChance(misses);

        public static bool SchoolLearned(int learned, int size) => learned >= size;
    }
}
