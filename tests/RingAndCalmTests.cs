/*
 * Plays a simulated world to check the crosshair ring through a bite and a fight, and the
 * serpent-trophy calm from tap to removal. Pure rule checks follow that need no world. The world
 * tests give the Hud a bow crosshair and fix the rules through PlayRules.ForTest. They step time
 * with Play and Until and read the ring only through CrosshairRing's test hooks. The calm test
 * reads the water volume's private depth array through a Harmony field reference after each tap.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Rodnarok.Tests;

public class RingAndCalmTests
{
    /// <summary>
    /// Adds a Hud whose bow crosshair is a fresh Image. The Image is parented to the Hud, without
    /// keeping world position, and sits 10 units up.
    /// </summary>
    private static Image Bow(World world)
    {
        var hud = new GameObject("Hud").AddComponent<Hud>();
        var bow = new GameObject("BowCrosshair", typeof(RectTransform)).AddComponent<Image>();
        bow.transform.SetParent(hud.transform, false);
        ((RectTransform)bow.transform).anchoredPosition = new Vector2(0f, 10f);
        hud.m_crosshairBow = bow;
        return bow;
    }

    /// <summary>
    /// A missing image counts as hidden, as does an image whose own GameObject is inactive.
    /// </summary>
    private static bool Shown() => CrosshairRing.ImageForTest != null && CrosshairRing.ImageForTest.gameObject.activeSelf;

    [Fact]
    public void TheRingClosesOverTheHookWindowAndShowsTheFight()
    {
        using var world = new World();
        Bow(world);
        world.Play(0.1f);
        Assert.False(Shown());
        world.FishKind("Fish1");
        // A fixed one-second wait and a two-second hook window make the fill checks below depend
        // only on elapsed play time.
        PlayRules.ForTest = FishingRules.Default.With(waitMin: 1f, waitMax: 1f, wary: false, hookWindow: 2f);
        var ff = world.Cast(new Vector3(0f, 0f, 10f));
        // The ring must already show while the school approaches, before any fish nibbles. At that
        // moment its scale is 0.4.
        Assert.True(world.Until(() => Shown() && SchoolTests.Nibbler(ff) == null, 30f), "no approach ring");
        Assert.Equal(0.4f, CrosshairRing.ImageForTest.transform.localScale.x, 3);
        Assert.True(world.Until(() => SchoolTests.Nibbler(ff) != null, 30f), "no bite");
        world.Play(0.1f);
        // Fill follows the share of the hook window still left. At 0.1 s into the 2 s window it is
        // about 0.95, so above 0.9, and it shrinks over the next second.
        var early = CrosshairRing.ImageForTest.fillAmount;
        world.Play(1f);
        Assert.True(CrosshairRing.ImageForTest.fillAmount < early);
        Assert.True(early > 0.9f);

        world.Hold(true);
        Assert.True(world.Until(() => ff.GetCatch() != null, 1f));
        var fish = ff.GetCatch();
        // Setting the next escape to now makes the hooked fish escape at once, so the ring takes
        // the red struggle look and its fill tracks the line's strain.
        FightTests.NextEscape(fish) = Time.time;
        world.Play(0.5f);
        var ring = CrosshairRing.ImageForTest;
        Assert.Equal(new Color(1f, 0.25f, 0.22f, 1f).g, ring.color.g, 3);
        Assert.Equal(Lines.StrainOf(ff), ring.fillAmount, 2);
        Assert.True(CrosshairRing.TrackForTest.gameObject.activeSelf);

        world.Hold(false);
        // Pushing the next escape 100 s away lets the current escape end. The ring then turns to
        // the yellow look.
        FightTests.NextEscape(fish) = Time.time + 100f;
        Assert.True(world.Until(() => !fish.IsEscaping(), 4f));
        world.Play(0.1f);
        Assert.Equal(RingDraw.YellowG, ring.color.g, 3);

        // Two heaves 0.4 s apart must leave the ring shaking and its wound value below 1.
        FightTests.Heave(world);
        world.Play(0.4f);
        FightTests.Heave(world);
        world.Play(0.06f);
        Assert.NotEqual(0f, CrosshairRing.ShakeForTest);
        Assert.True(CrosshairRing.WoundForTest < 1f);

        world.Player.m_stamina = 100f;
        // Once the float is destroyed, the ring must hide within 0.1 s.
        Object.Destroy(ff.gameObject);
        world.Play(0.1f);
        Assert.False(Shown());
    }

    [Fact]
    public void ASerpentTrophyCalmsTheWatersAroundItsStandAtATap()
    {
        using var world = new World();
        // The tile's four corner depths, read straight from the private array.
        var depth = AccessTools.FieldRefAccess<WaterVolume, float[]>("m_normalizedDepth");
        var go = new GameObject("ItemStand");
        go.transform.position = new Vector3(10f, World.Sea + 1f, 0f);
        go.AddComponent<ZNetView>();
        var stand = go.AddComponent<ItemStand>();
        stand.SetItem("TrophySerpent");
        world.Play(0.1f);

        Assert.Contains("Calm the waters", stand.GetHoverText());
        Assert.True(stand.Interact(world.Player, false, false));
        Assert.True(CalmStands.SwitchedOnForTest(stand));
        Assert.Contains((MessageHud.MessageType.Center, "The waters calm"), world.Player.m_messages);
        Assert.Contains("Calming the waters", stand.GetHoverText());
        world.Play(0.6f);
        // Corners 1 and 2, on the stand's side, drop to 0.1 and the other two stay at 1.
        Assert.Equal(new[] { 1f, 0.1f, 0.1f, 1f }, depth(world.Tile));

        stand.Interact(world.Player, false, false);
        world.Play(0.6f);
        Assert.Equal(new[] { 1f, 1f, 1f, 1f }, depth(world.Tile));

        stand.Interact(world.Player, false, false);
        world.Play(0.6f);
        Assert.Equal(0.1f, depth(world.Tile)[1]);
        // Removing the trophy through the stand's RPC must switch the calm off and restore the
        // depth.
        AccessTools.Method(typeof(ItemStand), "RPC_DestroyAttachment").Invoke(stand, new object[] { 0L });
        world.Play(0.6f);
        Assert.False(CalmStands.SwitchedOnForTest(stand));
        Assert.Equal(1f, depth(world.Tile)[1]);

        // A deer trophy does not calm. The tap is still handled, leaves the stand without an
        // attachment and switches nothing on.
        stand.SetItem("TrophyDeer");
        Assert.True(stand.Interact(world.Player, false, false));
        Assert.False(stand.HaveAttachment());
        Assert.False(CalmStands.SwitchedOnForTest(stand));
    }
}

public class RingAndCalmRuleTests
{
    [Fact]
    public void EachMomentDrawsItsOwnRing()
    {
        Assert.False(RingDraw.For(Ring.Hidden).Shown);
        Assert.Equal(RingLook.Hidden, Ring.ForBite(1.6f, 1.5f).Look);
        Assert.Equal(0.5f, Ring.ForBite(0.75f, 1.5f).Open, 3);
        Assert.Equal(0f, Ring.ForBite(0f, 0f).Open);
        // A bite 0.75 s into a 1.5 s window leaves the ring half open, so its fill is 0.5. Past
        // the window it hides, and a zero window gives 0 rather than dividing by zero.
        var closing = RingDraw.For(Ring.ForBite(0.75f, 1.5f));
        Assert.Equal(0.5f, closing.Fill, 3);
        var struggle = RingDraw.For(Ring.ForFight(true, 0.3f, 1f));
        Assert.Equal(0.3f, struggle.Fill, 3);
        Assert.Equal(0.25f, struggle.G, 3);
        Assert.Equal(1f, RingDraw.For(Ring.ForFight(true)).Fill);
        // At rest, fill 0.7 is drawn as a counter arc whose under-fill is the remaining 0.3.
        var rest = RingDraw.For(Ring.ForFight(false, 0.7f));
        Assert.True(rest.ArcCounter);
        Assert.Equal(0.3f, rest.UnderFill, 3);
        Assert.Equal(0.15f, RingDraw.For(Ring.ForWaiting(5f)).A, 3);
        Assert.Equal(1f, ApproachRing.Strength(0.2f));
    }

    [Fact]
    public void OnlyATapOnAServingStandSwitchesAndTheCalmReachesTileCorners()
    {
        Assert.True(CalmStand.TapSwitches(false, false, CalmStand.Trophy, true));
        Assert.False(CalmStand.TapSwitches(true, false, CalmStand.Trophy, true));
        Assert.False(CalmStand.TapSwitches(false, false, CalmStand.Trophy, false));
        Assert.False(CalmStand.Calms("TrophyDeer", true));
        Assert.Equal(new[] { "<b>$KEY_Use</b> Calm the waters" }, CalmStand.HoverLines(false, true));
        // Tile corners lie 32 units from the centre on each axis. The first corner is at (-32, 0,
        // 32).
        Assert.Equal(new Spot(-32f, 0f, 32f), CalmWater.Corners(new Spot(0f, 0f, 0f))[0]);
        var calmed = CalmWater.Calmed(new[] { 10f, 10f, 10f, 10f, 7f }, new Spot(0f, 0f, 0f), new[] { new Spot(32f, 0f, 0f) }, 32f, 2f);
        Assert.Equal(new[] { 10f, 10f, 10f, 10f, 7f }, calmed);
        // The stand at x 32 reaches the two corners 32 away, and a factor of 0.1 takes them from
        // 10 to 1. The far corners keep 10. Five heights with a factor of 2 come back unchanged,
        // as does a single height with no stands.
        calmed = CalmWater.Calmed(new[] { 10f, 10f, 10f, 10f }, new Spot(0f, 0f, 0f), new[] { new Spot(32f, 0f, 0f) }, 32f, 0.1f);
        Assert.Equal(new[] { 10f, 1f, 1f, 10f }, calmed);
        Assert.Equal(new[] { 10f }, CalmWater.Calmed(new[] { 10f }, new Spot(0f, 0f, 0f), null, 100f, 0f));
    }
}
