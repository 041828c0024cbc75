namespace Rodnarok;

// Rounding the sign off with distance, the way a drawn line reads as it recedes: full weight
// up to Crisp, then broader and fainter out to Broadest.
internal static class SignDepth
{
    // Crisp up to here, tapering linearly to its broadest and faintest this far out.
    public const float Crisp = 1f;
    public const float Broadest = 4f;
    public const float MostSpread = 0.6f;
    public const float MostFaded = 0.45f;

    /// <summary>
    /// 2.5 m under gives a share of 0.5, a size of 1.3 and a boldness of 0.775.
    /// </summary>
    public static float Size(float under) => Crisp + MostSpread * Share(under);

    public static float Boldness(float under) => Crisp - MostFaded * Share(under);

    /// <summary>
    /// NaN counts as crisp rather than far away.
    /// </summary>
    private static float Share(float under)
        => float.IsNaN(under)
            ? 0f
            : System.Math.Min(1f, System.Math.Max(0f, (under - Crisp) / (Broadest - Crisp)));
}
