using System;
using System.Linq;
using UnityEngine;
using HarmonyLib;

namespace Rodnarok;

internal static class SeatedFishing
{
    // The ammo type that marks the fishing rod.
    internal const string RodAmmo = "$item_fishingbait";

    // Set while SetControls or UpdateAttackBowDraw runs for a seated player
    // with the rod, so the patches below act only on that one player.
    internal static Player Passing;

    public static bool SitsOnTheGround(Player player) =>
        player.InEmote() && EmoteState(player) == "sit";

    // A player holding the rod who is either attached to something that is
    // not a ship's control or sitting on the ground.
    public static bool SeatedWithRod(Player player) =>
        player != null &&
        player.GetCurrentWeapon()?.m_shared.m_ammoType == RodAmmo &&
        (player.IsAttached() && player.GetDoodadController() == null ||
         SitsOnTheGround(player));

    // Whether the player gives no input that would make him stand up.
    public static bool StaysSeated(Player player, Vector3 movedir, bool jump, bool crouch) =>
        movedir == Vector3.zero && !jump && !crouch && SeatedWithRod(player);

    // How much to turn the line by, about the world up axis through the player.
    public static Quaternion ThrowTurn(Player player)
    {
        // Passing is saved and cleared around the checks so that IsAttached and InEmote answer
        // truthfully here; otherwise a marked player would fail SeatedWithRod and the line would
        // never turn.
        Player passing = Passing;
        Passing = null;
        try
        {
            if (!SeatedWithRod(player)) return Quaternion.identity;
            float body = player.transform.rotation.eulerAngles.y;
            // The yaw to throw along comes from SeatedAim, from the body yaw, the look yaw and
            // whether the player is attached.
            float aim = SeatedAim.ThrowYaw(body, player.GetLookYaw().eulerAngles.y, player.IsAttached());
            // Only the yaw difference is kept, as a turn about the world up axis; with the body at
            // 30 and the aim at 75 degrees the line turns by 45 degrees.
            return Quaternion.Euler(0f, aim - body, 0f);
        }
        finally { Passing = passing; }
    }

    private static readonly AccessTools.FieldRef<Player, string> EmoteState = AccessTools.FieldRefAccess<Player, string>("m_emoteState");
}

// Turns the spawn point and direction of the line toward the aim.
// See SeatedAim.
[HarmonyPatch(typeof(Attack), "GetProjectileSpawnPoint")]
internal static class SeatedThrow
{
    private static readonly AccessTools.FieldRef<Attack, Humanoid>
        CharacterOf = AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");

    private static void Postfix(Attack __instance, ref Vector3 spawnPoint, ref Vector3 aimDir)
    {
        if (CharacterOf(__instance) is not Player player) return;
        Quaternion turn = SeatedFishing.ThrowTurn(player);
        // An identity turn means the player is not seated with the rod, so the spawn point and
        // direction stay as the game set them.
        if (turn == Quaternion.identity) return;

        Vector3 from = player.transform.position;
        // The spawn point is turned about the player's position, not the world origin, so it keeps
        // its distance from the player and only swings round him.
        spawnPoint = from + turn * (spawnPoint - from);
        aimDir = turn * aimDir;
    }
}

// Turns the local player toward the look direction while he draws the rod
// sitting on the ground.
[HarmonyPatch(typeof(Player), "FixedUpdate")]
internal static class SeatedTurn
{
    private static readonly AccessTools.FieldRef<Character, float>
        TurnSpeed = AccessTools.FieldRefAccess<Character, float>("m_turnSpeed");
    private static readonly AccessTools.FieldRef<Character, Rigidbody>
        Body = AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");

    private static void Postfix(Player __instance)
    {
        // Only the local player is turned, and only while he draws the rod sitting on the ground.
        if (__instance != Player.m_localPlayer
            || !__instance.IsDrawingBow()
            || !SeatedFishing.SitsOnTheGround(__instance)
            || !SeatedFishing.SeatedWithRod(__instance)) return;

        // The step is capped at the character's turn speed times the fixed step, so the player
        // swings toward the look yaw instead of snapping to it.
        Quaternion held = Quaternion.RotateTowards(
            __instance.transform.rotation, __instance.GetLookYaw(),
            TurnSpeed(__instance) * Time.fixedDeltaTime);

        __instance.transform.rotation = held;
        Rigidbody body = Body(__instance);
        // The rigidbody rotation is set as well, so the physics step does not put the old rotation
        // back.
        if (body != null) body.rotation = held;
    }
}

// Marks the player for the duration of SetControls when he stays seated with
// the rod.
[HarmonyPatch(typeof(Player), "SetControls")]
internal static class SeatedControls
{
    private static void Prefix(Player __instance, Vector3 movedir, bool jump, bool crouch)
    {
        // Any move, jump or crouch input leaves the player unmarked, so he stands up as usual.
        if (SeatedFishing.StaysSeated(__instance, movedir, jump, crouch))
            SeatedFishing.Passing = __instance;
    }

    private static Exception Finalizer(Exception __exception)
    {
        // The mark is cleared even when SetControls throws, so it cannot stay on and touch later
        // calls.
        SeatedFishing.Passing = null;
        return __exception;
    }
}

// Marks the player for the duration of UpdateAttackBowDraw when he is seated
// with the rod.
[HarmonyPatch(typeof(Player), "UpdateAttackBowDraw")]
internal static class SeatedDraw
{
    private static void Prefix(Player __instance)
    {
        if (SeatedFishing.SeatedWithRod(__instance)) SeatedFishing.Passing = __instance;
    }

    private static Exception Finalizer(Exception __exception)
    {
        // The mark is cleared even when UpdateAttackBowDraw throws, so it cannot stay on and touch
        // later calls.
        SeatedFishing.Passing = null;
        return __exception;
    }
}

// The marked player does not count as attached.
[HarmonyPatch(typeof(Player), "IsAttached")]
internal static class SeatedNotAttached
{
    private static bool Prefix(Player __instance, ref bool __result)
    {
        if (SeatedFishing.Passing != __instance) return true;
        __result = false;
        return false;
    }
}

// The marked player does not count as being in an emote.
[HarmonyPatch(typeof(Player), "InEmote")]
internal static class SeatedNotInEmote
{
    private static bool Prefix(Player __instance, ref bool __result)
    {
        if (SeatedFishing.Passing != __instance) return true;
        __result = false;
        return false;
    }
}

// The marked player can move unless he is staggering.
[HarmonyPatch(typeof(Character), "CanMove")]
internal static class SeatedCanCast
{
    private static bool Prefix(Character __instance, ref bool __result)
    {
        // Only the marked player is answered here; every other character goes through the game's
        // own CanMove.
        if (SeatedFishing.Passing == null || !ReferenceEquals(SeatedFishing.Passing, __instance)) return true;
        __result = !__instance.IsStaggering();
        return false;
    }
}
