/*
 * Lays a seated fishing pose over the upper body of seated players holding a rod. For each avatar,
 * the game's throw, reel and idle fishing clips are sampled once on a stripped, inactive copy of
 * the rig into per-bone rotation tracks, which are cached. Tick runs first each frame: it picks
 * the wanted pose for each player, makes or drops that player's overlay, and advances its blend
 * and clip clocks. Turn then mixes the tracks by the blend's shares and slerps the live bones
 * toward the result by the overlay weight. Turn has to run after the animator has posed the bones,
 * because it writes only over bones the animator has changed since its last write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace Rodnarok
{
    internal static class SeatedRodPose
    {
        /// <summary>
        /// Private members of the game's types, reached through Harmony: the character's animator,
        /// the hash of the item shown in the right hand, and the owner of a fishing float.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Animator> AnimatorOf =
            AccessTools.FieldRefAccess<Character, Animator>("m_animator");
        private static readonly AccessTools.FieldRef<VisEquipment, int> RightItem =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_currentRightItemHash");
        private static readonly Func<FishingFloat, Character> FloatOwner =
            AccessTools.MethodDelegate<Func<FishingFloat, Character>>(AccessTools.Method(typeof(FishingFloat), "GetOwner"));

        private const string ThrowClip = "Throw";
        private const string ReelClip = "ReelIn";
        private const string HoldClip = "Idle_Fishing";

        /// <summary>
        /// The bones the overlay may turn are the spine, neck, head and both arms, so the legs and
        /// hips keep the animator's seated pose. Bones a rig does not map are dropped when its
        /// poses are read.
        /// </summary>
        private static readonly HumanBodyBones[] Turned =
        {
            HumanBodyBones.Spine, HumanBodyBones.Chest, HumanBodyBones.UpperChest,
            HumanBodyBones.Neck, HumanBodyBones.Head,
            HumanBodyBones.LeftShoulder, HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm,
            HumanBodyBones.LeftHand,
            HumanBodyBones.RightShoulder, HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm,
            HumanBodyBones.RightHand,
        };

        /// <summary>
        /// A clip sampled at evenly spaced times; Frames[frame][bone] holds one rotation per bone,
        /// in the same order as Poses.Bones.
        /// </summary>
        private sealed class Track
        {
            public float Length;
            public bool Loop;
            public Quaternion[][] Frames;
            public Quaternion At(float time, int bone)
            {
                // ClipFrames gives the two stored frames around the time and how far between them
                // it lies, and the bone's rotation is slerped between those two.
                ClipFrames.At(time, Length, Frames.Length, Loop, out int a, out int b, out float blend);
                return Quaternion.Slerp(Frames[a][bone], Frames[b][bone], blend);
            }
        }

        /// <summary>
        /// Read once per Avatar and shared by every overlay on that avatar. Anchored marks the
        /// bones stored relative to the rig's root instead of their parent.
        /// </summary>
        private sealed class Poses
        {
            public HumanBodyBones[] Bones;
            public Track Throw, Reel, Hold;
            public bool[] Anchored;
        }

        /// <summary>
        /// Per-player state: the live rig's bone transforms, clocks for the looping reel and hold
        /// clips, and IdleSince, which is 0 while the overlay shows and otherwise holds the time it
        /// went idle.
        /// </summary>
        private sealed class Overlay
        {
            public Poses Poses;
            public Transform[] Bones;
            public Transform Root;
            public SeatedBlend Blend = new SeatedBlend();
            public float ReelTime, HoldTime, IdleSince;
            /// <summary>
            /// The local rotation last written to each bone, which lets Turn tell whether the
            /// animator has posed that bone again since.
            /// </summary>
            public Quaternion[] Written;
        }

        /// <summary>
        /// Read caches poses per avatar. Unfit holds avatars whose reading failed or threw, and
        /// these are never read again. _trouble keeps the reason for the last failure.
        /// </summary>
        private static readonly Dictionary<Player, Overlay> Overlays = new Dictionary<Player, Overlay>();
        private static readonly Dictionary<Avatar, Poses> Read = new Dictionary<Avatar, Poses>();
        private static readonly HashSet<Avatar> Unfit = new HashSet<Avatar>();
        private static string _trouble;

        /// <summary>
        /// Reports a pose only once the overlay weight is past one half.
        /// </summary>
        [ForTest]
        public static SeatedPose ShowingForTest(Player player) =>
            player != null && Overlays.TryGetValue(player, out Overlay o) && o.Blend.Overlay > 0.5f
                ? o.Blend.Showing : SeatedPose.None;

        [ForTest]
        public static string TroubleForTest => _trouble;

        public static void Tick()
        {
            // With the setting off, every overlay is dropped at once, so Turn has nothing to
            // write.
            if (!Settings.SeatedMotions)
            {
                if (Overlays.Count > 0) Overlays.Clear();
                return;
            }
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null) continue;
                Animator animator = AnimatorOf(player);
                if (animator == null) continue;
                bool local = player == Player.m_localPlayer;
                bool seated = SeatedBodies.Seated(player);
                // Drawing a bow and attacking count only for the local player. A remote player's
                // pose rests on being seated with a rod, blocking, and having a float out.
                SeatedPose wanted = SeatedPoses.For(seated && HoldsRod(player, local), local && player.IsDrawingBow(),
                    local && player.InAttack(), player.IsBlocking(), FloatOut(player));
                Overlay overlay;
                if (!Overlays.TryGetValue(player, out overlay))
                {
                    // No overlay is made until some pose is wanted. Make returns null for an
                    // avatar whose clips can't be read, and the Unfit set makes later tries for
                    // that player fail at once.
                    if (wanted == SeatedPose.None) continue;
                    overlay = Make(animator);
                    if (overlay == null) continue;
                    Overlays[player] = overlay;
                }
                Step(overlay, seated, wanted);
            }
            // The loop runs over a copy so entries can be removed. An overlay goes once its player
            // or animator is gone, or after more than 2 seconds fully faded out.
            foreach (KeyValuePair<Player, Overlay> e in Overlays.ToList())
            {
                bool gone = e.Key == null || AnimatorOf(e.Key) == null;
                if (gone || (e.Value.Blend.Overlay <= 0f && Time.time - e.Value.IdleSince > 2f))
                    Overlays.Remove(e.Key);
            }
        }

        public static void Turn()
        {
            if (ZNetScene.instance == null) return;
            foreach (KeyValuePair<Player, Overlay> e in Overlays)
            {
                Overlay o = e.Value;
                float w = o.Blend.Overlay;
                if (e.Key == null || w <= 0f) continue;
                SeatedBlend b = o.Blend;
                for (int i = 0; i < o.Bones.Length; i++)
                {
                    Transform bone = o.Bones[i];
                    if (bone == null) continue;
                    // If the bone still holds the last written rotation, the animator has not
                    // posed it again. Blending again would pull it a step further toward the pose
                    // each frame, so it is left alone.
                    if (o.Written[i] == bone.localRotation) continue;
                    Quaternion mixed = Quaternion.identity;
                    float taken = 0f;
                    // The throw clip has no clock of its own: it is sampled at the blend's throw
                    // share of its length, so a share of 0.5 on a 2 second clip reads the frame at
                    // 1 second.
                    Mix(ref mixed, ref taken, o.Poses.Throw.At(b.ThrowShare * o.Poses.Throw.Length, i), b.Throw);
                    Mix(ref mixed, ref taken, o.Poses.Reel.At(o.ReelTime, i), b.Reel);
                    Mix(ref mixed, ref taken, o.Poses.Hold.At(o.HoldTime, i), b.Hold);
                    // With every share at 0 there is nothing mixed, and the identity rotation must
                    // not be written.
                    if (taken <= 0f) continue;
                    // Anchored bones were stored relative to the root, so the root's rotation
                    // turns them back into world space. The weight w fades between the animator's
                    // pose and the mixed one.
                    if (o.Poses.Anchored[i])
                        bone.rotation = Quaternion.Slerp(bone.rotation, o.Root.rotation * mixed, w);
                    else
                        bone.localRotation = Quaternion.Slerp(bone.localRotation, mixed, w);
                    o.Written[i] = bone.localRotation;
                }
            }
        }

        public static void Forget() => Overlays.Clear();

        /// <summary>
        /// Keeps a running weighted average: the first pose with a share is taken whole, and each
        /// later one is slerped in by its share over the total so far. Shares 0.2, 0.3 and 0.5 give
        /// the throw pose, then 0.6 of the way to reel, then 0.5 of the way to hold.
        /// </summary>
        private static void Mix(ref Quaternion mixed, ref float taken, Quaternion pose, float share)
        {
            if (share <= 0f) return;
            taken += share;
            mixed = taken <= share ? pose : Quaternion.Slerp(mixed, pose, share / taken);
        }

        private static bool HoldsRod(Player player, bool local)
        {
            // The local player's equipped weapon can be read directly. For others only the hash of
            // the item shown in the right hand is known, so its prefab is looked up in ObjectDB.
            if (local) return player.GetCurrentWeapon()?.m_shared.m_ammoType == SeatedFishing.RodAmmo;
            VisEquipment vis = player.GetComponent<VisEquipment>();
            if (vis == null || ObjectDB.instance == null) return false;
            ItemDrop item = ObjectDB.instance.GetItemPrefab(RightItem(vis))?.GetComponent<ItemDrop>();
            return item != null && item.m_itemData.m_shared.m_ammoType == SeatedFishing.RodAmmo;
        }

        private static bool FloatOut(Player player) =>
            FishingFloat.GetAllInstances().Any(f => f != null && FloatOwner(f) == player);

        private static void Step(Overlay o, bool seated, SeatedPose pose)
        {
            // Standing up resets the blend at once, with no fade, and starts the idle clock that
            // Tick uses to drop the overlay.
            if (!seated)
            {
                o.Blend = new SeatedBlend();
                if (o.IdleSince <= 0f) o.IdleSince = Time.time;
                return;
            }
            // The reel and hold clocks keep running while seated and go to Track.At with Loop set.
            o.Blend.Step(pose, Time.deltaTime, o.Poses.Throw.Length);
            o.ReelTime += Time.deltaTime;
            o.HoldTime += Time.deltaTime;
            if (o.Blend.Overlay > 0f) o.IdleSince = 0f;
            else if (o.IdleSince <= 0f) o.IdleSince = Time.time;
        }

        private static Overlay Make(Animator animator)
        {
            Avatar avatar = animator.avatar;
            if (avatar == null || Unfit.Contains(avatar)) return null;
            if (!Read.TryGetValue(avatar, out Poses poses))
            {
                // The avatar is marked and the reason set before reading. If ReadPoses throws, the
                // avatar stays marked and the reason points at the log; only a good read clears
                // the mark.
                Unfit.Add(avatar);
                _trouble = "reading the clips stopped with an error, see the log";
                poses = ReadPoses(animator, out string trouble);
                _trouble = trouble;
                if (poses == null)
                {
                    Log.Warning($"Seated fishing motions are not shown for {animator.name}: {trouble}");
                    return null;
                }
                Unfit.Remove(avatar);
                Read[avatar] = poses;
            }
            // Bones matches poses.Bones by index. A bone the live rig lacks stays null, and Turn
            // skips it.
            return new Overlay
            {
                Poses = poses,
                Bones = poses.Bones.Select(animator.GetBoneTransform).ToArray(), Root = animator.transform,
                Written = new Quaternion[poses.Bones.Length],
            };
        }

        // One clip at a time on a copy of the rig, nothing else playing on it.
        private static Poses ReadPoses(Animator animator, out string trouble)
        {
            trouble = null;
            AnimationClip[] clips = animator.runtimeAnimatorController != null ? animator.runtimeAnimatorController.animationClips : null;
            AnimationClip throwClip = clips?.FirstOrDefault(c => c != null && c.name == ThrowClip);
            AnimationClip reelClip = clips?.FirstOrDefault(c => c != null && c.name == ReelClip);
            AnimationClip holdClip = clips?.FirstOrDefault(c => c != null && c.name == HoldClip);
            if (!animator.isHuman) { trouble = "its rig is not humanoid"; return null; }
            if (throwClip == null || reelClip == null || holdClip == null) { trouble = "the game's fishing clips are not on its controller"; return null; }
            // Only bones the rig maps are kept, and their order sets the bone index used by every
            // track and overlay.
            HumanBodyBones[] bones = Turned.Where(b => animator.GetBoneTransform(b) != null).ToArray();
            // The stage starts inactive, so the copy is created under an inactive parent and none
            // of its scripts wake before Strip removes them.
            var stage = new GameObject("Rodnarok seated rod poses");
            stage.SetActive(false);
            PlayableGraph graph = default;
            try
            {
                GameObject copy = UnityEngine.Object.Instantiate(animator.gameObject, stage.transform);
                Strip(copy);
                Animator rig = copy.GetComponent<Animator>();
                // With no controller on the copy, only the playable graph drives it. AlwaysAnimate
                // keeps it evaluating with no renderer, and with root motion off the root stays
                // still for the root-relative samples.
                rig.runtimeAnimatorController = null;
                rig.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                rig.applyRootMotion = false;
                stage.SetActive(true);
                // Rebinding after activation binds the animator to the stripped hierarchy before
                // the bone transforms are looked up.
                rig.Rebind();
                Transform[] copyBones = bones.Select(rig.GetBoneTransform).ToArray();
                bool[] anchored = Anchors(bones);
                graph = PlayableGraph.Create("Rodnarok seated rod poses");
                // In manual mode the graph advances only when ReadTrack calls Evaluate.
                graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
                AnimationPlayableOutput output = AnimationPlayableOutput.Create(graph, "poses", rig);
                var poses = new Poses
                {
                    Bones = bones, Anchored = anchored,
                    Throw = ReadTrack(graph, output, throwClip, false, copyBones, anchored, copy.transform),
                    Reel = ReadTrack(graph, output, reelClip, true, copyBones, anchored, copy.transform),
                    Hold = ReadTrack(graph, output, holdClip, true, copyBones, anchored, copy.transform),
                };
                // If the first frames of all three clips agree on every bone to within half a
                // degree, the clips never posed the copy, and the read counts as failed.
                if (Same(poses.Throw.Frames[0], poses.Reel.Frames[0]) && Same(poses.Reel.Frames[0], poses.Hold.Frames[0]))
                {
                    trouble = "the copy of its skeleton did not take the clips' poses";
                    return null;
                }
                return poses;
            }
            finally
            {
                // This runs on every exit, exceptions included, so no graph or copy of the rig is
                // left behind.
                if (graph.IsValid()) graph.Destroy();
                UnityEngine.Object.Destroy(stage);
            }
        }

        private static Track ReadTrack(PlayableGraph graph, AnimationPlayableOutput output, AnimationClip clip, bool loop, Transform[] bones, bool[] anchored, Transform root)
        {
            var playable = AnimationClipPlayable.Create(graph, clip);
            // With foot IK off, only the clip's own curves set the sampled pose.
            playable.SetApplyFootIK(false);
            output.SetSourcePlayable(playable);
            int count = ClipFrames.Count(clip.length);
            var frames = new Quaternion[count][];
            // Anchored bones are kept relative to the rig's root, all others in their local rotation.
            for (int i = 0; i < count; i++)
            {
                // The samples span the clip from 0 to its full length inclusive: with a count of 5
                // and a 2 second clip, the times are 0, 0.5, 1, 1.5 and 2.
                playable.SetTime(clip.length * i / (count - 1));
                graph.Evaluate();
                frames[i] = bones.Select((b, bi) => anchored[bi]
                    ? Quaternion.Inverse(root.rotation) * b.rotation : b.localRotation).ToArray();
            }
            // The next ReadTrack replaces the output's source with its own playable.
            playable.Destroy();
            return new Track { Length = clip.length, Loop = loop, Frames = frames };
        }

        /// <summary>
        /// The head is anchored, and on each side the shoulder, or the upper arm where the rig maps
        /// no shoulder. The rotation of these bones relative to the root then follows the clip even
        /// when the bones above them are posed differently by the seated animation.
        /// </summary>
        private static bool[] Anchors(HumanBodyBones[] bones)
        {
            var set = new HashSet<HumanBodyBones>
            {
                HumanBodyBones.Head,
                bones.Contains(HumanBodyBones.LeftShoulder) ? HumanBodyBones.LeftShoulder : HumanBodyBones.LeftUpperArm,
                bones.Contains(HumanBodyBones.RightShoulder) ? HumanBodyBones.RightShoulder : HumanBodyBones.RightUpperArm,
            };
            return bones.Select(set.Contains).ToArray();
        }

        private static bool Same(Quaternion[] a, Quaternion[] b)
        {
            for (int i = 0; i < a.Length; i++) if (Quaternion.Angle(a[i], b[i]) > 0.5f) return false;
            return true;
        }

        /// <summary>
        /// Removes every component except Transforms and the Animator, so the copy runs no scripts,
        /// physics or rendering while it is posed.
        /// </summary>
        private static void Strip(GameObject copy)
        {
            Animator keep = copy.GetComponent<Animator>();
            // DestroyImmediate removes the components before Rebind and sampling. The null check
            // skips any component already destroyed along with another one.
            foreach (Component c in copy.GetComponentsInChildren<Component>(true)
                .Where(c => c != null && !(c is Transform) && c != keep)
                .OrderBy(StripOrder).ToList())
                if (c != null) UnityEngine.Object.DestroyImmediate(c);
        }

        /// <summary>
        /// Dependents go before what they depend on, because Unity won't remove a component that
        /// another one requires. Scripts go first, then cloth (matched by type name), joints,
        /// colliders, rigidbodies and renderers, and the rest last.
        /// </summary>
        private static int StripOrder(Component c)
        {
            if (c is MonoBehaviour) return 0;
            if (c.GetType().Name == "Cloth") return 1;
            if (c is Joint) return 2;
            if (c is Collider) return 3;
            if (c is Rigidbody) return 4;
            if (c is Renderer) return 5;
            return 6;
        }
    }
}
