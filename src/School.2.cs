using System;
using System.Collections.Generic;
using System.Linq;

namespace Rodnarok
{
    /// <summary>A fish may come with a school: how big it is, which member bites,
    /// when the rest are ready, and when a member goes away.</summary>
    internal static class School
    {
        /// <summary>The size range used when a fish declares none.</summary>
        private const int SmallSchoolMin = 2;

        /// <summary>
        /// Largest school when none is declared.
        /// </summary>
        private const int SmallSchoolMax = 4;

        /// <summary>Seconds after the swim when the school is ready regardless.</summary>
        private const float BiteBackstop = 8f;

        /// <summary>How big a school is: one with schools off, else within the fish's
        /// declared range. <paramref name="roll"/> decides the exact size, [0..1).</summary>
        public static int Size(GroupSize group, FishingRules rules, double roll)
        {
            // Schools off means a lone fish, whatever the fish declares.
            if (!rules.Schools) return 1;
            // Bounds are sorted and held to at least one, so reversed or zero sizes still give a
            // school.
            var min = group.Known ? Math.Max(1, Math.Min(group.Min, group.Max)) : SmallSchoolMin;
            var max = group.Known ? Math.Max(1, Math.Max(group.Min, group.Max)) : SmallSchoolMax;
            // E.g. an unknown fish with roll 0.5 gives a size of 2 plus 1, which is 3.
            return min + Pick(max - min + 1, roll);
        }

        /// <summary>Which member bites, 0-based; <paramref name="roll"/> decides, [0..1).</summary>
        public static int Biter(int size, double roll) => Pick(Math.Max(1, size), roll);

        /// <summary>Whether the school is ready to bite: not spooked, and either the
        /// backstop has passed since the swim or the swim is done with at least half
        /// the school near.</summary>
        public static bool ReadyToBite(float sinceCame, float swimSeconds, int near,
            int size, bool spooked = false)
            => !spooked && (sinceCame >= swimSeconds + BiteBackstop
                            || (sinceCame >= swimSeconds && near * 2 >= size));

        /// <summary>A fish drawn by bait can be caught only by a rod.</summary>
        public static bool Catchable(bool drawnByBait, bool byRod)
            => !drawnByBait || byRod;

        /// <summary>The members other than the hooked one.</summary>
        public static IReadOnlyList<int> Scatter(int size, int hooked)
            => Enumerable.Range(0, Math.Max(0, size)).Where(i => i != hooked).ToList();

        /// <summary>Whether a school's fish goes away once its float is gone: out of
        /// sight, deep enough, or after the backstop.</summary>
        public static bool Remove(bool ours, bool floatAlive, float sinceFloatGone,
            float nearestPlayer, float underSurface, FishingRules rules)
            => ours && !floatAlive
               && (nearestPlayer >= rules.OutOfSight
                   || underSurface >= rules.DiveDepth
                   || sinceFloatGone >= rules.LeaveBackstop);

        /// <summary>0..count-1 from a [0..1) roll.</summary>
        private static int Pick(int count, double roll)
            => Math.Min((int)Math.Floor(Math.Max(0, roll) * count), count - 1);
    }
}
