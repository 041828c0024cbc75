using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Rodnarok
{
    /// <summary>
    /// A wisp steering two ways: holding the cast, and handing a catch back.
    ///
    /// The game steers the wisp toward a point beside the caster.
    /// While a float is out the target is the float instead, so the same motion - ease in,
    /// never snap - carries the light across the water
    /// and back. The target has to be true and kind: the tick recomputes it every frame,
    /// and a jump would kick the ball's velocity the same as a snap.
    /// </summary>
    internal static class FloatWisps
    {
        /// <summary>Set on the ball's ZDO to the caster's id while the wisp is guarding a float.</summary>
        private const string GuardsFor = "RodnarokWispGuards";

        /// <summary>How far above the caster the clearing's copy rides.</summary>
        private const float OverWearer = 3.5f;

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

        /// <summary>Each steered wisplight's guard.</summary>
        private static readonly Dictionary<SE_Demister, Guard> Guards = new Dictionary<SE_Demister, Guard>();

        /// <summary>
        /// The demisters of guarding wisps that have been set aside, each with the copy
        /// placed over its caster and the range to hand back once it is clear.
        /// </summary>
        private static readonly Dictionary<Demister, Clearing> Clearings = new Dictionary<Demister, Clearing>();

        /// <summary>Clearings' own wearers: the pole must not clear those as well.</summary>
        private static readonly HashSet<Demister> Copies = new HashSet<Demister>();

        /// <summary>The demisters whose wisp is guarding a float this tick, with the caster it guards for.</summary>
        private static readonly Dictionary<Demister, GameObject> Guarding = new Dictionary<Demister, GameObject>();

        /// <summary>Clearing cannot remove from a dictionary while it walks one, so finished ones wait their turn.</summary>
        private static readonly List<Demister> Ended = new List<Demister>();

        /// <summary>What the last wisp did this frame. For the test.</summary>
        [ForTest]
        public static WispTask TaskForTest { get; private set; }

        /// <summary>
        /// How bright the last wisp's own light is right now: 1 at home and on the hook,
        /// falling away while it waits. For the test, whose stand-in light is not the game's.
        /// </summary>
        [ForTest]
        public static float BrightForTest { get; private set; } = 1f;

        /// <returns>The clearing's copy over the caster while <paramref name="wisps"/> is set aside</returns>
        [ForTest]
        public static Demister ClearingOverWearerForTest(Demister wisps)
        {
            Clearing clearing;
            return wisps != null && Clearings.TryGetValue(wisps, out clearing) && clearing.OverWearer != null
                ? clearing.OverWearer.GetComponent<Demister>() : null;
        }

        private sealed class Guard
        {
            public WispMotion Motion;
            public WispTask Task;

            /// <summary>The ball's own flicker, so waiting can be told from a dead ball.</summary>
            public LightFlicker Flicker;
            public float OwnIntensity;

            /// <summary>How bright its light was last frame. For the test.</summary>
            public float Bright = 1f;
        }

        /// <summary>What the hook took from a wearer's own pole: its range, put back once it is clear.</summary>
        private sealed class Clearing
        {
            public GameObject OverWearer;
            public float OwnRange;
        }

        /// <summary>
        /// Steers one wisplight, for this client alone.
        ///
        /// The wisp is local-only, so the light is the ball's
        /// and the pull on the caster is <c>m_attachToPlayer</c>'s; this writes neither.
        /// </summary>
        public static void Steer(SE_Demister wisplight, float seconds)
        {
            Player player = wisplight.m_character as Player;
            // Only the local player's wisp is steered; a remote caster's wisp is found through the
            // mark on its ball's ZDO in Tick instead.
            if (player == null || player != Player.m_localPlayer)
            {
                return;
            }
            GameObject ball = BallOf(wisplight);
            ZNetView view = ball != null ? ball.GetComponent<ZNetView>() : null;
            // A ball without a valid view cannot carry the guard mark, so any guard for it is
            // dropped and the game steers the wisp alone.
            if (view == null || !view.IsValid())
            {
                Guards.Remove(wisplight);
                return;
            }
            // The switch reads first either way: off means home, and a float that is
            // already out when the switch is flicked must see the wisp stop.
            FishingFloat own = Settings.FloatWisp ? CrosshairRing.OwnFloat() : null;
            Guard guard;
            Guards.TryGetValue(wisplight, out guard);
            if (own == null)
            {
                // No float and no guard means the wisp is already home, so the game's own steering
                // is left untouched.
                if (guard == null)
                {
                    return;
                }
                Return(wisplight, player, ball, view, guard, seconds);
                return;
            }

            if (guard == null)
            {
                // The guard starts from the ball's current position and velocity, so taking over
                // mid-flight continues its motion instead of snapping it.
                Vector3 at = ball.transform.position;
                Vector3 velocity = BallVelocity(wisplight);
                guard = new Guard
                {
                    Motion = new WispMotion(at.x, at.y, at.z) { VX = velocity.x, VY = velocity.y, VZ = velocity.z }
                };
                guard.Flicker = ball.GetComponentInChildren<LightFlicker>();
                if (guard.Flicker != null)
                {
                    // The flicker's base intensity is read once, when guarding starts; every later
                    // dim is a fraction of it, so dimming never compounds from frame to frame.
                    guard.OwnIntensity = BaseIntensity(guard.Flicker);
                }
                Guards[wisplight] = guard;
                // Marking the ball's ZDO with the caster's id is what lets Tick on every client
                // find this guarding wisp.
                view.GetZDO().Set(GuardsFor, player.GetZDOID());
            }

            float window = PlayRules.Now.HookWindow;
            Fish hooked = own.GetCatch();
            float since = Time.time - NibbleTime(own);
            // A nibble counts only while nothing is hooked, a nibbler is set, a nibble time has
            // been recorded, and that time is still inside the hook window.
            bool nibbling = hooked == null && Nibbler(own) != null && NibbleTime(own) > 0f && since < window;
            guard.Task = FloatWisp.Task(true, nibbling, hooked != null);

            (float x, float y, float z) = FloatWisp.Offset(guard.Task, Time.time);
            Vector3 to = own.transform.position + new Vector3(x, y, z);
            Move(wisplight, ball, guard, to, seconds);
            Shine(guard, FloatWisp.Brightness(guard.Task, since, window));
        }

        private static void Return(SE_Demister wisplight, Player player, GameObject ball, ZNetView view, Guard guard, float seconds)
        {
            guard.Task = WispTask.Return;
            // This is the same point beside the caster that the game steers toward, so handing
            // back lands where the game already aims.
            Vector3 to = player.transform.position + player.transform.TransformVector(wisplight.m_offset);
            Move(wisplight, ball, guard, to, seconds);
            // Dimming while the wisp comes home would only draw the eye to where it
            // starts from; coming home is what it does, so it shines as it goes.
            Shine(guard, 1f);

            // The guard lets go only once the ball is within the hand-back distance; until then it
            // keeps easing home every frame.
            if (Vector3.Distance(ball.transform.position, to) > FloatWisp.HandBackWithin(wisplight.m_maxDistance, wisplight.m_noiseDistance))
            {
                return;
            }
            // Handed back with the kick it left carrying, so the game's own easing
            // carries it from where it is to the caster.
            BallVelocity(wisplight) = new Vector3(guard.Motion.VX, guard.Motion.VY, guard.Motion.VZ);
            // Dropping the guard and clearing the ZDO mark together ends the clearing on every
            // client at their next Tick.
            Guards.Remove(wisplight);
            view.GetZDO().Set(GuardsFor, ZDOID.None);
            TaskForTest = WispTask.Home;
        }

        /// <summary>Eases toward a point and records what happened. The game sets the position.</summary>
        private static void Move(SE_Demister wisplight, GameObject ball, Guard guard, Vector3 to, float seconds)
        {
            guard.Motion.Step(to.x, to.y, to.z,
                wisplight.m_ballAcceleration, wisplight.m_ballMaxSpeed, wisplight.m_ballFriction,
                FloatWisp.Pull(guard.Task), seconds);
            // The position is written from the motion state each frame, so the ball follows the
            // eased path and is never teleported to the target.
            ball.transform.position = new Vector3(guard.Motion.X, guard.Motion.Y, guard.Motion.Z);
            TaskForTest = guard.Task;
        }

        /// <summary>
        /// Dims the ball's own flicker, so only this guard's light is dimmed.
        /// Setting <c>light.intensity</c> instead would be overwritten by the flicker,
        /// which writes its own every frame.
        /// </summary>
        private static void Shine(Guard guard, float bright)
        {
            guard.Bright = bright;
            BrightForTest = bright;
            if (guard.Flicker != null)
            {
                // Scaling the remembered own intensity means a brightness of 1 restores the ball's
                // light exactly.
                BaseIntensity(guard.Flicker) = guard.OwnIntensity * bright;
            }
        }

        /// <summary>
        /// Sets aside the demisters of wisps guarding a float, for every caster.
        ///
        /// The guard mark lives on the ball's ZDO, so a wisp another caster sent
        /// out to a float is found here as well.
        /// </summary>
        public static void Tick()
        {
            // Guarding is rebuilt from the ZDO marks every tick, so a wisp whose mark was cleared
            // drops out here on its own.
            Guarding.Clear();
            foreach (Demister demister in Demister.GetDemisters())
            {
                // Copies are skipped so that a clearing's own copy is never treated as a guarding
                // wisp and copied again.
                if (demister == null || Copies.Contains(demister) || demister.m_forceField == null)
                {
                    continue;
                }
                ZNetView pole = demister.GetComponentInParent<ZNetView>();
                ZDO poleZdo = pole != null && pole.IsValid() ? pole.GetZDO() : null;
                ZDOID wearer = poleZdo != null ? poleZdo.GetZDOID(GuardsFor) : ZDOID.None;
                GameObject holder = wearer.IsNone() ? null : ZNetScene.instance.FindInstance(wearer);
                if (holder != null)
                {
                    Guarding[demister] = holder;
                }
            }

            foreach (KeyValuePair<Demister, GameObject> entry in Guarding)
            {
                Demister demister = entry.Key;
                GameObject holder = entry.Value;
                Clearing clearing;
                if (!Clearings.TryGetValue(demister, out clearing))
                {
                    // The copy is made only on the first tick a demister is found guarding; its
                    // original range is saved before being cut to 6.
                    GameObject made = UnityEngine.Object.Instantiate(demister.gameObject);
                    made.name = "RodnarokWisplightClearing";
                    Demister over = made.GetComponent<Demister>();
                    if (over != null)
                    {
                        Copies.Add(over);
                    }
                    clearing = new Clearing { OverWearer = made, OwnRange = demister.m_forceField.endRange };
                    Clearings[demister] = clearing;
                    demister.m_forceField.endRange = 6f;
                }
                if (clearing.OverWearer != null)
                {
                    // A bit past the wearer, not on him.
                    clearing.OverWearer.transform.position = holder.transform.position + Vector3.up * OverWearer;
                }
            }

            Ended.Clear();
            // Any clearing whose demister was not found guarding this tick is ended.
            foreach (KeyValuePair<Demister, Clearing> entry in Clearings)
            {
                if (Guarding.ContainsKey(entry.Key))
                {
                    continue;
                }
                Ended.Add(entry.Key);
            }
            foreach (Demister demister in Ended)
            {
                End(demister);
            }
        }

        private static void End(Demister demister)
        {
            Clearing clearing;
            if (!Clearings.TryGetValue(demister, out clearing))
            {
                return;
            }
            Clearings.Remove(demister);
            // The demister may already be destroyed; the copy is still removed and destroyed
            // below.
            if (demister != null && demister.m_forceField != null)
            {
                demister.m_forceField.endRange = clearing.OwnRange;
            }
            if (clearing.OverWearer != null)
            {
                Copies.Remove(clearing.OverWearer.GetComponent<Demister>());
                UnityEngine.Object.Destroy(clearing.OverWearer);
            }
        }

        /// <summary>Everything this holds is per session.</summary>
        public static void Forget()
        {
            Guarding.Clear();
            Ended.Clear();
            // Ended is reused as a copy of the keys, because End removes from Clearings and the
            // dictionary cannot be walked while it changes.
            Ended.AddRange(Clearings.Keys);
            foreach (Demister demister in Ended)
            {
                End(demister);
            }
            Copies.Clear();
            Guards.Clear();
            TaskForTest = WispTask.Home;
            BrightForTest = 1f;
        }
    }

    /// <summary>Where the wisp goes: the game computes that one point, and the guard is that point's other end.</summary>
    [HarmonyPatch(typeof(SE_Demister), nameof(SE_Demister.UpdateStatusEffect))]
    internal static class WispSteer
    {
        private static void Postfix(SE_Demister __instance, float dt)
        {
            FloatWisps.Steer(__instance, dt);
        }
    }
}
