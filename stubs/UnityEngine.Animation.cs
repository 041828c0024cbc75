// Stand-in for Unity's animation (UnityEngine, UnityEngine.Playables, UnityEngine.Animations):
// an Animator that gives its bones (by the names its Avatar holds), its states and its bool
// parameters plainly, and writes its state's pose to its bones in each frame's animation step; clips hold evenly spaced rotations per bone; a playable graph poses the
// output's animator with its clip at the time it is given.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, Spine, Chest, UpperChest, Neck, Head,
        LeftShoulder, LeftUpperArm, LeftLowerArm, LeftHand,
        RightShoulder, RightUpperArm, RightLowerArm, RightHand
    }

    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
        public int nameHash => Animator.StringToHash(name);
    }

    /// <summary>Names the bone objects of a humanoid rig.</summary>
    public class Avatar : Object
    {
        public Dictionary<HumanBodyBones, string> Bones { get; } = new Dictionary<HumanBodyBones, string>();
        public bool isHuman => Bones.Count > 0;
    }

    /// <summary>Rotations per bone, evenly spaced from 0 to length.</summary>
    public class AnimationClip : Object
    {
        public float length { get; set; }
        public Dictionary<HumanBodyBones, Quaternion[]> Rotations { get; } = new Dictionary<HumanBodyBones, Quaternion[]>();

        internal Quaternion Sample(Quaternion[] keys, float time)
        {
            if (keys.Length == 1 || length <= 0f) return keys[0];
            var at = Mathf.Clamp01(time / length) * (keys.Length - 1);
            var from = Math.Min((int)at, keys.Length - 2);
            return Quaternion.Slerp(keys[from], keys[from + 1], at - from);
        }
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = Array.Empty<AnimationClip>();
        public AnimatorControllerParameter[] parameters { get; set; } = Array.Empty<AnimatorControllerParameter>();
    }

    public struct AnimatorStateInfo
    {
        public int shortNameHash;
        public float normalizedTime;
        public float length;
    }

    public class Animator : Behaviour
    {
        private Dictionary<int, bool> _bools = new Dictionary<int, bool>();

        internal override void Copied()
        {
            _bools = new Dictionary<int, bool>(_bools);
            Pose = new Dictionary<HumanBodyBones, Quaternion>(Pose);
        }

        /// <summary>The local turn of each posed bone in the state playing now, set by whoever plays the rig.</summary>
        public Dictionary<HumanBodyBones, Quaternion> Pose { get; private set; } = new Dictionary<HumanBodyBones, Quaternion>();

        /// <summary>The animation step: every live animator poses its bones.</summary>
        internal static void AnimateAll()
        {
            foreach (var animator in FindObjectsByType<Animator>().Where(a => a.enabled))
            {
                foreach (var pair in animator.Pose)
                {
                    var bone = animator.GetBoneTransform(pair.Key);
                    if (bone != null) bone.localRotation = pair.Value;
                }
            }
        }

        public Avatar avatar { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public bool applyRootMotion { get; set; }
        public bool isHuman => avatar != null && avatar.isHuman;
        public AnimatorControllerParameter[] parameters => runtimeAnimatorController?.parameters ?? Array.Empty<AnimatorControllerParameter>();

        /// <summary>The state playing now and the one it blends to, set by whoever plays the rig.</summary>
        public AnimatorStateInfo Current { get; set; }
        public AnimatorStateInfo? Next { get; set; }

        public static int StringToHash(string name) => name.Aggregate(17, (h, c) => unchecked(h * 31 + c));

        public Transform GetBoneTransform(HumanBodyBones bone) =>
            avatar != null && avatar.Bones.TryGetValue(bone, out var boneName)
                ? transform.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == boneName)
                : null;

        public bool GetBool(int hash) => _bools.TryGetValue(hash, out var on) && on;
        public void SetBool(int hash, bool on) => _bools[hash] = on;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => Current;
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layer) => Next ?? default;
        public bool IsInTransition(int layer) => Next.HasValue;

        /// <summary>Bones are found by name on every call, so nothing is left to bind.</summary>
        public void Rebind() { }
    }
}

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock, GameTime, UnscaledGameTime, Manual }

    public struct PlayableGraph
    {
        internal sealed class State
        {
            public bool Live = true;
            public readonly List<Animations.AnimationPlayableOutput> Outputs = new List<Animations.AnimationPlayableOutput>();
        }

        internal State Held;

        public static PlayableGraph Create(string name) => new PlayableGraph { Held = new State() };

        public bool IsValid() => Held != null && Held.Live;

        public void SetTimeUpdateMode(DirectorUpdateMode mode) { }

        public void Destroy()
        {
            if (Held != null) Held.Live = false;
        }

        /// <summary>Poses each output's animator with its clip at the clip's time.</summary>
        public void Evaluate()
        {
            foreach (var output in Held.Outputs)
            {
                var source = output.Held.Source;
                if (source?.Clip == null || output.Held.Animator == null) continue;
                foreach (var pair in source.Clip.Rotations)
                {
                    var bone = output.Held.Animator.GetBoneTransform(pair.Key);
                    if (bone != null) bone.localRotation = source.Clip.Sample(pair.Value, (float)source.Time);
                }
            }
        }
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public struct AnimationClipPlayable
    {
        internal sealed class State
        {
            public AnimationClip Clip;
            public double Time;
        }

        internal State Held;

        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip) =>
            new AnimationClipPlayable { Held = new State { Clip = clip } };

        public void SetApplyFootIK(bool on) { }
        public void SetTime(double time) => Held.Time = time;
        public void Destroy() => Held.Clip = null;
    }

    public struct AnimationPlayableOutput
    {
        internal sealed class State
        {
            public Animator Animator;
            public AnimationClipPlayable.State Source;
        }

        internal State Held;

        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
        {
            var output = new AnimationPlayableOutput { Held = new State { Animator = target } };
            graph.Held.Outputs.Add(output);
            return output;
        }

        public void SetSourcePlayable(AnimationClipPlayable playable) => Held.Source = playable.Held;
    }
}
