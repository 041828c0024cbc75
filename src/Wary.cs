using System;

namespace Rodnarok
{

    // What a stillwater tile's fish do.
    internal static class Wary
    {
        // A fraction of how far a noise carries, within which a
        // fish hears it.
        public const float Hearing = 0.35f;

        public const float DartDistance = 6f;

        public const float FlinchDistance = 2.5f;

        // How long a frightened fish is gone for.
        public const float QuietBeforeComingBack = 3f;

        // A fish that has only flinched is back sooner.
        public const float StillBeforeComingBack = 1.5f;

        // What a disturbance does to a fish.
        public const int StartleFright = 2;
        public const int FlinchFright = 1;

        // What it takes to make a fish leave a tile for good.
        public const int FrightToLeave = 8;

        // How fast a float has to be moving before a near school
        // minds it at all.
        public const float FloatSpeed = 0.6f;

        // How long a float has to be pulled along at once before
        // the fish have been dragged.
        public const float DraggedSeconds = 2f;

        // Distances over which the angler's nearness to a spot
        // makes its fish shy: fully at CloseIn or nearer, not at
        // all at FarOut or beyond.
        public const float CloseIn = 4f;
        public const float FarOut = 12f;

        // Depths over which shallowness makes a spot's fish shy:
        // fully at Shallow or less, not at all at Deep or more.
        public const float Shallow = 1f;
        public const float Deep = 3f;

        // How long the longest hesitation is.
        public const float LongestHesitation = 12f;

        // The most of a chance that a fish gives up on a spot.
        public const double MostGivingUp = 0.3;

        // Whether a fish heard a noise at this distance, given
        // how far the noise carried.
        public static bool Heard(float distance, float noise) => Heard(distance, noise, Hearing);

        public static bool Heard(float distance, float noise, float hearing)
        {
            // A noise that carries 20 is heard only nearer than 7.
            return distance < (noise * hearing);
        }

        // Whether a frightened fish has been gone long enough to
        // come back. One that flinched comes back sooner than
        // one that ran.
        public static bool ComesBack(float quietFor, bool flinched)
        {
            // The comparison is inclusive, so exactly 3 s of quiet is enough.
            return quietFor >= (flinched ? StillBeforeComingBack : QuietBeforeComingBack);
        }

        // How much a disturbance frightens a fish: a full start
        // only for one that heard it.
        public static int Fright(bool heard)
        {
            return heard ? StartleFright : FlinchFright;
        }

        // Whether a fish has had enough and goes for good.
        public static bool Leaves(int fright) => Leaves(fright, FrightToLeave);

        public static bool Leaves(int fright, int frightToLeave)
        {
            // That is four full starts at 2 each, or eight flinches at 1.
            return fright >= frightToLeave;
        }

        // Whether a fish near a moving float should startle: only
        // while a school is near and the float's speed is above
        // FloatSpeed.
        public static bool FloatStartles(float speed, bool schoolNear)
        {
            return schoolNear && speed > FloatSpeed;
        }

        // Whether a float passes a school fast enough to be
        // dragged at, from either side.
        public static bool Dragging(float speed, bool schoolNear, bool schoolAway)
        {
            return speed > FloatSpeed && (schoolNear | schoolAway);
        }

        // Whether a float has been dragged long enough at once.
        public static bool Dragged(float fastFor)
        {
            return fastFor >= DraggedSeconds;
        }

        // How shy a spot makes its fish: the more of being near
        // the angler and being shallow.
        public static float Shyness(float anglerDistance, float depth)
        {
            // At 8 from the angler, (8 - 4) / 8 is 0.5, so near is 0.5. At depth 2, (2 - 1) / 2 is
            // 0.5, so deep is 0.5.
            var near = 1f - Clamp01((anglerDistance - CloseIn) / (FarOut - CloseIn));
            var deep = 1f - Clamp01((depth - Shallow) / (Deep - Shallow));
            // The larger of the two wins, so either one alone can make a spot fully shy.
            return Math.Max(near, deep);
        }

        // How long a shy fish waits, up to LongestHesitation for
        // the shyest spot.
        public static float Hesitation(float shyness)
        {
            // A shyness of 0.5 waits 6 seconds.
            return Clamp01(shyness) * LongestHesitation;
        }

        // Whether a fish gives up on a spot, rolled against its
        // shyness. Always a chance, never a certainty.
        public static bool GivesUp(float shyness, double roll) => GivesUp(shyness, roll, MostGivingUp);

        public static bool GivesUp(float shyness, double roll, double mostGivingUp)
        {
            // At shyness 1, only rolls under 0.3 give up. At shyness 0 or less, none do.
            return roll < (Clamp01(shyness) * mostGivingUp);
        }

        /// <summary>
        /// NaN passes through unchanged, since both comparisons are false.
        /// </summary>
        private static float Clamp01(float v) => v < 0f ? 0f : (v > 1f ? 1f : v);
    }
}
