using System;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;

namespace Rodnarok
{

    // A projectile's hit, passed by the rod's own rules first.
    // Runs early, and before spearfishing.
    [HarmonyPatch(typeof(Projectile), "OnHit")]
    internal static class RodOnlyHit
    {
        [UsedImplicitly]
        [HarmonyPriority(Priority.First)]
        [HarmonyBefore("org.bepinex.plugins.spearfishing")]
        private static void Prefix(Projectile __instance, Collider collider)
        {
            RodOnly.Hit(__instance, collider);
        }

        // Also when the original THROWS: a hit it declines must not be held
        // for the next one, which would have nothing to do with it.
        [UsedImplicitly]
        private static Exception Finalizer(Exception __exception)
        {
            RodOnly.Done();
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Projectile), "FindHitObject")]
    internal static class RodOnlyHidden
    {
        [UsedImplicitly]
        private static void Postfix(ref GameObject __result)
        {
            // Every object a projectile finds passes through RodOnly.Seen, which may replace it.
            __result = RodOnly.Seen(__result);
        }
    }
}
