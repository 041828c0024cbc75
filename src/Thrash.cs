/*
 * Runs on each fish every frame through Step, reaching private fields of the game's Fish by
 * reflection. Every peer plays splashes, but only the fish's owner changes it. The owner clears a
 * stale escape flag, sets the fish's speed while its line runs and restores it afterwards, and
 * steers its waypoint and body. Per-fish splash times and saved speeds are kept in two
 * dictionaries, and Forget clears them for one fish.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Rodnarok
{
    // A hooked fish that is escaping splashes and is kept at the surface; one that runs with the
    // line heads away from the local player.
    internal static class Thrash
    {
        /// <summary>
        /// The surface target sits 0.05 below the water level. PushUp is an upward acceleration,
        /// and splashes come 0.25 to 0.45 seconds apart.
        /// </summary>
        private const float UnderSurface = 0.05f;
        private const float PushUp = 30f;
        private const float RunAhead = 4f;
        private const float SplashEveryMin = 0.25f;
        private const float SplashEveryMax = 0.45f;

        private static readonly AccessTools.FieldRef<Fish, float> WaterLevel = AccessTools.FieldRefAccess<Fish, float>("m_inWater");
        private static readonly AccessTools.FieldRef<Fish, Rigidbody> Body = AccessTools.FieldRefAccess<Fish, Rigidbody>("m_body");
        private static readonly AccessTools.FieldRef<Fish, Vector3> Waypoint = AccessTools.FieldRefAccess<Fish, Vector3>("m_waypoint");
        private static readonly AccessTools.FieldRef<Fish, ZNetView> View = AccessTools.FieldRefAccess<Fish, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Fish, bool> Fast = AccessTools.FieldRefAccess<Fish, bool>("m_fast");

        private static readonly Dictionary<Fish, float> NextSplash = new Dictionary<Fish, float>();
        private static readonly Dictionary<Fish, (float Original, float Set)> Runs = new Dictionary<Fish, (float Original, float Set)>();

        [ForTestAttribute]
        public static int SplashesForTest { get; private set; }

        public static void Step(Fish fish)
        {
            ZNetView view = View(fish);
            if (view == null || !view.IsValid()) return;
            ZDO zdo = view.GetZDO();
            // Only the owner writes the ZDO. An escape flag left set after the fish stopped
            // escaping is cleared here, so peers stop splashing it.
            if (view.IsOwner() && !fish.IsEscaping() && zdo.GetFloat(ZDOVars.s_escape, 0f) > 0f)
                zdo.Set(ZDOVars.s_escape, 0f);
            if (view.IsOwner()) Pace(fish);
            // Splashes are only for a fish that is both hooked and escaping. Otherwise its timer
            // is dropped, so the next escape splashes at once.
            if (zdo.GetInt(ZDOVars.s_hooked, 0) != 1 || zdo.GetFloat(ZDOVars.s_escape, 0f) <= 0f)
            {
                NextSplash.Remove(fish);
                return;
            }
            float now = Time.time;
            if (!NextSplash.TryGetValue(fish, out float next) || now >= next)
            {
                fish.m_jumpEffects.Create(fish.transform.position, Quaternion.identity, fish.transform, 1f, -1, default(ZDOID));
                SplashesForTest++;
                NextSplash[fish] = now + Random.Range(SplashEveryMin, SplashEveryMax);
            }
            if (!view.IsOwner()) return;
            float surface = WaterLevel(fish) - UnderSurface;
            Vector3 target = Waypoint(fish);
            if (Lines.IsRunning(fish) && Player.m_localPlayer != null)
            {
                Vector3 away = fish.transform.position - Player.m_localPlayer.transform.position;
                away.y = 0f;
                // A fish within 0.1 m of the player horizontally has no clear direction away, so
                // it keeps its own waypoint.
                if (away.sqrMagnitude > 0.01f)
                    target = fish.transform.position + away.normalized * RunAhead;
            }
            // The waypoint is never set below the surface, and a fish already under the surface is
            // pushed up.
            if (target.y < surface) target.y = surface;
            Waypoint(fish) = target;
            if (fish.transform.position.y < surface)
                Body(fish).AddForce(Vector3.up * PushUp, ForceMode.Acceleration);
        }

        private static void Pace(Fish fish)
        {
            float run = Lines.RunSpeedOf(fish);
            if (run > 0f)
            {
                // The speed from before the run's first frame is kept across later frames, rather
                // than the speed set on the frame before.
                float original = Runs.TryGetValue(fish, out (float Original, float Set) was) ? was.Original : fish.m_speed;
                // In fast mode the run speed is divided by m_avoidSpeedScale: a run of 6 with a
                // scale of 1.5 sets m_speed to 4.
                float speed = Fast(fish) && fish.m_avoidSpeedScale > 0f ? run / fish.m_avoidSpeedScale : run;
                fish.m_speed = speed;
                Runs[fish] = (original, speed);
                return;
            }
            if (!Runs.TryGetValue(fish, out (float Original, float Set) kept)) return;
            // The saved speed comes back only if m_speed still holds what Pace set. A speed
            // changed since by other code is left as it is.
            if (Mathf.Approximately(fish.m_speed, kept.Set)) fish.m_speed = kept.Original;
            Runs.Remove(fish);
        }

        [ForTestAttribute]
        public static float RunSpeedForTest(Fish fish) =>
            fish != null && Runs.TryGetValue(fish, out (float Original, float Set) run) ? run.Set : 0f;

        /// <summary>
        /// Otherwise a fish leaves these dictionaries only when Step finds it no longer escaping,
        /// or Pace finds its run over.
        /// </summary>
        public static void Forget(Fish fish)
        {
            NextSplash.Remove(fish);
            Runs.Remove(fish);
        }
    }
}
