/*
 * Tests the wisp light steered around a cast float, and the rod poses of an angler seated in a
 * chair. The wisp tests give the player a wisplight status effect, cast, then follow the task
 * FloatWisps assigns as the bite, the catch and the float's removal pass. The seat tests dress the
 * player in a small humanoid rig and check blocking, drawing, casting and the upper-body pose
 * while attached. The rule tests drive the helpers for wisp task, brightness and motion, chair
 * aim, pose choice, blending and clip frames with fixed numbers.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Rodnarok.Tests;

public class WispAndSeatTests
{
    /// <summary>
    /// Builds a demister ball with a force-field child named Field and a flickering Glow light,
    /// then adds the status effect to the player. It plays long enough for exactly one demister to
    /// exist and returns that demister.
    /// </summary>
    private static (SE_Demister, Demister) Wisplight(World world)
    {
        var ball = world.Prefab("demister_ball");
        ball.AddComponent<ZNetView>();
        new GameObject("Field").transform.SetParent(ball.transform);
        ball.transform.Find("Field").gameObject.AddComponent<ParticleSystemForceField>();
        var glow = new GameObject("Glow");
        glow.transform.SetParent(ball.transform);
        glow.AddComponent<Light>().intensity = 2f;
        glow.AddComponent<LightFlicker>();
        ball.AddComponent<Demister>();
        var wisplight = new SE_Demister { m_ballPrefab = ball };
        world.Player.GetSEMan().AddStatusEffect(wisplight, world.Player);
        world.Play(0.2f);
        return (wisplight, Demister.GetDemisters().Single());
    }

    [Fact]
    public void TheWispSearchesRoundTheFloatFlaresAtTheBiteFollowsTheFightAndComesHome()
    {
        using var world = new World();
        var (_, wisps) = Wisplight(world);
        world.FishKind("Fish1");
        // A fixed one-second wait with wary fish off brings the bite quickly.
        PlayRules.ForTest = FishingRules.Default.With(waitMin: 1f, waitMax: 1f, wary: false);
        var ff = world.Cast(new Vector3(0f, 0f, 10f));
        world.Play(0.2f);
        Assert.Equal(WispTask.Search, FloatWisps.TaskForTest);
        Assert.NotNull(FloatWisps.ClearingOverWearerForTest(wisps));
        // While the wisp is out, the force field range is 6 and a clearing exists over the wearer.
        // Once the wisp is home, the clearing is gone and the range is back to 10.
        Assert.Equal(6f, wisps.m_forceField.endRange);

        Assert.True(world.Until(() => SchoolTests.Nibbler(ff) != null, 30f), "no bite");
        world.Play(0.1f);
        Assert.Equal(WispTask.Focus, FloatWisps.TaskForTest);
        // At the bite the wisp focuses on the float and burns brighter than FollowBright.
        Assert.True(FloatWisps.BrightForTest > FloatWisp.FollowBright);

        world.Hold(true);
        Assert.True(world.Until(() => ff.GetCatch() != null, 1f));
        world.Hold(false);
        world.Play(0.1f);
        Assert.Equal(WispTask.Follow, FloatWisps.TaskForTest);

        // Destroying the float sends the wisp back, and it must reach Home within 20 seconds.
        Object.Destroy(ff.gameObject);
        world.Play(0.1f);
        Assert.Equal(WispTask.Return, FloatWisps.TaskForTest);
        Assert.True(world.Until(() => FloatWisps.TaskForTest == WispTask.Home, 20f), "the wisp never came home");
        world.Play(0.1f);
        Assert.Null(FloatWisps.ClearingOverWearerForTest(wisps));
        Assert.Equal(10f, wisps.m_forceField.endRange);
    }

    [Fact]
    public void WithTheWispSettingOffTheGameSteersIt()
    {
        // With FloatWisp off the task stays Home, and the game's own steering keeps the wisp
        // within 5 units of the player.
        using var world = new World(config: "[Display]\nFloatWisp = false\n");
        var (_, wisps) = Wisplight(world);
        world.Cast(new Vector3(0f, 0f, 10f));
        world.Play(1f);
        Assert.Equal(WispTask.Home, FloatWisps.TaskForTest);
        Assert.Null(FloatWisps.ClearingOverWearerForTest(wisps));
        Assert.True(Vector3.Distance(wisps.transform.position, world.Player.transform.position) < 5f);
    }

    private static readonly HumanBodyBones[] Bones =
    {
        HumanBodyBones.Hips, HumanBodyBones.Spine, HumanBodyBones.Chest, HumanBodyBones.Neck, HumanBodyBones.Head,
        HumanBodyBones.LeftShoulder, HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand,
        HumanBodyBones.RightShoulder, HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand,
    };

    private static AnimationClip Clip(string name, float degrees)
    {
        var clip = new AnimationClip { name = name, length = 1f };
        // Only the right upper arm moves in each clip, from the given angle to 10 degrees more, so
        // the clips differ by that one bone.
        clip.Rotations[HumanBodyBones.RightUpperArm] = new[] { Quaternion.Euler(degrees, 0f, 0f), Quaternion.Euler(degrees + 10f, 0f, 0f) };
        return clip;
    }

    /// <summary>A humanoid rig: a chain of named bones, an avatar naming them, the game's fishing clips.</summary>
    private static void Rig(GameObject player)
    {
        var visual = new GameObject("Visual");
        visual.transform.SetParent(player.transform, false);
        var parent = visual.transform;
        var avatar = new Avatar();
        foreach (var bone in Bones)
        {
            var t = new GameObject(bone.ToString()).transform;
            // Each bone is parented to the previous one, except the shoulders, which hang from
            // Chest. That is why Hips, Spine and Chest must come first for the Find path to
            // resolve.
            t.SetParent(bone is HumanBodyBones.LeftShoulder or HumanBodyBones.RightShoulder ? visual.transform.Find("Hips/Spine/Chest") : parent, false);
            t.localPosition = Vector3.up * 0.2f;
            parent = t;
            avatar.Bones[bone] = bone.ToString();
        }
        var animator = visual.AddComponent<Animator>();
        animator.avatar = avatar;
        animator.runtimeAnimatorController = new RuntimeAnimatorController
        {
            animationClips = new[] { Clip("Throw", 40f), Clip("ReelIn", 20f), Clip("Idle_Fishing", 10f) },
            parameters = new[] { new AnimatorControllerParameter { name = "attach_chair", type = AnimatorControllerParameterType.Bool } },
        };
        // The animator starts in the attach_chair state at normalized time 2, with the hips and
        // the right upper arm at rest.
        animator.Current = new AnimatorStateInfo { shortNameHash = Animator.StringToHash("attach_chair"), normalizedTime = 2f, length = 1f };
        animator.Pose[HumanBodyBones.Hips] = Quaternion.identity;
        animator.Pose[HumanBodyBones.RightUpperArm] = Quaternion.identity;
    }

    private static void Controls(Player player, bool attackHold = false, bool block = false) =>
        player.SetControls(Vector3.zero, false, attackHold, false, false, block, block, false, false, false, false);

    [Fact]
    public void ASeatedAnglerBlocksDrawsAndCastsTowardTheAimWithinTheChairsArc()
    {
        using var world = new World(dress: Rig);
        var player = world.Player;
        // The body faces 30 degrees and the look yaw is then turned to 120. The chair holds a
        // throw within 60 degrees of its facing, so the float flies at 90.
        player.transform.rotation = Quaternion.Euler(0f, 30f, 0f);
        player.AttachStart();
        Controls(player, block: true);
        Assert.True(player.IsAttached());
        Assert.True(player.IsBlocking());
        Controls(player);

        player.m_lookYaw = Quaternion.Euler(0f, 120f, 0f);
        Controls(player, attackHold: true);
        world.Play(0.3f);
        Assert.True(player.IsDrawingBow());
        Controls(player);
        world.Play(0.02f);
        var ff = FishingFloat.GetAllInstances().Single();
        Assert.True(player.IsAttached());
        var flight = ff.GetComponent<Rigidbody>().linearVelocity;
        // Atan2 of x over z gives the flight's compass yaw.
        Assert.Equal(90f, Mathf.Atan2(flight.x, flight.z) * Mathf.Rad2Deg, 1);
        world.Play(0.2f);
        Assert.Equal(SeatedPose.Throw, SeatedRodPose.ShowingForTest(player));

        // Any movement input stands the player up from the chair.
        player.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, false, false);
        Assert.False(player.IsAttached());

        // Sitting by emote is not a chair: drawing keeps the emote and turns the body to the full
        // look yaw of 120.
        player.StartEmote("sit");
        Controls(player, attackHold: true);
        world.Play(0.4f);
        Assert.True(player.InEmote());
        Assert.Equal(120f, player.transform.rotation.eulerAngles.y, 1);
    }

    [Fact]
    public void ASeatedAnglersHipsStaySeatedWhileTheUpperBodyShowsTheRodAndStandingGivesItBack()
    {
        using var world = new World(dress: Rig);
        var player = world.Player;
        var animator = player.GetComponentInChildren<Animator>();
        var hips = animator.GetBoneTransform(HumanBodyBones.Hips);
        var arm = animator.GetBoneTransform(HumanBodyBones.RightUpperArm);
        player.AttachStart();
        world.Play(0.1f);
        world.Cast(new Vector3(0f, 0f, 10f));
        // TroubleForTest is passed as the failure message, so a failed wait reports why no Hold
        // pose was shown.
        Assert.True(world.Until(() => SeatedRodPose.ShowingForTest(player) == SeatedPose.Hold, 2f), SeatedRodPose.TroubleForTest);
        world.Play(0.5f);
        Assert.True(Quaternion.Angle(arm.localRotation, Quaternion.identity) > 5f);

        // A state that bends the hips 45 degrees is overridden while seated, keeping the hips at
        // rest. After standing, the game's 45-degree hips show again.
        animator.Current = new AnimatorStateInfo { shortNameHash = Animator.StringToHash("attack"), length = 1f };
        animator.Pose[HumanBodyBones.Hips] = Quaternion.Euler(0f, 0f, 45f);
        world.Play(0.1f);
        Assert.Equal(0f, Quaternion.Angle(hips.localRotation, Quaternion.identity), 1);

        player.AttachStop();
        world.Play(1f);
        Assert.Equal(SeatedPose.None, SeatedRodPose.ShowingForTest(player));
        Assert.False(SeatedBodies.Seated(player));
        Assert.Equal(45f, Quaternion.Angle(hips.localRotation, Quaternion.identity), 1);
    }

    [Fact]
    public void WithSeatedMotionsOffNoPoseIsShown()
    {
        using var world = new World(config: "[Display]\nSeatedMotions = false\n", dress: Rig);
        world.Player.AttachStart();
        world.Cast(new Vector3(0f, 0f, 10f));
        world.Play(1f);
        // The player still counts as seated; only the pose is withheld.
        Assert.True(SeatedBodies.Seated(world.Player));
        Assert.Equal(SeatedPose.None, SeatedRodPose.ShowingForTest(world.Player));
    }
}

public class WispAndSeatRuleTests
{
    [Fact]
    public void TheWispsTaskOffsetAndBrightnessFollowTheFloat()
    {
        // When the first flag is false the task is Home whatever the others say. With it set, the
        // third flag chooses Follow over Focus.
        Assert.Equal(WispTask.Home, FloatWisp.Task(false, true, true));
        Assert.Equal(WispTask.Follow, FloatWisp.Task(true, true, true));
        Assert.Equal(WispTask.Focus, FloatWisp.Task(true, true, false));
        Assert.True(FloatWisp.Guards(true, true, true));
        Assert.False(FloatWisp.Guards(true, true, false));
        Assert.Equal(0.5f, FloatWisp.HandBackWithin(1f, 3f));
        // Focus brightness rises with its second argument and reaches FollowBright when that
        // argument equals the third: 1 of 2 gives 1.75.
        Assert.Equal(1.75f, FloatWisp.Brightness(WispTask.Focus, 1f, 2f), 3);
        Assert.Equal(FloatWisp.FollowBright, FloatWisp.Brightness(WispTask.Focus, 2f, 2f));
        Assert.Equal((0f, 0f, 0f), FloatWisp.Offset(WispTask.Home, 3f));
        Assert.Equal(FloatWisp.FocusHeight, FloatWisp.Offset(WispTask.Focus, 3f).Y);
        Assert.Equal(FloatWisp.SearchRadius, FloatWisp.Pull(WispTask.Return));
    }

    [Fact]
    public void TheWispsMotionIsCappedAndDampedAlikeAtAnyFrameRate()
    {
        // A speed of 10 is capped at 5, then damped to 5 × 0.81 over the 0.04-second step.
        var motion = new WispMotion(0f, 0f, 0f) { VX = 10f };
        motion.Step(0f, 0f, 0f, 1f, 5f, 0.1f, 1f, 0.04f);
        Assert.Equal(5f * 0.81f, motion.VX, 3);
        var still = new WispMotion(0f, 0f, 0f) { VX = 1f };
        // A damping of 1 stops a speed of 1 within one step.
        still.Step(0f, 0f, 0f, 1f, 5f, 1f, 1f, 0.02f);
        Assert.Equal(0f, still.VX);
        var pushed = new WispMotion(0f, 0f, 0f);
        // Velocity is updated before position: 2 × 0.5 gives a speed of 1, then 1 × 0.5 moves X to
        // 0.5.
        pushed.Step(10f, 0f, 0f, 2f, 100f, 0f, 1f, 0.5f);
        Assert.Equal(1f, pushed.VX, 3);
        Assert.Equal(0.5f, pushed.X, 3);
    }

    [Fact]
    public void TheChairHoldsTheAimWithinItsArcTheShortWayRound()
    {
        // With the flag set, the aim is held within 60 degrees of the seat's yaw, taking the short
        // way round. From 10, an aim of 100 is held at 70 and 250 at 310, while 330 is already
        // within reach. Without the flag the aim is only wrapped, so -100 gives 260.
        Assert.Equal(70f, SeatedAim.ThrowYaw(10f, 100f, true), 3);
        Assert.Equal(330f, SeatedAim.ThrowYaw(10f, 330f, true), 3);
        Assert.Equal(310f, SeatedAim.ThrowYaw(10f, 250f, true), 3);
        Assert.Equal(260f, SeatedAim.ThrowYaw(10f, -100f, false), 3);
    }

    [Fact]
    public void ThePoseAndTheBodyFollowTheRodAndTheSeat()
    {
        // With the first flag false no pose is shown. All flags true give Draw, and with the
        // middle two false the last two choose Reel or None.
        Assert.Equal(SeatedPose.None, SeatedPoses.For(false, true, true, true, true));
        Assert.Equal(SeatedPose.Draw, SeatedPoses.For(true, true, true, true, true));
        Assert.Equal(SeatedPose.Reel, SeatedPoses.For(true, false, false, true, true));
        Assert.Equal(SeatedPose.None, SeatedPoses.For(true, false, false, false, false));
        Assert.True(SeatedBody.Keeps(true, true, false, 1f));
        Assert.False(SeatedBody.Keeps(true, true, true, 2f));
        Assert.True(SeatedBody.PutsBack(true, false, false, 2f, true));
        Assert.False(SeatedBody.PutsBack(true, false, false, 2f, false));
        Assert.True(SeatedBody.Forgets(0.5f));
    }

    [Fact]
    public void TheBlendFadesBetweenPosesAndClipFramesWrapOrHold()
    {
        var blend = new SeatedBlend();
        // One step with both arguments at 1 fades the overlay fully in and shows Hold.
        blend.Step(SeatedPose.Hold, 1f, 1f);
        Assert.Equal(1f, blend.Overlay, 3);
        Assert.Equal(SeatedPose.Hold, blend.Showing);
        // A one-second clip has 31 frames, and a negative length still gives 2.
        Assert.Equal(31, ClipFrames.Count(1f));
        Assert.Equal(2, ClipFrames.Count(-1f));
        // Without wrapping, time 2 of a one-second clip holds on the last pair, 29 to 30, fully.
        // With wrapping, 1.5 lands exactly on frame 15.
        ClipFrames.At(2f, 1f, 31, false, out var from, out var to, out var between);
        Assert.Equal((29, 30, 1f), (from, to, between));
        ClipFrames.At(1.5f, 1f, 31, true, out from, out _, out between);
        Assert.Equal((15, 0f), (from, between));
    }
}
