/*
 * Tests the signs shown on the water as a school of fish approaches a cast float. It covers which
 * sign each fish kind makes, how nearness paces the signs, and how light, fog, wind and depth
 * change their look. The World tests cast a float, advance game time until a condition holds, and
 * read ArrivalSigns' per-float state, which is keyed by the float's network id and cleared by
 * Forget. The rule tests call the sign helpers directly with fixed numbers.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Rodnarok.Tests;

public class SignTests
{
    /// <summary>
    /// Sign state is keyed by the float's ZDO id, read through its network view.
    /// </summary>
    private static ZDOID Id(FishingFloat ff) => ff.GetComponent<ZNetView>().GetZDO().m_uid;

    /// <summary>
    /// A fixed 3-second wait with wary fish off means a school always comes, with known timing. A
    /// tilted sun light and a camera on the player are in place before the cast.
    /// </summary>
    private static FishingFloat Coming(World world, string kind)
    {
        world.FishKind(kind);
        world.Env.m_dirLight = new GameObject("Sun").AddComponent<Light>();
        world.Env.m_dirLight.transform.rotation = Quaternion.Euler(50f, 0f, 0f);
        world.Player.gameObject.AddComponent<Camera>();
        PlayRules.ForTest = FishingRules.Default.With(waitMin: 3f, waitMax: 3f, wary: false);
        return world.Cast(new Vector3(0f, 0f, 10f));
    }

    [Fact]
    public void SignsShowNearAComingSchoolAndEndWithItsApproach()
    {
        using var world = new World();
        var ff = Coming(world, "Fish1");
        // The counts of parts made and of darts are taken first, so later checks look only for
        // growth.
        var parts = ArrivalSigns.PartsMadeForTest();
        Assert.True(world.Until(() => ArrivalSigns.ForTest(Id(ff)).Shown > 1, 10f), "no sign");
        var (kind, _, nearness) = ArrivalSigns.ForTest(Id(ff));
        Assert.Equal(ArrivalSignKind.Rings, kind);
        Assert.InRange(nearness, 0f, 1f);
        Assert.True(ArrivalSigns.PartsMadeForTest() > parts);
        // The float starts to tremble before the bite comes.
        Assert.True(world.Until(() => ArrivalSigns.TrembleForTest(Id(ff)).Tilt > 0f, 60f), "no tremble");

        Assert.True(world.Until(() => SchoolTests.Nibbler(ff) != null, 30f), "no bite");
        var darts = ArrivalSigns.DartsForTest();
        // Holding the attack input hooks the nibbling fish. Once a catch exists, that float's
        // signs end and the scattered school darts away.
        world.Hold(true);
        Assert.True(world.Until(() => ff.GetCatch() != null, 1f));
        world.Hold(false);
        world.Play(0.1f);
        Assert.Equal(0, ArrivalSigns.ForTest(Id(ff)).Shown);
        Assert.True(ArrivalSigns.DartsForTest() > darts, "the scattered school darts");
    }

    [Fact]
    public void ATrollfishRaisesAHumpAndTheSignsGoWithTheWorld()
    {
        using var world = new World();
        var ff = Coming(world, "Fish5");
        Assert.True(world.Until(() => ArrivalSigns.HumpForTest(Id(ff)).Height > 0f, 10f), "no hump");
        Assert.Equal(ArrivalSignKind.Bulge, ArrivalSigns.ForTest(Id(ff)).Kind);
        // Forget drops all sign state, so the same float then reports nothing shown.
        ArrivalSigns.Forget();
        Assert.Equal(0, ArrivalSigns.ForTest(Id(ff)).Shown);
    }

    [Fact]
    public void ContrastLightFogAndRoughWaterChangeHowSignsShow()
    {
        // The config sets SignContrast to 2. With the sun straight overhead, linear fog and full
        // wind, the measured contrast pair is (2, 1.5), the light height is 1, and a crest is
        // redder than a trough.
        using var world = new World(config: "[Fishing]\nSignContrast = 2\n");
        world.Env.m_dirLight = new GameObject("Sun").AddComponent<Light>();
        world.Env.m_dirLight.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
        RenderSettings.fog = true;
        RenderSettings.fogMode = FogMode.Linear;
        try
        {
            // Full wind gives roughness 1 and clarity 0.4 at the sea surface over the origin,
            // where the depth reads 1.
            world.Env.WindIntensity = 1f;
            world.Play(0.1f);
            Assert.Equal((2f, 1.5f), ArrivalSigns.ContrastForTest());
            var light = ArrivalSigns.LightForTest();
            Assert.Equal(SignFog.Linear, light.Mode);
            Assert.Equal(1f, light.Height, 3);
            Assert.True(light.Crest.r > light.Trough.r);
            var rough = ArrivalSigns.WaterForTest(new Vector3(0f, World.Sea, 0f));
            Assert.Equal(1f, rough.Roughness, 3);
            Assert.Equal(0.4f, rough.Clarity, 3);
            Assert.Equal(1f, rough.Depth, 3);

            // With no wind, clarity returns to 1. A point 100 units out along x reads a depth of
            // -1.
            world.Env.WindIntensity = 0f;
            world.Play(0.1f);
            Assert.Equal(1f, ArrivalSigns.WaterForTest(new Vector3(0f, World.Sea, 0f)).Clarity);
            Assert.Equal(-1f, ArrivalSigns.WaterForTest(new Vector3(100f, World.Sea, 0f)).Depth);
        }
        finally
        {
            // RenderSettings.fog is global Unity state, so it is turned off even when an assertion
            // fails.
            RenderSettings.fog = false;
        }
    }
}

public class SignRuleTests
{
    [Fact]
    public void EachKindHasItsSignAndNearnessPacesIt()
    {
        // Fish4_cave makes a zigzag sign, while an unknown or null kind falls back to rings.
        Assert.Equal(ArrivalSignKind.Zigzag, ArrivalSign.Of("Fish4_cave"));
        Assert.Equal(ArrivalSignKind.Rings, ArrivalSign.Of("Unknown"));
        Assert.Equal(ArrivalSignKind.Rings, ArrivalSign.Of(null));
        Assert.Equal(0.5f, ArrivalSign.Nearness(17f), 3);
        // Every shortens as its argument grows, from 1.9 at 0 to 0.6 at 2. A swirl is not shown at
        // 0.79, and a fin leaps.
        Assert.Equal(1.9f, ArrivalSign.Every(0f), 3);
        Assert.Equal(0.6f, ArrivalSign.Every(2f), 3);
        Assert.False(ArrivalSign.Shows(ArrivalSignKind.Swirl, 0.79f));
        Assert.True(ArrivalSign.Leaps(ArrivalSignKind.Fin));
        Assert.Equal(1f, ArrivalSign.DawnDusk(0.25f), 3);
        Assert.Equal(0f, ArrivalSign.Darkness(0.5f));
        Assert.Equal(0.707f, ArrivalSign.Darkness(0.125f), 3);
    }

    [Fact]
    public void TheLightFloorsTheCrestKeepsItsHueAndFogTakesByItsMode()
    {
        // With a light factor of -0.5 the crest is floored at MinLight luminance. A lit crest
        // keeps its hue: starting from (1, 0.5, 0.5), G over R stays 0.5.
        var dark = SignLight.Crest(new Shade(1f, 1f, 1f), 1f, -0.5f, new Shade(0f, 0f, 0f));
        Assert.Equal(SignLight.MinLight, dark.Luminance, 3);
        var lit = SignLight.Crest(new Shade(1f, 0.5f, 0.5f), 1f, 1f, new Shade(0f, 0f, 0f));
        Assert.Equal(0.5f, lit.G / lit.R, 3);
        Assert.Equal(0f, SignLight.FogShare(SignFog.Linear, 0f, 10f, 10f, 50f));
        // Density 0.02 times distance 50 is 1, so both exponential modes give 1 minus e to the
        // minus 1, about 0.632. With no fog the share is 0.
        Assert.Equal(0.632f, SignLight.FogShare(SignFog.Exponential, 0.02f, 0f, 0f, 50f), 3);
        Assert.Equal(0.632f, SignLight.FogShare(SignFog.ExponentialSquared, 0.02f, 0f, 0f, 50f), 3);
        Assert.Equal(0f, SignLight.FogShare(SignFog.None, 1f, 0f, 1f, 50f));
        Assert.Equal(0.5f, SignLight.Shown(1f, 0.2f), 3);
        Assert.Equal(1.5f, SignLight.LineWidth(3f), 3);
    }

    [Fact]
    public void RoughWaterFadesAndBreaksSignsWhileCalmWaterKeepsThemWhole()
    {
        // Roughness is 0 when either argument is 0, and also for a NaN argument. Halves multiply:
        // 0.5 with 0.5 gives 0.25.
        Assert.Equal(0f, WaterMood.Roughness(1f, 0f));
        Assert.Equal(0f, WaterMood.Roughness(float.NaN, 1f));
        Assert.Equal(0.25f, WaterMood.Roughness(0.5f, 0.5f), 3);
        Assert.Equal(1f, WaterMood.Clarity(0f));
        Assert.Equal(0.4f, WaterMood.Clarity(2f), 3);
        Assert.Equal(0f, WaterMood.Drift(1f, -1f));
        Assert.True(WaterMood.FollowsWaves(30f));
        Assert.False(WaterMood.FollowsWaves(30.1f));
        // Broken is 1 on still water, repeats with period 1 in its second argument, and gives the
        // same result for the same input. On rough water, at least one of eight evenly spaced
        // points drops below 0.2.
        Assert.Equal(1f, WaterMood.Broken(0f, 0.3f, 0.7f));
        Assert.Equal(WaterMood.Broken(1f, 0f, 0.3f), WaterMood.Broken(1f, 1f, 0.3f), 4);
        Assert.Equal(WaterMood.Broken(0.8f, 0.4f, 0.3f), WaterMood.Broken(0.8f, 0.4f, 0.3f));
        Assert.True(Enumerable.Range(0, 8).Any(i => WaterMood.Broken(1f, i / 8f, 0.1f) < 0.2f));
        var heights = new[] { 0f, 1f, 2f, 3f };
        // AroundLoop interpolates a closed ring of four samples. At 0.375 it lies halfway from 1
        // to 2; at 0.875 it lies halfway from the last sample 3 back to the first, 0. At 1 it
        // wraps to the first sample, and an empty ring gives 0.
        Assert.Equal(1.5f, WaterMood.AroundLoop(heights, 0.375f), 3);
        Assert.Equal(1.5f, WaterMood.AroundLoop(heights, 0.875f), 3);
        Assert.Equal(0f, WaterMood.AroundLoop(heights, 1f), 3);
        Assert.Equal(0f, WaterMood.AroundLoop(new float[0], 0.5f));
    }

    [Fact]
    public void ThePathCentresOnTheSchoolAndTheDepthBroadensTheSign()
    {
        // Centre averages the spots, so (0,0,0) and (2,0,4) give (1,0,2). A depth of 2.5 gives
        // size 1.3 and boldness 0.775, and a NaN depth gives size 1.
        Assert.Equal(new Spot(1f, 0f, 2f), SignPath.Centre(new[] { new Spot(0f, 0f, 0f), new Spot(2f, 0f, 4f) }));
        Assert.Equal(0.5f, SignPath.Moving(0.6f), 3);
        Assert.Equal(1.3f, SignDepth.Size(2.5f), 3);
        Assert.Equal(0.775f, SignDepth.Boldness(2.5f), 3);
        Assert.Equal(1f, SignDepth.Size(float.NaN));
    }

    [Fact]
    public void TheHumpRisesAndFallsEachCycleAndTheFloatTremblesAcrossTheFish()
    {
        // The hump peaks at High a quarter of the way into the cycle and repeats every whole
        // cycle, so -0.9 gives the same height as 0.1.
        Assert.Equal(TrollHump.High, TrollHump.Height(0.25f, 1f), 3);
        Assert.Equal(TrollHump.Height(0.1f, 1f), TrollHump.Height(-0.9f, 1f), 3);
        Assert.Equal(0.105f, TrollHump.Height(0.25f, 0f), 3);
        Assert.Equal(0f, TrollHump.Spray(0.5f));
        // Arch is not symmetric: -0.6 gives 0.64 and 0.6 gives 0.8, while 1 gives 0.
        Assert.Equal(0.64f, TrollHump.Arch(-0.6f, 1f), 3);
        Assert.Equal(0.8f, TrollHump.Arch(0.6f, 1f), 3);
        Assert.Equal(0f, TrollHump.Arch(1f, 1f));
        Assert.Equal(0.5f, FloatTremble.Closeness(1.05f), 3);
        Assert.Equal(0f, FloatTremble.Degrees(0f, 0.3f));
        Assert.Equal(3f, FloatTremble.Degrees(0.0001f, 0.2f), 1);
        // A zero direction falls back to the axis (1, 0).
        Assert.Equal((1f, 0f), FloatTremble.Axis(0f, 0f));
        Assert.Equal(1.875f, ScatterBurst.Run(0.5f), 3);
        Assert.False(ScatterBurst.Fresh(-0.1f));
        Assert.Equal(1.45f, SignStars.Size(1, true, 9), 3);
    }
}
