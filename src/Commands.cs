namespace Rodnarok;


/// <summary>A console command that tells what the mod does and where to tune it.</summary>
internal static class Commands
{
    private const string Help = "Rodnarök: the bait decides the fish, in any water. "
        + "Settings are in BepInEx/config/fennovex.Rodnarok.cfg.";

    /// <summary>Registers the console command.</summary>
    public static void Register()
    {
        // Words after the command go to SelfTestHost.Answer, and with none an empty string is
        // passed. A null answer falls back to the help text.
        new Terminal.ConsoleCommand("rodnarok", "- tells what Rodnarök does and where its settings are.",
            args => args.Context?.AddString(SelfTestHost.Answer(args.Length > 1 ? (args.ArgsAll ?? "").Trim() : "") ?? Help));
    }
}
