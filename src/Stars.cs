using System;

namespace Rodnarok;

// A catch's star level: from the least, one more for each roll under the chance, up to the most.
internal static class Stars
{
    /// <summary>
    /// Rolls chain, so chances multiply: at 50%, two extra levels come one time in four. A roll
    /// equal to the chance counts.
    /// </summary>
    public static int Roll(int minLevel, int maxLevel, float chancePercent, Func<float> roll0To100)
    {
        var level = minLevel;
        while (level < maxLevel && roll0To100() <= chancePercent) level++;
        return level;
    }
}
