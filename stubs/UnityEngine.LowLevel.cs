// Stand-in for Unity's player loop (UnityEngine.LowLevel, UnityEngine.PlayerLoop): a tree of
// systems that Host.PlayFrame walks in order, running the engine's own steps and each inserted
// system's update delegate where it stands.
using System;
using System.Collections.Generic;

namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public delegate void UpdateFunction();

        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
    }

    public static class PlayerLoop
    {
        private static PlayerLoopSystem _current = GetDefaultPlayerLoop();

        private static readonly Dictionary<Type, Action> EngineSteps = new Dictionary<Type, Action>
        {
            [typeof(UnityEngine.PlayerLoop.FixedUpdate.ScriptRunBehaviourFixedUpdate)] = () => Host.Run("FixedUpdate"),
            [typeof(UnityEngine.PlayerLoop.FixedUpdate.PhysicsFixedUpdate)] = Rigidbody.StepAll,
            [typeof(UnityEngine.PlayerLoop.Update.ScriptRunBehaviourUpdate)] = () => Host.Run("Update"),
            [typeof(UnityEngine.PlayerLoop.PreLateUpdate.DirectorUpdateAnimationBegin)] = Animator.AnimateAll,
            [typeof(UnityEngine.PlayerLoop.PreLateUpdate.ScriptRunBehaviourLateUpdate)] = () => Host.Run("LateUpdate"),
        };

        /// <summary>
        /// Only three groups and seven steps make up the default loop in this stub, while Unity's
        /// default loop also has Initialization, EarlyUpdate, PreUpdate and PostLateUpdate groups
        /// and many more steps; DirectorFixedUpdatePostPhysics and DirectorUpdateAnimationEnd are
        /// in the tree but run nothing here.
        /// </summary>
        public static PlayerLoopSystem GetDefaultPlayerLoop() => new PlayerLoopSystem
        {
            subSystemList = new[]
            {
                Group(typeof(UnityEngine.PlayerLoop.FixedUpdate),
                    typeof(UnityEngine.PlayerLoop.FixedUpdate.ScriptRunBehaviourFixedUpdate),
                    typeof(UnityEngine.PlayerLoop.FixedUpdate.PhysicsFixedUpdate),
                    typeof(UnityEngine.PlayerLoop.FixedUpdate.DirectorFixedUpdatePostPhysics)),
                Group(typeof(UnityEngine.PlayerLoop.Update),
                    typeof(UnityEngine.PlayerLoop.Update.ScriptRunBehaviourUpdate)),
                Group(typeof(UnityEngine.PlayerLoop.PreLateUpdate),
                    typeof(UnityEngine.PlayerLoop.PreLateUpdate.DirectorUpdateAnimationBegin),
                    typeof(UnityEngine.PlayerLoop.PreLateUpdate.DirectorUpdateAnimationEnd),
                    typeof(UnityEngine.PlayerLoop.PreLateUpdate.ScriptRunBehaviourLateUpdate)),
            }
        };

        private static PlayerLoopSystem Group(Type type, params Type[] steps) => new PlayerLoopSystem
        {
            type = type,
            subSystemList = Array.ConvertAll(steps, t => new PlayerLoopSystem { type = t })
        };

        public static PlayerLoopSystem GetCurrentPlayerLoop() => Copy(_current);

        public static void SetPlayerLoop(PlayerLoopSystem loop) => _current = Copy(loop);

        // Systems are structs holding arrays, so a copy keeps the caller's edits apart from the loop.
        private static PlayerLoopSystem Copy(PlayerLoopSystem s) => new PlayerLoopSystem
        {
            type = s.type,
            updateDelegate = s.updateDelegate,
            subSystemList = s.subSystemList == null ? null : Array.ConvertAll(s.subSystemList, Copy)
        };

        internal static void Run() => RunSystem(_current);

        private static void RunSystem(PlayerLoopSystem s)
        {
            if (s.type == typeof(UnityEngine.PlayerLoop.FixedUpdate))
            {
                Host.FixedSteps(() => RunChildren(s));
                return;
            }
            if (s.type != null && EngineSteps.TryGetValue(s.type, out var step)) step();
            s.updateDelegate?.Invoke();
            RunChildren(s);
        }

        private static void RunChildren(PlayerLoopSystem s)
        {
            foreach (var sub in s.subSystemList ?? Array.Empty<PlayerLoopSystem>()) RunSystem(sub);
        }
    }
}

namespace UnityEngine.PlayerLoop
{
    public struct FixedUpdate
    {
        public struct ScriptRunBehaviourFixedUpdate { }
        public struct PhysicsFixedUpdate { }
        public struct DirectorFixedUpdatePostPhysics { }
    }

    public struct Update
    {
        public struct ScriptRunBehaviourUpdate { }
    }

    public struct PreLateUpdate
    {
        public struct DirectorUpdateAnimationBegin { }
        public struct DirectorUpdateAnimationEnd { }
        public struct ScriptRunBehaviourLateUpdate { }
    }
}
