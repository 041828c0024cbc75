/*
 * Tracks players with a humanoid rig whose seat switch or sit emote is on, and snapshots or
 * restores their hip, chest and arm bones as the SeatedBody rules decide. Hold is the entry point:
 * it creates one Body per player when first needed, reads the animator's layer 0 state, and then
 * either snapshots the pose with Keep or restores it with PutBack. Players whose switch stays off
 * long enough are dropped. Body records and per-controller switch hashes live in two static
 * dictionaries, which Forget empties.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;

namespace Rodnarok;

/// <summary>
/// Keeps the upper-body pose of players who are sitting, and puts it back
/// when the animator would move it.
/// </summary>
internal static class SeatedBodies
{
    private static readonly AccessTools.FieldRef<Character, Animator>
        AnimatorOf = AccessTools.FieldRefAccess<Character, Animator>("m_animator");
    private static readonly AccessTools.FieldRef<Player, string>
        EmoteState = AccessTools.FieldRefAccess<Player, string>("m_emoteState");

    // The animator states that count as sitting.
    private static readonly int[] SitStates =
    {
        ZSyncAnimation.GetHash("emote_sit"),
        ZSyncAnimation.GetHash("seated"),
        ZSyncAnimation.GetHash("attach_chair"),
        ZSyncAnimation.GetHash("attach_bed"),
    };

    // The bones whose pose is kept; the hips come first.
    private static readonly HumanBodyBones[] Kept =
    {
        HumanBodyBones.Hips, HumanBodyBones.Chest,
        HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm,
        HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm,
    };

    /// <summary>
    /// Entries are removed when the animator is missing or not humanoid, when the switch stays off
    /// long enough, or when the player object is destroyed.
    /// </summary>
    private static readonly Dictionary<Player, Body>
        Bodies = new();
    private static readonly Dictionary<RuntimeAnimatorController, int[]>
        SeatSwitches = new();

    // Whether the player has been seen in a sitting state.
    public static bool Seated(Player player)
    {
        // SawSitting only ever gets set, so it stays true until the entry is removed.
        return player != null && Bodies.TryGetValue(player, out Body body) && body.SawSitting;
    }

    public static void Hold()
    {
        if (ZNetScene.instance == null) return;

        foreach (Player player in Player.GetAllPlayers())
        {
            if (player == null) continue;
            Animator animator = AnimatorOf(player);
            if (animator == null || !animator.isHuman)
            {
                // A rig that is not humanoid yields no human bone transforms, so any record is
                // dropped.
                Bodies.Remove(player); continue;
            }

            Bodies.TryGetValue(player, out Body body);
            // Neither a seat switch nor the sit emote: forget the player once
            // that has lasted long enough.
            if (!SeatSwitchOn(animator) && EmoteState(player) != "sit")
            {
                if (body != null)
                {
                    // The off moment is stamped only once, so the elapsed time keeps growing while
                    // the switch stays off.
                    if (body.SwitchOffSince < 0f) body.SwitchOffSince = Time.time;
                    if (SeatedBody.Forgets(Time.time - body.SwitchOffSince))
                        Bodies.Remove(player);
                }
                continue;
            }

            // Bone transforms are looked up once per record; a bone the rig lacks stays null, and
            // Keep and PutBack skip it.
            body ??= new Body
            {
                Bones = Kept.Select(animator.GetBoneTransform).ToArray(),
                Turns = new Quaternion[Kept.Length],
            };
            Bodies[player] = body;
            // The switch is on again, so the off timer starts afresh the next time it goes off.
            body.SwitchOffSince = -1f;

            AnimatorStateInfo state = animator.GetCurrentAnimatorStateInfo(0);
            // A sit state also counts while layer 0 is still blending into it.
            bool inSeat = SitStates.Contains(state.shortNameHash)
                || animator.IsInTransition(0) &&
                   SitStates.Contains(animator.GetNextAnimatorStateInfo(0).shortNameHash);
            // Seconds spent in the current state; normalizedTime passes 1 on looping states, so
            // 2.5 times a 4 s clip gives 10.
            float through = state.normalizedTime * state.length;
            bool transition = animator.IsInTransition(0);
            body.SawSitting |= inSeat;
            // Keep is checked before PutBack. PutsBack receives body.Kept, so it can refuse while
            // Turns still holds the default identity rotations and no snapshot exists.
            if (SeatedBody.Keeps(true, inSeat, transition, through)) Keep(body);
            else if (SeatedBody.PutsBack(true, inSeat, transition, through, body.Kept)) PutBack(body);
        }

        // Destroyed players compare equal to null through Unity's overloaded operator; ToList
        // copies the keys so the dictionary can be changed during the loop.
        foreach (Player lost in Bodies.Keys.Where(p => p == null).ToList())
            Bodies.Remove(lost);
    }

    public static void Forget()
    {
        Bodies.Clear();
        SeatSwitches.Clear();
    }

    private static void Keep(Body body)
    {
        for (int i = 0; i < body.Bones.Length; i++)
            if (body.Bones[i] != null) body.Turns[i] = body.Bones[i].localRotation;
        // Index 0 is the hips, the only bone whose position is kept.
        if (body.Bones[0] != null) body.HipsAt = body.Bones[0].localPosition;
        body.Kept = true;
    }

    private static void PutBack(Body body)
    {
        for (int i = 0; i < body.Bones.Length; i++)
            if (body.Bones[i] != null) body.Bones[i].localRotation = body.Turns[i];
        if (body.Bones[0] != null) body.Bones[0].localPosition = body.HipsAt;
    }

    // Whether any attach_* or emote_sit bool is set; the hashes are looked up
    // once per controller.
    private static bool SeatSwitchOn(Animator animator)
    {
        RuntimeAnimatorController controller = animator.runtimeAnimatorController;
        if (controller == null) return false;
        // An empty array is cached as well, so the parameter scan runs once per controller.
        if (!SeatSwitches.TryGetValue(controller, out int[] hashes))
        {
            hashes = animator.parameters
                .Where(p => p.type == AnimatorControllerParameterType.Bool
                    && (p.name.StartsWith("attach_", StringComparison.Ordinal) || p.name == "emote_sit"))
                .Select(p => p.nameHash).ToArray();
            SeatSwitches[controller] = hashes;
        }

        foreach (int hash in hashes)
            if (animator.GetBool(hash)) return true;
        return false;
    }

    private sealed class Body
    {
        public Transform[] Bones;
        public Quaternion[] Turns;
        public Vector3 HipsAt;
        public bool Kept;
        public bool SawSitting;
        /// <summary>
        /// -1 means the switch has not been seen off since the record was last active.
        /// </summary>
        public float SwitchOffSince = -1f;
    }
}
