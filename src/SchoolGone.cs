namespace Rodnarok;

// Why the school left, worded for the player.
internal static class SchoolGone
{
    /// <summary>
    /// noiseBy is read only for Noise, where null or empty means the player's own steps.
    /// </summary>
    public static string Text(GoneWhy why, string noiseBy)
    {
        switch (why)
        {
            case GoneWhy.Noise:
                return string.IsNullOrEmpty(noiseBy) ? "Your steps scared the school away" : noiseBy + "'s steps scared the school away";
            case GoneWhy.Reeled:
                return "Reeling through the school scared it away";
            case GoneWhy.ShyClose:
                return "The school was too shy to bite so close to you";
            case GoneWhy.ShyShallow:
                return "The school was too shy to bite in such shallow water";
            // Every reason not listed above takes the shot's wording.
            default:
                return "The shot scared the school away";
        }
    }

    // Which of the two shyness values came out the larger, distance or depth, so the line
    // read is the one that did the scaring.
    public static GoneWhy Shy(float anglerDistance, float depth) =>
        Wary.Shyness(anglerDistance, float.MaxValue) >= Wary.Shyness(float.MaxValue, depth)
            ? GoneWhy.ShyClose
            : GoneWhy.ShyShallow;

    // A heard fright is noise; anything else is the reeling.
    public static GoneWhy ByFright(bool heard) => heard ? GoneWhy.Noise : GoneWhy.Reeled;
}
