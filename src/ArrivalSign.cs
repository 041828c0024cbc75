using System;
using System.Collections.Generic;

namespace Rodnarok
{
    internal static class ArrivalSign
    {
        // A sign starts to show at FarOff metres and is at full strength from There in.
        public const float FarOff = 30f;
        public const float There = 4f;
        public const float SwirlFrom = 0.8f;

        /// <summary>
        /// An unlisted prefab, or null, gets Rings.
        /// </summary>
        private static readonly Dictionary<string, ArrivalSignKind> Signs = new Dictionary<string, ArrivalSignKind>(StringComparer.Ordinal)
        {
            ["Fish1"] = ArrivalSignKind.Rings,
            ["Fish6"] = ArrivalSignKind.Flicker,
            ["Fish2"] = ArrivalSignKind.Swirl,
            ["Fish5"] = ArrivalSignKind.Bulge,
            ["Fish7"] = ArrivalSignKind.Bloop,
            ["Fish8"] = ArrivalSignKind.Fizz,
            ["Fish12"] = ArrivalSignKind.Dome,
            ["Fish9"] = ArrivalSignKind.Glow,
            ["Fish11"] = ArrivalSignKind.Steam,
            ["Fish3"] = ArrivalSignKind.Boil,
            ["Fish10"] = ArrivalSignKind.Fin,
            ["Fish4_cave"] = ArrivalSignKind.Zigzag,
        };

        public static ArrivalSignKind Of(string prefab) =>
            prefab != null && Signs.TryGetValue(prefab, out ArrivalSignKind sign) ? sign : ArrivalSignKind.Rings;

        // How near a school is: 0 from FarOff outwards, 1 from There inwards.
        public static float Nearness(float metres) => 1f - Clamp01((metres - There) / (FarOff - There));

        // 1 at midnight, falling to 0 by a quarter of the day and rising again from three quarters.
        public static float Darkness(float dayFraction)
        {
            // Zero from 0.25 to 0.75. At 0.125 this is 0.5, and the square root gives about 0.71.
            float luminance = Math.Max(1f - dayFraction / 0.25f, (dayFraction - 0.75f) / 0.25f);
            return luminance <= 0f ? 0f : (float)Math.Sqrt(Math.Min(1f, luminance));
        }

        /// <summary>
        /// Seconds between signs, from 1.9 when far off down to 0.6 when there.
        /// </summary>
        public static float Every(float nearness) => 1.9f - 1.3f * Clamp01(nearness);

        public static float Strength(float nearness) => 0.45f + 0.55f * Clamp01(nearness);

        /// <summary>
        /// A swirl shows only once the school is at 80 per cent nearness.
        /// </summary>
        public static bool Shows(ArrivalSignKind sign, float nearness) => sign != ArrivalSignKind.Swirl || nearness >= SwirlFrom;

        public static bool Leaps(ArrivalSignKind sign) => sign == ArrivalSignKind.Boil || sign == ArrivalSignKind.Fin;

        // How near the day is to dawn or dusk: 1 at either, 0 at midnight and midday.
        public static float DawnDusk(float dayFraction) => 1f - Math.Abs(Math.Abs(dayFraction * 2f - 1f) - 0.5f) * 2f;

        private static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
    }
}
