/*
 * Runs the visual tells and behaviour tweaks for hooked fish, plus the pure rules for arrival,
 * bait and bites. StruggleTells tracks each fishing float that has a caught fish. The fish's owner
 * publishes the network time of the next escape into the fish ZDO, and the float's owner publishes
 * a rounded line strain. Every client reads both values to tilt the float's bones before a
 * struggle and to straighten and quiver the rod line. Draw does nothing for a line until Tick has
 * registered its float and raised its tautness, and ForgetAll puts every tracked float's bones
 * back. Thrash splashes an escaping hooked fish on every client and, on the owner only, keeps it
 * near the surface and sets its run speed; the other classes take all their inputs as parameters.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Rodnarok
{
    internal static class StruggleTells
    {
        /// <summary>
        /// Strain is rounded to multiples of this before it goes into the float ZDO, so 0.437
        /// becomes 0.45 and small jitter does not cause a write every frame.
        /// </summary>
        private const float StrainStep = 0.05f;
        /// <summary>
        /// Degrees per second at which the float tilt falls toward a lower target; Step jumps
        /// straight to higher targets.
        /// </summary>
        private const float EaseBack = 60f;

        /// <summary>
        /// StruggleAtKey holds the next escape as network-time ticks, with 0 meaning none is known;
        /// StrainKey holds the rounded strain on the float ZDO.
        /// </summary>
        public static readonly int StruggleAtKey = "Rodnarok.struggleAt".GetStableHashCode();
        public static readonly int StrainKey = "Rodnarok.strain".GetStableHashCode();
        /// <summary>
        /// Read as a Time.time timestamp: Share compares it with Time.time and subtracts Time.time
        /// from it.
        /// </summary>
        private static readonly AccessTools.FieldRef<Fish, float> NextEscape = AccessTools.FieldRefAccess<Fish, float>("m_nextEscape");

        /// <summary>
        /// Tells holds the state for each float, and LinesDrawn points each float's rod line at the
        /// same Tell so that Draw can find it.
        /// </summary>
        private static readonly Dictionary<FishingFloat, Tell> Tells = new Dictionary<FishingFloat, Tell>();
        private static readonly Dictionary<LineConnect, Tell> LinesDrawn = new Dictionary<LineConnect, Tell>();
        /// <summary>
        /// Shared keeps the last due time published for each fish so repeat writes are skipped;
        /// Gone is a scratch list reused by Tick.
        /// </summary>
        private static readonly Dictionary<Fish, float> Shared = new Dictionary<Fish, float>();
        private static readonly List<FishingFloat> Gone = new List<FishingFloat>();

        /// <summary>
        /// Runs only on the fish owner and turns local time into network time: a due 3.5 s after
        /// Time.time at network time T is stored as T plus 35,000,000 ticks.
        /// </summary>
        public static void Share(Fish fish)
        {
            var nview = fish.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid() || !nview.IsOwner() || ZNet.instance == null)
            {
                return;
            }

            var zdo = nview.GetZDO();
            var due = NextEscape(fish);
            // When the fish is unhooked, already escaping, or past its due time, the cache is
            // cleared and the key is reset to 0, with a write only if the key was nonzero.
            if (!fish.IsHooked() || fish.IsEscaping() || due <= Time.time)
            {
                Shared.Remove(fish);
                if (zdo.GetLong(StruggleAtKey, 0L) != 0L)
                {
                    zdo.Set(StruggleAtKey, 0L);
                }
                return;
            }
            // The same due time was already published, so the ZDO already holds it.
            if (Shared.TryGetValue(fish, out var seen) && seen == due)
            {
                return;
            }
            Shared[fish] = due;
            zdo.Set(StruggleAtKey, ZNet.instance.GetTime().Ticks + (long) ((due - Time.time) * TimeSpan.TicksPerSecond));
        }

        /// <summary>
        /// Dropping the cache entry makes the next Share call write the ZDO again.
        /// </summary>
        public static void Forget(Fish fish)
        {
            Shared.Remove(fish);
        }

        /// <summary>
        /// Look holds bones with their rest local pose, captured on the first tilt. Until is
        /// seconds to the next escape, infinite when unknown or while struggling. Tautness and
        /// ShownQuiver are eased values that Draw reads.
        /// </summary>
        private sealed class Tell
        {
            public Fish Fish;
            public List<(Transform bone, Vector3 pos, Quaternion rot)> Look;
            public float Phase;
            public float Tilt;
            public float Restless;
            public Vector3 Axis = Vector3.right;
            public float Until = float.PositiveInfinity;
            public bool Struggling;
            public bool Taut;
            public float TautSeconds;
            public float Quiver;
            public float Tautness;
            public float ShownQuiver;
            public float Strain;
        }

        public static void Tick()
        {
            var rules = PlayRules.Now;
            // Ends tells whose float was destroyed or lost its catch, or all of them when the
            // warning rule is off; keys go into Gone first because End removes them from Tells.
            Gone.Clear();
            foreach (var pair in Tells.Where(pair => pair.Key == null || pair.Key.GetCatch() == null || !rules.StruggleWarning))
            {
                Gone.Add(pair.Key);
            }
            foreach (var ff in Gone)
            {
                End(ff);
            }

            if (!rules.StruggleWarning || ZNet.instance == null)
            {
                return;
            }
            // Creates or replaces a Tell for each float with a valid caught fish, then steps it.
            foreach (var ff in FishingFloat.GetAllInstances().Where(ff => ff != null))
            {
                var fish = ff.GetCatch();
                if (fish == null)
                {
                    continue;
                }
                var fishView = fish.GetComponent<ZNetView>();
                var floatView = ff.GetComponent<ZNetView>();
                if (fishView == null || !fishView.IsValid() || floatView == null || !floatView.IsValid())
                {
                    continue;
                }
                // A different fish on the same float gets a fresh Tell; the old bones are restored
                // first so the new Look captures the upright pose.
                if (!Tells.TryGetValue(ff, out var tell) || tell.Fish != fish)
                {
                    if (tell != null)
                    {
                        Upright(tell);
                    }
                    tell = new Tell { Fish = fish };
                    Tells[ff] = tell;
                    if (ff.m_rodLine != null)
                    {
                        LinesDrawn[ff.m_rodLine] = tell;
                    }
                }
                Step(ff, tell, fishView.GetZDO(), floatView, rules);
            }
        }

        private static void Step(FishingFloat ff, Tell tell, ZDO fishZdo, ZNetView floatView, FishingRules rules)
        {
            var fish = tell.Fish;
            // Struggling mirrors the flags Thrash.Step splashes on. A stored time 20,000,000 ticks
            // ahead gives an Until of 2 s, and a time already passed gives a negative value.
            tell.Struggling = fishZdo.GetInt(ZDOVars.s_hooked, 0) == 1 && fishZdo.GetFloat(ZDOVars.s_escape, 0f) > 0f;
            var at = fishZdo.GetLong(StruggleAtKey, 0L);
            tell.Until = at == 0L || tell.Struggling ? float.PositiveInfinity : (float) ((at - ZNet.instance.GetTime().Ticks) / (double) TimeSpan.TicksPerSecond);

            var floatZdo = floatView.GetZDO();
            // The float owner measures strain and publishes the rounded value, while other clients
            // read it, so remote viewers see steps of 0.05.
            if (floatView.IsOwner())
            {
                tell.Strain = Lines.StrainOf(ff);
                var quantised = Mathf.Round(tell.Strain / StrainStep) * StrainStep;
                // The approximate comparison stops the same rounded value from being rewritten
                // every frame.
                if (!Mathf.Approximately(floatZdo.GetFloat(StrainKey, 0f), quantised))
                {
                    floatZdo.Set(StrainKey, quantised);
                }
            }
            else
            {
                tell.Strain = floatZdo.GetFloat(StrainKey, 0f);
            }

            // The speed comes from the fish prefab, or 0 without a FishBook; it and the fish
            // quality (default 1) set the tautness window.
            var speed = FishBook.Current?.Speed(Utils.GetPrefabName(fish.gameObject)) ?? 0f;
            tell.TautSeconds = StruggleWarning.TautSeconds(speed, fishZdo.GetInt(ZDOVars.s_quality, 1), rules);
            tell.Taut = StruggleWarning.Taut(tell.Struggling, tell.Until, tell.TautSeconds);
            tell.Quiver = StruggleWarning.Quiver(tell.Struggling, tell.Taut, tell.Strain);
            tell.Tautness = StruggleWarning.EaseTaut(tell.Tautness, tell.Taut, Time.deltaTime);
            // Quiver eases toward its value only while taut and toward 0 otherwise, scaled by the
            // frame time.
            tell.ShownQuiver = StruggleWarning.EaseQuiver(tell.ShownQuiver, tell.Taut ? tell.Quiver : 0f, Time.deltaTime);

            // Restlessness applies only before a struggle; during one the target stays 0 so the
            // tilt eases back.
            tell.Restless = tell.Struggling ? 0f : StruggleWarning.Restlessness(tell.Until);
            var target = 0f;
            if (tell.Restless > 0f)
            {
                // Phase advances by the fraction of one tremble period that passed this frame, and
                // the horizontal axis comes from the fish's offset from the float.
                tell.Phase += Time.deltaTime / FloatTremble.Seconds(tell.Restless);
                target = FloatTremble.Degrees(tell.Restless, tell.Phase);
                var away = fish.transform.position - ff.transform.position;
                var (axisX, axisZ) = FloatTremble.Axis(away.x, away.z);
                tell.Axis = new Vector3(axisX, 0f, axisZ);
            }
            // Higher targets are taken at once and lower ones are approached at EaseBack, so a
            // drop from 12° to 0 takes 0.2 s.
            tell.Tilt = target > tell.Tilt ? target : Mathf.MoveTowards(tell.Tilt, target, EaseBack * Time.deltaTime);
            // With no tilt and no captured pose, the float is left untouched and no pose is
            // captured.
            if (tell.Tilt <= 0f && tell.Look == null)
            {
                return;
            }
            // The twist is applied to the captured rest pose rather than the current one, so
            // rotations do not pile up across frames.
            tell.Look ??= ArrivalSigns.LookOf(ff.gameObject);
            // The world axis is turned into the float's local frame because the bones are set in
            // local space; a near-zero axis gives no twist.
            var inBody = ff.transform.InverseTransformDirection(tell.Axis);
            var twist = tell.Tilt > 0f && inBody.sqrMagnitude > 0.0001f ? Quaternion.AngleAxis(tell.Tilt, inBody) : Quaternion.identity;
            foreach (var (bone, pos, rot) in tell.Look)
            {
                if (bone == null)
                {
                    continue;
                }
                bone.localPosition = twist * pos;
                bone.localRotation = twist * rot;
            }
        }

        /// <summary>
        /// Pulls each interior point toward the straight chord between the endpoints, plus a
        /// sideways and a vertical quiver. The endpoints are left alone, and each point moves by a
        /// fraction of the gap, so repeated calls converge.
        /// </summary>
        public static void Draw(LineConnect line)
        {
            if (!LinesDrawn.TryGetValue(line, out var tell) || tell.Tautness <= 0f)
            {
                return;
            }
            var renderer = line.GetComponent<LineRenderer>();
            if (renderer == null || !renderer.enabled || renderer.positionCount < 3)
            {
                return;
            }
            var count = renderer.positionCount;
            var start = renderer.GetPosition(0);
            var end = renderer.GetPosition(count - 1);
            var between = end - start;
            // uBody is world up in the line transform's frame; outward is perpendicular to both
            // the chord and up, or zero when they are parallel.
            var uBody = line.transform.InverseTransformDirection(Vector3.up);
            var outward = Vector3.Cross(between, uBody);
            outward = outward.sqrMagnitude > 0.0001f ? outward.normalized : Vector3.zero;
            // Offsets are divided by the x scale only, so they keep their size under a scaled
            // transform; a near-zero scale skips the division.
            var scale = line.transform.lossyScale.x;
            var offsetAxis = scale > 0.0001f ? outward / scale : outward;
            var strength = StruggleWarning.Straightness(tell.Tautness);
            var force = tell.ShownQuiver * tell.Tautness;
            for (var i = 1; i < count - 1; i++)
            {
                // With 5 points, the interior fractions are 0.25, 0.5 and 0.75.
                var fraction = (float) i / (count - 1);
                var lateral = StruggleWarning.QuiverOffset(force, fraction, Time.time);
                // The vertical part samples the same quiver a little later in time at half
                // amplitude, so it does not move in step with the sideways offset.
                var twinkle = uBody * (StruggleWarning.QuiverOffset(force, fraction, Time.time + 0.04111111f) * 0.5f);
                var target = Vector3.Lerp(start, end, fraction) + offsetAxis * lateral + (scale > 0.0001f ? twinkle / scale : twinkle);
                renderer.SetPosition(i, Vector3.Lerp(renderer.GetPosition(i), target, strength));
            }
        }

        /// <summary>
        /// Restores the captured rest poses and drops Look, so the next tilt captures the pose
        /// again.
        /// </summary>
        private static void Upright(Tell tell)
        {
            if (tell.Look == null)
            {
                return;
            }
            foreach (var (bone, pos, rot) in tell.Look)
            {
                if (bone == null)
                {
                    continue;
                }
                bone.localPosition = pos;
                bone.localRotation = rot;
            }
            tell.Look = null;
            tell.Tilt = 0f;
        }

        /// <summary>
        /// Also called for destroyed floats (null keys), so the rod line is only touched after the
        /// null check; Clean then drops entries for destroyed lines.
        /// </summary>
        private static void End(FishingFloat ff)
        {
            if (Tells.TryGetValue(ff, out var tell))
            {
                Upright(tell);
            }
            Tells.Remove(ff);
            if (ff != null && ff.m_rodLine != null)
            {
                LinesDrawn.Remove(ff.m_rodLine);
            }
            Clean();
        }

        /// <summary>
        /// Destroyed Unity objects compare equal to null here; the keys are collected first so the
        /// dictionary is not changed while being enumerated.
        /// </summary>
        private static void Clean()
        {
            var gone = new List<LineConnect>();
            foreach (var pair in LinesDrawn.Where(pair => pair.Key == null))
            {
                gone.Add(pair.Key);
            }
            foreach (var line in gone)
            {
                LinesDrawn.Remove(line);
            }
        }

        /// <summary>
        /// Restores the bones of every tracked float before emptying all three dictionaries.
        /// </summary>
        public static void ForgetAll()
        {
            foreach (var tell in Tells.Values)
            {
                Upright(tell);
            }
            Tells.Clear();
            LinesDrawn.Clear();
            Shared.Clear();
        }

        /// <summary>
        /// Returns a snapshot of the Tell for a float, or null if the float is not tracked; looked
        /// is the number of captured bones.
        /// </summary>
        [ForTest]
        public static (float until, float restless, float tilt, int looked, bool taut, float tautSeconds, float quiver, float strain, bool struggling, float tautness, float shownQuiver)? StateForTest(FishingFloat ff)
        {
            return ff != null && Tells.TryGetValue(ff, out var tell) ? (tell.Until, tell.Restless, tell.Tilt, tell.Look?.Count ?? 0, tell.Taut, tell.TautSeconds, tell.Quiver, tell.Strain, tell.Struggling, tell.Tautness, tell.ShownQuiver) : null;
        }

        /// <summary>
        /// sag is the largest distance of any interior point from the line through the endpoints;
        /// fewer than 2 points gives (0, 0).
        /// </summary>
        [ForTest]
        public static (int points, float sag) LineForTest(FishingFloat ff)
        {
            var renderer = ff != null && ff.m_rodLine != null ? ff.m_rodLine.GetComponent<LineRenderer>() : null;
            if (renderer == null || renderer.positionCount < 2)
            {
                return (0, 0f);
            }
            var count = renderer.positionCount;
            var start = renderer.GetPosition(0);
            var end = renderer.GetPosition(count - 1);
            var sag = 0f;
            for (var i = 1; i < count - 1; i++)
            {
                var point = renderer.GetPosition(i);
                var straight = start + Vector3.Project(point - start, end - start);
                sag = Mathf.Max(sag, Vector3.Distance(point, straight));
            }
            return (count, sag);
        }

        /// <summary>
        /// Returns the raw escape timestamp, or 0 for a null fish.
        /// </summary>
        [ForTest]
        public static float NextStruggleForTest(Fish fish)
        {
            return fish != null ? NextEscape(fish) : 0f;
        }
    }

    /// <summary>
    /// Runs each frame for a fish. Splashes depend only on the shared ZDO flags, while speed,
    /// waypoint and buoyancy changes happen on the owner.
    /// </summary>
    internal static class Thrash
    {
        /// <summary>
        /// Waypoints are kept no deeper than this far below the fish's water level, m_inWater.
        /// </summary>
        private const float UnderSurface = 0.05f;
        /// <summary>
        /// PushUp is an upward acceleration applied while the fish is below that level; RunAhead is
        /// how many metres ahead of the fish the run waypoint is placed.
        /// </summary>
        private const float PushUp = 30f;
        private const float RunAhead = 4f;
        private const float SplashEveryMin = 0.25f;
        internal const float SplashEveryMax = 0.45f;

        private static readonly AccessTools.FieldRef<Fish, float> WaterLevel = AccessTools.FieldRefAccess<Fish, float>("m_inWater");
        private static readonly AccessTools.FieldRef<Fish, Rigidbody> Body = AccessTools.FieldRefAccess<Fish, Rigidbody>("m_body");
        private static readonly AccessTools.FieldRef<Fish, Vector3> Waypoint = AccessTools.FieldRefAccess<Fish, Vector3>("m_waypoint");
        private static readonly AccessTools.FieldRef<Fish, ZNetView> View = AccessTools.FieldRefAccess<Fish, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Fish, bool> Fast = AccessTools.FieldRefAccess<Fish, bool>("m_fast");

        /// <summary>
        /// NextSplash is the Time.time of each fish's next splash; Runs holds the speed from before
        /// a run and the speed set for it.
        /// </summary>
        private static readonly Dictionary<Fish, float> NextSplash = new Dictionary<Fish, float>();
        private static readonly Dictionary<Fish, (float normal, float fast)> Runs = new Dictionary<Fish, (float normal, float fast)>();

        [ForTest]
        public static int SplashesForTest { get; private set; }

        public static void Step(Fish fish)
        {
            var nview = View(fish);
            if (nview == null || !nview.IsValid())
            {
                return;
            }
            var zdo = nview.GetZDO();
            // The owner clears a leftover escape value once the fish stops escaping, so that other
            // clients stop splashing and stop showing a struggle.
            if (nview.IsOwner() && !fish.IsEscaping() && zdo.GetFloat(ZDOVars.s_escape, 0f) > 0f)
            {
                zdo.Set(ZDOVars.s_escape, 0f);
            }
            if (nview.IsOwner())
            {
                Pace(fish);
            }
            if (zdo.GetInt(ZDOVars.s_hooked, 0) != 1 || zdo.GetFloat(ZDOVars.s_escape, 0f) <= 0f)
            {
                NextSplash.Remove(fish);
                return;
            }

            var now = Time.time;
            // The first qualifying frame splashes at once, and later splashes come every 0.25 to
            // 0.45 s.
            if (!NextSplash.TryGetValue(fish, out var due) || now >= due)
            {
                fish.m_jumpEffects.Create(fish.transform.position, Quaternion.identity, fish.transform, 1f, -1, default(ZDOID));
                SplashesForTest++;
                NextSplash[fish] = now + UnityEngine.Random.Range(SplashEveryMin, SplashEveryMax);
            }

            if (!nview.IsOwner())
            {
                return;
            }
            var surface = WaterLevel(fish) - UnderSurface;
            var waypoint = Waypoint(fish);
            // While running, the waypoint is replaced by a point 4 m further away from the local
            // player on the horizontal plane.
            if (Lines.IsRunning(fish) && Player.m_localPlayer != null)
            {
                var away = fish.transform.position - Player.m_localPlayer.transform.position;
                away.y = 0f;
                // Within 0.1 m horizontally of the player the direction is unusable, so the fish
                // keeps its own waypoint.
                if (away.sqrMagnitude > 0.01f)
                {
                    waypoint = fish.transform.position + away.normalized * RunAhead;
                }
            }
            if (waypoint.y < surface)
            {
                waypoint.y = surface;
            }
            Waypoint(fish) = waypoint;
            if (fish.transform.position.y < surface)
            {
                Body(fish).AddForce(Vector3.up * PushUp, ForceMode.Acceleration);
            }
        }

        /// <summary>
        /// While Lines reports a positive run speed, it sets m_speed, dividing by the avoid scale
        /// when m_fast so the product matches: wanting 6 at scale 2 sets 3. The speed from before
        /// the first run is kept for later.
        /// </summary>
        private static void Pace(Fish fish)
        {
            var wants = Lines.RunSpeedOf(fish);
            if (wants > 0f)
            {
                var normal = Runs.TryGetValue(fish, out var seen) ? seen.normal : fish.m_speed;
                var fast = Fast(fish) && fish.m_avoidSpeedScale > 0f ? wants / fish.m_avoidSpeedScale : wants;
                fish.m_speed = fast;
                Runs[fish] = (normal, fast);
                return;
            }
            if (!Runs.TryGetValue(fish, out var ours))
            {
                return;
            }
            // The old speed is restored only if m_speed still holds the value set here; otherwise
            // the later value is left alone.
            if (Mathf.Approximately(fish.m_speed, ours.fast))
            {
                fish.m_speed = ours.normal;
            }
            Runs.Remove(fish);
        }

        [ForTest]
        public static float RunSpeedForTest(Fish fish)
        {
            return fish != null && Runs.TryGetValue(fish, out var run) ? run.fast : 0f;
        }

        public static void Forget(Fish fish)
        {
            NextSplash.Remove(fish);
            Runs.Remove(fish);
        }
    }

    /// <summary>
    /// Fades from full strength near the target to a faint floor farther away.
    /// </summary>
    internal static class ApproachRing
    {
        public const float Reach = 0.6f;
        public const float Hover = 1.5f;
        public const float Faint = 0.15f;

        public static float Strength(float distance)
        {
            // Strength is 1 at 0.6 m or closer, 0.15 at 1.5 m or farther, and 0.575 at 1.05 m.
            var close = (distance - Reach) / (Hover - Reach);
            close = close < 0f ? 0f : close > 1f ? 1f : close;
            return 1f - (1f - Faint) * close;
        }
    }

    internal static class Arrival
    {
        /// <summary>
        /// A fish counts as claimed once a cast is out and nothing is hooked; WildFishMayTake is
        /// the inverse of that.
        /// </summary>
        public static bool Claimed(bool cast, bool hooked)
        {
            return cast && !hooked;
        }

        public static bool WildFishMayTake(bool claimed)
        {
            return !claimed;
        }

        /// <summary>
        /// Orders the bounds, clamps them at 0 and the roll to [0, 1]: (5, 2, 0.5) gives low 2 and
        /// high 5, so 3.5 s.
        /// </summary>
        public static float Seconds(float min, float max, double roll)
        {
            var low = Math.Max(0f, Math.Min(min, max));
            var high = Math.Max(0f, Math.Max(min, max));
            var t = Math.Min(1, Math.Max(0, roll));
            return (float) (low + (high - low) * t);
        }

        /// <summary>
        /// Priority order is Call when there is a world fish and the rule allows it, then
        /// TooLittleWater, then School if the last school is gone, otherwise Wait.
        /// </summary>
        public static ArrivalChoice Choose(bool worldFishToCall, bool waterAllowsSchool, bool lastSchoolGone, FishingRules rules)
        {
            if (worldFishToCall && rules.CallWorldFish)
            {
                return ArrivalChoice.Call;
            }
            if (!waterAllowsSchool)
            {
                return ArrivalChoice.TooLittleWater;
            }
            return lastSchoolGone ? ArrivalChoice.School : ArrivalChoice.Wait;
        }

        /// <summary>
        /// Either enough distance from the nearest player or enough depth on its own is sufficient.
        /// </summary>
        public static bool StartOutOfSight(float nearestPlayer, float underSurface, FishingRules rules)
        {
            return nearestPlayer >= rules.OutOfSight || underSurface >= rules.DiveDepth;
        }

        public static bool WaterAllowsSchool(bool placeToComeFrom, bool wayOut)
        {
            return placeToComeFrom && wayOut;
        }
    }

    internal static class ArrivalSign
    {
        public const float FarOff = 30f;
        public const float There = 4f;
        public const float SwirlFrom = 0.8f;

        private static readonly Dictionary<string, ArrivalSignKind> Signs = new Dictionary<string, ArrivalSignKind>(StringComparer.Ordinal)
        {
            ["Fish1"] = ArrivalSignKind.Rings,
            ["Fish6"] = ArrivalSignKind.Flicker,
            ["Fish2"] = ArrivalSignKind.Swirl,
            ["Fish5"] = ArrivalSignKind.Bulge,
            ["Fish7"] = ArrivalSignKind.Bloop,
            ["Fish8"] = ArrivalSignKind.Fizz,
            ["Fish12"] = ArrivalSignKind.Dome,
            ["Fish9"] = ArrivalSignKind.Glow,
            ["Fish11"] = ArrivalSignKind.Steam,
            ["Fish3"] = ArrivalSignKind.Boil,
            ["Fish10"] = ArrivalSignKind.Fin,
            ["Fish4_cave"] = ArrivalSignKind.Zigzag
        };

        /// <summary>
        /// A null or unlisted prefab falls back to Rings.
        /// </summary>
        public static ArrivalSignKind Of(string prefab)
        {
            return prefab != null && Signs.TryGetValue(prefab, out var sign) ? sign : ArrivalSignKind.Rings;
        }

        /// <summary>
        /// 0 at 30 m or more and 1 at 4 m or less; 17 m gives 1 minus 13/26, which is 0.5.
        /// </summary>
        public static float Nearness(float metres)
        {
            return 1f - Clamp01((metres - There) / (FarOff - There));
        }

        /// <summary>
        /// Interval falls from 1.9 at nearness 0 to 0.6 at nearness 1, while strength rises from
        /// 0.45 to 1.
        /// </summary>
        public static float Every(float nearness)
        {
            return 1.9f - 1.3f * Clamp01(nearness);
        }

        public static float Strength(float nearness)
        {
            return 0.45f + 0.55f * Clamp01(nearness);
        }

        /// <summary>
        /// Swirl shows only at nearness 0.8 or more, which is within 9.2 m.
        /// </summary>
        public static bool Shows(ArrivalSignKind sign, float nearness)
        {
            return sign != ArrivalSignKind.Swirl || nearness >= SwirlFrom;
        }

        public static bool Leaps(ArrivalSignKind sign)
        {
            return sign == ArrivalSignKind.Boil || sign == ArrivalSignKind.Fin;
        }

        /// <summary>
        /// Linear peaks of 1 at fractions 0.25 and 0.75, falling to 0 at 0, 0.5 and 1.
        /// </summary>
        public static float DawnDusk(float dayFraction)
        {
            return 1f - Math.Abs(Math.Abs(dayFraction * 2 - 1) - 0.5f) * 2f;
        }

        // 1 at midnight, 0 all day long.
        public static float Darkness(float dayFraction)
        {
            // At fraction 0.125 night is 0.5, giving about 0.71; between 0.25 and 0.75 both terms
            // are 0 or below, so the result is 0.
            var night = Math.Max((1 - dayFraction / 0.25f), (dayFraction - 0.75f) / 0.25f);
            return night <= 0 ? 0f : (float) Math.Sqrt(Math.Min(1, night));
        }

        private static float Clamp01(float v)
        {
            return v < 0 ? 0 : v > 1 ? 1 : v;
        }
    }

    internal static class BaitLoss
    {
        /// <summary>
        /// The window must be exceeded strictly, and a hooked fish is never a miss.
        /// </summary>
        public static bool Missed(bool bitten, bool hooked, float sinceBite, float window)
        {
            return bitten && !hooked && sinceBite > window;
        }

        /// <summary>
        /// Misses index the list from 1 and are capped at its last entry: with {0.1, 0.3, 0.5}, 5
        /// misses give 0.5; 0 misses, null or empty give 0.
        /// </summary>
        public static double TakeChance(int misses, double[] chances)
        {
            return misses < 1 || chances == null || chances.Length == 0 ? 0 : chances[Math.Min(misses, chances.Length) - 1];
        }

        /// <summary>
        /// The roll must be strictly below the chance, so a chance of 0 takes nothing for rolls of
        /// 0 or more.
        /// </summary>
        public static bool Taken(bool on, int misses, double roll, double[] chances)
        {
            return on && roll < TakeChance(misses, chances);
        }

        /// <summary>
        /// Fractions become percentages rounded to 2 places in the invariant culture, so 0.125 is
        /// written as "12.5"; null gives an empty string.
        /// </summary>
        public static string ChancesText(double[] chances)
        {
            return chances == null ? "" : string.Join(", ", chances.Select(c => Math.Round(c * 100, 2).ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Reverses ChancesText: "10, 25.5" gives {0.1, 0.255}. Any unparsable or out-of-range
        /// part, including an empty one, rejects the whole text with null.
        /// </summary>
        public static double[] ParseChances(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            var parts = text.Split(',');
            var chances = new double[parts.Length];
            for (var i = 0; i < parts.Length; i++)
            {
                if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var percent) || percent < 0 || percent > 100)
                {
                    return null;
                }
                chances[i] = percent / 100;
            }
            return chances;
        }

        public static bool SchoolLearned(int learned, int size)
        {
            return learned >= size;
        }
    }

    /// <summary>
    /// Biomes is a bit mask that BaitTable tests with a bitwise and; null baits become an empty
    /// list.
    /// </summary>
    internal sealed class FishKind
    {
        public FishKind(string prefab, IReadOnlyList<string> baits, int biomes = 0)
        {
            Prefab = prefab;
            Baits = baits ?? Array.Empty<string>();
            Biomes = biomes;
        }

        public string Prefab { get; }
        public IReadOnlyList<string> Baits { get; }
        public int Biomes { get; }
    }

    /// <summary>
    /// Built once from the kinds: bait maps to prefabs in input order, with repeated baits within a
    /// kind and empty bait names skipped.
    /// </summary>
    internal sealed class BaitTable
    {
        public const string PlainBait = "FishingBait";
        private static readonly IReadOnlyList<string> NoFish = Array.Empty<string>();
        private readonly Dictionary<string, List<string>> _fish = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        private readonly List<FishKind> _kinds = new List<FishKind>();

        public BaitTable(IEnumerable<FishKind> fish)
        {
            foreach (var kind in fish ?? Enumerable.Empty<FishKind>())
            {
                _kinds.Add(kind);
                foreach (var bait in kind.Baits.Where(b => !string.IsNullOrEmpty(b)).Distinct(StringComparer.Ordinal))
                {
                    if (!_fish.TryGetValue(bait, out var catches))
                    {
                        _fish[bait] = catches = new List<string>();
                    }
                    catches.Add(kind.Prefab);
                }
            }
            Baits = _fish.Keys.ToList();
        }

        public IReadOnlyList<string> Baits { get; }

        /// <summary>
        /// An unknown or null bait gives a shared empty list; known baits return the internal list
        /// itself.
        /// </summary>
        public IReadOnlyList<string> FishFor(string bait)
        {
            return bait != null && _fish.TryGetValue(bait, out var catches) ? catches : NoFish;
        }

        public IReadOnlyList<string> FishFor(string bait, int biome, bool biomeFishOnBait)
        {
            // Biome matching applies only to plain bait with BiomeFishOnBait on and a known biome.
            // Every other case uses the bait table alone.
            if (!biomeFishOnBait || bait != PlainBait || biome == 0)
            {
                return FishFor(bait);
            }
            // Builds a new list on every call by scanning all kinds.
            return _kinds.Where(k => Takes(k, bait, biome, true)).Select(k => k.Prefab).Distinct(StringComparer.Ordinal).ToList();
        }

        public bool Takes(string prefab, string bait, int biome, bool biomeFishOnBait)
        {
            // Only the first kind with a matching prefab is checked.
            var kind = _kinds.FirstOrDefault(k => k.Prefab == prefab);
            return kind != null && Takes(kind, bait, biome, biomeFishOnBait);
        }

        private static bool Takes(FishKind kind, string bait, int biome, bool biomeFishOnBait)
        {
            // A listed bait matches, or plain bait whose biome mask overlaps: biomes 0b0110 with
            // biome 0b0010 match.
            return kind.Baits.Contains(bait, StringComparer.Ordinal) || biomeFishOnBait && bait == PlainBait && (kind.Biomes & biome) != 0;
        }

        /// <summary>
        /// The biome-aware choice; the two overloads below use the bait table alone.
        /// </summary>
        public string Choose(string bait, double roll, Func<string, bool> fits, int biome, bool biomeFishOnBait)
        {
            return Pick(FishFor(bait, biome, biomeFishOnBait), roll, fits);
        }

        public string Choose(string bait, double roll)
        {
            return Choose(bait, roll, null);
        }

        public string Choose(string bait, double roll, Func<string, bool> fits)
        {
            return Pick(FishFor(bait), roll, fits);
        }

        /// <summary>
        /// The filter is applied first, then the roll is scaled to an index: 3 fish with roll 0.7
        /// give index 2. Rolls of 1 or more pick the last fish and negative rolls pick the first.
        /// </summary>
        private static string Pick(IReadOnlyList<string> all, double roll, Func<string, bool> fits)
        {
            var ok = fits != null ? all.Where(fits).ToList() : all;
            if (ok.Count == 0)
            {
                return null;
            }
            var i = (int) Math.Floor(Math.Max(0, roll) * ok.Count);
            return ok[Math.Min(i, ok.Count - 1)];
        }
    }

    internal static class Bite
    {
        public const float PullSeconds = 1f;
        public const float Pull = 14f;

        /// <summary>
        /// Inclusive: a fish exactly at reach counts as at the hook.
        /// </summary>
        public static bool FishAtHook(Spot fish, Spot hook, float reach)
        {
            return fish.To(hook) <= reach;
        }

        /// <summary>
        /// Inclusive at both ends, and a negative time since the bite is outside.
        /// </summary>
        public static bool InHookWindow(float sinceBite, float window)
        {
            return sinceBite >= 0 && sinceBite <= window;
        }

        /// <summary>
        /// False only when a bite happened and is still inside its window.
        /// </summary>
        public static bool TakesNibble(bool bitten, float sinceBite, float window)
        {
            return !bitten || !InHookWindow(sinceBite, window);
        }
    }

    internal static class BiteApproach
    {
        public const float From = 3f;

        /// <summary>
        /// Beyond 3 m or with no turn rate, the fish keeps its own speed. Otherwise the speed is
        /// capped at the turn in radians times the distance (at least reach) over 2: 90° at 2 m
        /// caps it near 1.57.
        /// </summary>
        public static float Speed(float own, float turnDegrees, float reach, float metresToHook)
        {
            if (metresToHook > From || turnDegrees <= 0)
            {
                return own;
            }
            var turning = turnDegrees * (float) Math.PI / 180f;
            return Math.Min(own, turning * Math.Max(metresToHook, reach) / 2);
        }
    }
}
