using System.Collections.Generic;

namespace Rodnarok
{
    /// <summary>
    /// Holding a serpent trophy can calm the water around the holder. A tap on Use
    /// switches the calm on and off.
    /// </summary>
    internal static class CalmStand
    {
        /// <summary>
        /// Prefab name the held item must match exactly.
        /// </summary>
        public const string Trophy = "TrophySerpent";

        /// <summary>
        /// Keyboard prompts get a yellow bracketed key; gamepad prompts show the bare key.
        /// </summary>
        public static IReadOnlyList<string> HoverLines(bool switchedOn, bool gamepad)
        {
            var use = gamepad ? "<b>$KEY_Use</b> " : "[<color=yellow><b>$KEY_Use</b></color>] ";
            return switchedOn
                ? new[] { "Calming the waters", use + "Let the waters be" }
                : new[] { use + "Calm the waters" };
        }

        /// <summary>Whether the holder calms the water: the switch is on and the
        /// trophy is held.</summary>
        public static bool Calms(string holds, bool switchedOn)
            => switchedOn && holds == Trophy;

        /// <summary>Whether a use of the held trophy is a plain tap that switches the
        /// calm, rather than a hold or an alternate use.</summary>
        public static bool TapSwitches(bool hold, bool alt, string holds, bool takesItemsOff)
            => !hold && !alt && takesItemsOff && holds == Trophy;
    }
}
