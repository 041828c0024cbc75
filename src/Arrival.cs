using System;

namespace Rodnarok
{
    internal static class Arrival
    {
        // A uniform draw between the two ends, never below zero; a roll outside 0 to 1 is clamped.
        public static float Seconds(float min, float max, double roll)
        {
            // Ends may be given in either order. Min 5, max 2, roll 0.5 gives 3.5.
            float low = Math.Max(0f, Math.Min(min, max));
            float high = Math.Max(0f, Math.Max(min, max));
            double r = Math.Min(1.0, Math.Max(0.0, roll));
            return (float)(low + (high - low) * r);
        }

        // What comes next: a world fish called in, a new school, or nothing yet.
        public static ArrivalChoice Choose(bool worldFishToCall, bool waterAllowsSchool, bool lastSchoolGone, FishingRules rules)
        {
            // Calling a world fish comes before the water check, so it can happen in water too
            // small for a school.
            if (worldFishToCall && rules.CallWorldFish) return ArrivalChoice.Call;
            if (!waterAllowsSchool)
                return ArrivalChoice.TooLittleWater;
            if (!lastSchoolGone) return ArrivalChoice.Wait;
            return ArrivalChoice.School;
        }

        // Whether a new school starts out of sight: far enough from the nearest player, or deep
        // enough under the surface.
        public static bool StartOutOfSight(float nearestPlayer, float underSurface, FishingRules rules) =>
            nearestPlayer >= rules.OutOfSight || underSurface >= rules.DiveDepth;

        // A body of water to come from and a way out.
        public static bool WaterAllowsSchool(bool placeToComeFrom, bool wayOut) => placeToComeFrom && wayOut;
    }
}
