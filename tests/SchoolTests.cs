/*
 * Plays school fishing end to end in a simulated world. Each test registers a fish kind, fixes the
 * rules through PlayRules.ForTest, casts ten units out and steps time with Play and Until. Private
 * float and fish fields are read through Harmony field references. Ours picks out the fish a
 * school owns, and Told reads the player's last message. Bitten is the common setup for tests that
 * start from a fish already nibbling.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Rodnarok.Tests;

public class SchoolTests
{
    /// <summary>
    /// Internal so other test classes can read the current nibbler too. It stays null until a fish
    /// bites.
    /// </summary>
    internal static readonly AccessTools.FieldRef<FishingFloat, Fish> Nibbler = AccessTools.FieldRefAccess<FishingFloat, Fish>("m_nibbler");
    private static readonly AccessTools.FieldRef<FishingFloat, float> NibbleTime = AccessTools.FieldRefAccess<FishingFloat, float>("m_nibbleTime");
    private static readonly AccessTools.FieldRef<Fish, bool> Fast = AccessTools.FieldRefAccess<Fish, bool>("m_fast");

    /// <summary>
    /// Copied to an array so that destroying fish later does not change the set being asserted
    /// over.
    /// </summary>
    internal static Fish[] Ours() => Fish.Instances.OfType<Fish>().Where(Schools.IsOurs).ToArray();

    /// <summary>
    /// With no messages, LastOrDefault gives the default tuple, whose Text is null.
    /// </summary>
    private static string Told(World world) => world.Player.m_messages.LastOrDefault().Text;

    /// <summary>A cast of plain bait that a school of Perch-like fish comes to quickly; played until one bites.</summary>
    internal static FishingFloat Bitten(World world, FishingRules rules = null, int group = 4)
    {
        world.FishKind("Fish1", groupMin: group, groupMax: group);
        // Without rules, it uses a one-second wait with wary off.
        PlayRules.ForTest = rules ?? FishingRules.Default.With(waitMin: 1f, waitMax: 1f, wary: false);
        var ff = world.Cast(new Vector3(0f, 0f, 10f));
        Assert.True(world.Until(() => Nibbler(ff) != null, 60f), "no bite");
        return ff;
    }

    [Fact]
    public void BaitBringsASchoolOfItsFishAndOneBites()
    {
        using var world = new World();
        world.FishKind("Fish1", groupMin: 3, groupMax: 5);
        PlayRules.ForTest = FishingRules.Default.With(waitMin: 2f, waitMax: 2f);
        var ff = world.Cast(new Vector3(0f, 0f, 10f));
        // One second after the cast, the whole school already exists, all of the bait's fish kind.
        world.Play(1f);
        var school = Ours();
        Assert.InRange(school.Length, 3, 5);
        Assert.All(school, f => Assert.Equal("Fish1", Utils.GetPrefabName(f.gameObject)));
        // The swim takes at least the two-second wait, and each fish starts more than 30 units
        // from the float.
        Assert.True(Schools.SwimSecondsForTest(ff) >= 2f);
        Assert.All(school, f => Assert.True(Vector3.Distance(f.transform.position, ff.transform.position) > 30f));
        Assert.True(world.Until(() => Nibbler(ff) != null, 60f), "no bite");
        Assert.Contains(Nibbler(ff), school);
        Assert.True(Bites.LastBiteDistanceForTest <= Bites.Reach);
        // The bite lands within reach and drags the float below sea level.
        Assert.True(ff.transform.position.y < World.Sea, "the bite pulls the float under");
    }

    [Fact]
    public void AFishDestroyedDuringABiteLeavesTheRestOfTheSchoolBiting()
    {
        // Runs twice: once destroying the chosen biter, once destroying another school fish. A
        // bite must come either way.
        foreach (var biterGoes in new[] { false, true })
        {
            using var world = new World();
            world.FishKind("Fish1", groupMin: 4, groupMax: 4);
            PlayRules.ForTest = FishingRules.Default.With(waitMin: 1f, waitMax: 1f, wary: false);
            var ff = world.Cast(new Vector3(0f, 0f, 10f));
            Assert.True(world.Until(() => Schools.WaitingForTest(ff).Waiting != null, 60f), "no biter picked");
            var biter = Schools.WaitingForTest(ff).Waiting;
            Object.Destroy((biterGoes ? biter : Ours().First(f => f != biter)).gameObject);
            Assert.True(world.Until(() => Nibbler(ff) != null, 60f), "no bite");
            // Only when another fish went must the chosen biter still be the one that bites.
            if (!biterGoes) Assert.Same(biter, Nibbler(ff));
        }
    }

    [Fact]
    public void WithSchoolsOffOneFishComes()
    {
        using var world = new World();
        world.FishKind("Fish1", groupMin: 5, groupMax: 5);
        // Even a fixed group of 5 yields a single fish when schools are off.
        PlayRules.ForTest = FishingRules.Default.With(schools: false);
        world.Cast(new Vector3(0f, 0f, 10f));
        world.Play(1f);
        Assert.Single(Ours());
    }

    [Fact]
    public void AWorldFishInReachIsCalledAndCountsAsHooked()
    {
        using var world = new World();
        var kind = world.FishKind("Fish1");
        PlayRules.ForTest = FishingRules.Default.With(wary: false);
        // A non-school fish 2 units under the sea, 6 beyond the float, is called instead of
        // spawning a school.
        var wild = Object.Instantiate(kind, new Vector3(0f, World.Sea - 2f, 16f), Quaternion.identity).GetComponent<Fish>();
        var ff = world.Cast(new Vector3(0f, 0f, 10f));
        world.Play(1f);
        Assert.Same(wild, Schools.CalledFishForTest(ff));
        Assert.Empty(Ours());
        Assert.True(world.Until(() => Nibbler(ff) != null, 30f), "no bite");
        world.Hold(true);
        Assert.True(world.Until(() => ff.GetCatch() == wild, 1f));
        world.Play(0.1f);
        // Once the called fish is caught, the float is no longer claimed.
        Assert.False(Schools.Claimed(ff));
    }

    [Fact]
    public void ACalledFishThatMissesOrTakesTheBaitGetsItsSpeedBack()
    {
        // Runs with take chance 0, a plain miss, and 1, where the bait is taken. Either way the
        // fish must leave with its original speed.
        foreach (var taken in new[] { 0.0, 1.0 })
        {
            using var world = new World();
            var kind = world.FishKind("Fish1");
            PlayRules.ForTest = FishingRules.Default.With(wary: false, baitTakeChances: new[] { taken });
            var ff = world.Cast(new Vector3(0f, 0f, 10f));
            // Made after the float, so the float's step counts the miss before the fish nibbles again.
            var wild = Object.Instantiate(kind, new Vector3(0f, World.Sea - 2f, 16f), Quaternion.identity).GetComponent<Fish>();
            var speed = wild.m_speed;
            Assert.True(world.Until(() => Nibbler(ff) != null, 30f), "no bite");
            Assert.True(world.Until(() => Schools.LeftFloat(ff), 5f), "the called fish stayed");
            world.Play(0.5f);
            Assert.Equal(speed, wild.m_speed);
        }
    }

    [Fact]
    public void AWorldFishKeepsOffAFloatASchoolIsComingToButBitesInTooLittleWater()
    {
        using var world = new World();
        var kind = world.FishKind("Fish1");
        // The 60 s wait keeps the school on its way for the whole 20 s check, with world-fish
        // calling off. The nearby world fish must not bite meanwhile.
        PlayRules.ForTest = FishingRules.Default.With(waitMin: 60f, waitMax: 60f, callWorldFish: false, wary: false);
        var wild = Object.Instantiate(kind, new Vector3(0f, World.Sea - 2f, 14f), Quaternion.identity).GetComponent<Fish>();
        wild.m_swimRange = 4f;
        var ff = world.Cast(new Vector3(0f, 0f, 10f));
        Assert.False(world.Until(() => Nibbler(ff) != null, 20f), "a world fish took a claimed float");

        Object.Destroy(ff.gameObject);
        // Ground half a unit below the sea is too little water for a school. The world fish is
        // then left to bite.
        world.Zones.GroundHeight = _ => World.Sea - 0.5f;
        var shallow = world.Cast(new Vector3(0f, 0f, 10f));
        Assert.True(world.Until(() => Nibbler(shallow) == wild, 10f), "the world fish kept off");
    }

    [Fact]
    public void ACastTellsOfTooLittleWaterAndHintsWhichFishCome()
    {
        // The config turns on cast hints, which report the fish that can come.
        using var world = new World(config: "[Display]\nCastHints = true\n");
        world.FishKind("Fish1");
        world.Play(0.1f);
        world.Cast(new Vector3(0f, 0f, 10f));
        world.Play(1f);
        Assert.Equal((MessageHud.MessageType.TopLeft, "Here: Fish1."), world.Player.m_messages.Last());

        world.Zones.GroundHeight = _ => World.Sea - 0.5f;
        world.Cast(new Vector3(5f, 0f, 10f));
        world.Play(1f);
        Assert.Contains((MessageHud.MessageType.Center, "Too little water here for a school. Fish of the world's own still bite."), world.Player.m_messages);
        Assert.Contains("Here: none. Needs bigger or deeper water: Fish1.", world.Player.m_messages.Select(m => m.Text));
    }

    [Fact]
    public void TheHookWindowIsStretchedAndASecondNibbleInsideItIsRefused()
    {
        using var world = new World();
        // With a two-second window, a second nibble 0.8 s in is refused. Both the nibbler and the
        // nibble time stay unchanged, and the first biter is the one hooked.
        var ff = Bitten(world, FishingRules.Default.With(waitMin: 1f, waitMax: 1f, wary: false, hookWindow: 2f, baitLost: false));
        var biter = Nibbler(ff);
        var bitAt = NibbleTime(ff);
        world.Play(0.8f);
        var other = Ours().First(f => f != biter);
        ff.Nibble(other, true);
        Assert.Same(biter, Nibbler(ff));
        Assert.Equal(bitAt, NibbleTime(ff));

        world.Hold(true);
        world.Play(0.1f);
        Assert.Same(biter, ff.GetCatch());
    }

    [Fact]
    public void WithBumpsOnTheFloatIsBumpedBeforeTheBite()
    {
        using var world = new World();
        // The bump counter is static across tests, so the check compares it with its value before
        // the cast.
        var before = Bites.BumpsForTest;
        Bitten(world, FishingRules.Default.With(waitMin: 1f, waitMax: 1f, wary: false, bumps: true));
        Assert.True(Bites.BumpsForTest > before);
    }

    [Fact]
    public void AMissedBiteTakesTheBaitByItsChanceAndABareFloatTakesNoBite()
    {
        using var world = new World();
        // A take chance of 1 makes the first miss take the bait. Two seconds of play pass the
        // window, after which the bare float refuses that biter and the school leaves.
        var ff = Bitten(world, FishingRules.Default.With(waitMin: 1f, waitMax: 1f, wary: false, baitTakeChances: new[] { 1.0 }));
        var biter = Nibbler(ff);
        world.Play(2f);
        Assert.True(Bites.BareForTest(ff));
        Assert.True(Bites.BaitUsedForTest(ff));
        Assert.Equal("The fish took the bait", Told(world));
        Assert.True(Bites.Refuses(ff, biter));
        Assert.True(Schools.LeftFloat(ff));
    }

    [Fact]
    public void ASchoolWhoseEveryFishMissedSwimsOff()
    {
        using var world = new World();
        // With chance 0 and a school of 2, each fish misses once. The school then swims off with
        // the bait still on.
        var ff = Bitten(world, FishingRules.Default.With(waitMin: 1f, waitMax: 1f, wary: false, baitTakeChances: new[] { 0.0 }), group: 2);
        Assert.True(world.Until(() => Schools.LeftFloat(ff), 60f), "the school stayed");
        Assert.Equal(2, Bites.MissesForTest(ff));
        Assert.Equal("The fish nibbled at the bait, and the school swam off", Told(world));
        Assert.False(Bites.BareForTest(ff));
    }

    [Fact]
    public void AWarySchoolDartsFromAHeardPlayerAndLeavesAtEnoughFrights()
    {
        using var world = new World();
        world.FishKind("Fish1");
        PlayRules.ForTest = FishingRules.Default.With(waitMin: 1f, waitMax: 1f, frightToLeave: 4);
        var ff = world.Cast(new Vector3(0f, 0f, 10f));
        Assert.True(world.Until(() => Schools.WaitingForTest(ff).Waiting != null || Nibbler(ff) != null, 60f));
        // A noise range of 200 is heard, so the school darts away without any fish switching to
        // fast. Silence brings it back within 5 s, and renewed noise makes it leave within 2 s.
        world.Player.m_noiseRange = 200f;
        world.Play(0.1f);
        Assert.True(Schools.AwayForTest(ff));
        Assert.All(Ours(), f => Assert.False(Fast(f)));
        world.Player.m_noiseRange = 0f;
        Assert.True(world.Until(() => !Schools.AwayForTest(ff), 5f), "the school never came back");
        world.Player.m_noiseRange = 200f;
        Assert.True(world.Until(() => Schools.LeftFloat(ff), 2f));
        Assert.Equal("Your steps scared the school away", Told(world));
    }

    [Fact]
    public void AShortReelMakesAWarySchoolFlinch()
    {
        using var world = new World();
        world.FishKind("Fish1");
        PlayRules.ForTest = FishingRules.Default.With(waitMin: 1f, waitMax: 1f);
        var ff = world.Cast(new Vector3(0f, 0f, 10f));
        Assert.True(world.Until(() => Schools.WaitingForTest(ff).Waiting != null || Nibbler(ff) != null, 60f));
        // Reeling before the bite sends the school away within 1.5 s and counts one fright.
        world.Hold(true);
        Assert.True(world.Until(() => Schools.AwayForTest(ff), 1.5f));
        world.Hold(false);
        Assert.Equal(1, Schools.WaryForTest(ff).Fright);
    }

    [Fact]
    public void AShyCloseSchoolMayGiveUp()
    {
        using var world = new World();
        // A give-up roll of 0 falls below any positive shyness times the chance. A cast only 6
        // units out then makes the school give up.
        Schools.GiveUpRollForTest = 0f;
        try
        {
            world.FishKind("Fish1");
            PlayRules.ForTest = FishingRules.Default.With(waitMin: 1f, waitMax: 1f);
            var ff = world.Cast(new Vector3(0f, 0f, 6f));
            Assert.True(world.Until(() => Schools.LeftFloat(ff), 60f));
            Assert.Equal("The school was too shy to bite so close to you", Told(world));
        }
        finally
        {
            // Reset in finally so the static override cannot leak into other tests.
            Schools.GiveUpRollForTest = null;
        }
    }

    [Fact]
    public void AWorldFishStillHearsTheGamesNoise()
    {
        using var world = new World();
        var kind = world.FishKind("Fish1");
        var wild = Object.Instantiate(kind, new Vector3(0f, World.Sea - 2f, 20f), Quaternion.identity).GetComponent<Fish>();
        world.Player.m_noiseRange = 50f;
        world.Play(0.1f);
        // A world fish 20 units away still turns fast at a noise range of 50.
        Assert.True(Fast(wild));
    }

    [Fact]
    public void PlainBaitBringsABiomeFishWhereItLives()
    {
        using var world = new World();
        world.FishKind("Fish5", bait: "FishingBaitForest", biome: Heightmap.Biome.BlackForest);
        world.Zones.BiomeAt = _ => Heightmap.Biome.BlackForest;
        PlayRules.ForTest = FishingRules.Default.With(waitMin: 1f, waitMax: 1f, wary: false);
        var ff = world.Cast(new Vector3(0f, 0f, 10f));
        Assert.True(world.Until(() => Nibbler(ff) != null, 60f), "no bite");
        Assert.Equal("Fish5", Utils.GetPrefabName(Nibbler(ff).gameObject));

        // Once biome fish on plain bait is off, TestBate on the same biter refuses this float.
        PlayRules.ForTest = PlayRules.ForTest.With(biomeFishOnBait: false);
        var testBate = AccessTools.Method(typeof(Fish), "TestBate");
        Assert.False((bool)testBate.Invoke(Nibbler(ff), new object[] { ff }));
    }

    [Fact]
    public void ASchoolFishGetsItsStarsFromItsSpawnLevels()
    {
        using var world = new World();
        world.FishKind("Fish1", maxLevel: 3).GetComponent<Fish>();
        // A level-up chance of 100 makes every roll climb to the kind's most stars, 3. Each school
        // fish's quality must match.
        world.Zones.m_zoneCtrlPrefab.GetComponent<SpawnSystem>().m_spawnLists[0].m_spawners[0].m_levelUpChance = 100f;
        world.Cast(new Vector3(0f, 0f, 10f));
        world.Play(1f);
        Assert.All(Ours(), f => Assert.Equal(3, f.GetComponent<ItemDrop>().m_itemData.m_quality));
    }

    [Fact]
    public void HookingOneFishScattersTheRest()
    {
        using var world = new World();
        var ff = Bitten(world);
        var biter = Nibbler(ff);
        world.Hold(true);
        Assert.True(world.Until(() => ff.GetCatch() != null, 1f));
        world.Play(0.1f);
        // After the hook, every other school fish has just fled, the biter has not, and the
        // approach ring hides.
        Assert.All(Ours().Where(f => f != biter), f => Assert.True(Schools.FledJustNow(f, out _, out _)));
        Assert.False(Schools.FledJustNow(biter, out _, out _));
        Assert.Equal(RingLook.Hidden, Schools.ApproachRing(ff).Look);
    }

    [Fact]
    public void AShotCannotTakeASchoolFishAndSpooksItsSchool()
    {
        using var world = new World();
        var ff = Bitten(world);
        var fish = Ours().First();
        var collider = fish.gameObject.AddComponent<Collider>();
        var shot = Object.Instantiate(world.Prefab("Arrow"), fish.transform.position + Vector3.up * 3f, Quaternion.identity).AddComponent<Projectile>();
        AccessTools.Method(typeof(Projectile), "OnHit").Invoke(shot, new object[] { collider, fish.transform.position, false, Vector3.up });
        world.Play(0.1f);
        Assert.Null(shot.Took);
        // Unity's overloaded != treats a destroyed object as null, so this shows the shot left the
        // fish alive.
        Assert.True(fish != null);
        Assert.True(Schools.LeftFloat(ff));
        Assert.Equal("The shot scared the school away", Told(world));

        // A fish outside any school is still taken by the same kind of shot.
        var wild = Object.Instantiate(world.Prefab("Fish2"), new Vector3(30f, World.Sea - 2f, 0f), Quaternion.identity);
        wild.AddComponent<Fish>();
        shot = Object.Instantiate(world.Prefab("Arrow"), Vector3.zero, Quaternion.identity).AddComponent<Projectile>();
        AccessTools.Method(typeof(Projectile), "OnHit").Invoke(shot, new object[] { wild.AddComponent<Collider>(), Vector3.zero, false, Vector3.up });
        Assert.Same(wild, shot.Took);
    }
}
