using HarmonyLib;
using UnityEngine;

namespace Rodnarok
{
    // How fish bite at the float, how a missed bite costs the bait, and how a fish that is
    // escaping holds the line.
    internal static class Bites
    {
        // How near a fish must be to the hook, in metres.
        public const float Reach = 0.6f;

        /// <summary>
        /// The three messages a missed bite can show the owner; the school text extends the nibble
        /// text.
        /// </summary>
        private const string NibbledText = "The fish nibbled at the bait";
        private const string SchoolOffText = NibbledText + ", and the school swam off";
        private const string TakenText = "The fish took the bait";

        /// <summary>
        /// These reach the game's private float fields by name, so they break if the game renames a
        /// field.
        /// </summary>
        private static readonly AccessTools.FieldRef<FishingFloat, float> NibbleTime =
            AccessTools.FieldRefAccess<FishingFloat, float>("m_nibbleTime");
        private static readonly AccessTools.FieldRef<FishingFloat, Fish> Nibbler =
            AccessTools.FieldRefAccess<FishingFloat, Fish>("m_nibbler");
        private static readonly AccessTools.FieldRef<FishingFloat, Rigidbody> Body =
            AccessTools.FieldRefAccess<FishingFloat, Rigidbody>("m_body");
        private static readonly AccessTools.FieldRef<FishingFloat, float> LineLength =
            AccessTools.FieldRefAccess<FishingFloat, float>("m_lineLength");

        // The floats a bite pulls down, and until when.
        private static readonly System.Collections.Generic.Dictionary<FishingFloat, float> PulledUntil =
            new System.Collections.Generic.Dictionary<FishingFloat, float>();

        // The same, for a float a fish bumped into.
        private static readonly System.Collections.Generic.Dictionary<FishingFloat, float> BumpedUntil =
            new System.Collections.Generic.Dictionary<FishingFloat, float>();

        private static readonly AccessTools.FieldRef<FishingFloat, bool> BaitConsumed =
            AccessTools.FieldRefAccess<FishingFloat, bool>("m_baitConsumed");

        private static readonly System.Func<FishingFloat, Character> Owner =
            AccessTools.MethodDelegate<System.Func<FishingFloat, Character>>(
                AccessTools.Method(typeof(FishingFloat), "GetOwner"));

        // The floats whose bait a fish has taken.
        private static readonly System.Collections.Generic.HashSet<FishingFloat> Bare =
            new System.Collections.Generic.HashSet<FishingFloat>();

        /// <summary>
        /// How many bites each float has missed so far; the count feeds the chance that the bait is
        /// taken.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<FishingFloat, int> Misses =
            new System.Collections.Generic.Dictionary<FishingFloat, int>();

        // The fish that have nibbled at each float's bait and were missed, so one that comes
        // back is refused rather than hooked.
        private static readonly System.Collections.Generic.Dictionary<FishingFloat, System.Collections.Generic.HashSet<Fish>> Learned =
            new System.Collections.Generic.Dictionary<FishingFloat, System.Collections.Generic.HashSet<Fish>>();

        [ForTest]
        public static int MissesForTest(FishingFloat ff)
        {
            // A null float, or one that never missed, reads as zero.
            return ff != null && Misses.TryGetValue(ff, out int n) ? n : 0;
        }

        [ForTest]
        public static bool BareForTest(FishingFloat ff)
        {
            return ff != null && Bare.Contains(ff);
        }

        [ForTest]
        public static bool BaitUsedForTest(FishingFloat ff)
        {
            return ff != null && BaitConsumed(ff);
        }

        // How far the hook was from the fish that last counted.
        [ForTest]
        public static float LastBiteDistanceForTest { get; private set; } = -1f;

        [ForTest]
        public static int BumpsForTest { get; private set; }

        public static Vector3 Hook(FishingFloat ff)
        {
            // The hook hangs one metre straight below the float.
            return ff.transform.position + Vector3.down;
        }

        // Whether the fish is close enough to the hook to count, read off positions.
        public static bool Counts(FishingFloat ff, Fish fish)
        {
            Vector3 hook = Hook(ff);
            Vector3 at = fish.transform.position;
            // The distance is recorded only for a fish that counts, so the test value keeps the
            // last hit.
            bool counts = Bite.FishAtHook(
                new Spot(at.x, at.y, at.z), new Spot(hook.x, hook.y, hook.z), Reach);
            if (counts)
            {
                LastBiteDistanceForTest = Vector3.Distance(at, hook);
            }
            return counts;
        }

        // A fish that has just nibbled pulls the float down for a second.
        public static void Bitten(FishingFloat ff)
        {
            Fish nibbler = Nibbler(ff);
            // Only a nibble from this same instant starts a pull, so later calls do not keep
            // restarting it.
            if (nibbler != null && Time.time - NibbleTime(ff) < 0.01f)
            {
                // This overwrites any earlier end time, so a new bite extends the pull rather than
                // stacking it.
                PulledUntil[ff] = Time.time + 1f;
            }
        }

        // A fish that bumped into a float with nothing on it pulls it down briefly.
        public static void Bump(FishingFloat ff)
        {
            // A float that already holds a catch is never bumped.
            if (ff == null || ff.GetCatch() != null)
            {
                return;
            }
            BumpedUntil[ff] = Time.time + 0.25f;
            BumpsForTest++;
        }

        // Pulls the float down while a bite or a bump is still on it.
        public static void Pull(FishingFloat ff)
        {
            // Both pulls are checked on every call and can act at once; their accelerations then
            // add, 14 plus 12.
            PullFor(ff, PulledUntil, 14f);
            PullFor(ff, BumpedUntil, 12f);
        }

        private static void PullFor(
            FishingFloat ff, System.Collections.Generic.Dictionary<FishingFloat, float> pulls, float pull)
        {
            if (!pulls.TryGetValue(ff, out float until))
            {
                // The common case, for every float that never nibbled: nothing to say, and no
                // dictionary work beyond the lookup that found nothing.
                return;
            }

            // Expired entries are dropped here, the next time the float is pulled.
            if (ff == null || Time.time >= until || ff.GetCatch() != null)
            {
                pulls.Remove(ff);
                return;
            }

            // Out of water no force is applied, but the entry stays until its time runs out.
            if (ff.IsInWater())
            {
                Body(ff).AddForce(Vector3.down * pull, ForceMode.Acceleration);
            }
        }

        // Restarts the hook window while a nibbling fish is still inside it.
        public static void StretchWindow(FishingFloat ff)
        {
            if (Nibbler(ff) == null || ff.GetCatch() != null)
            {
                return;
            }

            // Each restart sets the nibble time to now, so the window stays open for as long as
            // this keeps running inside it.
            if (Bite.InHookWindow(Time.time - NibbleTime(ff), PlayRules.Now.HookWindow))
            {
                NibbleTime(ff) = Time.time;
            }
        }

        // The line length before the game's fight update ran.
        public static float LineBefore(FishingFloat ff)
        {
            // Read before the game's update and handed to StallLine afterwards.
            return LineLength(ff);
        }

        // An escaping fish does not let the line be reeled in.
        public static void StallLine(FishingFloat ff, float before)
        {
            if (ff == null)
            {
                return;
            }
            Fish caught = ff.GetCatch();
            // Only a shortened line is undone; a line that grew keeps its new length.
            if (caught != null && caught.IsEscaping() && LineLength(ff) < before)
            {
                LineLength(ff) = before;
            }
        }

        public static float? StruggleFigure(Fish fish)
        {
            if (!fish.IsEscaping())
            {
                return null;
            }

            ItemDrop drop = fish.GetComponent<ItemDrop>();
            // A fish without an ItemDrop is treated as quality one.
            int quality = drop == null ? 1 : drop.m_itemData.m_quality;
            return Fight.StaminaFigureWhileStruggling(PlayRules.Now, quality);
        }

        // Drops everything kept for a float that is gone.
        public static void Forget(FishingFloat ff)
        {
            // Every table here is keyed by float, so a float that is gone stays referenced until
            // this runs.
            PulledUntil.Remove(ff);
            BumpedUntil.Remove(ff);
            Bare.Remove(ff);
            Misses.Remove(ff);
            Learned.Remove(ff);
        }

        // On the float's owner: a bite that was missed may cost the bait.
        public static void WatchBait(FishingFloat ff)
        {
            // A bare float has already lost its bait and has nothing more to lose.
            if (ff == null || Bare.Contains(ff))
            {
                return;
            }
            ZNetView view = ff.GetComponent<ZNetView>();
            // Only the owner rolls, so a missed bite is judged once and not once per client.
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

            // The nibbler is cleared so the roll runs only once per missed bite, and the fish
            // is learned so it is refused if it comes back.
            Fish missed = Nibbler(ff);
            Nibbler(ff) = null;
            // An absent count reads as zero, so the first miss is counted as one.
            Misses.TryGetValue(ff, out int missedTimes);
            Misses[ff] = missedTimes = missedTimes + 1;
            if (!Learned.TryGetValue(ff, out System.Collections.Generic.HashSet<Fish> rumours))
            {
                Learned[ff] = rumours = new System.Collections.Generic.HashSet<Fish>();
            }
            rumours.Add(missed);
            bool taken = BaitLoss.Taken(rules.BaitLost, missedTimes, Random.value);
            // The school is checked only when the bait survives the roll.
            bool schoolOff = !taken && Schools.Missed(ff, missed);

            if (taken)
            {
                Bare.Add(ff);
                BaitConsumed(ff) = true;
                // Only here: a missed bite leaves the school around this fish where it was.
                Schools.BaitTaken(ff);
            }

            Player owner = Owner(ff) as Player;
            // The message goes only to the owner, and only when that owner is this client's
            // player.
            if (owner != null && owner == Player.m_localPlayer)
            {
                owner.Message(MessageHud.MessageType.TopLeft,
                    taken ? TakenText : schoolOff ? SchoolOffText : NibbledText);
            }
        }

        // Whether this fish may take this bait now.
        public static bool Refuses(FishingFloat ff, Fish fish)
        {
            // A bare float refuses every fish; otherwise only the fish already learned on this
            // float are refused.
            return ff != null
                && (Bare.Contains(ff)
                    || fish != null
                    && Learned.TryGetValue(ff, out System.Collections.Generic.HashSet<Fish> rumours)
                    && rumours.Contains(fish));
        }
    }
}
