using System;

namespace Rodnarok
{

    internal static class Stars
    {
        // Stars the catch starts with.
        //
        // One is added for each roll at or under the chance,
        // stopping at the first miss or at the most allowed.
        public static int Roll(int minLevel, int maxLevel, float chancePercent, Func<float> roll0To100)
        {
            // With minLevel 1, maxLevel 3 and chance 50, rolls of 30 then 70 give 2. When minLevel
            // is at or above maxLevel, no roll is drawn.
            var level = minLevel;
            while (level < maxLevel && roll0To100() <= chancePercent)
            {
                level++;
            }

            return level;
        }
    }
}
