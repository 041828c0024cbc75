using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using static Rodnarok.Bite;

namespace Rodnarok
{
    /// <summary>
    /// Bites, nibbles and the bait on a fishing float: what counts as a fish at the hook, the pulls on
    /// the float, and what a missed nibble costs.
    /// </summary>
    internal static class Bites
    {
        /// <summary>
        /// These refs bind to the game's private fields by name when the class first loads, so a
        /// renamed field fails here rather than at the call.
        /// </summary>
        private static readonly AccessTools.FieldRef<FishingFloat, float> NibbleTime =
            AccessTools.FieldRefAccess<FishingFloat, float>("m_nibbleTime");
        private static readonly AccessTools.FieldRef<FishingFloat, Fish> Nibbler =
            AccessTools.FieldRefAccess<FishingFloat, Fish>("m_nibbler");
        private static readonly AccessTools.FieldRef<FishingFloat, Rigidbody> Body =
            AccessTools.FieldRefAccess<FishingFloat, Rigidbody>("m_body");
        private static readonly AccessTools.FieldRef<FishingFloat, float> LineLength =
            AccessTools.FieldRefAccess<FishingFloat, float>("m_lineLength");

        /// <summary>How close a fish must come to the hook to count as at it.</summary>
        public const float Reach = 0.6f;

        private const string NibbledText = "The fish nibbled at the bait";
        private const string SchoolOffText = "The fish nibbled at the bait, and the school swam off";

        private const string TakenText = "The fish took the bait";

        /// <summary>Until when the float is pulled under.</summary>
        private static readonly Dictionary<FishingFloat, float> PulledUntil = new Dictionary<FishingFloat, float>();
        /// <summary>
        /// Until when a bump pulls the float under; kept apart from PulledUntil so a bump and a
        /// bite pull can run at once.
        /// </summary>
        private static readonly Dictionary<FishingFloat, float> BumpedUntil = new Dictionary<FishingFloat, float>();

        private static readonly AccessTools.FieldRef<FishingFloat, bool> BaitConsumed =
            AccessTools.FieldRefAccess<FishingFloat, bool>("m_baitConsumed");

        private static readonly Func<FishingFloat, Character> Owner =
            AccessTools.MethodDelegate<Func<FishingFloat, Character>>(
                AccessTools.Method(typeof(FishingFloat), "GetOwner"));

        /// <summary>
        /// Floats whose bait was taken. They refuse every fish until Forget.
        /// </summary>
        private static readonly HashSet<FishingFloat> Bare = new HashSet<FishingFloat>();

        /// <summary>Nibbles missed on this float.</summary>
        private static readonly Dictionary<FishingFloat, int> Misses = new Dictionary<FishingFloat, int>();

        /// <summary>
        /// The fish that nibbled this float and got away. Reset by nothing but <see cref="Forget"/>.
        /// </summary>
        private static readonly Dictionary<FishingFloat, HashSet<Fish>> Learned = new Dictionary<FishingFloat, HashSet<Fish>>();

        /// <summary>
        /// -1 until a fish is first counted at the hook.
        /// </summary>
        [ForTest] public static float LastBiteDistanceForTest { get; private set; } = -1f;
        [ForTest] public static int MissesForTest(FishingFloat ff) => ff != null && Misses.TryGetValue(ff, out var n) ? n : 0;
        [ForTest] public static bool BareForTest(FishingFloat ff) => ff != null && Bare.Contains(ff);

        [ForTest] public static bool BaitUsedForTest(FishingFloat ff) => ff != null && BaitConsumed(ff);
        [ForTest] public static int BumpsForTest { get; private set; }

        /// <summary>Where the hook hangs: a metre under the float.</summary>
        public static Vector3 Hook(FishingFloat ff) => ff.transform.position + Vector3.down;

        /// <summary>Whether the fish is at the hook.</summary>
        public static bool Counts(FishingFloat ff, Fish fish)
        {
            Vector3 at = Hook(ff);
            Vector3 fishAt = fish.transform.position;
            bool took = FishAtHook(
                new Spot(fishAt.x, fishAt.y, fishAt.z),
                new Spot(at.x, at.y, at.z), Reach);
            if (took)
            {
                // Recorded only for a fish that counted, so a near miss leaves the last bite's
                // distance in place.
                LastBiteDistanceForTest = Vector3.Distance(fishAt, at);
            }

            return took;
        }

        /// <summary>
        /// A nibble the float stamped this very moment pulls the float under for a second.
        /// </summary>
        public static void Bitten(FishingFloat ff)
        {
            // Time.time does not advance within a frame, so a nibble stamped earlier this frame
            // gives exactly 0; the 0.01 s margin lets no older nibble through at ordinary frame
            // rates.
            if (Nibbler(ff) != null && Time.time - NibbleTime(ff) < 0.01f)
            {
                // Overwritten, not extended: a new bite restarts the one-second pull from now.
                PulledUntil[ff] = Time.time + Bite.PullSeconds;
            }
        }

        /// <summary>
        /// A short pull on a float with nothing hooked. No float, nothing to pull.
        /// </summary>
        public static void Bump(FishingFloat ff)
        {
            // A float with a fish on it is never bumped.
            if (ff == null || ff.GetCatch() != null)
            {
                return;
            }

            // Repeated bumps keep only 0.25 s from the latest one; they do not stack.
            BumpedUntil[ff] = Time.time + Bumps.PullSeconds;
            BumpsForTest++;
        }

        public static void Pull(FishingFloat ff)
        {
            // Both pulls can act in the same call, so a bitten, bumped float sinks at 26 per
            // second squared.
            PullFor(ff, PulledUntil, Bite.Pull);
            PullFor(ff, BumpedUntil, Bumps.Pull);
        }

        /// <summary>
        /// A float is pooled and reused between casts; each cast is its own game.
        /// </summary>
        public static void Forget(FishingFloat ff)
        {
            // Every per-float table must be cleared here. Otherwise a reused float starts its next
            // cast bare, shy of old fish, or with old misses counted.
            PulledUntil.Remove(ff);
            BumpedUntil.Remove(ff);
            Bare.Remove(ff);
            Misses.Remove(ff);
            Learned.Remove(ff);
        }

        /// <summary>
        /// A nibble that went unanswered: the fish is remembered on this float, and either the bait is
        /// taken (the float goes bare and the bait is used up) or the school may swim off. The owner,
        /// if it is the local player, is told which.
        /// </summary>
        public static void WatchBait(FishingFloat ff)
        {
            if (ff == null || Bare.Contains(ff))
            {
                return;
            }

            // Only the owning client judges the bait, so a miss is counted and the bait spent
            // once, not once per client.
            ZNetView view = ff.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }

            FishingRules rules = PlayRules.Now;
            if (!rules.BaitLost || !BaitLoss.Missed(
                    Nibbler(ff) != null, ff.GetCatch() != null, Time.time - NibbleTime(ff), rules.HookWindow))
            {
                return;
            }

            // The fish is read before the nibbler is cleared. Clearing it keeps this same nibble
            // from counting as a second miss on the next call.
            Fish fish = Nibbler(ff);
            Nibbler(ff) = null;
            // before becomes the new miss count: the first miss stores and passes 1, the second 2.
            Misses.TryGetValue(ff, out var before);
            Misses[ff] = ++before;
            if (!Learned.TryGetValue(ff, out HashSet<Fish> met))
            {
                Learned[ff] = met = new HashSet<Fish>();
            }

            met.Add(fish);
            bool taken = BaitLoss.Taken(rules.BaitLost, before, UnityEngine.Random.value, rules.BaitTakeChances);
            bool shy = false;
            if (taken)
            {
                Bare.Add(ff);
                // Sets the game's own flag, so the game treats the bait as used up.
                BaitConsumed(ff) = true;
                Schools.BaitTaken(ff);
            }
            else
            {
                shy = Schools.Missed(ff, fish);
            }

            // Remote owners get no message; only the local player's screen shows it.
            if (Owner(ff) is Player player && player == Player.m_localPlayer)
            {
                player.Message(
                    MessageHud.MessageType.TopLeft,
                    taken ? TakenText : (shy ? SchoolOffText : NibbledText), 0);
            }
        }

        /// <summary>
        /// Whether the float turns this fish away: a bare float, a fish that already got away from it,
        /// or a nibble the game would not take.
        /// </summary>
        public static bool Refuses(FishingFloat ff, Fish fish)
        {
            // With no float, nothing is refused. A null fish skips the learned check but can still
            // be refused by a bare float or the hook window.
            return ff != null
                && (Bare.Contains(ff)
                   || (fish != null && Learned.TryGetValue(ff, out var met) && met.Contains(fish))
                   || !TakesNibble(
                        Nibbler(ff) != null, Time.time - NibbleTime(ff), PlayRules.Now.HookWindow));
        }

        private static void PullFor(
            FishingFloat ff, Dictionary<FishingFloat, float> pulls, float pull)
        {
            if (!pulls.TryGetValue(ff, out float until))
            {
                return;
            }

            // An expired pull, or a fish on the hook, drops the entry so the table does not grow.
            if (ff == null || Time.time >= until || ff.GetCatch() != null)
            {
                pulls.Remove(ff);
                return;
            }

            // Out of water the entry stays and simply waits for expiry; no force is applied.
            if (ff.IsInWater())
            {
                // Acceleration ignores the body's mass, so the pull is the same whatever the float
                // weighs.
                Body(ff).AddForce(Vector3.down * pull, ForceMode.Acceleration);
            }
        }

        /// <summary>
        /// While the nibble is still in the hook window, stamping its time again keeps it there.
        /// </summary>
        public static void StretchWindow(FishingFloat ff)
        {
            if (Nibbler(ff) == null || ff.GetCatch() != null)
            {
                return;
            }

            // Only a nibble still inside the window is re-stamped. One that has lapsed is never
            // revived.
            if (InHookWindow(Time.time - NibbleTime(ff), PlayRules.Now.HookWindow))
            {
                NibbleTime(ff) = Time.time;
            }
        }

        /// <summary>The float's line length before the game reels it in.</summary>
        public static float LineBefore(FishingFloat ff) => LineLength(ff);

        /// <summary>
        /// An escaping fish keeps the line it had: no line is reeled in while it struggles.
        /// </summary>
        public static void StallLine(FishingFloat ff, float before)
        {
            if (ff == null)
            {
                return;
            }

            Fish caught = ff.GetCatch();
            // The line is only put back longer, never shortened, and only while the fish
            // struggles.
            if (caught != null && caught.IsEscaping() && LineLength(ff) < before)
            {
                LineLength(ff) = before;
            }
        }

        /// <summary>The game's own hooked stamina drain pair, read once off the rod float prefab.</summary>
        private static (float PerSecond, float PerSecondMaxSkill)? _gameHookedDrain;

        public static void ScaleHookedDrain(FishingFloat ff)
        {
            // The base values come from the prefab, not from this float. This method overwrites
            // the float's own values, so reading them back would compound the scaling on every
            // cast.
            if (_gameHookedDrain == null)
            {
                FishingFloat prefab = ZNetScene.instance != null
                    ? ZNetScene.instance.GetPrefab("FishingRodFloat")?.GetComponent<FishingFloat>()
                    : null;
                if (prefab == null)
                {
                    // With no scene yet, the float keeps the game's values and the read is tried
                    // again on the next call.
                    return;
                }

                _gameHookedDrain = (prefab.m_hookedStaminaPerSec, prefab.m_hookedStaminaPerSecMaxSkill);
            }

            FishingRules rules = PlayRules.Now;
            ff.m_hookedStaminaPerSec = Fight.HookedStaminaPerSecond(rules, _gameHookedDrain.Value.PerSecond);
            ff.m_hookedStaminaPerSecMaxSkill = Fight.HookedStaminaPerSecond(rules, _gameHookedDrain.Value.PerSecondMaxSkill);
        }

        /// <summary>
        /// The stamina figure shown for a hooked fish, rescaled; <c>null</c> where the game's own
        /// figure stands.
        /// </summary>
        public static float? StaminaFigure(Fish fish)
        {
            FishingRules rules = PlayRules.Now;
            // A resting fish on slack shows zero stamina use.
            if (!fish.IsEscaping() && Heaves.OnSlack(fish))
            {
                return 0f;
            }

            if (!fish.IsEscaping())
            {
                // A reel stamina share of exactly 1 leaves the game's figure in place.
                return rules.ReelStaminaShare != 1f
                    ? Fight.StaminaFigureWhileResting(rules, fish.m_staminaUse)
                    : null;
            }

            ItemDrop item = fish.GetComponent<ItemDrop>();
            // A fish with no ItemDrop is treated as quality 1.
            return Fight.StaminaFigureWhileStruggling(rules, item == null ? 1 : item.m_itemData.m_quality);
        }

    }
}
