using System;
using System.Collections.Generic;
using System.Linq;

namespace Rodnarok;

// What a school is, as decisions: how big, which member bites, when it is ready to bite,
// and when it is taken away.
internal static class School
{
    // The size a school gets where the game names none.
    private const int SmallSchoolMin = 2;
    private const int SmallSchoolMax = 4;

    // Seconds past the swim after which a school bites regardless.
    private const float BiteBackstop = 8f;

    // The size the game names, or the small default; one fish where schools are off.
    public static int Size(GroupSize group, FishingRules rules, double roll)
    {
        // With schools off, the group size and the roll are ignored.
        if (!rules.Schools) return 1;
        // Bounds given either way round are put in order, each held to at least one: (5, 3) rolls
        // 3 to 5.
        var min = group.Known ? Math.Max(1, Math.Min(group.Min, group.Max)) : SmallSchoolMin;
        var max = group.Known ? Math.Max(1, Math.Max(group.Min, group.Max)) : SmallSchoolMax;
        // Max is included: a roll of 0.99 on 3 to 5 gives 3 + floor(2.97) = 5.
        return min + Pick(max - min + 1, roll);
    }

    // Which of the school bites first.
    public static int Biter(int size, double roll) => Pick(Math.Max(1, size), roll);

    // Ready once the swim is over and at least half of it is near, or BiteBackstop seconds
    // later regardless; never while spooked.
    public static bool ReadyToBite(float sinceCame, float swimSeconds, int near, int size, bool spooked = false) =>
        !spooked && (sinceCame >= swimSeconds + BiteBackstop || (sinceCame >= swimSeconds && near * 2 >= size));

    // A school drawn by bait is caught only by the rod.
    public static bool Catchable(bool drawnByBait, bool byRod) => !drawnByBait || byRod;

    // The members of the school that are not hooked.
    public static IReadOnlyList<int> Scatter(int size, int hooked)
        => Enumerable.Range(0, Math.Max(0, size)).Where(i => i != hooked).ToList();

    // Ours, with the float gone, and out of sight, deep enough, or gone long enough.
    public static bool Remove(bool ours, bool floatAlive, float sinceFloatGone,
        float nearestPlayer, float underSurface, FishingRules rules) =>
        ours && !floatAlive && (nearestPlayer >= rules.OutOfSight || underSurface >= rules.DiveDepth || sinceFloatGone >= rules.LeaveBackstop);

    // floor(roll * count), with a roll of one capped rather than counted into a count+1st member.
    private static int Pick(int count, double roll) => Math.Min((int)Math.Floor(Math.Max(0d, roll) * count), count - 1);
}
