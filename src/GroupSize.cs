namespace Rodnarok;

// How many fish a school holds, as the game names it; unknown where neither bound is set.
internal readonly struct GroupSize
{
    public GroupSize(int min, int max) { Min = min; Max = max; }

    public int Min { get; }

    public int Max { get; }

    public static GroupSize Unknown => default;

    /// <summary>
    /// Zero means unset, so a named size of 0 to 0 counts as unknown.
    /// </summary>
    public bool Known => Max > 0 || Min > 0;
}
