/*
 * Tests the fishing fight at two levels: FightTests play a whole World, hooking a fish and then
 * driving time, the hold button and heave presses, while FightRuleTests call the rule functions of
 * Tension, Heave, Fight and StruggleWarning with fixed numbers. Every world test starts from
 * Hooked and calls Struggle when it needs the fish to fight. The private fields m_nextEscape and
 * m_lineLength are reached through Harmony field references, so these tests depend on those names.
 * Counters such as Lines.SnappedForTest and Heaves.LiftedForTest are read before an action and
 * compared after, so only their change matters.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Rodnarok.Tests;

public class FightTests
{
    /// <summary>
    /// Setting this relative to Time.time decides when the fish next struggles: now starts one, far
    /// ahead keeps it resting.
    /// </summary>
    internal static readonly AccessTools.FieldRef<Fish, float> NextEscape = AccessTools.FieldRefAccess<Fish, float>("m_nextEscape");
    private static readonly AccessTools.FieldRef<FishingFloat, float> LineLength = AccessTools.FieldRefAccess<FishingFloat, float>("m_lineLength");

    /// <summary>A fish of a school hooked on the local player's float, resting, the line let go.</summary>
    private static (FishingFloat, Fish) Hooked(World world, FishingRules rules)
    {
        var ff = SchoolTests.Bitten(world, rules.With(waitMin: 1f, waitMax: 1f, wary: false));
        // Holding for up to a second must bring the catch; the button is then let go, so each test
        // begins with it released.
        world.Hold(true);
        Assert.True(world.Until(() => ff.GetCatch() != null, 1f));
        world.Hold(false);
        world.Play(0.1f);
        var fish = ff.GetCatch();
        // 100 seconds ahead keeps the fish from struggling during a test unless the test moves
        // this time itself.
        NextEscape(fish) = Time.time + 100f;
        return (ff, fish);
    }

    private static void Struggle(World world, Fish fish)
    {
        // An escape time of now must put the fish into its struggle within 0.1 seconds of play.
        NextEscape(fish) = Time.time;
        Assert.True(world.Until(fish.IsEscaping, 0.1f));
    }

    /// <summary>
    /// Eleven control flags with only the fourth set and no movement, sent once; the tests use it
    /// as a single heave press.
    /// </summary>
    internal static void Heave(World world) =>
        world.Player.SetControls(Vector3.zero, false, false, true, false, false, false, false, false, false, false);

    private static float Spent(World world, float seconds)
    {
        var before = world.Player.GetStamina();
        world.Play(seconds);
        return before - world.Player.GetStamina();
    }

    [Fact]
    public void StaminaIsTheStallRateThroughAStruggleAndTheReelShareOfTheGamesDrain()
    {
        using var world = new World();
        var (ff, fish) = Hooked(world, FishingRules.Default.With(tension: false, reelStaminaShare: 0.5f, stallStaminaPerSecond: 3f));
        // With tension off and reelStaminaShare 0.5, the float's hooked drain is 0.5 per second,
        // and one second at rest costs just that.
        Assert.Equal(0.5f, ff.m_hookedStaminaPerSec);
        Assert.Equal(0.5f, Spent(world, 1f), 2);

        Struggle(world, fish);
        world.Hold(true);
        // Held through a struggle, one second costs 3.5, equal to the stall rate of 3 plus the 0.5
        // resting drain.
        Assert.Equal(3.5f, Spent(world, 1f), 1);
        world.Player.m_skillFactor = 1f;
        // With m_skillFactor at 1, the same second costs only about 0.7.
        Assert.Equal(0.7f, Spent(world, 1f), 1);
    }

    [Fact]
    public void HoldingThroughAStruggleStrainsTheLineUntilItSnaps()
    {
        using var world = new World();
        var (ff, fish) = Hooked(world, FishingRules.Default.With(snapSeconds: 1f));
        var effect = ff.m_lineBreakEffect;
        var snapped = Lines.SnappedForTest;
        var splashes = Thrash.SplashesForTest;
        Struggle(world, fish);
        world.Hold(true);
        // Holding for half of the one-second snapSeconds brings strain to 0.5, and the thrashing
        // adds splashes.
        world.Play(0.5f);
        Assert.Equal(0.5f, Lines.StrainOf(ff), 1);
        Assert.True(Thrash.SplashesForTest > splashes);
        // The remaining half second, plus 0.2 to spare, must snap the line, after which the float
        // compares equal to null.
        Assert.True(world.Until(() => ff == null, 0.7f));
        Assert.Equal(snapped + 1, Lines.SnappedForTest);
        Assert.Equal(1, effect.Created);
        Assert.Contains((MessageHud.MessageType.Center, "$msg_fishing_linebroke"), world.Player.m_messages);
        Assert.False(fish.IsHooked());
    }

    [Fact]
    public void EasingOffLetsTheStrainGoWhileTheFishTakesLineAtItsRunSpeed()
    {
        using var world = new World();
        var (ff, fish) = Hooked(world, FishingRules.Default.With(snapSeconds: 1f, easeSeconds: 2f, runSpeed: 2f));
        Struggle(world, fish);
        world.Hold(true);
        // Held for 0.5 s, strain reaches 0.5; let go for 0.5 s with easeSeconds 2, it falls by
        // about 0.25 into 0.2 to 0.3 while the fish runs.
        world.Play(0.5f);
        world.Hold(false);
        var line = LineLength(ff);
        world.Play(0.5f);
        Assert.InRange(Lines.StrainOf(ff), 0.2f, 0.3f);
        Assert.True(Lines.IsRunning(fish));
        Assert.InRange(LineLength(ff) - line, 0.55f, 0.7f);
        // Run speed times m_avoidSpeedScale equals runSpeed times one minus strain: at strain 0.25
        // that is 2 × 0.75 = 1.5, so a tighter line slows the run.
        Assert.Equal(2f * (1f - Lines.StrainOf(ff)), Thrash.RunSpeedForTest(fish) * fish.m_avoidSpeedScale, 1);
    }

    [Fact]
    public void TheFloatGrowsRestlessAndTheLineTautBeforeAStruggle()
    {
        using var world = new World();
        var (ff, fish) = Hooked(world, FishingRules.Default);
        world.Play(0.2f);
        var slack = StruggleTells.LineForTest(ff).sag;
        Assert.Equal(0f, StruggleTells.StateForTest(ff).Value.restless);
        // With the escape one second off, the float is restless and tilted 0.5 s later, and by 0.9
        // s the line is taut and sags less than at rest.
        NextEscape(fish) = Time.time + 1f;
        world.Play(0.5f);
        var state = StruggleTells.StateForTest(ff).Value;
        Assert.True(state.restless > 0f);
        Assert.True(state.tilt > 0f);
        world.Play(0.4f);
        Assert.True(StruggleTells.StateForTest(ff).Value.taut);
        Assert.True(StruggleTells.LineForTest(ff).sag < slack);

        PlayRules.ForTest = PlayRules.ForTest.With(struggleWarning: false);
        world.Play(0.1f);
        Assert.Null(StruggleTells.StateForTest(ff));
    }

    [Fact]
    public void AHeaveLiftsARestingFishAndStrainsAStrugglingOne()
    {
        using var world = new World();
        var (ff, fish) = Hooked(world, FishingRules.Default);
        var lifted = Heaves.LiftedForTest;
        var from = fish.transform.position;
        var stamina = world.Player.GetStamina();
        // One heave on a resting fish counts a lift, costs 20 stamina and moves the fish 3 units
        // closer to the player.
        Heave(world);
        world.Play(0.4f);
        Assert.Equal(lifted + 1, Heaves.LiftedForTest);
        Assert.Equal(20f, stamina - world.Player.GetStamina(), 0);
        Assert.Equal(3f, Vector3.Distance(from, fish.transform.position), 0);
        Assert.True(Vector3.Distance(fish.transform.position, world.Player.transform.position) < Vector3.Distance(from, world.Player.transform.position));
        Assert.True(Heaves.HeaveSlackOut(fish));

        var refused = Heaves.RefusedForTest;
        Heave(world);
        Assert.Equal(refused + 1, Heaves.RefusedForTest);

        // On a struggling fish, a press adds exactly Heave.StruggleStrain to the line's strain.
        Struggle(world, fish);
        var strain = Lines.StrainOf(ff);
        Heave(world);
        Assert.Equal(strain + global::Rodnarok.Heave.StruggleStrain, Lines.StrainOf(ff), 2);
    }
}

public class FightRuleTests
{
    [Fact]
    public void TensionBuildsWhileHeldEasesOtherwiseAndScalesWithTheFishsSpeed()
    {
        var rules = FishingRules.Default;
        // From 0.25, a 0.25 step with both flags true gives 0.5; with the third flag false over
        // 0.5 it reaches 0; a NaN start or tension off gives 0; a zero snapSeconds jumps straight
        // to 1.
        Assert.Equal(0.5f, Tension.Step(0.25f, true, true, 0.25f, 3f, rules), 3);
        Assert.Equal(0f, Tension.Step(0.25f, true, false, 0.5f, 3f, rules));
        Assert.Equal(0f, Tension.Step(float.NaN, true, true, 0.5f, 3f, rules));
        Assert.Equal(0f, Tension.Step(0.5f, true, true, 0.5f, 3f, rules.With(tension: false)));
        Assert.Equal(1f, Tension.Step(0f, true, true, 0.1f, 3f, rules.With(snapSeconds: 0f)));
        Assert.Equal(0.5f, Tension.SnapSeconds(48f, rules), 3);
        Assert.Equal(1f, Tension.Pull(48f, rules.With(pullBySpeed: false)));
        Assert.Equal(1f, Tension.Pull(float.PositiveInfinity, rules));
        Assert.Equal(0.5f, Tension.Running(0.75f, 3f, rules), 3);
        Assert.Equal(0f, Tension.LineOut(0f, true, true, 1f, 3f, rules));
        Assert.True(Tension.Snaps(1f));
    }

    [Fact]
    public void APressHeavesOnlyAHookedFishAndStrainsOnlyWithTension()
    {
        // OnPress takes six flags and an optional seventh; the Refused and NoStamina cases differ
        // only in that seventh flag, which is true for Refused.
        Assert.Equal(global::Rodnarok.Heave.Pressed.Nothing, global::Rodnarok.Heave.OnPress(true, true, false, true, true, true));
        Assert.Equal(global::Rodnarok.Heave.Pressed.Strains, global::Rodnarok.Heave.OnPress(true, true, true, false, true, false, true));
        Assert.Equal(global::Rodnarok.Heave.Pressed.Nothing, global::Rodnarok.Heave.OnPress(true, true, true, false, false, true));
        Assert.Equal(global::Rodnarok.Heave.Pressed.Refused, global::Rodnarok.Heave.OnPress(true, true, false, false, true, false, true));
        Assert.Equal(global::Rodnarok.Heave.Pressed.NoStamina, global::Rodnarok.Heave.OnPress(true, true, false, false, true, false));
        Assert.False(global::Rodnarok.Heave.StaminaEnough(5.1f, 5f));
        Assert.True(global::Rodnarok.Heave.StaminaEnough(0f, 0f));
        Assert.Equal(13.4f, global::Rodnarok.Heave.Cost(20f, 1f), 3);
        // ShortenRest never goes below its second argument: both 11 and 10.1 give 10.3, while 15
        // gives 13.
        Assert.Equal(10.3f, global::Rodnarok.Heave.ShortenRest(11f, 10.3f), 3);
        Assert.Equal(10.3f, global::Rodnarok.Heave.ShortenRest(10.1f, 10.3f), 3);
        Assert.Equal(13f, global::Rodnarok.Heave.ShortenRest(15f, 10.3f), 3);
        Assert.Equal(0.65f, global::Rodnarok.Heave.Jolt(0.3f, 1.3f), 3);
        Assert.Equal(0f, global::Rodnarok.Heave.WindExtra(0.3f, 2f, 1f));
        Assert.Equal(0f, global::Rodnarok.Heave.Shake(0.25f));
        Assert.Equal(1f, global::Rodnarok.Heave.Wound(0.3f));
    }

    [Fact]
    public void AHeldFishCostsTheStallRateAndAReeledOneItsRestShareByQualityAndSkill()
    {
        var rules = FishingRules.Default.With(stallStaminaPerSecond: 3f, reelStaminaShare: 0.5f);
        // Held in a struggle, the fish takes no line and costs 1.2 stamina; at rest with a full
        // reel share, it takes 4 line and costs 6.
        var struggling = Fight.Hold(true, 2f, 1f, new FishPull(5f, 9f, 2), rules);
        Assert.Equal(0f, struggling.Line);
        Assert.Equal(1.2f, struggling.Stamina, 3);
        var resting = Fight.Hold(false, 1f, 0.5f, new FishPull(5f, 9f, 2), rules.With(reelStaminaShare: 1f));
        Assert.Equal(4f, resting.Line, 3);
        Assert.Equal(6f, resting.Stamina, 3);
        // With stallStaminaPerSecond 3, the struggling figure is 3 at level 0 and 1.5 at level 2.
        Assert.Equal(1.5f, Fight.StaminaFigureWhileStruggling(rules, 2), 3);
        Assert.Equal(3f, Fight.StaminaFigureWhileStruggling(rules, 0), 3);
        Assert.Equal(0.5f, Fight.HookedStaminaPerSecond(rules, 1f), 3);
    }

    [Fact]
    public void TheWarningRisesBeforeAStruggleAndTheLineGoesTautSoonerForASlowFish()
    {
        var rules = FishingRules.Default;
        // Restlessness is 0 with 1.5 to go, 0.75 at 0.75 and 0 for NaN; TautSeconds gives 0.6 for
        // (3, 1) and 0.25 for (48, 3).
        Assert.Equal(0f, StruggleWarning.Restlessness(1.5f));
        Assert.Equal(0.75f, StruggleWarning.Restlessness(0.75f), 3);
        Assert.Equal(0f, StruggleWarning.Restlessness(float.NaN));
        Assert.Equal(0.6f, StruggleWarning.TautSeconds(3f, 1, rules), 3);
        Assert.Equal(0.25f, StruggleWarning.TautSeconds(48f, 3, rules), 3);
        Assert.True(StruggleWarning.Taut(true, float.NaN, 0.6f));
        Assert.False(StruggleWarning.Taut(false, float.NaN, 0.6f));
        Assert.Equal(0.6f, StruggleWarning.Quiver(true, true, 0.5f), 3);
        Assert.Equal(0f, StruggleWarning.Quiver(false, false, 0.5f));
        Assert.Equal(1f / 3f, StruggleWarning.EaseTaut(0f, true, 0.1f), 3);
        Assert.Equal(0.5f, StruggleWarning.Straightness(0.5f), 3);
        Assert.Equal(0f, StruggleWarning.QuiverOffset(1f, 0f, 0.3f), 3);
    }
}
