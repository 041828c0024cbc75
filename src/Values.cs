/*
 * Constants that identify the plugin, and the enums that name arrival choices, signs, ring looks,
 * difficulty levels, reasons a fish left, fog modes, seated poses and wisp tasks.
 */
namespace Rodnarok
{

    /// <summary>
    /// These must stay constants because the BepInPlugin attribute takes them, and Guid is also the
    /// Harmony id used to patch and unpatch.
    /// </summary>
    internal static class About
    {
        public const string Guid = "fennovex.Rodnarok";
        public const string Name = "Rodnarök";
        public const string Version = "0.2.0";
    }

    /// <summary>
    /// Members without set values number from 0 in the order written, so reordering any of these
    /// enums changes their numbers.
    /// </summary>
    internal enum ArrivalChoice
    {
        Call,
        School,
        Wait,
        TooLittleWater
    }

    internal enum ArrivalSignKind
    {
        Rings,
        Flicker,
        Swirl,
        Bulge,
        Bloop,
        Fizz,
        Dome,
        Glow,
        Steam,
        Boil,
        Fin,
        Zigzag
    }

    internal enum RingLook
    {
        Hidden,
        Closing,
        Struggle,
        Rest,
        Waiting
    }

    internal enum Difficulty
    {
        VeryEasy,
        Easy,
        Normal,
        Hard,
        VeryHard,
        Custom
    }

    internal enum GoneWhy
    {
        Shot,
        Noise,
        Reeled,
        ShyClose,
        ShyShallow
    }

    internal enum SignFog
    {
        None,
        Linear,
        Exponential,
        ExponentialSquared
    }

    internal enum SeatedPose
    {
        None,
        Draw,
        Throw,
        Reel,
        Hold
    }

    internal enum WispTask
    {
        Home,
        Search,
        Focus,
        Follow,
        Return
    }
}
