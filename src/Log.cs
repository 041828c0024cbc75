namespace Rodnarok;

using BepInEx.Logging;

/// <summary>Writes to the mod's log source; while none is bound, a line goes nowhere.</summary>
internal static class Log
{
    public static ManualLogSource Source { get; set; }

    public static void Info(string line)
    {
        // With no source bound, the line is dropped and nothing is thrown.
        Source?.LogInfo(line);
    }

    public static void Warning(string line)
    {
        Source?.LogWarning(line);
    }
}
