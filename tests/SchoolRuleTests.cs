/*
 * Checks the pure rule functions behind schools with fixed inputs, rolls included, so every
 * assertion is an exact value. The rules cover hearing and fright, shyness and giving up, bump
 * timing, bait loss after misses, drift, school size and removal, star rolls, arrival and the bait
 * table.
 */
using System.Linq;
using Xunit;

namespace Rodnarok.Tests;

public class SchoolRuleTests
{
    [Fact]
    public void WaryHearsByTheRulesShareAndLeavesAtTheRulesFrights()
    {
        // The default share of the range is 0.35. A range of 20 hears under 7, strictly. A share
        // of 0.5 moves the limit to 10, so 9.9 is heard.
        Assert.True(Wary.Heard(6.9f, 20f));
        Assert.False(Wary.Heard(7f, 20f));
        Assert.True(Wary.Heard(9.9f, 20f, 0.5f));
        Assert.False(Wary.Leaves(7));
        // A school leaves once its fright count reaches the limit. With a limit of 4, a count of 4
        // already leaves.
        Assert.True(Wary.Leaves(4, 4));
        Assert.True(Wary.ComesBack(1.5f, true));
        Assert.False(Wary.ComesBack(2.9f, false));
        Assert.Equal(2, Wary.Fright(true));
        Assert.True(Wary.Dragging(0.7f, false, true));
        Assert.False(Wary.FloatStartles(0.6f, true));
    }

    [Fact]
    public void ShynessTakesTheLargerOfNearnessAndShallownessAndGivingUpIsAlwaysAChance()
    {
        // Shyness takes the larger of its two parts. Both 8 against 10 and 20 against 2 give 0.5,
        // and close shallow water reaches 1.
        Assert.Equal(0.5f, Wary.Shyness(8f, 10f));
        Assert.Equal(0.5f, Wary.Shyness(20f, 2f));
        Assert.Equal(1f, Wary.Shyness(2f, 0.5f));
        Assert.Equal(6f, Wary.Hesitation(0.5f));
        // Giving up needs the roll strictly below shyness times the chance. With shyness 1 and the
        // default chance of 0.3, 0.29 gives up and 0.3 does not. A chance of 0.6 lets 0.59 give
        // up, and shyness 0 never gives up, even on a roll of 0.
        Assert.True(Wary.GivesUp(1f, 0.29));
        Assert.False(Wary.GivesUp(1f, 0.3));
        Assert.True(Wary.GivesUp(1f, 0.59, 0.6));
        Assert.False(Wary.GivesUp(0f, 0.0, 0.6));
        Assert.Equal(GoneWhy.ShyShallow, SchoolGone.Shy(20f, 0.5f));
        Assert.Equal("Bo's steps scared the school away", SchoolGone.Text(GoneWhy.Noise, "Bo"));
    }

    [Fact]
    public void BumpsFallBetweenTheStartAndTheBitesEnd()
    {
        // No bumps come when bumps are off or the bite is only 0.9 s long.
        Assert.Empty(Bumps.Times(false, 3f, 0.9, 0.5, 0.5));
        Assert.Empty(Bumps.Times(true, 0.9f, 0.9, 0.5, 0.5));
        // Rolls of 0.9, 0.5 and 0.5 over 3 s give bumps at 1.15 s and 2.025 s. A first roll of
        // 0.4, or a 1.4 s bite, leaves room for only one.
        var two = Bumps.Times(true, 3f, 0.9, 0.5, 0.5);
        Assert.Equal(new[] { 1.15f, 2.025f }, two.Select(t => (float)System.Math.Round(t, 3)));
        Assert.Single(Bumps.Times(true, 3f, 0.4, 0.5, 0.5));
        Assert.Single(Bumps.Times(true, 1.4f, 0.9, 0.5, 0.5));
        Assert.True(Bumps.Fires(2f, 1.5f, 2f, 3f));
        Assert.False(Bumps.Fires(2f, 1.5f, 2.1f, 3f));
        Assert.False(Bumps.Fires(2.5f, 1.5f, 1f, 3f));
    }

    [Fact]
    public void MissesTakeTheBaitByTheirCountsChance()
    {
        var chances = new[] { 0.1, 0.3 };
        // Chances are indexed by miss count. No misses gives 0, one miss gives the first chance,
        // and counts past the table's end keep the last.
        Assert.Equal(0, BaitLoss.TakeChance(0, chances));
        Assert.Equal(0.1, BaitLoss.TakeChance(1, chances));
        Assert.Equal(0.3, BaitLoss.TakeChance(5, chances));
        // Two misses use chance 0.3, so a roll of 0.29 takes the bait. When the first flag is
        // false, even a roll of 0 takes nothing.
        Assert.True(BaitLoss.Taken(true, 2, 0.29, chances));
        Assert.False(BaitLoss.Taken(false, 2, 0.0, chances));
        // A bite counts as missed only once its time is strictly past the window: 1.5 against 1.5
        // is not missed, 1.51 is.
        Assert.False(BaitLoss.Missed(true, false, 1.5f, 1.5f));
        Assert.True(BaitLoss.Missed(true, false, 1.51f, 1.5f));
        Assert.True(BaitLoss.SchoolLearned(3, 3));
    }

    [Fact]
    public void TheDriftTakesAsLongAsTheSwimNeedsAndMovesRangeAndDepthByItsShare()
    {
        Assert.Equal(3f, Drift.Swim(6f, 1f, 4f));
        Assert.Equal(5f, Drift.Swim(6f, 5f, 4f));
        Assert.Equal(0f, Drift.Swim(0f, -1f, 4f));
        // Share guards against NaN and a zero divisor, returning 0 and 1.
        Assert.Equal(0f, Drift.Share(float.NaN, 3f));
        Assert.Equal(1f, Drift.Share(1f, 0f));
        Assert.Equal(3f, Drift.Speed(5f, 0.5f));
        Assert.Equal(5f, Drift.Speed(5f, 1f));
        Assert.Equal(5f, Drift.SwimRange(0.5f, 4f));
        Assert.Equal(3f, Drift.Depth(2f, 5f, 3f));
    }

    [Fact]
    public void ASchoolsSizeBiterReadinessAndRemovalFollowTheRules()
    {
        var rules = FishingRules.Default;
        // A group of 3 to 5 is picked by roll: 0.99 gives 5 and 0 gives 3. Unknown groups fall
        // between 2 and 4, and with schools off the size is always 1.
        Assert.Equal(5, School.Size(new GroupSize(5, 3), rules, 0.99));
        Assert.Equal(3, School.Size(new GroupSize(5, 3), rules, 0));
        Assert.InRange(School.Size(GroupSize.Unknown, rules, 0.5), 2, 4);
        Assert.Equal(1, School.Size(new GroupSize(5, 5), rules.With(schools: false), 0.5));
        // A roll of 1.0 picks the last of four fish, index 3.
        Assert.Equal(3, School.Biter(4, 1.0));
        Assert.True(School.ReadyToBite(5f, 5f, 2, 4));
        Assert.False(School.ReadyToBite(5f, 5f, 1, 4));
        Assert.True(School.ReadyToBite(13f, 5f, 0, 4));
        Assert.False(School.ReadyToBite(13f, 5f, 4, 4, spooked: true));
        // Scattering sends every fish but the biter: with 3 fish and the biter at 1, fish 0 and 2.
        Assert.Equal(new[] { 0, 2 }, School.Scatter(3, 1));
        Assert.False(School.Catchable(true, false));
        Assert.True(School.Remove(true, false, 31f, 10f, 0f, rules));
        Assert.False(School.Remove(true, true, 31f, 50f, 5f, rules));
        Assert.False(School.Remove(true, false, 5f, 10f, 1f, rules));
    }

    [Fact]
    public void StarsChainTheirRollsUpToTheMost()
    {
        var rolls = new System.Collections.Generic.Queue<float>(new[] { 10f, 50f, 10f });
        // Each roll at or under the chance adds a star, and the first roll above it stops. Here 10
        // ≤ 10 lifts 1 to 2, then 50 stops. Stars never go past the most, so 100 against 100
        // climbs straight to 5.
        Assert.Equal(2, Stars.Roll(1, 5, 10f, rolls.Dequeue));
        Assert.Equal(3, Stars.Roll(3, 3, 100f, () => 0f));
        Assert.Equal(5, Stars.Roll(1, 5, 100f, () => 100f));
    }

    [Fact]
    public void ArrivalCallsBeforeASchoolAndWaitsForTheLastSchoolToGo()
    {
        var rules = FishingRules.Default;
        Assert.Equal(ArrivalChoice.Call, Arrival.Choose(true, false, false, rules));
        Assert.Equal(ArrivalChoice.TooLittleWater, Arrival.Choose(true, false, true, rules.With(callWorldFish: false)));
        Assert.Equal(ArrivalChoice.Wait, Arrival.Choose(false, true, false, rules));
        Assert.Equal(ArrivalChoice.School, Arrival.Choose(false, true, true, rules));
        // Arrival seconds are interpolated from the second value to the first: 2 + (5 − 2) × 0.5 =
        // 3.5. A negative result such as −2 is clamped to 0.
        Assert.Equal(3.5f, Arrival.Seconds(5f, 2f, 0.5));
        Assert.Equal(0f, Arrival.Seconds(-3f, -1f, 0.5));
        Assert.True(Arrival.StartOutOfSight(10f, 4f, rules));
        Assert.False(Arrival.StartOutOfSight(39f, 3f, rules));
    }

    [Fact]
    public void TheBaitTablePicksByRollAndPlainBaitTakesTheBiomesFish()
    {
        var table = new BaitTable(new[]
        {
            new FishKind("Fish1", new[] { "FishingBait", "FishingBait" }, 1),
            new FishKind("Fish5", new[] { "FishingBaitForest" }, 8),
            new FishKind("Fish4_cave", new[] { "FishingBaitCave" }, 4),
        });
        // A bait listed twice for one fish still yields that fish once.
        Assert.Equal(new[] { "Fish1" }, table.FishFor("FishingBait"));
        // Passing 9 with true also lets plain bait bring Fish5, listed for forest bait. Passing
        // false keeps only Fish1.
        Assert.Equal(new[] { "Fish1", "Fish5" }, table.FishFor("FishingBait", 9, true));
        Assert.Equal(new[] { "Fish1" }, table.FishFor("FishingBait", 9, false));
        // A roll of 0.99 picks the last candidate. A filter that rejects every fish yields null.
        Assert.Equal("Fish5", table.Choose("FishingBait", 0.99, null, 8, true));
        Assert.Null(table.Choose("FishingBait", 0.5, _ => false));
        Assert.False(table.Takes("Fish4_cave", "FishingBait", 8, true));
    }
}
