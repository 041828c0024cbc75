namespace Rodnarok;

using System;
using System.Linq;
using UnityEngine.LowLevel;

/// <summary>Hooks a step into Unity's player loop: after the physics of each fixed step, and again
/// after the frame's animation.</summary>
internal static partial class AfterAnimation
{
    /// <summary>
    /// Both marks go into one copy of the loop, which is set only when both places are found, so a
    /// failure leaves the running loop as it was.
    /// </summary>
    public static bool Hook(PlayerLoopSystem.UpdateFunction step)
    {
        var loop = PlayerLoop.GetCurrentPlayerLoop();
        if (!Insert(ref loop, typeof(UnityEngine.PlayerLoop.FixedUpdate.DirectorFixedUpdatePostPhysics),
                typeof(AfterPhysicsStep), step))
        {
            return false;
        }

        if (!Insert(ref loop, typeof(UnityEngine.PlayerLoop.PreLateUpdate.DirectorUpdateAnimationEnd),
                typeof(AfterFrame), step))
        {
            return false;
        }

        PlayerLoop.SetPlayerLoop(loop);
        return true;
    }

    /// <summary>The marks in the loop now, for the tests.</summary>
    [ForTest]
    public static int PlacesForTest() => Count(PlayerLoop.GetCurrentPlayerLoop());

    /// <summary>
    /// Marks are counted at every depth, and a null list counts as none.
    /// </summary>
    private static int Count(PlayerLoopSystem system) => (system.subSystemList ?? [])
        .Sum(s => (s.type == typeof(AfterPhysicsStep) || s.type == typeof(AfterFrame) ? 1 : 0) + Count(s));

    public static void Unhook()
    {
        var loop = PlayerLoop.GetCurrentPlayerLoop();
        Remove(ref loop);
        PlayerLoop.SetPlayerLoop(loop);
    }

    /// <summary>Takes this mod's marks out of the loop, at every depth.</summary>
    private static void Remove(ref PlayerLoopSystem system)
    {
        if (system.subSystemList == null)
        {
            return;
        }

        // Marks are filtered out first, then each remaining child is searched, so nested marks go
        // too. Each child is a struct and is written back after.
        system.subSystemList = system.subSystemList
            .Where(s => s.type != typeof(AfterPhysicsStep) && s.type != typeof(AfterFrame)).ToArray();
        for (var i = 0; i < system.subSystemList.Length; i++)
        {
            var sub = system.subSystemList[i];
            Remove(ref sub);
            system.subSystemList[i] = sub;
        }
    }

    /// <summary>Lays a mark carrying the step right after the given system, searching the nested
    /// systems when it is not at this level; its type is how it is told from the game's own.</summary>
    private static bool Insert(ref PlayerLoopSystem system, Type after, Type mark, PlayerLoopSystem.UpdateFunction step)
    {
        var subs = system.subSystemList;
        if (subs == null)
        {
            return false;
        }

        var at = Array.FindIndex(subs, s => s.type == after);
        if (at >= 0)
        {
            var list = subs.ToList();
            // The mark goes right after the first match, at the shallowest level that holds one.
            list.Insert(at + 1, new PlayerLoopSystem { type = mark, updateDelegate = step });
            system.subSystemList = list.ToArray();
            return true;
        }

        for (var i = 0; i < subs.Length; i++)
        {
            var sub = subs[i];
            if (Insert(ref sub, after, mark, step))
            {
                // PlayerLoopSystem is a struct, so the changed copy must be stored back. Only the
                // first branch that takes the mark is changed.
                subs[i] = sub;
                return true;
            }
        }

        return false;
    }
}
