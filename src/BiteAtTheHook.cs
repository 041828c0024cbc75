/*
 * Harmony patches that hook fishing floats, fish, item stands, water tiles, player noise, attacks
 * and line drawing, and hand each event to static helpers such as Bites, Lines, Schools,
 * CalmStands and CalmWaters. A prefix that returns false skips the game's method, and one that
 * returns true lets it run. Two patch pairs share state across a call: FloatStep passes the line
 * value from its prefix to its postfix through __state, and SchoolHearsNoNoise sets a static field
 * during a fish's update that NoiseUnheardBySchools reads. The destroy and disable patches drop
 * per-instance state kept by the helpers.
 */
using System;
using System.Linq;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;

namespace Rodnarok
{

    // What decides whether a fish that takes the bait bites at
    // this float.
    [HarmonyPatch(typeof(FishingFloat), "Nibble")]
    internal static class BiteAtTheHook
    {
        [UsedImplicitly]
        private static bool Prefix(FishingFloat __instance, Fish fish, bool correctBait)
        {
            // Returning true lets the game's Nibble run, so a wrong bait or a missing fish is left
            // to the game; Bites.Counts is only asked, thanks to short-circuiting, with the right
            // bait and a real fish, and its false skips the game's bite.
            return !correctBait || fish == null || Bites.Counts(__instance, fish);
        }
    }

    [HarmonyPatch(typeof(FishingFloat), "RPC_Nibble")]
    internal static class BitePullsUnder
    {
        [UsedImplicitly]
        private static void Postfix(FishingFloat __instance, bool correctBait)
        {
            // Only a nibble at the right bait is passed on, after the game's RPC_Nibble;
            // BareFloatTakesNoBite patches the same method with a prefix.
            if (correctBait)
            {
                Bites.Bitten(__instance);
            }
        }
    }

    // The catch window, stretched before the hook is tried.
    [HarmonyPatch(typeof(FishingFloat), "TryToHook")]
    internal static class HookWindowStretched
    {
        [UsedImplicitly]
        private static void Prefix(FishingFloat __instance)
        {
            Bites.StretchWindow(__instance);
        }
    }

    // Runs right after Valheim's own movement, so what it does is
    // on top of it. The line before the step is taken first.
    [HarmonyPatch(typeof(FishingFloat), "FixedUpdate")]
    internal static class FloatStep
    {
        [UsedImplicitly]
        private static void Prefix(FishingFloat __instance, out float __state)
        {
            // Harmony hands the value set here to the postfix of the same call, so StallLine sees
            // the line as it was before the game's step moved anything.
            __state = Bites.LineBefore(__instance);
            // Before the game's step, so the hooked drain it charges is already scaled.
            Bites.ScaleHookedDrain(__instance);
        }

        [UsedImplicitly]
        private static void Postfix(FishingFloat __instance, float __state)
        {
            // StallLine compares the line after the game's step with the value read before it.
            Bites.StallLine(__instance, __state);

            // These steps run after StallLine and in this order on each physics step of the float.
            Lines.Step(__instance);
            Bites.Pull(__instance);
            Bites.WatchBait(__instance);
        }
    }

    [HarmonyPatch(typeof(FishingFloat), "RPC_Nibble")]
    internal static class BareFloatTakesNoBite
    {
        [UsedImplicitly]
        private static bool Prefix(FishingFloat __instance, ZDOID fishID)
        {
            // With no ZNetScene, as when no world is loaded, the fish is null and Bites.Refuses
            // decides with no fish.
            var fish = ZNetScene.instance != null
                ? ZNetScene.instance.FindInstance(fishID)?.GetComponent<Fish>()
                : null;

            // A refusal returns false, which skips the game's RPC_Nibble.
            return !Bites.Refuses(__instance, fish);
        }
    }

    // Every message the float gives is passed on to its line.
    [HarmonyPatch(typeof(FishingFloat), "Message")]
    internal static class BreaksAreTold
    {
        [UsedImplicitly]
        private static void Prefix(FishingFloat __instance, string msg)
        {
            // As a prefix, the line gets the message before the game's own Message handles it.
            Lines.BrokeMessage(__instance, msg);
        }
    }

    // A line that is destroyed is forgotten, however it went.
    [HarmonyPatch(typeof(FishingFloat), "OnDestroy")]
    internal static class LineForgets
    {
        [UsedImplicitly]
        private static void Postfix(FishingFloat __instance)
        {
            // Both helpers drop their state for this float, so no entry outlives it.
            Lines.Forget(__instance);
            Bites.Forget(__instance);
        }
    }

    // A fish with no figure of ours keeps the game's own stamina use.
    [HarmonyPatch(typeof(Fish), "GetStaminaUse")]
    internal static class StallCost
    {
        [UsedImplicitly]
        private static bool Prefix(Fish __instance, ref float __result)
        {
            // A null figure returns true, so the game computes the stamina use; otherwise the
            // figure becomes the result and the game's method is skipped.
            var figure = Bites.StaminaFigure(__instance);
            if (figure == null)
            {
                return true;
            }

            __result = figure.Value;
            return false;
        }
    }

    [HarmonyPatch(typeof(ItemStand), "Awake")]
    internal static class StandWakes
    {
        [UsedImplicitly]
        private static void Postfix(ItemStand __instance)
        {
            CalmStands.Woke(__instance);
        }
    }

    [HarmonyPatch(typeof(ItemStand), "Interact")]
    internal static class StandSwitchesCalm
    {
        [UsedImplicitly]
        private static bool Prefix(ItemStand __instance, Humanoid user, bool hold, bool alt, ref bool __result)
        {
            // CalmStands.Interact decides both whether the game's Interact runs and, through the
            // ref result, what the interaction reports.
            return CalmStands.Interact(__instance, user, hold, alt, ref __result);
        }
    }

    [HarmonyPatch(typeof(ItemStand), "GetHoverText")]
    internal static class StandTellsCalm
    {
        [UsedImplicitly]
        private static void Postfix(ItemStand __instance, ref string __result)
        {
            // The game's hover text is built first and then handed to CalmStands to be changed or
            // replaced.
            __result = CalmStands.Hover(__instance, __result);
        }
    }

    [HarmonyPatch(typeof(ItemStand), "DropItem")]
    internal static class StandDropsTrophy
    {
        [UsedImplicitly]
        private static void Postfix(ItemStand __instance)
        {
            // Dropping the item and destroying the attachment (below) both end in Taken, so either
            // way of losing the trophy is seen.
            CalmStands.Taken(__instance);
        }
    }

    [HarmonyPatch(typeof(ItemStand), "RPC_DestroyAttachment")]
    internal static class StandLosesTrophy
    {
        [UsedImplicitly]
        private static void Postfix(ItemStand __instance)
        {
            CalmStands.Taken(__instance);
        }
    }

    [HarmonyPatch(typeof(WaterVolume), "Start")]
    internal static class TileStarts
    {
        [UsedImplicitly]
        private static void Postfix(WaterVolume __instance)
        {
            // Runs once the game has started the water tile.
            CalmWaters.TileStarted(__instance);
        }
    }

    // A school's fish go to the float the school picks for them.
    [HarmonyPatch(typeof(Fish), "FindFloat")]
    internal static class SchoolFloatChoice
    {
        [UsedImplicitly]
        private static bool Prefix(Fish __instance, ref FishingFloat __result)
        {
            // A fish that is neither a school's nor called looks for a float the game's own way.
            if (!Schools.IsOurs(__instance) && !Schools.IsCalled(__instance))
            {
                return true;
            }

            // The school's choice replaces the game's search, which is skipped.
            __result = Schools.FloatFor(__instance);
            return false;
        }

        // A world fish leaves alone a float that a school or a called fish is coming to.
        [UsedImplicitly]
        private static void Postfix(Fish __instance, ref FishingFloat __result)
        {
            // Only a wild fish's found float is cleared, and only when Arrival.WildFishMayTake
            // refuses for what Schools.Claimed reports on that float; a school or called fish
            // keeps its result.
            if (__result != null && !Schools.IsOurs(__instance) && !Schools.IsCalled(__instance)
                && !Arrival.WildFishMayTake(Schools.Claimed(__result)))
            {
                __result = null;
            }
        }
    }

    // Which school fish is moving right now, so that the noise
    // check below can leave it out.
    [HarmonyPatch(typeof(Fish), "CustomFixedUpdate")]
    internal static class SchoolHearsNoNoise
    {
        /// <summary>
        /// Set for the length of one fish's CustomFixedUpdate and read by NoiseUnheardBySchools;
        /// null means no school or called fish is moving.
        /// </summary>
        internal static Fish Moving;

        [UsedImplicitly]
        private static void Prefix(Fish __instance)
        {
            // A wild fish sets it to null, so the noise check runs normally for it.
            Moving = Schools.IsOurs(__instance) || Schools.IsCalled(__instance)
                ? __instance
                : null;
        }

        [UsedImplicitly]
        private static Exception Finalizer(Exception __exception)
        {
            // A finalizer runs whether the update returned or threw, so Moving is cleared in both
            // cases; returning the exception unchanged lets it propagate as before.
            Moving = null;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Player), "GetPlayerNoiseRange")]
    internal static class NoiseUnheardBySchools
    {
        [UsedImplicitly]
        private static bool Prefix(ref Player __result)
        {
            // Outside a school or called fish's update, the game's GetPlayerNoiseRange runs as
            // usual.
            if (SchoolHearsNoNoise.Moving == null)
            {
                return true;
            }

            // Reporting no player means a school fish finds no noisy player during its update.
            __result = null;
            return false;
        }
    }

    // Fish of a biome that have no plain bait of their own may
    // still take it, when the rules and the fish book say so.
    [HarmonyPatch(typeof(Fish), "TestBate")]
    internal static class BiomeFishTakePlainBait
    {
        private const string PlainBait = BaitTable.PlainBait;

        [UsedImplicitly]
        private static bool Prefix(Fish __instance, FishingFloat ff, ref bool __result)
        {
            // With the rule off, no float, or a bait other than plain bait, the game's TestBate
            // decides.
            if (!PlayRules.Now.BiomeFishOnBait || ff == null || ff.GetBait() != PlainBait)
            {
                return true;
            }

            // A fish that already lists plain bait among its baits is left to the game's test.
            if (__instance.m_baits.Any(b => b?.m_bait != null && b.m_bait.name == PlainBait))
            {
                return true;
            }

            var book = FishBook.Current;
            // With no fish book, or when the book does not say this fish in the float's biome
            // takes plain bait, the game decides.
            if (book == null
                || !book.Baits.Takes(
                    Utils.GetPrefabName(__instance.gameObject),
                    PlainBait,
                    FishBook.BiomeAt(ff.transform.position),
                    true))
            {
                return true;
            }

            // The chance comes from the first bait entry with a bait set; with a chance of 0.4 a
            // roll of 0.25 bites and 0.6 does not, and a fish with no such entry never bites here.
            var setting = __instance.m_baits.FirstOrDefault(b => b?.m_bait != null);
            __result = setting != null && UnityEngine.Random.value < setting.m_chance;
            return false;
        }
    }

    [HarmonyPatch(typeof(Fish), "CustomFixedUpdate")]
    internal static class StruggleShows
    {
        [UsedImplicitly]
        private static void Postfix(Fish __instance)
        {
            // Each physics step of a fish runs the thrash, then shares the struggle, then applies
            // heaves.
            Thrash.Step(__instance);
            StruggleTells.Share(__instance);
            Heaves.MoveFish(__instance);
        }
    }

    [HarmonyPatch(typeof(Fish), "OnDisable")]
    internal static class StruggleForgets
    {
        [UsedImplicitly]
        private static void Postfix(Fish __instance)
        {
            // Disabling a fish clears the same three helpers that StruggleShows steps.
            Thrash.Forget(__instance);
            StruggleTells.Forget(__instance);
            Heaves.Forget(__instance);
        }
    }

    // The line is drawn taut once the game has laid it out.
    [HarmonyPatch(typeof(LineConnect), "LateUpdate")]
    internal static class LineDrawnTaut
    {
        [UsedImplicitly]
        private static void Postfix(LineConnect __instance)
        {
            // Runs after the game's LateUpdate, so the drawing is applied after the game's layout
            // of the line.
            StruggleTells.Draw(__instance);
        }
    }

    // The rod's secondary attack with a fish on the line heaves it, in place of the attack.
    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    internal static class SecondaryAttackHeaves
    {
        [UsedImplicitly]
        private static bool Prefix(Humanoid __instance, bool secondaryAttack)
        {
            // The game's attack runs unless this is a secondary attack by the local player and
            // some float owned by that player holds a catch.
            if (!secondaryAttack || __instance is not Player player || player != Player.m_localPlayer
                || !FishingFloat.GetAllInstances().Any(ff => ff != null && Lines.OwnerOf(ff) == player && ff.GetCatch() != null))
            {
                return true;
            }

            // The heave replaces the attack: returning false skips StartAttack.
            Heaves.Pressed(player);
            return false;
        }
    }

    [HarmonyPatch(typeof(Fish), "OnHooked")]
    internal static class SchoolScattersOnHook
    {
        [UsedImplicitly]
        private static void Postfix(Fish __instance, FishingFloat ff)
        {
            // Runs after the game's OnHooked with the fish and the float it took.
            Schools.Hooked(__instance, ff);
        }
    }

    // A school fish keeps its old waypoint when the new one is
    // neither a float nor a deep way to go.
    [HarmonyPatch(typeof(Fish), "RandomizeWaypoint")]
    internal static class TurnedDownPlaceHoldsNoFish
    {
        [UsedImplicitly]
        private static void Prefix(Fish __instance, out Before __state)
        {
            // The waypoint and its flag are saved before RandomizeWaypoint can overwrite them, so
            // the postfix can put them back.
            __state = new Before
            {
                Place = Waypoint(__instance),
                Had = HaveWaypoint(__instance)
            };
        }

        [UsedImplicitly]
        private static void Postfix(Fish __instance, ref bool __result, Before __state)
        {
            // Wild fish keep whatever the game chose.
            if (!Schools.IsOurs(__instance) && !Schools.IsCalled(__instance))
            {
                return;
            }

            // A new waypoint stands only if the game made one and it either targets a float or
            // Schools.DeepWayTo accepts the way to it.
            if (__result
                && (WaypointFloat(__instance) != null
                    || Schools.DeepWayTo(__instance, Waypoint(__instance))))
            {
                return;
            }

            // Otherwise the saved waypoint and flag are restored and the call reports that no new
            // waypoint was set.
            Waypoint(__instance) = __state.Place;
            HaveWaypoint(__instance) = __state.Had;
            __result = false;
        }

        /// <summary>
        /// These field references read and write the game's private fields by ref, which is what
        /// lets the restore above assign to them.
        /// </summary>
        private static readonly AccessTools.FieldRef<Fish, Vector3> Waypoint =
            AccessTools.FieldRefAccess<Fish, Vector3>("m_waypoint");

        private static readonly AccessTools.FieldRef<Fish, bool> HaveWaypoint =
            AccessTools.FieldRefAccess<Fish, bool>("m_haveWaypoint");

        private static readonly AccessTools.FieldRef<Fish, FishingFloat> WaypointFloat =
            AccessTools.FieldRefAccess<Fish, FishingFloat>("m_waypointFF");

        /// <summary>
        /// Carries the saved waypoint from prefix to postfix as Harmony's __state.
        /// </summary>
        internal struct Before
        {
            public Vector3 Place;
            public bool Had;
        }
    }
}
