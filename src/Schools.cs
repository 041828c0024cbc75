using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Rodnarok
{
    /// A whole school comes to a bait in water, not one fish. Each school asks the book which fish takes the bait, then brings that fish's whole group; when it has come it drifts in towards the float, and of what it has gathered one fish goes for the bait. Only the one that takes it bites; the rest give it up and go.
    internal static class Schools
    {
        /// <summary>
        /// Horizontal distances in metres: near the float, the farthest flee reach, the circling
        /// range, and a fish's repick times in seconds.
        /// </summary>
        private const float Near = 6f;
        private const float GoTo = 30f;
        private const float CircleRange = 4f;
        private const float RepickMin = 1.5f;
        private const float RepickMax = 3f;
        private const int TrailLength = 8;
        private const string TooLittleWaterText = "Too little water here for a school. Fish of the world's own still bite.";
        /// <summary>
        /// Settle is both the delay before the school decision and the interval between looks at
        /// the float's speed.
        /// </summary>
        private const float Settle = 0.5f;
        private const float FarthestStart = 60f;
        private const float LeapReach = 10f;
        private const float FirstWetGrace = 3f;
        private const float GoShortest = 10f;
        /// <summary>
        /// Ground this close under the water level counts as dry.
        /// </summary>
        private const float ShoreDepth = 0.3f;

        private static readonly KeyValuePair<int, int> FloatKey = ZDO.GetHashZDOID("Rodnarok.float");
        private static readonly KeyValuePair<int, int> ComingKey = ZDO.GetHashZDOID("Rodnarok.coming");
        private static readonly KeyValuePair<int, int> GoingKey = ZDO.GetHashZDOID("Rodnarok.going");

        private static readonly AccessTools.FieldRef<FishingFloat, Fish> NibblerOf =
            AccessTools.FieldRefAccess<FishingFloat, Fish>("m_nibbler");

        private static readonly AccessTools.FieldRef<Fish, FishingFloat> FailedBait =
            AccessTools.FieldRefAccess<Fish, FishingFloat>("m_failedBait");

        /// What this client has asserted — used to write only when the answer has changed, and to clear it only where it was set.
        private static readonly Dictionary<Fish, ZDOID> Coming = new Dictionary<Fish, ZDOID>();
        private static readonly Dictionary<Fish, ZDOID> Going = new Dictionary<Fish, ZDOID>();
        /// The swim speed a fish had when this mod slowed it towards the bait, so as to put it back and not leave it stuck slow.
        private static readonly Dictionary<Fish, float> SlowedFrom = new Dictionary<Fish, float>();

        /// A fish's home and its swim timer are private, and the timer decides when it picks a new place to swim.
        private static readonly AccessTools.FieldRef<Fish, Vector3> SpawnPoint =
            AccessTools.FieldRefAccess<Fish, Vector3>("m_spawnPoint");

        private static readonly AccessTools.FieldRef<Fish, float> SwimTimer =
            AccessTools.FieldRefAccess<Fish, float>("m_swimTimer");

        /// Where a fish is heading and which float it is going for, for describing what it was doing.
        private static readonly AccessTools.FieldRef<Fish, Vector3> FishWaypoint =
            AccessTools.FieldRefAccess<Fish, Vector3>("m_waypoint");

        private static readonly AccessTools.FieldRef<Fish, FishingFloat> WaypointFloat =
            AccessTools.FieldRefAccess<Fish, FishingFloat>("m_waypointFF");

        private static readonly AccessTools.FieldRef<Fish, bool> Jumping =
            AccessTools.FieldRefAccess<Fish, bool>("m_isJumping");

        private static readonly Action<Fish> Jump = AccessTools.MethodDelegate<Action<Fish>>(
            AccessTools.Method(typeof(Fish), "Jump"));

        /// The open casts. A float is watched from the moment it is in the water and stops being watched once it stops existing.
        private static readonly Dictionary<FishingFloat, Cast> Casts = new Dictionary<FishingFloat, Cast>();
        /// Which cast a fish belongs to, found the other way round.
        private static readonly Dictionary<Fish, Cast> CastOf = new Dictionary<Fish, Cast>();
        /// The fish this mod has put into the world and still mostly owns.
        private static readonly HashSet<Fish> Ours = new HashSet<Fish>();
        private static readonly Dictionary<Fish, float> NextLeap = new Dictionary<Fish, float>();
        /// The fish that have left, and since when; each is taken away once the school's rules say so.
        private static readonly Dictionary<Fish, float> GoneSince = new Dictionary<Fish, float>();
        /// The fish that have been in the water at all, so that one made on land is taken away after a short grace.
        private static readonly HashSet<Fish> WetOnce = new HashSet<Fish>();
        /// When each of this mod's fish was put into the world, for asking how long it had been there.
        private static readonly Dictionary<Fish, float> MadeAt = new Dictionary<Fish, float>();

        /// The last few samples of each of this mod's fish, taken once a second, for describing a fish that had to be taken off land.
        private static readonly Dictionary<Fish, List<Sample>> Trail = new Dictionary<Fish, List<Sample>>();
        [ForTest] public static string LastLandingForTest { get; private set; } = "";
        private static readonly Dictionary<Fish, float> LeaptAt = new Dictionary<Fish, float>();
        [ForTest] public static string LastGoneForTest { get; private set; } = "";
        private static readonly HashSet<Fish> Fled = new HashSet<Fish>();

        /// The world's own fish that a cast has called to its bait.
        private static readonly Dictionary<Fish, Cast> CalledBy = new Dictionary<Fish, Cast>();

        private static readonly float[] SidestepTurns = { 0f, 45f, -45f, 90f, -90f };
        private static readonly float[] BeyondTurns = { 0f, 20f, -20f, 40f, -40f, 60f, -60f };

        [ForTest] public static int CalledForTest { get; private set; }
        [ForTest] public static int TooLittleWaterForTest { get; private set; }
        /// How many fish are leaving.
        [ForTest] public static int LeavingForTest => GoneSince.Count;
        [ForTest] public static int LeftForTest { get; private set; }

        /// Each fish leaving: its float, how long it has been leaving, how far from a player and how deep it is.
        [ForTest] public static string LeavingDescribedForTest() =>
            string.Join("; ", GoneSince.Select(pair =>
            {
                Fish fish = pair.Key;
                if (fish == null) return "a fish gone from the world";
                ZNetView view = fish.GetComponent<ZNetView>();
                Vector3 place = fish.transform.position;
                return Utils.GetPrefabName(fish.gameObject)
                    + " of float " + FloatOf(fish).ID.ToString(CultureInfo.InvariantCulture)
                    + " leaving " + (Time.time - pair.Value).ToString("0", CultureInfo.InvariantCulture) + " s"
                    + ", " + NearestPlayer(place).ToString("0", CultureInfo.InvariantCulture) + " m from the nearest player"
                    + ", " + (ZoneSystem.instance.m_waterLevel - place.y).ToString("0.0", CultureInfo.InvariantCulture) + " m under"
                    + ", owned here " + (view != null && view.IsValid() && view.IsOwner());
            }));

        /// How long a given cast's school takes to swim in, or -1 when it has no fish.
        [ForTest] public static float SwimSecondsForTest(FishingFloat ff)
        {
            return ff != null && Casts.TryGetValue(ff, out Cast cast) && cast.Fish.Count > 0 ? cast.SwimSeconds : -1f;
        }

        /// Set by a test instead of being rolled, so that which fish takes the bait is its own to check.
        [ForTest] public static float? RollForTest { get; set; }
        /// Likewise the roll for whether a shy school gives up.
        [ForTest] public static float? GiveUpRollForTest { get; set; }
        /// Which fish a given cast's bite is on at present, and for how much longer.
        [ForTest] public static (Fish Biter, float Seconds) BiterForTest(FishingFloat ff)
        {
            return ff != null && Casts.TryGetValue(ff, out Cast cast)
                && cast.Biter >= 0 && cast.Biter < cast.Fish.Count
                ? (cast.Fish[cast.Biter], cast.BiterFreeAt - Time.time)
                : (null, 0f);
        }

        /// Which fish a given cast called, for a test to check the book does the asking.
        [ForTest] public static Fish CalledFishForTest(FishingFloat ff)
        {
            return ff != null && Casts.TryGetValue(ff, out Cast cast) ? cast.Called : null;
        }

        [ForTest] public static int LandedForTest { get; private set; }

        private static FishingRules Rules => PlayRules.Now;

        /// How many times the player has been told a school is gone.
        [ForTest] public static int GoneToldForTest { get; private set; }
        /// Tells the local player why a school has gone.
        private static void TellGone(GoneWhy why, Player noiseBy = null)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            // A name is shown only when the noise came from another player.
            LastGoneForTest = SchoolGone.Text(why, noiseBy == null || noiseBy == player ? null : noiseBy.GetPlayerName());
            GoneToldForTest++;
            player.Message(MessageHud.MessageType.TopLeft, LastGoneForTest);
        }

        public static bool IsOurs(Fish fish) => fish != null && Ours.Contains(fish);
        /// Whether a fish has been called to a bait — so that no other cast calls it too.
        public static bool IsCalled(Fish fish) => fish != null && CalledBy.ContainsKey(fish);

        /// Which float a fish's school belongs to, kept on its own ZDO so that every client agrees.
        public static ZDOID FloatOf(Fish fish)
        {
            ZDO zdo = fish != null ? fish.GetComponent<ZNetView>()?.GetZDO() : null;
            return zdo != null ? zdo.GetZDOID(FloatKey) : ZDOID.None;
        }

        public static ZDOID ComingTo(Fish fish)
        {
            ZDO zdo = fish != null ? fish.GetComponent<ZNetView>()?.GetZDO() : null;
            return zdo != null ? zdo.GetZDOID(ComingKey) : ZDOID.None;
        }

        /// Where a fish last fled from and when, and whether that is still fresh enough to show.
        public static bool FledJustNow(Fish fish, out Vector3 from, out long fledAt)
        {
            from = Vector3.zero;
            fledAt = 0;
            ZDO zdo = fish != null ? fish.GetComponent<ZNetView>()?.GetZDO() : null;
            if (zdo == null || ZNet.instance == null) return false;
            // A stored time of 0 means this fish has never fled.
            long at = zdo.GetLong(FledAtKey, 0L);
            fledAt = at;
            if (at == 0) return false;
            from = zdo.GetVec3(FledFromKey, Vector3.zero);
            // Network time is in 100 ns ticks, 1e7 per second. Example: 25,000,000 ticks since
            // fleeing gives 2.5 s.
            return ScatterBurst.Fresh((float)((ZNet.instance.GetTime().Ticks - at) / (double)TimeSpan.TicksPerSecond));
        }

        [ForTest] public static void MarkGoingForTest(Fish fish, ZDOID to) => MarkGoing(fish, to);
        public static ZDOID GoingFor(Fish fish)
        {
            ZDO zdo = fish != null ? fish.GetComponent<ZNetView>()?.GetZDO() : null;
            return zdo != null ? zdo.GetZDOID(GoingKey) : ZDOID.None;
        }

        /// Writes which float a fish is coming to; clearing it clears the going too.
        private static void MarkComing(Fish fish, ZDOID to)
        {
            if (fish == null) return;
            // Going is cleared before coming, so a fish is never left going for a float it is no
            // longer coming to.
            if (to.IsNone()) MarkGoing(fish, ZDOID.None);
            Mark(fish, ComingKey, Coming, to);
        }
        private static void MarkGoing(Fish fish, ZDOID to) => Mark(fish, GoingKey, Going, to);

        private static void Mark(Fish fish, KeyValuePair<int, int> key, Dictionary<Fish, ZDOID> written, ZDOID to)
        {
            if (fish == null) return;
            // Skips the write when this client already wrote the same value, or has never written
            // one and the value is None, since there is nothing to clear.
            if (written.TryGetValue(fish, out ZDOID has) ? has == to : to.IsNone()) return;
            ZNetView view = fish.GetComponent<ZNetView>();
            // Only the owner may write the ZDO; nothing is recorded otherwise, so the same write
            // is tried again on a later frame and goes through once this client owns the fish.
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            view.GetZDO().Set(key, to);
            // The dictionary holds only what is actually on the ZDO: a cleared entry is removed,
            // so a later None for the same fish is skipped.
            if (to.IsNone()) written.Remove(fish); else written[fish] = to;
        }

        [ForTest] public static void MarkComingForTest(Fish fish, ZDOID to) => MarkComing(fish, to);
        /// Writes every fish of a cast as coming to its float while the school is there and the bait is free, and the picked fish as going for it.
        private static void MarkCast(Cast cast)
        {
            // A fish is coming only while the school has come, the bait is neither hooked nor
            // left, and no nibbler is on the float; otherwise None clears the marks.
            ZDOID coming = cast.Came && !cast.Hooked && !cast.Spooked && cast.Float != null
                && NibblerOf(cast.Float) == null ? cast.Id : ZDOID.None;
            if (cast.Called != null) { MarkComing(cast.Called, coming); MarkGoing(cast.Called, coming); }
            Fish pick = Picked(cast);
            // The picked fish is marked going only when Bumps.FollowedIn allows it at this point
            // of its bite.
            Fish goingForBait = pick != null && Bumps.FollowedIn(true, Time.time >= cast.BiterFreeAt) ? pick : null;
            foreach (Fish fish in cast.Fish)
            {
                MarkComing(fish, coming);
                MarkGoing(fish, fish == goingForBait ? coming : ZDOID.None);
            }
            if (cast.Float != null) MarkClaim(cast.Float, Arrival.Claimed(!cast.NoSchool, cast.Hooked));
        }

        /// The fish this cast's bite is on, unless the cast has been hooked.
        private static Fish Picked(Cast cast)
        {
            return !cast.Hooked && cast.Biter >= 0 && cast.Biter < cast.Fish.Count
                ? cast.Fish[cast.Biter] : null;
        }

        private static readonly int FledFromKey =
            "Rodnarok.fledFrom".GetStableHashCode();

        private static readonly int FledAtKey =
            "Rodnarok.fledAt".GetStableHashCode();

        private static readonly int ClaimKey =
            "Rodnarok.claimed".GetStableHashCode();

        public static bool Claimed(FishingFloat ff)
        {
            ZDO zdo = ff != null ? ff.GetComponent<ZNetView>()?.GetZDO() : null;
            return zdo != null && zdo.GetBool(ClaimKey);
        }

        private static void MarkClaim(FishingFloat ff, bool claimed)
        {
            ZNetView view = ff != null ? ff.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            ZDO zdo = view.GetZDO();
            // The claim is written only when it differs from what the ZDO holds.
            if (zdo.GetBool(ClaimKey) != claimed) zdo.Set(ClaimKey, claimed);
        }

        /// The fish picked for the bait, once its wait is up.
        private static Fish GoingForBait(Cast cast)
        {
            if (cast.Hooked || cast.Biter < 0 || cast.Biter >= cast.Fish.Count || Time.time < cast.BiterFreeAt)
            {
                return null;
            }
            return cast.Fish[cast.Biter];
        }

        /// Lets a called fish go, destroyed or not, and gives it back its speed.
        private static void Uncall(Fish fish)
        {
            // A destroyed fish compares equal to null in Unity but is still a live reference, so
            // ReferenceEquals lets its entries be cleared from the dictionaries even after it has
            // gone from the world.
            if (ReferenceEquals(fish, null)) return;
            CalledBy.Remove(fish);
            MarkComing(fish, ZDOID.None);
            Unslow(fish);
        }

        /// Slows a fish heading for the bait so that it can turn in time to reach it, and gives it its own speed back when there is no need.
        private static void Approach(Fish fish, FishingFloat ff)
        {
            if (fish == null || ff == null) return;
            // The remembered speed is the base, so slowing again never compounds on a speed
            // already slowed.
            float normal = SlowedFrom.TryGetValue(fish, out float remembered) ? remembered : fish.m_speed;
            float speed = BiteApproach.Speed(normal, fish.m_turnRate, Bites.Reach,
                Vector3.Distance(fish.transform.position, Bites.Hook(ff)));
            // Once no slowing is needed, the fish gets its own speed back.
            if (speed >= normal)
            {
                Unslow(fish);
                return;
            }
            SlowedFrom[fish] = normal;
            fish.m_speed = speed;
        }

        /// Gives a fish the speed it came down from and forgets that it did.
        private static void Unslow(Fish fish)
        {
            // The speed is restored only if the fish still exists, but the remembered speed is
            // forgotten either way, so a destroyed fish leaves nothing behind.
            if (ReferenceEquals(fish, null) || !SlowedFrom.TryGetValue(fish, out float normal)) return;
            SlowedFrom.Remove(fish);
            if (fish != null) fish.m_speed = normal;
        }

        /// The float a fish is going for: the float of its call, or the bait of its cast once it is the picked fish and its wait is up; either way only when that bait is still free and still in the water.
        public static FishingFloat FloatFor(Fish fish)
        {
            if (CalledBy.TryGetValue(fish, out Cast called))
            {
                // A called fish has no float once the bait is out of the water or already has a
                // catch.
                if (called.Float == null || !called.Float.IsInWater() || called.Float.GetCatch() != null) return null;
                return called.Float;
            }
            if (!CastOf.TryGetValue(fish, out Cast cast) || cast.Hooked || cast.Spooked || cast.Float == null)
                return null;
            // Only the picked fish, and only once its wait is up.
            if (cast.Biter < 0 || cast.Biter >= cast.Fish.Count || cast.Fish[cast.Biter] != fish || Time.time < cast.BiterFreeAt)
                return null;
            if (!cast.Float.IsInWater() || cast.Float.GetCatch() != null) return null;
            return cast.Float;
        }

        /// A fish has taken the hook: the cast is claimed and some of the rest of the school scatter.
        public static void Hooked(Fish fish, FishingFloat ff)
        {
            Unslow(fish);
            Uncall(fish);
            // Speed and call are always given back. Only the first hook of a cast scatters the
            // school; runners flee but stay in the cast.
            if (ff == null || !(CastOf.TryGetValue(fish, out Cast cast) || Casts.TryGetValue(ff, out cast) && cast.Called == fish) || cast.Hooked) return;
            cast.Hooked = true;
            MarkClaim(ff, Arrival.Claimed(true, true));
            int taken = cast.Fish.IndexOf(fish);
            IReadOnlyList<int> runners = School.Scatter(cast.Fish.Count, taken);
            foreach (int index in runners)
            {
                Fish runner = cast.Fish[index];
                if (runner != null) Flee(runner, ff.transform.position);
            }
        }

        [ForTest] public static int StartledForTest { get; private set; }
        [ForTest] public static int GaveUpForTest { get; private set; }

        public static bool LeftFloat(FishingFloat ff)
        {
            return ff != null && Casts.TryGetValue(ff, out Cast cast) && cast.Spooked && !cast.Hooked;
        }

        /// Whether a float's school is holding away from it after a fright.
        [ForTest] public static bool AwayForTest(FishingFloat ff)
        {
            return ff != null && Casts.TryGetValue(ff, out Cast cast) && cast.Away;
        }

        /// A record of each look at the float: when, how fast it moved, whether a fish was near, whether the school was away or being dragged, and how near the nearest fish was.
        [ForTest] public static List<(float Time, float Speed, bool Heard, bool Away, bool Dragging, float Near)> WaryWindowsForTest { get; set; }

        /// How fast a cast's float is moving, how long it has been dragged, how frightened its school is and whether it has left.
        [ForTest] public static (float FloatSpeed, float ReeledFor, int Fright, bool Spooked) WaryForTest(FishingFloat ff)
        {
            return ff != null && Casts.TryGetValue(ff, out Cast cast)
                ? (cast.FloatSpeed, cast.FastSince < 0 ? 0f : Time.time - cast.FastSince, cast.Fright, cast.Spooked)
                : (0f, 0f, 0, false);
        }

        /// The whole school goes the moment the bait is taken — whichever fish it was, the rest have seen their chance go and have no reason to be nearby.
        public static void BaitTaken(FishingFloat ff)
        {
            if (ff == null || !Casts.TryGetValue(ff, out Cast cast) || cast.Hooked) return;
            // A destroyed called fish is still uncalled.
            if (!ReferenceEquals(cast.Called, null)) Uncall(cast.Called);
            cast.Spooked = true;
            cast.BumpsAt.Clear();
            foreach (Fish fish in cast.Fish.ToList())
            {
                if (fish != null && !fish.IsHooked()) Leave(fish, ff.transform.position);
            }
            // Only hooked fish stay in the list.
            cast.Fish.RemoveAll(fish => fish == null || !fish.IsHooked());
        }

        /// A fish bit and lost the bait: it learns that bait, and once enough of the school has learned it the school leaves. A called fish gives up at once.
        public static bool Missed(FishingFloat ff, Fish fish)
        {
            if (ff == null || !Casts.TryGetValue(ff, out Cast cast) || cast.Hooked) return false;
            // A called fish that misses is let go and the cast counts as left at once.
            if (!ReferenceEquals(cast.Called, null) && cast.Called == fish)
            {
                Uncall(fish);
                cast.Spooked = true;
                return true;
            }
            if (fish == null || !cast.Fish.Contains(fish)) return false;
            cast.Learned.Add(fish);
            FailedBait(fish) = ff;
            // The pick is cleared, so Advance may pick another fish that hasn't learned the bait.
            cast.Biter = -1;
            cast.BiterFreeAt = float.MaxValue;
            cast.BumpsAt.Clear();
            // Learned fish are counted against the school's live fish only.
            int fellFor = cast.Fish.Count(f => f != null && cast.Learned.Contains(f));
            if (!BaitLoss.SchoolLearned(fellFor, cast.Fish.Count(f => f != null))) return false;
            cast.Spooked = true;
            foreach (Fish other in cast.Fish.ToList())
            {
                if (other != null && !other.IsHooked()) Leave(other, ff.transform.position);
            }
            cast.Fish.RemoveAll(f => f == null || !f.IsHooked());
            return true;
        }

        /// How many schools a shot has driven off.
        [ForTest] public static int SpookedForTest { get; private set; }

        /// A fish of a school was hit: its whole school leaves, away from where the shot came from.
        public static void Spook(Fish hit, Vector3 from)
        {
            // Only a fish of a school counts, and a school is driven off only once.
            if (hit == null || !CastOf.TryGetValue(hit, out Cast cast) || cast.Spooked) return;
            cast.Spooked = true;
            SpookedForTest++;
            TellGone(GoneWhy.Shot);
            foreach (Fish fish in cast.Fish.ToList())
            {
                if (fish != null && !fish.IsHooked()) Leave(fish, from);
            }
            cast.Fish.RemoveAll(fish => fish == null || !fish.IsHooked());
        }

        /// Per frame, called from Plugin.Update.
        public static void Tick()
        {
            // No local player or no running world: anything still held is stale.
            if (Player.m_localPlayer == null || ZNetScene.instance == null) { Forget(); return; }

            WatchFloats();
            foreach (Cast cast in Casts.Values.ToList()) Advance(cast);
            KeepOffLand();
            // Trails are sampled each second and the sweep runs every two seconds.
            if (Time.time >= _nextSample) { _nextSample = Time.time + 1f; TakeSamples(); }
            if (Time.time >= _nextSweep) { _nextSweep = Time.time + 2f; Sweep(); }
            TakeAwayTheLeft();
        }

        /// When every fish is next sampled for its trail.
        private static float _nextSample;

        /// Which fish a cast's ring is waiting on and how far it is from the float.
        [ForTest] public static (Fish Waiting, float SwimSeconds) WaitingForTest(FishingFloat ff)
        {
            return ff != null && Casts.TryGetValue(ff, out Cast cast) ? Waiting(cast) : (null, 0f);
        }

        /// Which fish — and how far from the float — the ring is waiting on: the biter while its bite lasts, else the nearest fish while a wary school hesitates.
        private static (Fish Whom, float Across) Waiting(Cast cast)
        {
            if (cast.Hooked || cast.Spooked || cast.Away || cast.Float == null) return (null, 0f);
            Vector3 at = cast.Float.transform.position;
            float now = Time.time;
            // While a bite is in progress the ring waits on the biter.
            if (cast.Biter >= 0 && cast.Biter < cast.Fish.Count && cast.BiterFreeAt < float.MaxValue
                && now < cast.BiterFreeAt)
            {
                Fish fish = cast.Fish[cast.Biter];
                return fish == null ? (null, 0f) : (fish, Across(fish.transform.position, at));
            }
            // A wary school that is ready but has no biter yet waits on its nearest fish until its
            // hesitation is over.
            if (Rules.Wary && cast.ReadyAt >= 0 && cast.BiterFreeAt >= float.MaxValue
                && now - cast.ReadyAt < Wary.Hesitation(cast.Shyness))
            {
                Fish nearest = null;
                float near = float.MaxValue;
                foreach (Fish fish in cast.Fish)
                {
                    if (fish == null) continue;
                    float across = Across(fish.transform.position, at);
                    if (across < near) { near = across; nearest = fish; }
                }
                return (nearest, near);
            }
            return (null, 0f);
        }

        /// The ring to draw around a float for its school.
        public static Ring ApproachRing(FishingFloat ff)
        {
            if (ff == null || !Casts.TryGetValue(ff, out Cast cast) || cast.Hooked || cast.Spooked
                || !cast.Came || cast.Float == null)
            {
                return Ring.Hidden;
            }
            (Fish whom, float across) = Waiting(cast);
            if (whom != null) return Ring.ForWaiting(across);
            Vector3 at = cast.Float.transform.position;
            float nearest = cast.Fish.Where(f => f != null).Select(f => Across(f.transform.position, at)).DefaultIfEmpty(float.MaxValue).Min();
            return nearest < float.MaxValue ? Ring.ForWaiting(nearest) : Ring.Hidden;
        }

        /// Starts a cast for each float newly in the water that this client owns, and ends a cast whose float is gone.
        private static void WatchFloats()
        {
            foreach (FishingFloat ff in FishingFloat.GetAllInstances())
            {
                // A cast starts only for a float in the water with no cast yet, and only on the
                // float's owner.
                if (ff == null || Casts.ContainsKey(ff) || !ff.IsInWater()) continue;
                ZNetView view = ff.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || !view.IsOwner()) continue;
                FishingRules r = Rules;
                Casts[ff] = new Cast
                {
                    Float = ff,
                    Id = view.GetZDO().m_uid,
                    LastPlace = ff.transform.position,
                    DueAt = Time.time + Settle,
                    Wait = Arrival.Seconds(r.WaitMin, r.WaitMax, UnityEngine.Random.value),
                };
                MarkClaim(ff, Arrival.Claimed(true, false));
            }
            foreach (KeyValuePair<FishingFloat, Cast> entry in Casts.ToList())
            {
                // A destroyed float still works as a dictionary key, so its cast can be removed.
                // LastPlace is refreshed every frame while the float exists, so the school can be
                // sent away from where the float last was.
                if (entry.Key != null) { entry.Value.LastPlace = entry.Key.transform.position; continue; }
                Casts.Remove(entry.Key);
                if (!ReferenceEquals(entry.Value.Called, null)) Uncall(entry.Value.Called);
                foreach (Fish fish in entry.Value.Fish) Leave(fish, entry.Value.LastPlace);
            }
        }

        /// One school: the fish of a fish's group, put into the water away from the float and left to swim to it in their own time.
        private sealed class Cast
        {
            public FishingFloat Float;
            public ZDOID Id;
            public Vector3 LastPlace;
            public float DueAt;
            public bool Came;
            /// When the school began to come, where from, and how fast it swims.
            public float CameAt;
            public Vector3 Start;
            public float OwnSpeed;
            /// Whether the school has drifted all the way in.
            public bool In;
            /// How long the school waits and swims in, and how deep it starts and swims.
            public float Wait;
            public float SwimSeconds;
            public float StartUnder;
            public float SwimUnder;
            public bool Hooked;
            public bool Spooked;
            /// Too little water for a school: nothing comes, and the float is left to the world's fish.
            public bool NoSchool;
            /// The world's own fish called to the bait instead of a school.
            public Fish Called;
            public bool Hinted;
            /// A heard noise has the school backing off from the float until the air is quiet again, without giving up on the bait.
            public bool Away;
            public float QuietSince;
            /// How frightened the school is; once it is high enough the school gives up on the bait.
            public int Fright;
            /// Whether the fright came from the float rather than from a player heard.
            public bool Flinched;
            /// When the school was first ready to bite, how shy it is, and where and how fast the float was last seen.
            public float ReadyAt = -1f;
            public float Shyness;
            public Vector3 FloatSeen;
            public float FloatSpeed;
            public float FloatSeenAt = -1f;

            public readonly List<Fish> Fish = new List<Fish>();
            /// Which of the group is on the bait at present, and until when — -1 and float.MaxValue while none is.
            public int Biter = -1;
            public float BiterFreeAt = float.MaxValue;
            /// The bites still to come while the bait stays on.
            public readonly List<float> BumpsAt = new List<float>();
            /// When the float began to be dragged faster than the school will follow, or -1.
            public float FastSince = -1f;
            /// The fish that have lost this bait once.
            public readonly HashSet<Fish> Learned = new HashSet<Fish>();
        }

        private static float _nextSweep;

        /// Moves a cast on: brings its school, keeps a called fish coming, drifts the school in, plays its bumps and picks the fish that bites.
        private static void Advance(Cast cast)
        {
            if (!cast.Came)
            {
                if (Time.time >= cast.DueAt) Come(cast);
                return;
            }
            MarkCast(cast);
            // A called fish that has been destroyed is still a non-null reference but compares
            // equal to null. The cast is then reset to not having come and tries again a second
            // later. A call never runs the school logic below.
            if (!ReferenceEquals(cast.Called, null))
            {
                if (cast.Called != null && !cast.Hooked && !cast.Spooked) Approach(cast.Called, cast.Float);
                if (cast.Called == null && !cast.Hooked)
                {
                    Uncall(cast.Called);
                    cast.Called = null;
                    cast.Came = false;
                    cast.DueAt = Time.time + 1f;
                }
                return;
            }
            // The pick follows its fish past the destroyed ones; a destroyed biter clears it, so
            // another may be picked.
            Fish biting = cast.Biter >= 0 && cast.Biter < cast.Fish.Count ? cast.Fish[cast.Biter] : null;
            cast.Fish.RemoveAll(f => f == null);
            if (!ReferenceEquals(biting, null))
            {
                cast.Biter = cast.Fish.IndexOf(biting);
                if (cast.Biter < 0) cast.BiterFreeAt = float.MaxValue;
            }
            if (Startled(cast)) return;
            if (!cast.In) DriftIn(cast);
            // A school that started more than half a metre below its swim depth doesn't leap
            // during the first 60% of its swim.
            bool diving = cast.StartUnder > cast.SwimUnder + 0.5f
                && Drift.Share(Time.time - cast.CameAt, cast.SwimSeconds) < 0.6f;
            if (!diving)
            {
                foreach (Fish fish in cast.Fish) MaybeLeap(fish, cast.Float.transform.position);
            }
            Fish biter = Picked(cast);
            if (cast.BumpsAt.Count > 0 && !cast.Hooked)
            {
                // Bumps stop for good when the biter is gone or Bumps.Dropped says the bite is
                // over.
                if (biter == null || Bumps.Dropped(Time.time, cast.BiterFreeAt))
                {
                    cast.BumpsAt.Clear();
                }
                else if (Bumps.Fires(Time.time, cast.BumpsAt[0], Across(biter.transform.position, cast.Float.transform.position), cast.BiterFreeAt))
                {
                    cast.BumpsAt.RemoveAt(0);
                    Bites.Bump(cast.Float);
                }
            }
            foreach (Fish fish in cast.Fish)
            {
                if (Fled.Contains(fish)) continue;
                if (fish == biter)
                {
                    if (Time.time < cast.BiterFreeAt)
                    {
                        // While its bite lasts, the biter's home is the float itself with the
                        // shortest swim range.
                        SpawnPoint(fish) = cast.Float.transform.position;
                        fish.m_swimRange = RepickMin;
                    }
                    Approach(fish, cast.Float);
                }
                else
                {
                    Unslow(fish);
                    // Once in, fish left at the short range by a bite or a sidestep go back to
                    // circling.
                    if (cast.In && Mathf.Approximately(fish.m_swimRange, RepickMin)) fish.m_swimRange = CircleRange;
                }
            }
            // A biter already picked, shown by BiterFreeAt below MaxValue, is not replaced here;
            // only Missed, Fright and a destroyed biter clear it.
            if (cast.Hooked || cast.Fish.Count == 0 || cast.BiterFreeAt < float.MaxValue) return;
            int near = cast.Fish.Count(f => Across(f.transform.position, cast.Float.transform.position) < Near);
            if (!School.ReadyToBite(Time.time - cast.CameAt, cast.SwimSeconds, near, cast.Fish.Count, cast.Spooked)) return;
            if (Rules.Wary && Hesitates(cast)) return;
            // Fish that have lost this bait are never picked again. The roll picks an index into
            // the untaught list, which is then mapped back to the school's own index.
            List<int> untaught = Enumerable.Range(0, cast.Fish.Count).Where(i => !cast.Learned.Contains(cast.Fish[i])).ToList();
            // Every fish has learned the bait, so none bites.
            if (untaught.Count == 0) return;
            cast.Biter = untaught[School.Biter(untaught.Count, UnityEngine.Random.value)];
            // A bite lasts 2–4 s.
            cast.BiterFreeAt = Time.time + UnityEngine.Random.Range(2f, 4f);
            cast.BumpsAt.Clear();
            foreach (float after in Bumps.Times(Rules.Bumps, cast.BiterFreeAt - Time.time,
                UnityEngine.Random.value, UnityEngine.Random.value, UnityEngine.Random.value))
            {
                // Bump offsets are turned into absolute times.
                cast.BumpsAt.Add(Time.time + after);
            }
        }

        /// Whether a wary school is held off this frame by a heard player, a float that moves too fast or one dragged away from it.
        private static bool Startled(Cast cast)
        {
            if (!Rules.Wary || cast.Hooked || cast.Spooked || cast.Fish.Count == 0) return false;
            Vector3 at = cast.Float.transform.position;
            float now = Time.time;
            // seenBefore is the float's place at the previous look, so fish near where the float
            // was still count as close after it has been pulled away.
            Vector3 seenBefore = cast.FloatSeenAt >= 0f ? cast.FloatSeen : at;
            bool look = cast.FloatSeenAt < 0f || now - cast.FloatSeenAt >= Settle;
            if (look)
            {
                // Speed is measured once per Settle interval, and the first look counts as 0.
                // Example: the float moves 1 m across over 0.5 s, giving 2 m/s.
                cast.FloatSpeed = cast.FloatSeenAt < 0f ? 0f : Across(at, cast.FloatSeen) / (now - cast.FloatSeenAt);
                cast.FloatSeen = at;
                cast.FloatSeenAt = now;
            }
            Player heard = HeardAt(at) ?? HeardAt(Centre(cast.Fish));
            bool close = cast.Fish.Any(f => Across(f.transform.position, at) < Near || Across(f.transform.position, seenBefore) < Near);
            bool startles = Wary.FloatStartles(cast.FloatSpeed, close);
            bool dragging = Wary.Dragging(cast.FloatSpeed, close, cast.Away);
            // FastSince marks when the current spell of dragging began. It resets as soon as
            // dragging stops, so only unbroken dragging counts towards driving the school off.
            if (!dragging) cast.FastSince = -1f;
            else if (cast.FastSince < 0f) cast.FastSince = now;
            if (look && WaryWindowsForTest != null)
            {
                WaryWindowsForTest.Add((now, cast.FloatSpeed, close, cast.Away, dragging,
                    cast.Fish.Where(f => f != null).Select(f => Across(f.transform.position, at)).DefaultIfEmpty(float.MaxValue).Min()));
            }
            if (dragging && Wary.Dragged(now - cast.FastSince))
            {
                StartledForTest++;
                DriveOff(cast, at);
                TellGone(GoneWhy.Reeled);
                return true;
            }
            if (heard != null || startles || dragging)
            {
                cast.QuietSince = now;
                // && binds tighter than ||: a school already away is frightened again only by a
                // heard player, and only when its earlier fright was a flinch at the float.
                if (!cast.Away || heard != null && cast.Flinched)
                    Fright(cast, heard != null ? heard.transform.position : at, heard);
            }
            else if (cast.Away && Wary.ComesBack(now - cast.QuietSince, cast.Flinched))
            {
                ComeBack(cast);
            }
            // True while the school is away or has left; Advance then skips drifting, leaping and
            // picking a biter for this frame.
            return cast.Away || cast.Spooked;
        }

        /// The first player loud enough to be heard at a place.
        private static Player HeardAt(Vector3 place)
        {
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player != null && Wary.Heard(Vector3.Distance(player.transform.position, place), player.GetNoiseRange(), Rules.Hearing))
                    return player;
            }
            return null;
        }

        /// Frightens a school: it either leaves for good or steps aside from where the fright came from.
        private static void Fright(Cast cast, Vector3 from, Player heardFrom)
        {
            bool heard = heardFrom != null;
            // Any fright ends the current bite and restarts the hesitation, since ReadyAt goes
            // back to -1.
            cast.Fright += Wary.Fright(heard);
            StartledForTest++;
            cast.BumpsAt.Clear();
            cast.Biter = -1;
            cast.BiterFreeAt = float.MaxValue;
            cast.ReadyAt = -1f;
            if (Wary.Leaves(cast.Fright, Rules.FrightToLeave))
            {
                DriveOff(cast, from);
                TellGone(SchoolGone.ByFright(heard), heardFrom);
                return;
            }
            cast.Away = true;
            // Flinched records that the fright came from the float rather than from a heard
            // player.
            cast.Flinched = !heard;
            foreach (Fish fish in cast.Fish)
            {
                // A heard player makes fish dart 6 m off; a flinch at the float moves them 2.5 m.
                if (fish != null) Sidestep(cast, fish, from, heard ? Wary.DartDistance : Wary.FlinchDistance);
            }
        }

        private static void DriveOff(Cast cast, Vector3 from)
        {
            cast.Spooked = true;
            foreach (Fish fish in cast.Fish.ToList())
            {
                if (fish != null && !fish.IsHooked()) Leave(fish, from);
            }
            cast.Fish.RemoveAll(fish => fish == null || !fish.IsHooked());
        }

        /// Sends a fish a short way off from a fright, to the first place deep enough for it.
        private static void Sidestep(Cast cast, Fish fish, Vector3 from, float distance)
        {
            ZNetView view = fish.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            Vector3 away = Flat(fish.transform.position - from);
            Vector3 to = fish.transform.position;
            foreach (float turn in SidestepTurns)
            {
                // Tries straight away first, then turns of 45° and then 90° either side. If none
                // is deep enough, the fish stays where it is.
                Vector3 place = fish.transform.position + Quaternion.Euler(0f, turn, 0f) * away * distance;
                if (DeepEnough(place, ZoneSystem.instance.m_waterLevel, fish.m_minDepth))
                {
                    to = place;
                    break;
                }
            }
            SpawnPoint(fish) = to;
            view.GetZDO().Set(ZDOVars.s_spawnPoint, to);
            fish.m_swimRange = RepickMin;
            // Sidestepping uses the school's own speed scaled by the avoid factor, not the drift
            // speed in force.
            if (cast.OwnSpeed > 0f) fish.m_speed = cast.OwnSpeed * fish.m_avoidSpeedScale;
            // Zeroed like the drift home, so the new home takes effect at once.
            SwimTimer(fish) = 0f;
        }

        /// Once it is quiet again, the school swims back in from where it is.
        private static void ComeBack(Cast cast)
        {
            cast.Away = false;
            cast.Flinched = false;
            Vector3 centre = Centre(cast.Fish);
            cast.Start = centre;
            cast.StartUnder = cast.SwimUnder;
            cast.CameAt = Time.time;
            // Coming back has no wait added, only the swim from where the school is now.
            cast.SwimSeconds = Drift.Swim(Across(centre, cast.Float.transform.position), 0f, cast.OwnSpeed);
            cast.In = false;
        }

        /// Whether a wary school is still hesitating before it bites; the first time, it may give up altogether.
        private static bool Hesitates(Cast cast)
        {
            // Only the first time the school is ready: shyness is fixed, and a shy school may give
            // up once and only then.
            if (cast.ReadyAt < 0f)
            {
                cast.ReadyAt = Time.time;
                Vector3 at = cast.Float.transform.position;
                Player player = Player.m_localPlayer;
                // Without a local player, a distance of 12 m is used.
                float from = player != null ? Across(player.transform.position, at) : Wary.FarOut;
                float depth = WaterDepth(at);
                cast.Shyness = Wary.Shyness(from, depth);
                if (Wary.GivesUp(cast.Shyness, GiveUpRollForTest ?? UnityEngine.Random.value, Rules.MostGivingUp))
                {
                    TellGone(SchoolGone.Shy(from, depth));
                    GaveUpForTest++;
                    cast.Spooked = true;
                    foreach (Fish fish in cast.Fish.ToList()) Leave(fish, at);
                    // No fish here is hooked, since Advance returns before this for a hooked cast,
                    // so the whole list is cleared.
                    cast.Fish.Clear();
                    return true;
                }
            }
            return Time.time - cast.ReadyAt < Wary.Hesitation(cast.Shyness);
        }

        private static Vector3 Centre(List<Fish> fish)
        {
            List<Fish> live = fish.Where(f => f != null).ToList();
            // An empty or fully destroyed school gives the origin.
            if (live.Count == 0) return Vector3.zero;
            Vector3 sum = Vector3.zero;
            foreach (Fish one in live) sum += one.transform.position;
            return sum / live.Count;
        }

        /// Moves the school's home from where it started towards the float as its swim goes on.
        private static void DriftIn(Cast cast)
        {
            // share runs from 0 to 1 over the swim. Example: halfway through the swim, the
            // school's home is halfway from its start to the float.
            float share = Drift.Share(Time.time - cast.CameAt, cast.SwimSeconds);
            Vector3 centre = Vector3.Lerp(cast.Start, cast.Float.transform.position, share);
            float depth = Drift.Depth(share, cast.StartUnder, cast.SwimUnder);
            foreach (Fish fish in cast.Fish)
            {
                if (Fled.Contains(fish)) continue;
                // The swim timer is zeroed only when the home has moved more than 1 m, so fish are
                // not reset every frame as the home creeps.
                if (Across(SpawnPoint(fish), centre) > 1f) SwimTimer(fish) = 0f;
                SpawnPoint(fish) = centre;
                fish.m_swimRange = Drift.SwimRange(share, CircleRange);
                fish.m_speed = Drift.Speed(cast.OwnSpeed, share);
                // The depth is forced only for a school that started deeper than its swim depth.
                if (cast.StartUnder > cast.SwimUnder)
                {
                    fish.m_minDepth = depth;
                    fish.m_maxDepth = depth + 0.5f;
                }
            }
            // The school counts as in once the swim is complete; DriftIn is then no longer called.
            cast.In = share >= 1f;
        }

        /// Asks the book which fish takes the bait and either calls a nearby fish, waits, says the water is too little, or puts a school into the water out of sight.
        private static void Come(Cast cast)
        {
            FishBook book = FishBook.Current;
            string bait = cast.Float.GetBait();
            if (book == null)
            {
                cast.Came = true;
                return;
            }
            Vector3 home = cast.Float.transform.position;
            float surface = home.y;
            var starts = new Dictionary<string, StartPlace?>();
            float roll = RollForTest ?? UnityEngine.Random.value;
            int biome = FishBook.BiomeAt(home);
            bool biomeFishOnBait = Rules.BiomeFishOnBait;
            // Every candidate that fits gets its start place recorded. If no candidate fits, the
            // same roll is used again without the filter, so a fish is still chosen even though it
            // will have no start place.
            string chosen = book.Baits.Choose(bait, roll, candidate =>
            {
                Fish fish = book.Prefab(candidate)?.GetComponent<Fish>();
                if (fish == null) return false;
                StartPlace? start = StartFor(home, surface, fish.m_minDepth);
                bool fits = start.HasValue && HasWayOut(home, surface, fish.m_minDepth);
                starts[candidate] = fits ? start : null;
                return fits;
            }, biome, biomeFishOnBait) ?? book.Baits.Choose(bait, roll, null, biome, biomeFishOnBait);
            GameObject prefab = book.Prefab(chosen);
            if (prefab == null)
            {
                cast.Came = true;
                return;
            }
            Fish kind = prefab.GetComponent<Fish>();
            Fish callable = Callable(cast.Float, bait, book, biome, biomeFishOnBait);
            // No start place when the chosen fish came only from the unfiltered pick.
            StartPlace? place = starts.TryGetValue(chosen, out StartPlace? found) ? found : null;
            Hint(cast, book, book.Baits.FishFor(bait, biome, biomeFishOnBait), starts, callable);
            bool water = Arrival.WaterAllowsSchool(place.HasValue, place.HasValue);
            switch (Arrival.Choose(callable != null, water, GoneSince.Count == 0, Rules))
            {
                case ArrivalChoice.Call:
                    Call(cast, callable);
                    return;
                case ArrivalChoice.Wait:
                    cast.DueAt = Time.time + 1f;
                    return;
                case ArrivalChoice.TooLittleWater:
                    cast.Came = true;
                    cast.NoSchool = true;
                    TooLittleWaterForTest++;
                    Log.Info("No school for " + chosen + ": the water by the float gives it no place to come from or no way out.");
                    if (Player.m_localPlayer != null)
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center, TooLittleWaterText);
                    return;
            }
            cast.Came = true;
            cast.CameAt = Time.time;
            Vector3 start = place.Value.At;
            float under = place.Value.Under;
            cast.Start = start;
            cast.OwnSpeed = kind.m_speed;
            cast.StartUnder = under;
            cast.SwimUnder = kind.m_minDepth;
            cast.SwimSeconds = Drift.Swim(Across(start, home), cast.Wait, kind.m_speed);
            int size = School.Size(book.Group(chosen), Rules, UnityEngine.Random.value);
            for (int n = 0; n < size; n++)
            {
                Vector2 offset = UnityEngine.Random.insideUnitCircle * CircleRange;
                Quaternion facing = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
                Vector3 at = new Vector3(start.x + offset.x, surface - under, start.z + offset.y);
                // If the spot spread around the start is too shallow, the fish is put at the start
                // itself, which StartFor already found deep enough.
                if (!DeepEnough(at, surface, under)) at = new Vector3(start.x, surface - under, start.z);
                GameObject made = UnityEngine.Object.Instantiate(prefab, at, facing);
                ItemDrop drop = made.GetComponent<ItemDrop>();
                // Auto pickup is turned off for each fish made here; Sweep does the same for fish
                // it takes in.
                if (drop != null) drop.m_autoPickup = false;
                ZDO zdo = made.GetComponent<ZNetView>().GetZDO();
                // The float key on the ZDO is what Sweep later uses to recognise this fish as one
                // of a school.
                zdo.Set(FloatKey, cast.Id);
                // The ZDO's home is set to the float, while the fish's own home field is set to
                // the start place below.
                zdo.Set(ZDOVars.s_spawnPoint, home);
                int quality = book.RollQuality(chosen, at);
                // Quality 1 is left as made; only higher rolls are set.
                if (quality > 1) drop?.SetQuality(quality);
                Fish fish = made.GetComponent<Fish>();
                SpawnPoint(fish) = start;
                fish.m_swimRange = Drift.SwimRange(0f, CircleRange);
                fish.m_speed = Drift.Speed(cast.OwnSpeed, 0f);
                fish.m_wpDurationMin = RepickMin;
                fish.m_wpDurationMax = RepickMax;
                // Caps the depth band at half a metre below the minimum, so the school stays
                // together in depth.
                fish.m_maxDepth = Mathf.Min(fish.m_maxDepth, fish.m_minDepth + 0.5f);
                // A fish starting deeper than its own minimum is held in a half-metre band at that
                // depth; DriftIn raises the band as the school comes in.
                if (under > fish.m_minDepth)
                {
                    fish.m_minDepth = under;
                    fish.m_maxDepth = under + 0.5f;
                }
                cast.Fish.Add(fish);
                CastOf[fish] = cast;
                Ours.Add(fish);
                MadeAt[fish] = Time.time;
                // The first leap comes 0.5–3 s after the fish is made.
                NextLeap[fish] = Time.time + UnityEngine.Random.Range(0.5f, 3f);
            }
        }

        /// Takes away any of this mod's fish lying on land: one never wet after a short grace, or one over dry ground.
        private static void KeepOffLand()
        {
            if (Ours.Count == 0) return;
            foreach (Fish fish in Ours.ToList())
            {
                if (fish == null) continue;
                if (!fish.IsOutOfWater())
                {
                    WetOnce.Add(fish);
                    continue;
                }
                if (fish.IsHooked()) continue;
                // A fish never wet counts only once it has existed for at least FirstWetGrace
                // seconds. A hooked fish on land is always left alone.
                bool neverWet = !WetOnce.Contains(fish) && MadeAt.TryGetValue(fish, out float madeAt)
                    && Time.time - madeAt >= FirstWetGrace;
                // Dry means ground within ShoreDepth of the water level. Example: water at 30 and
                // ground at 29.8 is dry.
                if (!neverWet && !OverDryGround(fish)) continue;
                ZNetView view = fish.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || !view.IsOwner()) continue;
                LandedForTest++;
                LastLandingForTest = Doing(fish);
                Log.Warning("A " + Utils.GetPrefabName(fish.gameObject) + " of a school lay on land and was taken away; " + LastLandingForTest + ".");
                ZNetScene.instance.Destroy(fish.gameObject);
                // Destroy is followed by Drop because every table is keyed by the fish reference,
                // which outlives the object.
                Drop(fish);
            }
        }

        /// Tells the player once per cast which fish the bait could bring, which the water here keeps away, and which nearby fish may be called.
        private static void Hint(Cast cast, FishBook book, IReadOnlyList<string> baitsFish, Dictionary<string, StartPlace?> starts, Fish called)
        {
            if (cast.Hinted || !Settings.CastHints || Player.m_localPlayer == null) return;
            cast.Hinted = true;
            var coming = new List<string>();
            var kept = new List<string>();
            foreach (string prefab in baitsFish)
            {
                string name = ShownName(book.Prefab(prefab)?.GetComponent<Fish>());
                if (name == null) continue;
                if (starts.TryGetValue(prefab, out StartPlace? start) && start.HasValue) coming.Add(name);
                else kept.Add(name);
            }
            string calledName = called != null && Rules.CallWorldFish ? ShownName(called) : null;
            Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, CastHint.Text(coming, kept, calledName));
        }

        private static string ShownName(Fish fish)
        {
            if (fish == null) return null;
            return Localization.instance == null ? fish.m_name : Localization.instance.Localize(fish.m_name);
        }

        private static void Call(Cast cast, Fish fish)
        {
            cast.Came = true;
            cast.CameAt = Time.time;
            cast.In = true;
            cast.Called = fish;
            CalledBy[fish] = cast;
            SwimTimer(fish) = 0f;
            CalledForTest++;
        }

        /// The nearest of the world's own fish in the float's range that takes the bait and can swim to it through deep enough water.
        private static Fish Callable(FishingFloat ff, string bait, FishBook book, int biome, bool biomeFishOnBait)
        {
            Vector3 at = ff.transform.position;
            float surface = ZoneSystem.instance.m_waterLevel;
            Fish best = null;
            float bestDistance = float.MaxValue;
            foreach (Fish fish in Fish.Instances.OfType<Fish>())
            {
                // Skips this mod's fish, fish already called, and any fish that carries a float
                // key.
                if (fish == null || IsOurs(fish) || IsCalled(fish)) continue;
                if (!FloatOf(fish).IsNone() || fish.IsHooked() || fish.IsOutOfWater()) continue;
                ZNetView view = fish.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || !view.IsOwner()) continue;
                if (!book.Baits.Takes(Utils.GetPrefabName(fish.gameObject), bait, biome, biomeFishOnBait)) continue;
                float distance = Vector3.Distance(fish.transform.position, at);
                // The range check is three-dimensional. Among fish in range, only one nearer than
                // the best so far is considered.
                if (distance > ff.m_range || distance >= bestDistance) continue;
                float across = Across(fish.transform.position, at);
                // Within half a metre across, no path is checked.
                if (across > 0.5f && !DeepAlong(fish.transform.position, Flat(at - fish.transform.position), across, surface, fish.m_minDepth)) continue;
                best = fish;
                bestDistance = distance;
            }
            return best;
        }

        /// Whether a school could leave a float through deep water, out of sight or down to diving depth.
        private static bool HasWayOut(Vector3 home, float surface, float minDepth)
        {
            FishingRules r = Rules;
            // Sixteen directions 22.5° apart. A way out is either deep water all the way to out of
            // sight, or deep water for 30, 20 or 10 m that ends at diving depth plus half a metre.
            for (int i = 0; i < 16; i++)
            {
                float angle = i * Mathf.PI / 8f;
                Vector3 dir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                if (DeepAlong(home, dir, r.OutOfSight, surface, minDepth)) return true;
                for (float reach = GoTo; reach >= GoShortest; reach -= 10f)
                {
                    if (DeepAlong(home, dir, reach, surface, minDepth) && DeepEnough(home + dir * reach, surface, r.DiveDepth + 0.5f))
                        return true;
                }
            }
            return false;
        }

        /// Where a school may start out of sight beyond the float, seen from the local player: far off near the surface, or closer but deep down.
        private static StartPlace? StartFor(Vector3 home, float surface, float minDepth)
        {
            // The float's own spot must be deep enough for the fish and a local player must exist,
            // since starts are chosen beyond the float as seen from that player.
            if (!DeepEnough(home, surface, minDepth) || Player.m_localPlayer == null) return null;
            FishingRules r = Rules;
            Vector3 beyond = Flat(home - Player.m_localPlayer.transform.position);
            // The surface pass starts a quarter metre below the fish's minimum depth.
            float under = minDepth + 0.25f;
            foreach (float turn in BeyondTurns)
            {
                Vector3 dir = Quaternion.Euler(0f, turn, 0f) * beyond;
                for (float reach = 2f; reach <= FarthestStart; reach += 2f)
                {
                    Vector3 p = home + dir * reach;
                    // A shallow step ends this direction, since the school could not swim through
                    // it.
                    if (!DeepEnough(p, surface, minDepth)) break;
                    // The start's player distance is reduced by CircleRange because the fish are
                    // spread up to that far around the start.
                    if (Arrival.StartOutOfSight(NearestPlayer(p) - CircleRange, under, r))
                        return new StartPlace { At = p, Under = under };
                }
            }
            float dive = r.DiveDepth;
            foreach (float turn in BeyondTurns)
            {
                Vector3 dir = Quaternion.Euler(0f, turn, 0f) * beyond;
                // The deep pass tries closer starts, 6–14 m beyond the float, at diving depth, and
                // needs deep water the whole way back to the float.
                for (float reach = 6f; reach <= 14f; reach += 2f)
                {
                    if (!DeepAlong(home, dir, reach, surface, minDepth)) break;
                    Vector3 p = home + dir * reach;
                    if (DeepEnough(p, surface, dive) && Arrival.StartOutOfSight(NearestPlayer(p), dive, r))
                        return new StartPlace { At = p, Under = dive };
                }
            }
            return null;
        }

        private static bool DeepEnough(Vector3 p, float surface, float minDepth)
        {
            // Needs half a metre more than the minimum, and is false where no ground is found.
            // Example: surface 30, ground 27, minimum 2 gives 3 ≥ 2.5, so deep enough.
            return ZoneSystem.instance.GetSolidHeight(p, out float ground, 1000) && surface - ground >= minDepth + 0.5f;
        }

        /// Now and then a school still on its way leaps, at dawn and dusk, where its kind does and where there is deep water ahead.
        private static void MaybeLeap(Fish fish, Vector3 home)
        {
            // Leaping ends for good once the fish is within Near of the float.
            if (!NextLeap.TryGetValue(fish, out float next) || Time.time < next) return;
            if (Across(fish.transform.position, home) < Near)
            {
                NextLeap.Remove(fish);
                return;
            }
            // The next try is set before the other checks, so a fish that can't leap now still
            // waits 3–6 s before trying again.
            NextLeap[fish] = Time.time + UnityEngine.Random.Range(3f, 6f);
            ZNetView view = fish.GetComponent<ZNetView>();
            ItemDrop drop = fish.GetComponent<ItemDrop>();
            if (view == null || !view.IsOwner() || fish.IsOutOfWater() || Jumping(fish)) return;
            // A fish of higher quality than its kind's jump level never leaps.
            if (drop != null && drop.m_itemData.m_quality > fish.m_jumpMaxLevel) return;
            if (!ArrivalSign.Leaps(ArrivalSign.Of(Utils.GetPrefabName(fish.gameObject)))) return;
            // The chance of a leap on each try is the dawn-and-dusk value.
            if (EnvMan.instance == null || UnityEngine.Random.value >= ArrivalSign.DawnDusk(EnvMan.instance.GetDayFraction())) return;
            if (!DeepAhead(fish, home.y)) return;
            Jump(fish);
            LeaptAt[fish] = Time.time;
        }

        private static bool DeepAhead(Fish fish, float surface)
        {
            Vector3 ahead = Flat(fish.transform.forward);
            for (float reach = 2f; reach <= LeapReach; reach += 2f)
            {
                if (!DeepEnough(fish.transform.position + ahead * reach, surface, fish.m_minDepth)) return false;
            }
            return true;
        }

        /// A fish leaves its school for good, diving away from where it was driven off.
        private static void Leave(Fish fish, Vector3 from)
        {
            // The fish leaves its cast and flees each time, but GoneSince keeps the time it first
            // left.
            if (fish == null) return;
            CastOf.Remove(fish);
            NextLeap.Remove(fish);
            Flee(fish, from, Rules.DiveDepth);
            if (GoneSince.ContainsKey(fish)) return;
            GoneSince[fish] = Time.time;
            LeftForTest++;
        }

        /// Sends a fish off into open water away from a place, deep when a dive is asked for and there is water for it.
        private static void Flee(Fish fish, Vector3 from, float dive = 0f)
        {
            // Coming and slowing are cleared even when this client does not own the fish; the rest
            // needs ownership.
            MarkComing(fish, ZDOID.None);
            Unslow(fish);
            ZNetView view = fish.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            // The flee origin and network time go on the ZDO so that FledJustNow gives every
            // client the same answer.
            view.GetZDO().Set(FledFromKey, from);
            if (ZNet.instance != null) view.GetZDO().Set(FledAtKey, ZNet.instance.GetTime().Ticks);
            Vector3 away = Flat(fish.transform.position - from);
            Vector3 deepPlace = Vector3.zero;
            // A dive first looks for open water half a metre deeper than the dive. Failing that,
            // it looks for water deep enough for the fish's own minimum. Failing that, it heads 30
            // m straight away whatever the depth.
            bool deep = dive > 0f && OpenWaterAway(fish, away, dive + 0.5f, out deepPlace);
            Vector3 to = deep ? deepPlace : OpenWaterAway(fish, away);
            if (deep)
            {
                // The depth band is only ever widened downwards, to dive..dive+20, so a deeper
                // band the fish already has is kept.
                fish.m_minDepth = Mathf.Max(fish.m_minDepth, dive);
                fish.m_maxDepth = Mathf.Max(fish.m_maxDepth, dive + 20f);
            }
            SpawnPoint(fish) = to;
            view.GetZDO().Set(ZDOVars.s_spawnPoint, to);
            fish.m_swimRange = 8f;
            // Speed is scaled by the avoid factor only once per fish; Fled records that, so
            // repeated flights never compound the slowing. A fish still in a cast gets its
            // school's own speed back first. Leave removes the fish from its cast before calling
            // this, so a leaving fish is scaled from its current speed.
            if (fish.m_speed > 0f && Ours.Contains(fish) && !Fled.Contains(fish))
            {
                if (CastOf.TryGetValue(fish, out Cast cast) && cast.OwnSpeed > 0f) fish.m_speed = cast.OwnSpeed;
                fish.m_speed *= fish.m_avoidSpeedScale;
                Fled.Add(fish);
            }
            SwimTimer(fish) = 0f;
        }

        private static Vector3 OpenWaterAway(Fish fish, Vector3 away)
        {
            return OpenWaterAway(fish, away, fish.m_minDepth, out Vector3 place)
                ? place
                : fish.transform.position + away * GoTo;
        }

        /// The farthest place deep enough to swim to, in the direction nearest to away.
        private static bool OpenWaterAway(Fish fish, Vector3 away, float depth, out Vector3 place)
        {
            Vector3 from = fish.transform.position;
            float surface = ZoneSystem.instance.m_waterLevel;
            place = default(Vector3);
            // Tries 30, 20 and then 10 m. At each reach, of the 16 directions 22.5° apart that
            // stay deep all the way, it takes the one closest to away. Example: away points east
            // and east is deep, giving a dot product of 1, so east wins.
            for (float reach = GoTo; reach >= GoShortest; reach -= 10f)
            {
                float best = float.MinValue;
                for (int i = 0; i < 16; i++)
                {
                    float angle = i * Mathf.PI / 8f;
                    Vector3 dir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                    if (!DeepAlong(from, dir, reach, surface, depth)) continue;
                    float toward = Vector3.Dot(dir, away);
                    if (toward <= best) continue;
                    best = toward;
                    place = from + dir * reach;
                }
                // float.MinValue still means no direction at this reach was deep enough.
                if (best > float.MinValue) return true;
            }
            return false;
        }

        /// Whether a fish can swim straight to a place without the water getting shallower than it needs.
        public static bool DeepWayTo(Fish fish, Vector3 place)
        {
            Vector3 from = fish.transform.position;
            float across = Across(from, place);
            // Within half a metre across, no path check is needed.
            if (across < 0.5f) return true;
            // While its school is still swimming in, the shallower of the fish's minimum and the
            // school's swim depth is used.
            float swim = CastOf.TryGetValue(fish, out Cast cast) && !cast.In
                ? Mathf.Min(fish.m_minDepth, cast.SwimUnder)
                : fish.m_minDepth;
            // The need is capped at the depth where the fish is now, less 0.1 m, so a fish already
            // in shallow water is not stuck. Example: minimum 2 m needs 2.5 m, but a fish in 1.8 m
            // of water needs only 1.7 m.
            float needed = Mathf.Min(swim + 0.5f, WaterDepth(from) - 0.1f);
            Vector3 dir = Flat(place - from);
            // Checks the path in 1 m steps and then the end place itself.
            for (float step = 1f; step < across; step++)
            {
                if (WaterDepth(from + dir * step) < needed) return false;
            }
            return WaterDepth(place) >= needed;
        }

        private static float WaterDepth(Vector3 p)
        {
            // No ground found counts as no water, and ground above the water level counts as 0
            // rather than a negative depth.
            if (!ZoneSystem.instance.GetSolidHeight(p, out float ground, 1000)) return 0f;
            return Mathf.Max(0f, ZoneSystem.instance.m_waterLevel - ground);
        }

        private static bool DeepAlong(Vector3 from, Vector3 dir, float reach, float surface, float depth)
        {
            // Checks in 2 m steps short of the reach, then the end point, so a reach under 2 m
            // checks only the end.
            for (float step = 2f; step < reach; step += 2f)
            {
                if (!DeepEnough(from + dir * step, surface, depth)) return false;
            }
            return DeepEnough(from + dir * reach, surface, depth);
        }

        /// Finds this mod's fish that this client owns but holds nothing about, and sends off those whose float is gone.
        private static void Sweep()
        {
            foreach (Fish fish in Fish.Instances.OfType<Fish>())
            {
                // Finds fish with a float key that this client owns but holds nothing about, and
                // takes them in as its own.
                if (fish == null || CastOf.ContainsKey(fish) || GoneSince.ContainsKey(fish)) continue;
                ZDOID id = FloatOf(fish);
                if (id.IsNone()) continue;
                ZNetView view = fish.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || !view.IsOwner()) continue;
                Ours.Add(fish);
                ItemDrop drop = fish.GetComponent<ItemDrop>();
                if (drop != null) drop.m_autoPickup = false;
                GameObject floatObject = ZNetScene.instance.FindInstance(id);
                // With the float gone, the fish leaves from a point just behind it, so it flees
                // forward.
                if (floatObject == null || floatObject.GetComponent<FishingFloat>() == null)
                    Leave(fish, fish.transform.position - fish.transform.forward);
            }
        }

        /// Takes away the fish that have left once the rules say they may go.
        private static void TakeAwayTheLeft()
        {
            if (GoneSince.Count == 0) return;
            FishingRules r = Rules;
            foreach (KeyValuePair<Fish, float> pair in GoneSince.ToList())
            {
                Fish fish = pair.Key;
                // A destroyed fish is only dropped from the tables.
                if (fish == null)
                {
                    Drop(fish);
                    continue;
                }
                Vector3 place = fish.transform.position;
                float under = ZoneSystem.instance.m_waterLevel - place.y;
                if (!School.Remove(true, false, Time.time - pair.Value, NearestPlayer(place), under, r)) continue;
                ZNetView view = fish.GetComponent<ZNetView>();
                // Only the owner destroys the fish, but the tables drop it either way.
                if (view != null && view.IsValid() && view.IsOwner()) ZNetScene.instance.Destroy(fish.gameObject);
                Drop(fish);
            }
        }

        private static float NearestPlayer(Vector3 place)
        {
            float nearest = float.MaxValue;
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player != null) nearest = Mathf.Min(nearest, Vector3.Distance(player.transform.position, place));
            }
            return nearest;
        }

        private static void Drop(Fish fish)
        {
            GoneSince.Remove(fish);
            Ours.Remove(fish);
            CastOf.Remove(fish);
            NextLeap.Remove(fish);
            Fled.Remove(fish);
            WetOnce.Remove(fish);
            MadeAt.Remove(fish);
            LeaptAt.Remove(fish);
            Trail.Remove(fish);
        }

        private static void TakeSamples()
        {
            foreach (Fish fish in Ours)
            {
                if (fish == null) continue;
                if (!Trail.TryGetValue(fish, out List<Sample> trail))
                {
                    trail = new List<Sample>();
                    Trail[fish] = trail;
                }
                trail.Add(Here(fish));
                // Keeps the last TrailLength samples, which at one a second is about eight
                // seconds.
                if (trail.Count > TrailLength) trail.RemoveAt(0);
            }
        }

        private static Sample Here(Fish fish)
        {
            Vector3 at = fish.transform.position;
            return new Sample
            {
                At = Time.time,
                Player = NearestPlayer(at),
                Water = WaterDepth(at),
                Place = Across(at, FishWaypoint(fish)),
                Home = Across(at, SpawnPoint(fish)),
                ForFloat = WaypointFloat(fish) != null,
            };
        }

        private static string Told(Sample sample, float now)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            return (now - sample.At).ToString("0", inv) + " s before "
                + sample.Player.ToString("0.0", inv) + " m from the nearest player over "
                + sample.Water.ToString("0.0", inv) + " m of water, its place "
                + sample.Place.ToString("0", inv) + " m and home "
                + sample.Home.ToString("0", inv) + " m off"
                + (sample.ForFloat ? ", going for a float" : "");
        }

        private static bool OverDryGround(Fish fish)
        {
            Vector3 at = fish.transform.position;
            return ZoneSystem.instance.GetSolidHeight(at, out float ground, 1000)
                && ground >= ZoneSystem.instance.m_waterLevel - ShoreDepth;
        }

        /// What a fish was doing and where it had been, for the warning when it is taken off land.
        private static string Doing(Fish fish)
        {
            float now = Time.time;
            CultureInfo inv = CultureInfo.InvariantCulture;
            var parts = new List<string>
            {
                GoneSince.ContainsKey(fish) ? "leaving"
                    : Fled.Contains(fish) ? "fleeing"
                    : CastOf.ContainsKey(fish) ? "circling its float"
                    : "found by the sweep"
            };
            if (CastOf.TryGetValue(fish, out Cast cast) && cast.Float != null)
                parts.Add(Across(fish.transform.position, cast.Float.transform.position).ToString("0.0", inv) + " m from its float");
            if (LeaptAt.TryGetValue(fish, out float leapt))
                parts.Add("leapt " + (now - leapt).ToString("0.0", inv) + " s before");
            if (MadeAt.TryGetValue(fish, out float made))
                parts.Add("made " + (now - made).ToString("0.0", inv) + " s before");
            parts.Add("heading for a place " + Across(fish.transform.position, FishWaypoint(fish)).ToString("0.0", inv)
                + " m off, its home " + Across(fish.transform.position, SpawnPoint(fish)).ToString("0.0", inv)
                + " m off, at " + fish.m_speed.ToString("0.0", inv) + " m/s");
            Sample here = Here(fish);
            parts.Add("now " + here.Player.ToString("0.0", inv) + " m from the nearest player over "
                + here.Water.ToString("0.0", inv) + " m of water");
            if (here.ForFloat) parts.Add("going for a float");
            if (Trail.TryGetValue(fish, out List<Sample> trail))
            {
                for (int i = trail.Count - 1; i >= 0; i--) parts.Add(Told(trail[i], now));
            }
            parts.Add(WetOnce.Contains(fish) ? "had been in the water" : "never in the water");
            return string.Join(", ", parts);
        }

        private static void Forget()
        {
            // Returns at once when there are no casts and none of this mod's fish.
            if (Casts.Count == 0 && Ours.Count == 0) return;
            Casts.Clear();
            CastOf.Clear();
            Ours.Clear();
            NextLeap.Clear();
            GoneSince.Clear();
            Fled.Clear();
            WetOnce.Clear();
            MadeAt.Clear();
            LeaptAt.Clear();
            Trail.Clear();
            CalledBy.Clear();
            Coming.Clear();
            Going.Clear();
            SlowedFrom.Clear();
        }

        /// The level direction of a vector, or forward when it has none.
        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            // A vector with almost no level length, such as a fish right at the point it flees
            // from, gives forward.
            return v.sqrMagnitude < 0.0001f ? Vector3.forward : v.normalized;
        }

        /// The distance between two points ignoring height.
        private static float Across(Vector3 a, Vector3 b)
        {
            // Only x and z count.
            return Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z));
        }

        /// One look at a fish, for its trail.
        private struct Sample
        {
            public float At;
            public float Player;
            public float Water;
            public float Place;
            public float Home;
            public bool ForFloat;
        }

        /// Where a school starts and how deep.
        private struct StartPlace
        {
            public Vector3 At;
            public float Under;
        }
    }
}
