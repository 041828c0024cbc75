using System.Collections.Generic;

namespace Rodnarok
{
    /// <summary>
    /// A hint about the fish around a cast. Off by default.
    /// </summary>
    internal static class CastHint
    {
        /// <summary>
        /// const so builds fold it in; the setting decides whether the hint shows.
        /// </summary>
        public const bool OnByDefault = false;

        /// <summary>The hint's words: the fish the cast called, or else the fish here
        /// and the ones that need bigger or deeper water.</summary>
        public static string Text(IReadOnlyList<string> here, IReadOnlyList<string> needBetterWater,
            string called)
        {
            // A called fish takes precedence over the lists.
            if (!string.IsNullOrEmpty(called)) return "A " + called + " nearby is coming to the float.";
            // An empty list reads as "none" rather than an empty gap.
            var text = "Here: " + (here.Count > 0 ? string.Join(", ", here) : "none") + ".";
            if (needBetterWater.Count > 0)
                text += " Needs bigger or deeper water: " + string.Join(", ", needBetterWater) + ".";
            return text;
        }
    }
}
