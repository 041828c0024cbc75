using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Rodnarok
{
    internal static class FloatWisps
    {
        private static readonly AccessTools.FieldRef<SE_Demister, GameObject> BallOf =
            AccessTools.FieldRefAccess<SE_Demister, GameObject>("m_ballInstance");
        private static readonly AccessTools.FieldRef<SE_Demister, Vector3> BallVelocity =
            AccessTools.FieldRefAccess<SE_Demister, Vector3>("m_ballVel");
        private static readonly AccessTools.FieldRef<FishingFloat, float> NibbleTime =
            AccessTools.FieldRefAccess<FishingFloat, float>("m_nibbleTime");
        private static readonly AccessTools.FieldRef<FishingFloat, Fish> Nibbler =
            AccessTools.FieldRefAccess<FishingFloat, Fish>("m_nibbler");
        private static readonly AccessTools.FieldRef<LightFlicker, float> BaseIntensity =
            AccessTools.FieldRefAccess<LightFlicker, float>("m_baseIntensity");

        // Where each busy wisp is going, and the arrival the game handed over.
        private sealed class Guard
        {
            public WispMotion Motion;
            public WispTask Task;
            public LightFlicker Flicker; // the ball's light
            public float OwnIntensity;   // what it would light by on its own
            public float Bright = 1f;    // how far above the blink it is lit right now
        }

        // The area each trip wire has grown by, and the clone standing in for it.
        private sealed class Clearing
        {
            public GameObject OverWearer;
            public float OwnRange;
        }

        private static readonly Dictionary<SE_Demister, Guard> Guards = new Dictionary<SE_Demister, Guard>();
        private static readonly Dictionary<Demister, Clearing> Clearings = new Dictionary<Demister, Clearing>();
        private static readonly HashSet<Demister> Copies = new HashSet<Demister>();

        // Every wisp standing guard this frame, and each pass that has come over.
        private static readonly Dictionary<Demister, GameObject> Guarding = new Dictionary<Demister, GameObject>();
        private static readonly List<Demister> Ended = new List<Demister>();

        // Where the busy wisp was told to go, and the glow it was given: watched without a
        // player to look at and rod to steer by.
        [ForTest]
        public static WispTask TaskForTest { get; private set; }
        [ForTest]
        public static float BrightForTest { get; private set; } = 1f;

        // The clone standing in for the trip wire, or null when there is none yet.
        [ForTest]
        public static Demister ClearingOverWearerForTest(Demister wisps)
        {
            if (wisps == null || !Clearings.TryGetValue(wisps, out var clearing) || clearing.OverWearer == null)
            {
                return null;
            }
            return clearing.OverWearer.GetComponent<Demister>();
        }

        private const string GuardsFor = "RodnarokWispGuards"; // the guard's id, on the wisp's own ZDO
        private const float OverWearer = 3.5f;                 // how far above the trip wire that clone stands

        /// <summary>
        /// Only the local player's wisp is steered here. Other clients learn of the guard through
        /// the key written to the ball's ZDO.
        /// </summary>
        public static void Steer(SE_Demister wisplight, float seconds)
        {
            if (!(wisplight.m_character is Player player) || player != Player.m_localPlayer)
            {
                return;
            }
            var ball = BallOf(wisplight);
            var view = ball != null ? ball.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid())
            {
                // Without a valid view there is no ZDO to mark, so any guard for this wisp is
                // dropped.
                Guards.Remove(wisplight);
                return;
            }

            var casting = Settings.FloatWisp ? CrosshairRing.OwnFloat() : null;
            // A float that FloatWisp.Guards rejects counts as no float, so a guarding wisp turns
            // back.
            if (casting != null && !FloatWisp.Guards(true, Schools.LeftFloat(casting), casting.GetCatch() != null))
            {
                casting = null;
            }
            Guards.TryGetValue(wisplight, out var guard);

            if (casting == null)
            {
                if (guard == null)
                {
                    // With no float and no guard, the game keeps steering this ball.
                    return; // a spell flying on its own course
                }
                Return(wisplight, player, ball, view, guard, seconds);
                return;
            }

            if (guard == null)
            {
                var at = ball.transform.position;
                var vel = BallVelocity(wisplight);
                // Starts from the ball's current position and velocity, so taking over causes no
                // jump.
                guard = new Guard { Motion = new WispMotion(at.x, at.y, at.z) { VX = vel.x, VY = vel.y, VZ = vel.z } };
                guard.Flicker = ball.GetComponentInChildren<LightFlicker>();
                if (guard.Flicker != null)
                {
                    // Read once, before Shine first overwrites the base intensity, so later
                    // brightness scales the original and does not compound.
                    guard.OwnIntensity = BaseIntensity(guard.Flicker); // lighting by hand from here on
                }
                Guards[wisplight] = guard;
                // Tick on every client reads this key back to find which player the wisp guards.
                // Return sets it to None to end that.
                view.GetZDO().Set(GuardsFor, player.GetZDOID()); // so every screen holds it there
            }

            var window = PlayRules.Now.HookWindow;
            var fish = casting.GetCatch();
            // Biting needs nothing hooked, a nibbler, a recorded nibble time and no more than the
            // hook window since it. With a window of 2 and a nibble at 10, it holds until just
            // before 12.
            var biting = fish == null && Nibbler(casting) != null && NibbleTime(casting) > 0f && Time.time - NibbleTime(casting) < window;
            guard.Task = FloatWisp.Task(true, biting, fish != null);

            // Wherever it is going, the float is moving, and it sees that: it gets there
            // again instead of flying off to where the float started.
            var offset = FloatWisp.Offset(guard.Task, Time.time);
            // Recomputed every frame from the float's current position, so the wisp follows a
            // drifting float.
            var to = casting.transform.position + new Vector3(offset.X, offset.Y, offset.Z);
            Move(wisplight, ball, guard, to, seconds);
            Shine(guard, FloatWisp.Brightness(guard.Task, Time.time - NibbleTime(casting), window));
        }

        // The light a few frames can tell you, because the game puts it out every one of
        // those few frames and lights the sky with it too.
        private static void Shine(Guard guard, float bright)
        {
            guard.Bright = bright;
            BrightForTest = bright;
            if (guard.Flicker != null)
            {
                // Scales the stored original, so bright 1 restores it exactly and 0.5 halves it.
                BaseIntensity(guard.Flicker) = guard.OwnIntensity * bright;
            }
        }

        // Standing at the float with the rod in hand the wisps hover over it, far out
        // where they would not be welcome otherwise.
        //
        // Their trip wire is their own too: a larger one is built over each of theirs for
        // as long as they do. The game only puts a pack over anything standing on it, and
        // gates nothing but that, so the area stays a trip wire -- it only watches wider.

        public static void Tick()
        {
            Guarding.Clear();
            foreach (var wisps in Demister.GetDemisters())
            {
                // Clones and wisps without a force field are skipped.
                if (wisps == null || Copies.Contains(wisps) || wisps.m_forceField == null)
                {
                    continue;
                }
                var view = wisps.GetComponentInParent<ZNetView>();
                var id = view != null && view.IsValid() ? view.GetZDO().GetZDOID(GuardsFor) : ZDOID.None;
                // Null when the guarded player's object is not loaded on this client, and then the
                // wisp counts as not guarding.
                var guarded = id.IsNone() ? null : ZNetScene.instance.FindInstance(id);
                if (guarded != null)
                {
                    Guarding[wisps] = guarded;
                }
            }

            foreach (var pair in Guarding)
            {
                var wisps = pair.Key;
                var guarded = pair.Value;
                if (!Clearings.TryGetValue(wisps, out var clearing))
                {
                    // The clone goes into Copies before anything else, so the next Tick does not
                    // take it for a guarding wisp and clone it again.
                    var copy = Object.Instantiate(wisps.gameObject);
                    copy.name = "RodnarokWisplightClearing";
                    var copied = copy.GetComponent<Demister>();
                    if (copied != null)
                    {
                        Copies.Add(copied);
                    }
                    // The range is saved before being set to 6, so End can put it back.
                    clearing = new Clearing { OverWearer = copy, OwnRange = wisps.m_forceField.endRange };
                    Clearings[wisps] = clearing;
                    wisps.m_forceField.endRange = FloatWisp.PocketRange;
                }
                // The clone may already be destroyed, and Unity's null check covers that.
                if (clearing.OverWearer != null)
                {
                    // Kept 3.5 units above the guarded player every frame, while the original wisp
                    // stays over the float.
                    clearing.OverWearer.transform.position = guarded.transform.position + Vector3.up * OverWearer;
                }
            }

            // Collected first because End removes from Clearings, which cannot change while it is
            // being enumerated.
            Ended.Clear();
            foreach (var pair in Clearings)
            {
                if (!Guarding.ContainsKey(pair.Key))
                {
                    Ended.Add(pair.Key);
                }
            }
            foreach (var wisps in Ended)
            {
                End(wisps);
            }
        }

        private static void End(Demister demister)
        {
            if (!Clearings.TryGetValue(demister, out var clearing))
            {
                return;
            }
            // Removed first, so the entry goes even when the demister itself is already gone.
            Clearings.Remove(demister);
            if (demister != null && demister.m_forceField != null)
            {
                demister.m_forceField.endRange = clearing.OwnRange;
            }
            if (clearing.OverWearer != null)
            {
                // Taken out of Copies before destruction, so the set holds no dead clone.
                Copies.Remove(clearing.OverWearer.GetComponent<Demister>());
                Object.Destroy(clearing.OverWearer);
            }
        }

        public static void Forget()
        {
            Guarding.Clear();
            Ended.Clear();
            // Copied out because End removes from Clearings.
            Ended.AddRange(Clearings.Keys);
            foreach (var wisps in Ended)
            {
                End(wisps);
            }
            Copies.Clear();
            Guards.Clear();
            TaskForTest = WispTask.Home;
            BrightForTest = 1f;
        }

        // To a point and stays there, the way the wisps still in hand already do.
        private static void Move(SE_Demister wisplight, GameObject ball, Guard guard, Vector3 to, float seconds)
        {
            // Uses the game's own acceleration, speed cap and friction, with a pull that depends
            // on the task.
            guard.Motion.Step(to.x, to.y, to.z, wisplight.m_ballAcceleration,
                wisplight.m_ballMaxSpeed, wisplight.m_ballFriction, FloatWisp.Pull(guard.Task), seconds);
            ball.transform.position = new Vector3(guard.Motion.X, guard.Motion.Y, guard.Motion.Z);
            TaskForTest = guard.Task;
        }

        // Down at heel with the float at rest, standing back where the wisps always sit.
        // Owned here too, so a wisp moving on at the end of its arc cannot pick its speed.
        private static void Return(SE_Demister wisplight, Player player, GameObject ball, ZNetView view, Guard guard, float seconds)
        {
            guard.Task = WispTask.Return;
            // The game's resting point is the player's position plus the offset turned by the
            // player's transform.
            var at = player.transform.position + player.transform.TransformVector(wisplight.m_offset);
            Move(wisplight, ball, guard, at, seconds);
            // Full original light is back before the game takes over again.
            Shine(guard, 1f);

            // Keeps steering until within the hand-back distance, and only then does the game
            // resume.
            if (Vector3.Distance(ball.transform.position, at) > FloatWisp.HandBackWithin(wisplight.m_maxDistance, wisplight.m_noiseDistance))
            {
                return;
            }

            // Velocity goes into the game's own field, so its steering carries on from the current
            // motion.
            BallVelocity(wisplight) = new Vector3(guard.Motion.VX, guard.Motion.VY, guard.Motion.VZ);
            Guards.Remove(wisplight);
            // Clears the marker, so every client's Tick ends the widened clearing.
            view.GetZDO().Set(GuardsFor, ZDOID.None);
            TaskForTest = WispTask.Home;
        }
    }

    // The game steers the first wisp left in a player's inventory, slow and getting slower
    // all the way in.
    [HarmonyPatch(typeof(SE_Demister), nameof(SE_Demister.UpdateStatusEffect))]
    internal static class WispSteer
    {
        /// <summary>
        /// As a postfix this runs after the game's own update and overrides the position it just
        /// set.
        /// </summary>
        private static void Postfix(SE_Demister __instance, float dt)
        {
            FloatWisps.Steer(__instance, dt);
        }
    }
}
