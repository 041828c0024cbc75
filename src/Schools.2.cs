using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Rodnarok;

/// <summary>
/// Fish that come to a float as a school and behave as one around it.
/// </summary>
internal static class Schools
{
    private const float Near = 6f;
    private const float GoTo = 30f;
    private const float CircleRange = 4f;
    private const float RepickMin = 1.5f;
    private const float RepickMax = 3f;
    private const int TrailLength = 8;

    private const string TooLittleWaterText =
        "Too little water here for a school. Fish of the world's own still bite.";

    private const float Settle = 0.5f;
    private const float FarthestStart = 60f;
    private const float LeapReach = 10f;
    private const float FirstWetGrace = 3f;
    private const float GoShortest = 10f;
    private const float ShoreDepth = 0.3f;

    private static float _nextSweep;
    private static float _nextSample;

    private static readonly AccessTools.FieldRef<FishingFloat, Fish> NibblerOf =
        AccessTools.FieldRefAccess<FishingFloat, Fish>("m_nibbler");

    private static readonly AccessTools.FieldRef<Fish, FishingFloat> FailedBait =
        AccessTools.FieldRefAccess<Fish, FishingFloat>("m_failedBait");

    // The id of the float the fish of a school came to, stored on its ZDO.
    private static readonly KeyValuePair<int, int> FloatKey = ZDO.GetHashZDOID("Rodnarok.float");

    // The float a fish is going for, by id, stored on its ZDO by the machine that owns the fish so that every
    // machine holds it back the same way.
    private static readonly KeyValuePair<int, int> ComingKey =
        ZDO.GetHashZDOID("Rodnarok.coming");

    // What this machine last wrote to each fish's ZDO under ComingKey.
    private static readonly Dictionary<Fish, ZDOID> Coming = new Dictionary<Fish, ZDOID>();

    // The speed a fish had before it was slowed for its approach to the float.
    private static readonly Dictionary<Fish, float> SlowedFrom = new Dictionary<Fish, float>();

    [ForTest]
    public static int CalledForTest { get; private set; }

    [ForTest]
    public static int TooLittleWaterForTest { get; private set; }

    // How many fish are gone off to leave the water, for the test suite.
    [ForTest]
    public static int LeavingForTest => GoneSince.Count;

    // What leaves are held for and how long each has been there, described for the test suite.
    [ForTest]
    public static string LeavingDescribedForTest()
    {
        return string.Join("; ", GoneSince.Select(pair =>
        {
            var fish = pair.Key;
            if (fish == null)
            {
                return "a fish gone from the world";
            }

            var culture = CultureInfo.InvariantCulture;
            var zNetView = fish.GetComponent<ZNetView>();
            var where = fish.transform.position;
            return $"{Utils.GetPrefabName(fish.gameObject)} of float {FloatOf(fish).ID.ToString(culture)} leaving " +
                   $"{(Time.time - pair.Value).ToString("0", culture)} s, {NearestPlayer(where).ToString("0", culture)} m from the nearest player, " +
                   $"{(ZoneSystem.instance.m_waterLevel - where.y).ToString("0.0", culture)} m under, owned here " +
                   $"{zNetView != null && zNetView.IsValid() && zNetView.IsOwner()}";
        }));
    }

    /// <summary>
    /// How long the fish that came are swimming in for the float, or -1 when no school is coming in for it.
    /// </summary>
    [ForTest]
    public static float SwimSecondsForTest(FishingFloat ff)
    {
        return ff != null && Casts.TryGetValue(ff, out var cast) && cast.Fish.Count > 0 ? cast.SwimSeconds : -1f;
    }

    /// <summary>
    /// A roll the test suite fixes in place of a random one when a school's kind is chosen.
    /// </summary>
    [ForTest]
    public static float? RollForTest { get; set; } = null;

    /// <summary>
    /// The fish said to be the one that will take the bait, and how much longer until it commits, for the
    /// test suite. The fish is null before one has been told to bite.
    /// </summary>
    [ForTest]
    public static (Fish Fish, float In) BiterForTest(FishingFloat ff)
    {
        return ff != null && Casts.TryGetValue(ff, out var cast) && cast.Biter >= 0 &&
               cast.Biter < cast.Fish.Count
            ? (cast.Fish[cast.Biter], cast.BiterFreeAt - Time.time)
            : ((Fish Fish, float In))(null, 0f);
    }

    /// <summary>
    /// Which fish the game picked out to go onto the float, for the test suite.
    /// </summary>
    [ForTest]
    public static Fish CalledFishForTest(FishingFloat ff)
    {
        return ff != null && Casts.TryGetValue(ff, out var cast) ? cast.Called : null;
    }

    [ForTest]
    public static int LandedForTest { get; private set; }

    /// <summary>
    /// What the last fish taken off the land was doing, for the test suite.
    /// </summary>
    [ForTest]
    public static string LastLandingForTest { get; private set; } = "";

    /// <summary>
    /// The fishing rules in force, read fresh each time so changed settings apply at once.
    /// </summary>
    private static FishingRules Rules => PlayRules.Now;

    /// <summary>
    /// Whether a school came in for this fish, in this session.
    /// </summary>
    public static bool IsOurs(Fish fish)
    {
        return fish != null && Ours.Contains(fish);
    }

    /// <summary>
    /// Whether the game's own fish was called out to a float rather than being one of a school.
    /// </summary>
    public static bool IsCalled(Fish fish)
    {
        return fish != null && CalledBy.ContainsKey(fish);
    }

    /// <summary>
    /// The float a fish of a school came to, read from its ZDO -- so it is known on every machine.
    /// ZDOID.None when the fish carries none.
    /// </summary>
    public static ZDOID FloatOf(Fish fish)
    {
        var zdo = fish != null ? fish.GetComponent<ZNetView>()?.GetZDO() : null;
        return zdo != null ? zdo.GetZDOID(FloatKey) : ZDOID.None;
    }

    /// <summary>
    /// The float a fish is coming in for, read from its ZDO -- so it is known on every machine.
    /// ZDOID.None when the fish is not coming in for one.
    /// </summary>
    public static ZDOID ComingTo(Fish fish)
    {
        var zdo = fish != null ? fish.GetComponent<ZNetView>()?.GetZDO() : null;
        return zdo != null ? zdo.GetZDOID(ComingKey) : ZDOID.None;
    }

    /// <summary>
    /// Writes or clears, on whichever machine owns the fish, the float it is reaching for -- so that every
    /// machine pauses it the same way. ZDOID.None for none.
    /// </summary>
    private static void MarkComing(Fish fish, ZDOID to)
    {
        if (fish == null)
        {
            return;
        }

        // Skips the write when nothing would change: a fish with no entry counts as marked None,
        // so clearing an unmarked fish costs no ZDO write.
        if (Coming.TryGetValue(fish, out var was) ? was == to : to.IsNone())
        {
            return;
        }

        var zNetView = fish.GetComponent<ZNetView>();
        // Only the owner may write the ZDO; on other machines the entry in Coming stays unchanged
        // and the mark is tried again on the next tick.
        if (zNetView == null || !zNetView.IsValid() || !zNetView.IsOwner())
        {
            return;
        }

        zNetView.GetZDO().Set(ComingKey, to);
        if (to.IsNone())
        {
            Coming.Remove(fish);
        }
        else
        {
            Coming[fish] = to;
        }
    }

    [ForTest]
    public static void MarkComingForTest(Fish fish, ZDOID to) => MarkComing(fish, to);

    /// <summary>
    /// Writes or clears, on whichever machine owns the fish, the float the fish of a cast are going for.
    /// </summary>
    private static void MarkCast(Cast cast)
    {
        var goingFor = cast.Came && !cast.Hooked && !cast.Spooked && cast.Float != null &&
                       NibblerOf(cast.Float) == null
            ? cast.Id
            : ZDOID.None;
        if (cast.Called is not null)
        {
            MarkComing(cast.Called, goingFor);
        }

        foreach (var fish in cast.Fish)
        {
            MarkComing(fish, goingFor);
        }
    }

    /// <summary>
    /// Lets go of a fish the game called out, clearing what was written for it and putting back its speed.
    /// </summary>
    private static void Uncall(Fish fish)
    {
        if (fish is null)
        {
            return;
        }

        CalledBy.Remove(fish);
        MarkComing(fish, ZDOID.None);
        Unslow(fish);
    }

    /// <summary>
    /// Slows a fish coming to the float so it can reach the hook, remembering the speed it had.
    /// </summary>
    private static void Approach(Fish fish, FishingFloat ff)
    {
        if (fish == null || ff == null)
        {
            return;
        }

        // A fish already slowed keeps the speed it had first, so repeated approaches never ratchet
        // the remembered speed down to the slowed value.
        var ownSpeed = SlowedFrom.TryGetValue(fish, out var was) ? was : fish.m_speed;
        var to = BiteApproach.Speed(ownSpeed, fish.m_turnRate, 0.6f,
            Vector3.Distance(fish.transform.position, Bites.Hook(ff)));
        // Once the approach speed would be no slower than the fish's own, it is put back rather
        // than sped up.
        if (to >= ownSpeed)
        {
            Unslow(fish);
            return;
        }

        SlowedFrom[fish] = ownSpeed;
        fish.m_speed = to;
    }

    /// <summary>
    /// Puts back the speed a held back fish had.
    /// </summary>
    private static void Unslow(Fish fish)
    {
        if (fish is null || !SlowedFrom.TryGetValue(fish, out var ownSpeed))
        {
            return;
        }

        SlowedFrom.Remove(fish);
        // Unity's overloaded null check: the key may be a destroyed fish that is still a live C#
        // reference, so the entry is removed but no field is written on it.
        if (fish != null)
        {
            fish.m_speed = ownSpeed;
        }
    }

    /// <summary>
    /// The float a fish is going onto, or null while it should not go for one.
    /// </summary>
    public static FishingFloat FloatFor(Fish fish)
    {
        if (CalledBy.TryGetValue(fish, out var call))
        {
            return call.Float != null && call.Float.IsInWater() && call.Float.GetCatch() == null
                ? call.Float
                : null;
        }

        // Only the chosen biter, after its BiterFreeAt has passed, is given the float; every other
        // fish of the school gets null and does not go for the hook.
        return CastOf.TryGetValue(fish, out var cast) && !cast.Hooked && !cast.Spooked && cast.Float != null &&
               cast.Biter >= 0 && cast.Biter < cast.Fish.Count && cast.Fish[cast.Biter] == fish &&
               Time.time >= cast.BiterFreeAt &&
               cast.Float.IsInWater() && cast.Float.GetCatch() == null
            ? cast.Float
            : null;
    }

    /// <summary>
    /// The hook came up on something on a float -- the school is done here and the rest scatter.
    /// </summary>
    public static void Hooked(Fish fish, FishingFloat ff)
    {
        Unslow(fish);

        // A fish the game caught for a float of its own leaves no school to be done with.
        Uncall(fish);
        // Uncall runs before the school check, so a called fish is let go even when it belongs to
        // no school; its float's cast is hooked too. A second hook on the same cast does nothing.
        if (ff == null || !(CastOf.TryGetValue(fish, out var cast) || Casts.TryGetValue(ff, out cast) && cast.Called == fish) || cast.Hooked)
        {
            return;
        }

        cast.Hooked = true;
        var caught = cast.Fish.IndexOf(fish);
        // The scatter list comes from the school's size and the caught index, so the caught fish
        // itself is not sent away.
        foreach (var index in School.Scatter(cast.Fish.Count, caught))
        {
            var other = cast.Fish[index];
            if (other != null)
            {
                Flee(other, ff.transform.position);
            }
        }
    }

    /// <summary>
    /// How many times the school was frightened, for the test suite.
    /// </summary>
    [ForTest]
    public static int StartledForTest { get; private set; }

    /// <summary>
    /// How many schools gave up on the bait while hesitating, for the test suite.
    /// </summary>
    [ForTest]
    public static int GaveUpForTest { get; private set; }

    [ForTest]
    public static bool AwayForTest(FishingFloat ff)
    {
        return ff != null && Casts.TryGetValue(ff, out var cast) && cast.Away;
    }

    /// <summary>
    /// The bait is gone -- every fish of the school goes.
    /// </summary>
    public static void BaitTaken(FishingFloat ff)
    {
        if (ff == null || !Casts.TryGetValue(ff, out var cast) || cast.Hooked)
        {
            return;
        }

        if (cast.Called is not null)
        {
            Uncall(cast.Called);
        }

        cast.Spooked = true;
        cast.BumpsAt.Clear();
        foreach (var other in cast.Fish.ToList())
        {
            if (other != null && !other.IsHooked())
            {
                Leave(other, ff.transform.position);
            }
        }

        // Only hooked fish stay in the list, so a fish already on the line keeps its cast while
        // the rest are gone.
        cast.Fish.RemoveAll(f => f == null || !f.IsHooked());
    }

    /// <summary>
    /// A fish failed to take the bait: it learns the bait, and once the school has learned enough it leaves.
    /// A fish the game called out that failed goes on its own.
    /// </summary>
    public static bool Missed(FishingFloat ff, Fish fish)
    {
        if (ff == null || !Casts.TryGetValue(ff, out var cast) || cast.Hooked)
        {
            return false;
        }

        // A called fish that fails ends the cast at once, with no learning count, because it is
        // not one of the school.
        if (cast.Called is not null && cast.Called == fish)
        {
            Uncall(fish);
            cast.Spooked = true;
            return true;
        }

        if (fish == null || !cast.Fish.Contains(fish))
        {
            return false;
        }

        cast.Learned.Add(fish);
        // Writing the game's failed-bait field on the fish keeps its own behaviour from going back
        // to this float.
        FailedBait(fish) = ff;
        // Clearing the biter and setting BiterFreeAt to MaxValue lets Advance pick a new biter
        // among the fish that have not learned.
        cast.Biter = -1;
        cast.BiterFreeAt = float.MaxValue;
        cast.BumpsAt.Clear();
        // Destroyed fish are left out of both counts, so the learned share is taken among the fish
        // still present.
        if (!BaitLoss.SchoolLearned(cast.Fish.Count(f => f != null && cast.Learned.Contains(f)),
                cast.Fish.Count(f => f != null)))
        {
            return false;
        }

        cast.Spooked = true;
        foreach (var other in cast.Fish.ToList())
        {
            if (other != null && !other.IsHooked())
            {
                Leave(other, ff.transform.position);
            }
        }

        cast.Fish.RemoveAll(f => f == null || !f.IsHooked());
        return true;
    }

    /// <summary>
    /// How many schools were spooked, for the test suite.
    /// </summary>
    [ForTest]
    public static int SpookedForTest { get; private set; }

    /// <summary>
    /// Something hit a fish of a school -- the whole school leaves.
    /// </summary>
    public static void Spook(Fish hit, Vector3 from)
    {
        // Spooked is set before Leave runs, so a second hit on the same school returns here
        // instead of sending the fish off twice.
        if (hit == null || !CastOf.TryGetValue(hit, out var cast) || cast.Spooked)
        {
            return;
        }

        cast.Spooked = true;
        SpookedForTest++;
        foreach (var fish in cast.Fish.ToList())
        {
            if (fish != null && !fish.IsHooked())
            {
                Leave(fish, from);
            }
        }

        cast.Fish.RemoveAll(f => f == null || !f.IsHooked());
    }

    /// <summary>
    /// Advances every school, keeps them off land, samples them and sweeps up the left ones.
    /// </summary>
    public static void Tick()
    {
        // Without a local player or scene nothing can be advanced, and every table is dropped so
        // stale Unity objects are not kept as keys.
        if (Player.m_localPlayer == null || ZNetScene.instance == null)
        {
            Forget();
            return;
        }

        WatchFloats();
        foreach (var cast in Casts.Values.ToList())
        {
            Advance(cast);
        }

        // A fish of a school that ends up on land is taken away.
        KeepOffLand();

        if (Time.time >= _nextSample)
        {
            _nextSample = Time.time + 1f;
            TakeSamples();
        }

        if (Time.time >= _nextSweep)
        {
            _nextSweep = Time.time + 2f;
            Sweep();
        }

        // The taking away runs every tick, while sampling and sweeping are held to once per second
        // and once per two seconds.
        TakeAwayTheLeft();
    }

    /// <summary>
    /// Floats that landed in the water and are owned here get a cast; a float that is gone lets its school go.
    /// </summary>
    private static void WatchFloats()
    {
        foreach (var ff in FishingFloat.GetAllInstances())
        {
            if (ff == null)
            {
                continue;
            }

            // Only the owner of the float makes a cast for it, so on each machine at most one cast
            // and one school exist per float.
            if (!Casts.ContainsKey(ff) && ff.IsInWater())
            {
                var zNetView = ff.GetComponent<ZNetView>();
                if (zNetView != null && zNetView.IsValid() && zNetView.IsOwner())
                {
                    var rules = Rules;
                    Casts[ff] = new Cast
                    {
                        Float = ff,
                        Id = zNetView.GetZDO().m_uid,
                        LastPlace = ff.transform.position,
                        DueAt = Time.time + Settle,
                        Wait = Arrival.Seconds(rules.WaitMin, rules.WaitMax, UnityEngine.Random.value)
                    };
                }
            }
        }

        foreach (var cast in Casts.ToList())
        {
            // A destroyed float compares equal to null, and its cast is then ended using the last
            // position recorded while it still existed.
            if (cast.Key != null)
            {
                cast.Value.LastPlace = cast.Key.transform.position;
                continue;
            }

            // Removing a destroyed Unity key works because the dictionary matches the same
            // reference; the null check above is Unity's overload.
            Casts.Remove(cast.Key);
            if (cast.Value.Called is not null)
            {
                Uncall(cast.Value.Called);
            }

            foreach (var fish in cast.Value.Fish)
            {
                Leave(fish, cast.Value.LastPlace);
            }
        }
    }

    private static void Advance(Cast cast)
    {
        if (!cast.Came)
        {
            if (Time.time >= cast.DueAt)
            {
                Come(cast);
            }

            return;
        }

        // The coming mark is rewritten every tick, so every machine holds the fish back the same
        // way and it clears once hooked, spooked or nibbled.
        MarkCast(cast);

        // A fish the game is calling out only needs slowing; once it is gone, a new arrival is picked.
        if (cast.Called is not null)
        {
            // Cast.Called is checked twice: 'is not null' tests the reference, '!= null' uses
            // Unity's check for a destroyed object.
            if (cast.Called != null && !cast.Hooked && !cast.Spooked)
            {
                Approach(cast.Called, cast.Float);
            }

            // The called fish was destroyed without being hooked, so the cast starts over and
            // picks a new arrival after one second.
            if (cast.Called == null && !cast.Hooked)
            {
                Uncall(cast.Called);
                cast.Called = null;
                cast.Came = false;
                cast.DueAt = Time.time + 1f;
            }

            return;
        }

        // Destroyed fish are dropped before any indexing, so Biter indexes only live fish. The pick
        // follows its fish; a destroyed biter clears it, so another may be picked.
        var biting = cast.Biter >= 0 && cast.Biter < cast.Fish.Count ? cast.Fish[cast.Biter] : null;
        cast.Fish.RemoveAll(f => f == null);
        if (biting is not null)
        {
            cast.Biter = cast.Fish.IndexOf(biting);
            if (cast.Biter < 0)
            {
                cast.BiterFreeAt = float.MaxValue;
            }
        }

        if (Startled(cast))
        {
            return;
        }

        if (!cast.In)
        {
            DriftIn(cast);
        }

        // Fish that start deeper do not leap until they are no more than half a metre deeper than
        // they swim, or until 60% of the swim in has passed.
        if (!(cast.StartUnder > cast.SwimUnder + 0.5f &&
              Drift.Share(Time.time - cast.CameAt, cast.SwimSeconds) < 0.6f))
        {
            foreach (var fish in cast.Fish)
            {
                MaybeLeap(fish, cast.Float.transform.position);
            }
        }

        // The bumps happen while the bait is out, before the take.
        if (cast.BumpsAt.Count > 0 && !cast.Hooked && Time.time >= cast.BumpsAt[0])
        {
            cast.BumpsAt.RemoveAt(0);
            Bites.Bump(cast.Float);
        }

        // Only the fish that commits to the bite goes for the hook; the others keep their speed.
        var commitsTo = !cast.Hooked && cast.Biter >= 0 && cast.Biter < cast.Fish.Count &&
                        Time.time >= cast.BiterFreeAt
            ? cast.Fish[cast.Biter]
            : null;
        foreach (var fish in cast.Fish)
        {
            if (fish == commitsTo)
            {
                Approach(fish, cast.Float);
            }
            else
            {
                Unslow(fish);
            }
        }

        // A BiterFreeAt below MaxValue means a biter is already chosen, so no new one is picked.
        if (cast.Hooked || cast.Fish.Count == 0 || cast.BiterFreeAt < float.MaxValue)
        {
            return;
        }

        // Only fish within Near (6 m across) of the float count toward readiness.
        var swimmers = cast.Fish.Count(f =>
            Across(f.transform.position, cast.Float.transform.position) < Near);
        if (!School.ReadyToBite(Time.time - cast.CameAt, cast.SwimSeconds, swimmers, cast.Fish.Count, cast.Spooked))
        {
            return;
        }

        // Hesitation runs only after the school is ready, so ReadyAt marks the first moment it
        // could have bitten.
        if (Rules.Wary && Hesitates(cast))
        {
            return;
        }

        // One that refused the bait is skipped but left in the school.
        var taking = new List<int>();
        for (var candidate = 0; candidate < cast.Fish.Count; candidate++)
        {
            if (!cast.Learned.Contains(cast.Fish[candidate]))
            {
                taking.Add(candidate);
            }
        }

        // When every fish has learned the bait, nobody bites and the school stays until Missed or
        // a fright ends it.
        if (taking.Count == 0)
        {
            return;
        }

        // Biter is an index into cast.Fish, taken from the list of fish that have not learned; it
        // is not an index into that list.
        cast.Biter = taking[School.Biter(taking.Count, UnityEngine.Random.value)];
        // The commit comes 2 to 4 seconds after the choice, and the bumps are spread within that
        // span.
        cast.BiterFreeAt = Time.time + UnityEngine.Random.Range(2f, 4f);
        cast.BumpsAt.Clear();
        // The bumps this bite gives before it comes are told at the moment the bite is decided.
        foreach (var at in Bumps.Times(Rules.Bumps, cast.BiterFreeAt - Time.time,
                     UnityEngine.Random.value,
                     UnityEngine.Random.value, UnityEngine.Random.value))
        {
            cast.BumpsAt.Add(Time.time + at);
        }
    }

    /// <summary>
    /// A player heard near the float or the school, or a float moved or dragged, frightens the school;
    /// a float dragged long enough drives it off for good. Once it is quiet again, the school comes back.
    /// </summary>
    /// <returns>True while the school is away or gone.</returns>
    private static bool Startled(Cast cast)
    {
        // Wariness can be turned off in the rules, and a school that is done or empty is never
        // startled.
        if (!Rules.Wary || cast.Hooked || cast.Spooked || cast.Fish.Count == 0)
        {
            return false;
        }

        // The float's own motion is read from where it is between looks.
        var at = cast.Float.transform.position;
        var now = Time.time;
        // The old position is taken before it is replaced, so fish near where the float was also
        // count as close.
        var seenBefore = cast.FloatSeenAt >= 0f ? cast.FloatSeen : at;
        // The float speed is sampled at most every half second; for example 1.5 m across over 0.5
        // s gives 3 m/s.
        if (cast.FloatSeenAt < 0f || now - cast.FloatSeenAt >= 0.5f)
        {
            // The first sighting has no earlier position and counts as still.
            cast.FloatSpeed = cast.FloatSeenAt < 0f ? 0f : Across(at, cast.FloatSeen) / (now - cast.FloatSeenAt);
            cast.FloatSeen = at;
            cast.FloatSeenAt = now;
        }

        var player = HeardAt(at) ?? HeardAt(Centre(cast.Fish));
        var fishClose = cast.Fish.Any(f => Across(f.transform.position, at) < Near ||
                                           Across(f.transform.position, seenBefore) < Near);
        var startledByMotion = Wary.FloatStartles(cast.FloatSpeed, fishClose);
        var dragged = Wary.Dragging(cast.FloatSpeed, fishClose, cast.Away);
        if (!dragged)
        {
            cast.FastSince = -1f;
        }
        else if (cast.FastSince < 0f)
        {
            cast.FastSince = now;
        }

        // FastSince marks when continuous dragging began; dragging long enough drives the school
        // off for good.
        if (dragged && Wary.Dragged(now - cast.FastSince))
        {
            StartledForTest++;
            DriveOff(cast, at);
            return true;
        }

        if (player != null || startledByMotion || dragged)
        {
            cast.QuietSince = now;
            // While already away, only a heard player frightens a flinched school again, so it
            // does not pile fright every tick.
            if (!cast.Away || player != null && cast.Flinched)
            {
                // Noise is taken from the player's position; motion frightens from the float.
                Fright(cast, player != null ? player.transform.position : at, player != null);
            }
        }
        else if (cast.Away && Wary.ComesBack(now - cast.QuietSince, cast.Flinched))
        {
            ComeBack(cast);
        }

        // Returns true while away, so Advance skips the drift in, the leaps and the bite.
        return cast.Away || cast.Spooked;
    }

    /// <summary>
    /// The first player close enough to be heard at a place, or null.
    /// </summary>
    private static Player HeardAt(Vector3 place)
    {
        foreach (var player in Player.GetAllPlayers())
        {
            if (player != null)
            {
                var apart = Vector3.Distance(player.transform.position, place);
                if (Wary.Heard(apart, player.GetNoiseRange()))
                {
                    return player;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// A fright piles on; enough of it drives the school off, otherwise the school steps aside for a spell.
    /// </summary>
    private static void Fright(Cast cast, Vector3 from, bool heard)
    {
        cast.Fright += Wary.Fright(heard);
        StartledForTest++;
        cast.BumpsAt.Clear();
        cast.Biter = -1;
        cast.BiterFreeAt = float.MaxValue;
        // Clearing ReadyAt makes the school hesitate again, with a fresh shyness, after it comes
        // back.
        cast.ReadyAt = -1f;
        if (Wary.Leaves(cast.Fright))
        {
            DriveOff(cast, from);
            return;
        }

        cast.Away = true;
        // Flinched marks a fright from motion rather than from a heard player.
        cast.Flinched = !heard;

        foreach (var fish in cast.Fish)
        {
            if (fish != null)
            {
                // A heard player pushes fish 6 m aside, motion only 2.5 m.
                Sidestep(cast, fish, from, heard ? 6f : 2.5f);
            }
        }
    }

    /// <summary>
    /// Sends every fish of the school away for good.
    /// </summary>
    private static void DriveOff(Cast cast, Vector3 from)
    {
        cast.Spooked = true;
        foreach (var fish in cast.Fish.ToList())
        {
            if (fish != null && !fish.IsHooked())
            {
                Leave(fish, from);
            }
        }

        cast.Fish.RemoveAll(f => f == null || !f.IsHooked());
    }

    /// <summary>
    /// What frightened the school has passed, so it comes in to the float again from where it is.
    /// </summary>
    private static void ComeBack(Cast cast)
    {
        cast.Away = false;
        cast.Flinched = false;
        var centre = Centre(cast.Fish);
        cast.Start = centre;
        // The school comes back at its swim depth: StartUnder equals SwimUnder, so no deeper start
        // is used.
        cast.StartUnder = cast.SwimUnder;
        cast.CameAt = Time.time;
        // The swim back takes no wait; only the first arrival adds cast.Wait.
        cast.SwimSeconds = Drift.Swim(Across(centre, cast.Float.transform.position), 0f, cast.OwnSpeed);
        cast.In = false;
    }

    /// <summary>
    /// Moves a fish a short way away from a fright, to the first turn with water deep enough for it.
    /// </summary>
    private static void Sidestep(Cast cast, Fish fish, Vector3 from, float distance)
    {
        var zNetView = fish.GetComponent<ZNetView>();
        if (zNetView == null || !zNetView.IsValid() || !zNetView.IsOwner())
        {
            return;
        }

        var away = Flat(fish.transform.position - from);
        var where = fish.transform.position;
        foreach (var turn in SidestepTurns)
        {
            // The turns in SidestepTurns are tried in order, straight away first; if none is deep
            // enough the fish stays where it is.
            var to = fish.transform.position + Quaternion.Euler(0f, turn, 0f) * away * distance;
            if (DeepEnough(to, ZoneSystem.instance.m_waterLevel, fish.m_minDepth))
            {
                where = to;
                break;
            }
        }

        SpawnPoint(fish) = where;
        // The spawn point is also written to the ZDO, so it lasts past ownership changes.
        zNetView.GetZDO().Set(ZDOVars.s_spawnPoint, where);
        fish.m_swimRange = RepickMin;
        if (cast.OwnSpeed > 0f)
        {
            fish.m_speed = cast.OwnSpeed * fish.m_avoidSpeedScale;
        }

        // Resetting the swim timer makes the fish pick a new waypoint at once.
        SwimTimer(fish) = 0f;
    }

    /// <summary>
    /// Holds the school back a while before one bites, by how shy it is of this place; a shy enough school
    /// gives up on the bait altogether.
    /// </summary>
    /// <returns>True while the school is still making up its mind.</returns>
    private static bool Hesitates(Cast cast)
    {
        if (cast.ReadyAt < 0f)
        {
            cast.ReadyAt = Time.time;
            var where = cast.Float.transform.position;
            var ourselves = Player.m_localPlayer;
            // Without a local player, 12 m is used as the distance.
            cast.Shyness = Wary.Shyness(ourselves != null ? Across(ourselves.transform.position, where) : 12f,
                WaterDepth(where));
            if (Wary.GivesUp(cast.Shyness, UnityEngine.Random.value))
            {
                GaveUpForTest++;
                cast.Spooked = true;
                foreach (var fish in cast.Fish.ToList())
                {
                    Leave(fish, where);
                }

                // The list is cleared outright here, unlike other leaves that keep hooked fish.
                cast.Fish.Clear();
                return true;
            }
        }

        return Time.time - cast.ReadyAt < Wary.Hesitation(cast.Shyness);
    }

    /// <summary>
    /// The school's centre, for measuring how far it has come.
    /// </summary>
    private static Vector3 Centre(List<Fish> fish)
    {
        var present = fish.Where(f => f != null).ToList();
        if (present.Count == 0)
        {
            // With no fish the centre is the world origin; callers pass schools that were emptied
            // of null fish first.
            return Vector3.zero;
        }

        var sum = Vector3.zero;
        foreach (var f in present)
        {
            sum += f.transform.position;
        }

        return sum / present.Count;
    }

    /// <summary>
    /// Moves every fish of a school along the way from where it came to the float, ending there.
    /// A fish that fled is left alone.
    /// </summary>
    private static void DriftIn(Cast cast)
    {
        var progress = Drift.Share(Time.time - cast.CameAt, cast.SwimSeconds);
        // The school's centre follows the float as it moves, so the path ends wherever the float
        // now is.
        var centre = Vector3.Lerp(cast.Start, cast.Float.transform.position, progress);
        var depth = Drift.Depth(progress, cast.StartUnder, cast.SwimUnder);
        foreach (var fish in cast.Fish)
        {
            if (Fled.Contains(fish))
            {
                continue;
            }

            // The swim timer is reset only when the home jumps more than 1 m, so waypoints are not
            // picked again every tick.
            if (Across(SpawnPoint(fish), centre) > 1f)
            {
                SwimTimer(fish) = 0f;
            }

            SpawnPoint(fish) = centre;
            fish.m_swimRange = Drift.SwimRange(progress, CircleRange);
            fish.m_speed = Drift.Speed(cast.OwnSpeed, progress);
            // The depth is changed only for fish that started deeper than they swim.
            if (cast.StartUnder > cast.SwimUnder)
            {
                fish.m_minDepth = depth;
                fish.m_maxDepth = depth + 0.5f;
            }
        }

        cast.In = progress >= 1f;
    }

    /// <summary>
    /// Picks the fish the bait calls in this water and how it arrives: a fish of the game's own called out,
    /// a wait, too little water, or a school made at a start place away from the float.
    /// </summary>
    private static void Come(Cast cast)
    {
        var book = FishBook.Current;
        var bait = cast.Float.GetBait();
        if (book == null)
        {
            cast.Came = true;
            return;
        }

        var home = cast.Float.transform.position;
        var surface = home.y;
        var starts = new Dictionary<string, StartPlace?>();
        var roll = RollForTest ?? UnityEngine.Random.value;
        var biome = FishBook.BiomeAt(home);
        var biomeFishOnBait = Rules.BiomeFishOnBait;
        // The filter also fills starts for each candidate it tries, so a reachable kind's start
        // place is known afterwards.
        var fish = book.Baits.Choose(bait, roll, candidate =>
            {
                // Only a kind with a start place and a way out here counts.
                var prefab = book.Prefab(candidate);
                var typical = prefab == null ? null : prefab.GetComponent<Fish>();
                if (typical == null)
                {
                    return false;
                }

                var started = StartFor(home, surface, typical.m_minDepth);
                var way = started.HasValue && HasWayOut(home, surface, typical.m_minDepth);
                starts[candidate] = way ? started : null;
                return way;
            }, biome, biomeFishOnBait) ??
            // Nothing reachable: the kind the bait calls anyway.
            book.Baits.Choose(bait, roll, null, biome, biomeFishOnBait);
        var prefabOfFish = book.Prefab(fish);
        if (prefabOfFish == null)
        {
            cast.Came = true;
            return;
        }

        var typicalFish = prefabOfFish.GetComponent<Fish>();
        var callable = Callable(cast.Float, bait, book, biome, biomeFishOnBait);
        var start = starts.TryGetValue(fish, out var chosenStart) ? chosenStart : null;
        Hint(cast, book, book.Baits.FishFor(bait, biome, biomeFishOnBait), starts, callable);
        // Both arguments are the same value: a school needs both a start place and a way out, and
        // starts stores null without the way out.
        var schoolPossible = Arrival.WaterAllowsSchool(start.HasValue, start.HasValue);
        var choice = Arrival.Choose(
            callable != null, schoolPossible,
            GoneSince.Count == 0, Rules);
        switch (choice)
        {
            case ArrivalChoice.Call:
                Call(cast, callable);
                break;
            case ArrivalChoice.Wait:
                cast.DueAt = Time.time + 1f;
                break;
            case ArrivalChoice.TooLittleWater:
                cast.Came = true;
                TooLittleWaterForTest++;
                Log.Info(
                    $"No school for {fish}: the water by the float gives it no place to come from or no way out.");
                if (Player.m_localPlayer != null)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, TooLittleWaterText);
                }

                break;
            default:
                cast.Came = true;
                cast.CameAt = Time.time;
                // The default branch relies on Arrival.Choose choosing a school only when a start
                // place exists.
                var at = start.Value.At;
                var under = start.Value.Under;
                cast.Start = at;
                cast.OwnSpeed = typicalFish.m_speed;
                cast.StartUnder = under;
                cast.SwimUnder = typicalFish.m_minDepth;
                // How long the way from that start to the float takes at the fish's own speed.
                cast.SwimSeconds = Drift.Swim(Across(at, home), cast.Wait, typicalFish.m_speed);
                var size = School.Size(book.Group(fish), Rules, UnityEngine.Random.value);
                for (var i = 0; i < size; i++)
                {
                    var offset = UnityEngine.Random.insideUnitCircle * CircleRange;
                    var facing = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
                    var wander = new Vector3(at.x + offset.x, surface - under, at.z + offset.y);
                    // A spot in the circle that is too shallow falls back to the start point
                    // itself.
                    if (!DeepEnough(wander, surface, under))
                    {
                        wander = new Vector3(at.x, surface - under, at.z);
                    }

                    var spawned = UnityEngine.Object.Instantiate(prefabOfFish, wander, facing);
                    var picked = spawned.GetComponent<ItemDrop>();
                    if (picked != null)
                    {
                        picked.m_autoPickup = false;
                    }

                    var zdo = spawned.GetComponent<ZNetView>().GetZDO();
                    zdo.Set(FloatKey, cast.Id);
                    // The ZDO spawn point is the float while the local field is the start, so
                    // other machines see the float as the fish's home.
                    zdo.Set(ZDOVars.s_spawnPoint, home);

                    var quality = book.RollQuality(fish, wander);
                    if (quality > 1)
                    {
                        picked?.SetQuality(quality);
                    }

                    var fish0 = spawned.GetComponent<Fish>();
                    SpawnPoint(fish0) = at;
                    fish0.m_swimRange = Drift.SwimRange(0f, CircleRange);
                    fish0.m_speed = Drift.Speed(cast.OwnSpeed, 0f);
                    fish0.m_wpDurationMin = RepickMin;
                    fish0.m_wpDurationMax = RepickMax;
                    // The depth band is narrowed to half a metre so the school swims at one level.
                    fish0.m_maxDepth = Mathf.Min(fish0.m_maxDepth, fish0.m_minDepth + 0.5f);

                    // Started deeper than its kind swims: kept at that depth for the swim in.
                    if (under > fish0.m_minDepth)
                    {
                        fish0.m_minDepth = under;
                        fish0.m_maxDepth = under + 0.5f;
                    }

                    cast.Fish.Add(fish0);
                    CastOf[fish0] = cast;
                    Ours.Add(fish0);
                    MadeAt[fish0] = Time.time;
                    NextLeap[fish0] = Time.time + UnityEngine.Random.Range(0.5f, 3f);
                }

                break;
        }
    }

    /// <summary>
    /// Tells the player once per cast which fish the bait calls here, whether they can come, and which
    /// fish of the world's own is already on its way.
    /// </summary>
    private static void Hint(Cast cast, FishBook book, IReadOnlyList<string> baitsFish,
        Dictionary<string, StartPlace?> starts, Fish called)
    {
        if (cast.Hinted || !Settings.CastHints || Player.m_localPlayer == null)
        {
            return;
        }

        cast.Hinted = true;

        var reachable = new List<string>();
        var comesFromBehind = new List<string>();
        foreach (var candidate in baitsFish)
        {
            var named = ShownName(book.Prefab(candidate)?.GetComponent<Fish>());
            if (named != null)
            {
                (starts.TryGetValue(candidate, out var start) && start.HasValue
                    ? reachable
                    : comesFromBehind).Add(named);
            }
        }

        var fastCatching = called != null && Rules.CallWorldFish ? ShownName(called) : null;
        Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft,
            CastHint.Text(reachable, comesFromBehind, fastCatching));
    }

    /// <summary>
    /// A fish's name as the game shows it.
    /// </summary>
    private static string ShownName(Fish fish)
    {
        return fish == null
            ? null
            : Localization.instance == null
                ? fish.m_name
                : Localization.instance.Localize(fish.m_name);
    }

    /// <summary>
    /// Calls out a fish of the world's own to the float instead of making a school.
    /// </summary>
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

    /// <summary>
    /// The nearest fish of the world's own, owned here and in the float's range, that takes this bait and
    /// can reach the float over deep enough water, or null.
    /// </summary>
    private static Fish Callable(FishingFloat ff, string bait, FishBook book, int biome, bool biomeFishOnBait)
    {
        var place = ff.transform.position;
        var surface = ZoneSystem.instance.m_waterLevel;
        Fish chosen = null;
        var chosenApart = float.MaxValue;
        foreach (var fish in Fish.Instances.OfType<Fish>())
        {
            if (fish == null || IsOurs(fish) || IsCalled(fish))
            {
                continue;
            }

            if (FloatOf(fish).IsNone() && !fish.IsHooked() && !fish.IsOutOfWater())
            {
                var zNetView = fish.GetComponent<ZNetView>();
                if (zNetView != null && zNetView.IsValid() && zNetView.IsOwner() &&
                    book.Baits.Takes(Utils.GetPrefabName(fish.gameObject), bait, biome, biomeFishOnBait))
                {
                    var apart = Vector3.Distance(fish.transform.position, place);
                    if (apart <= ff.m_range && apart < chosenApart)
                    {
                        var across = Across(fish.transform.position, place);
                        // A fish within half a metre across needs no path check.
                        if (across <= 0.5f ||
                            DeepAlong(fish.transform.position, Flat(place - fish.transform.position), across,
                                surface, fish.m_minDepth))
                        {
                            chosen = fish;
                            chosenApart = apart;
                        }
                    }
                }
            }
        }

        return chosen;
    }

    /// <summary>
    /// Whether a fish of this depth has a way out from the float: deep water out of sight in some direction,
    /// or a stretch deep enough to dive in.
    /// </summary>
    private static bool HasWayOut(Vector3 home, float surface, float minDepth)
    {
        var rules = Rules;
        // 16 directions, 22.5 degrees apart; for each, the out of sight reach is tried first, then
        // 30, 20 and 10 m with a diving spot at the end.
        for (var turn = 0; turn < 16; turn++)
        {
            var angle = turn * Mathf.PI / 8;
            var direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            if (DeepAlong(home, direction, rules.OutOfSight, surface, minDepth))
            {
                return true;
            }

            for (var beyond = GoTo; beyond >= GoShortest; beyond -= 10f)
            {
                if (DeepAlong(home, direction, beyond, surface, minDepth) &&
                    DeepEnough(home + direction * beyond, surface, rules.DiveDepth + 0.5f))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Where a school starts: beyond the float as seen from the local player, out of sight of every player,
    /// over water deep enough all the way; failing that, a nearer stretch deep enough to start at dive depth.
    /// </summary>
    private static StartPlace? StartFor(Vector3 home, float surface, float minDepth)
    {
        if (!DeepEnough(home, surface, minDepth) || Player.m_localPlayer == null)
        {
            return null;
        }

        var rules = Rules;
        var away = Flat(home - Player.m_localPlayer.transform.position);
        var swimming = minDepth + 0.25f;
        foreach (var turn in BeyondTurns)
        {
            // Turns fan out from the bearing away from the local player, so the school starts
            // beyond the float.
            var direction = Quaternion.Euler(0f, turn, 0f) * away;
            for (var reach = 2f; reach <= FarthestStart; reach += 2f)
            {
                var to = home + direction * reach;
                if (!DeepEnough(to, surface, minDepth))
                {
                    // Water shallower than needed ends this direction; deeper spots past shore are
                    // not reached.
                    break;
                }

                // 4 m is taken off the player distance as margin.
                if (Arrival.StartOutOfSight(NearestPlayer(to) - 4f, swimming, rules))
                {
                    return new StartPlace {At = to, Under = swimming};
                }
            }
        }

        var dropperDepth = rules.DiveDepth;
        foreach (var turn in BeyondTurns)
        {
            var direction = Quaternion.Euler(0f, turn, 0f) * away;
            // The second pass looks 6 to 14 m out for a spot deep enough to start at dive depth.
            for (var reach = 6f; reach <= 14f; reach += 2f)
            {
                if (!DeepAlong(home, direction, reach, surface, minDepth))
                {
                    break;
                }

                var to = home + direction * reach;
                if (!DeepEnough(to, surface, dropperDepth) ||
                    !Arrival.StartOutOfSight(NearestPlayer(to), dropperDepth, rules))
                {
                    continue;
                }

                return new StartPlace {At = to, Under = dropperDepth};
            }
        }

        return null;
    }

    /// <summary>
    /// Whether the water at a place is deep enough for the given depth.
    /// </summary>
    private static bool DeepEnough(Vector3 p, float surface, float minDepth)
    {
        // Needs half a metre beyond the minimum depth; for example a minimum depth of 1 at surface
        // 30 needs ground at 28.5 or lower.
        return ZoneSystem.instance.GetSolidHeight(p, out var ground) && surface - ground >= minDepth + 0.5f;
    }

    /// <summary>
    /// Lets a fish of a school now and then leap from the water on its way in, when its kind leaps, at dawn
    /// or dusk, and where the water ahead is deep enough. Near the float it no longer leaps.
    /// </summary>
    private static void MaybeLeap(Fish fish, Vector3 home)
    {
        if (!NextLeap.TryGetValue(fish, out var next) || Time.time < next)
        {
            return;
        }

        // Within Near the fish stops leaping for good, since its entry is removed.
        if (Across(fish.transform.position, home) < Near)
        {
            NextLeap.Remove(fish);
            return;
        }

        // The next try is rescheduled before the checks, so a failed check waits 3 to 6 seconds.
        NextLeap[fish] = Time.time + UnityEngine.Random.Range(3f, 6f);
        var zNetView = fish.GetComponent<ZNetView>();
        var picked = fish.GetComponent<ItemDrop>();
        if (zNetView == null || !zNetView.IsOwner() || fish.IsOutOfWater() || Jumping(fish))
        {
            // Only the machine that owns a fish may make it leap, and only one not already in the air.
            return;
        }

        if (picked != null && picked.m_itemData.m_quality > fish.m_jumpMaxLevel)
        {
            return;
        }

        if (!ArrivalSign.Leaps(ArrivalSign.Of(Utils.GetPrefabName(fish.gameObject))))
        {
            return;
        }

        if (EnvMan.instance == null ||
            UnityEngine.Random.value >= ArrivalSign.DawnDusk(EnvMan.instance.GetDayFraction()))
        {
            return;
        }

        if (!DeepAhead(fish, home.y))
        {
            return;
        }

        Jump(fish);
        LeaptAt[fish] = Time.time;
    }

    /// <summary>
    /// Whether the water in front of a fish is deep enough for it over the length of a leap.
    /// </summary>
    private static bool DeepAhead(Fish fish, float surface)
    {
        var direction = Flat(fish.transform.forward);
        for (var reach = 2f; reach <= LeapReach; reach += 2f)
        {
            if (!DeepEnough(fish.transform.position + direction * reach, surface, fish.m_minDepth))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// One fish of a school leaves for good: it flees and dives, and is remembered as leaving.
    /// </summary>
    private static void Leave(Fish fish, Vector3 from)
    {
        if (fish == null)
        {
            return;
        }

        // The fish is taken out of its cast map before Flee, so Flee does not restore a cast
        // speed.
        CastOf.Remove(fish);
        NextLeap.Remove(fish);
        Flee(fish, from, Rules.DiveDepth);
        // The first leaving time is kept, so a second leave does not restart the removal clock.
        if (!GoneSince.ContainsKey(fish))
        {
            GoneSince[fish] = Time.time;
        }
    }

    /// <summary>
    /// Sends a fish away from a place over water deep enough for it, diving when a depth is given and the
    /// water allows it.
    /// </summary>
    private static void Flee(Fish fish, Vector3 from, float dive = 0f)
    {
        // The mark and speed are cleared before the owner check, so the local tables are tidied
        // even on a machine that does not own the fish.
        MarkComing(fish, ZDOID.None);
        Unslow(fish);
        var zNetView = fish.GetComponent<ZNetView>();
        if (zNetView == null || !zNetView.IsValid() || !zNetView.IsOwner())
        {
            return;
        }

        var away = Flat(fish.transform.position - from);
        var deep = Vector3.zero;
        // Diving needs half a metre beyond the dive depth; otherwise the fish flees at its own
        // depth.
        var diving = dive > 0f && OpenWaterAway(fish, away, dive + 0.5f, out deep);
        var to = diving ? deep : OpenWaterAway(fish, away);
        if (diving)
        {
            fish.m_minDepth = Mathf.Max(fish.m_minDepth, dive);
            fish.m_maxDepth = Mathf.Max(fish.m_maxDepth, dive + 20f);
        }

        SpawnPoint(fish) = to;
        zNetView.GetZDO().Set(ZDOVars.s_spawnPoint, to);
        fish.m_swimRange = 8f;
        // Fled makes the flee speed boost apply only once, even when a fish flees again.
        if (fish.m_speed > 0f && Ours.Contains(fish) && !Fled.Contains(fish))
        {
            if (CastOf.TryGetValue(fish, out var cast) && cast.OwnSpeed > 0f)
            {
                fish.m_speed = cast.OwnSpeed;
            }

            fish.m_speed *= fish.m_avoidSpeedScale;
            Fled.Add(fish);
        }

        SwimTimer(fish) = 0f;
    }

    /// <summary>
    /// Where a fish leaves for over water deep enough for it, or straight away when there is none.
    /// </summary>
    private static Vector3 OpenWaterAway(Fish fish, Vector3 away)
    {
        return OpenWaterAway(fish, away, fish.m_minDepth, out var spot)
            ? spot
            : fish.transform.position + away * GoTo;
    }

    /// <summary>
    /// The place, farthest first, reached over water this deep in the direction nearest the bearing given.
    /// </summary>
    private static bool OpenWaterAway(Fish fish, Vector3 away, float depth, out Vector3 place)
    {
        var where = fish.transform.position;
        var surface = ZoneSystem.instance.m_waterLevel;
        place = default;
        // Distances are tried from 30 m down to 10 m; the first distance with any deep direction
        // wins, taking the one closest to the bearing.
        for (var reach = GoTo; reach >= GoShortest; reach -= 10f)
        {
            var best = float.MinValue;
            for (var turn = 0; turn < 16; turn++)
            {
                var angle = turn * Mathf.PI / 8;
                var direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                if (!DeepAlong(where, direction, reach, surface, depth))
                {
                    continue;
                }

                var ranking = Vector3.Dot(direction, away);
                if (ranking <= best)
                {
                    continue;
                }

                best = ranking;
                place = where + direction * reach;
            }

            if (best > float.MinValue)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Whether a fish can swim straight to a place over water deep enough for it, step by step.
    /// </summary>
    public static bool DeepWayTo(Fish fish, Vector3 place)
    {
        var where = fish.transform.position;
        var apart = Across(where, place);
        if (apart < 0.5f)
        {
            return true;
        }

        // While swimming in, the lesser of its own depth and the swim depth is used; the result is
        // capped at 0.1 m below the water here so a fish already present is not blocked.
        var deep = Mathf.Min((CastOf.TryGetValue(fish, out var cast) && !cast.In
                                 ? Mathf.Min(fish.m_minDepth, cast.SwimUnder)
                                 : fish.m_minDepth) + 0.5f,
            WaterDepth(where) - 0.1f);
        var direction = Flat(place - where);
        for (float walk = 1; walk < apart; walk += 1)
        {
            if (WaterDepth(where + direction * walk) < deep)
            {
                return false;
            }
        }

        return WaterDepth(place) >= deep;
    }

    /// <summary>
    /// How deep the water is at a place, or 0 where there is none.
    /// </summary>
    private static float WaterDepth(Vector3 p)
    {
        return ZoneSystem.instance.GetSolidHeight(p, out var ground) ? Mathf.Max(0f, ZoneSystem.instance.m_waterLevel - ground) : 0f;
    }

    /// <summary>
    /// Whether the water is deep enough all along a way, checked every two metres.
    /// </summary>
    private static bool DeepAlong(Vector3 from, Vector3 direction, float reach, float surface, float depth)
    {
        // Stops every 2 m short of the reach, then the end point itself.
        for (var stop = 2f; stop < reach; stop += 2f)
        {
            if (!DeepEnough(from + direction * stop, surface, depth))
            {
                return false;
            }
        }

        return DeepEnough(from + direction * reach, surface, depth);
    }

    /// <summary>
    /// Picks up fish of a school that this machine owns but does not track -- made elsewhere or loaded
    /// again -- and sends them off when their float is gone.
    /// </summary>
    private static void Sweep()
    {
        foreach (var fish in Fish.Instances.OfType<Fish>())
        {
            if (fish == null || CastOf.ContainsKey(fish) || GoneSince.ContainsKey(fish))
            {
                continue;
            }

            var floatId = FloatOf(fish);
            if (floatId.IsNone())
            {
                continue;
            }

            var zNetView = fish.GetComponent<ZNetView>();
            if (zNetView == null || !zNetView.IsValid() || !zNetView.IsOwner())
            {
                continue;
            }

            Ours.Add(fish);
            var picked = fish.GetComponent<ItemDrop>();
            if (picked != null)
            {
                picked.m_autoPickup = false;
            }

            var floatObject = ZNetScene.instance.FindInstance(floatId);
            if (floatObject == null || floatObject.GetComponent<FishingFloat>() == null)
            {
                // The leave direction is taken from behind the fish, so it flees forward.
                Leave(fish, fish.transform.position - fish.transform.forward);
            }
        }
    }

    /// <summary>
    /// Takes away for good the fish that left once the rules say they may go.
    /// </summary>
    private static void TakeAwayTheLeft()
    {
        if (GoneSince.Count == 0)
        {
            return;
        }

        var rules = Rules;
        foreach (var pair in GoneSince.ToList())
        {
            var fish = pair.Key;
            if (fish == null)
            {
                // A destroyed fish is dropped from every table without a destroy call.
                Drop(fish);
                continue;
            }

            var where = fish.transform.position;
            var under = ZoneSystem.instance.m_waterLevel - where.y;
            if (!School.Remove(true, false, Time.time - pair.Value, NearestPlayer(where), under, rules))
            {
                continue;
            }

            var zNetView = fish.GetComponent<ZNetView>();
            // Only the owner destroys; other machines only forget the fish.
            if (zNetView != null && zNetView.IsValid() && zNetView.IsOwner())
            {
                ZNetScene.instance.Destroy(fish.gameObject);
            }

            Drop(fish);
        }
    }

    /// <summary>
    /// How far the nearest player is from a place, or float.MaxValue when there is none.
    /// </summary>
    private static float NearestPlayer(Vector3 place)
    {
        var nearest = float.MaxValue;
        foreach (var player in Player.GetAllPlayers())
        {
            if (player != null)
            {
                nearest = Mathf.Min(nearest, Vector3.Distance(player.transform.position, place));
            }
        }

        return nearest;
    }

    /// <summary>
    /// Takes away a fish of a school that lies on land: one out of the water that never was in it after a
    /// short grace, or one over dry ground.
    /// </summary>
    private static void KeepOffLand()
    {
        if (Ours.Count == 0)
        {
            return;
        }

        foreach (var fish in Ours.ToList())
        {
            if (fish == null)
            {
                continue;
            }

            if (!fish.IsOutOfWater())
            {
                WetOnce.Add(fish);
                continue;
            }

            if (fish.IsHooked())
            {
                continue;
            }

            // Operator precedence groups this as (never wet && has a made time && past the grace)
            // || over dry ground; a fish over dry ground is taken whether or not it was ever wet.
            if (!WetOnce.Contains(fish) && MadeAt.TryGetValue(fish, out var madeAt) &&
                Time.time - madeAt >= FirstWetGrace || OverDryGround(fish))
            {
                var zNetView = fish.GetComponent<ZNetView>();
                if (zNetView != null && zNetView.IsValid() && zNetView.IsOwner())
                {
                    LandedForTest++;
                    LastLandingForTest = Doing(fish);
                    Log.Warning(
                        $"A {Utils.GetPrefabName(fish.gameObject)} of a school lay on land and was taken away; {LastLandingForTest}.");
                    ZNetScene.instance.Destroy(fish.gameObject);
                    Drop(fish);
                }
            }
        }
    }

    /// <summary>
    /// Everything kept about a fish is dropped with it.
    /// </summary>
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

    /// <summary>
    /// Records where each fish of a school is and what it is doing, keeping the last few records.
    /// </summary>
    private static void TakeSamples()
    {
        foreach (var fish in Ours)
        {
            if (fish == null)
            {
                continue;
            }

            if (!Trail.TryGetValue(fish, out var samples))
            {
                samples = new List<Sample>();
                Trail[fish] = samples;
            }

            samples.Add(Here(fish));
            if (samples.Count > TrailLength)
            {
                // At most TrailLength (8) samples are kept, the oldest dropped first.
                samples.RemoveAt(0);
            }
        }
    }

    /// <summary>
    /// What a fish is doing right now.
    /// </summary>
    private static Sample Here(Fish fish)
    {
        var where = fish.transform.position;
        return new Sample
        {
            At = Time.time,
            Player = NearestPlayer(where),
            Water = WaterDepth(where),
            Place = Across(where, FishWaypoint(fish)),
            Home = Across(where, SpawnPoint(fish)),
            ForFloat = WaypointFloat(fish) != null
        };
    }

    /// <summary>
    /// What one record of a fish said -- seconds ago, where and what.
    /// </summary>
    private static string Told(Sample sample, float now)
    {
        var culture = CultureInfo.InvariantCulture;
        return $"{(now - sample.At).ToString("0", culture)} s before " +
               $"{sample.Player.ToString("0.0", culture)} m from the nearest player over {sample.Water.ToString("0.0", culture)} m of water, its place " +
               $"{sample.Place.ToString("0", culture)} m and home {sample.Home.ToString("0", culture)} m off{(sample.ForFloat ? ", going for a float" : "")}";
    }

    /// <summary>
    /// Whether the ground under a fish is at or nearly at the water's surface.
    /// </summary>
    private static bool OverDryGround(Fish fish)
    {
        var under = fish.transform.position;
        return ZoneSystem.instance.GetSolidHeight(under, out var ground) &&
               ground >= ZoneSystem.instance.m_waterLevel - ShoreDepth;
    }

    /// <summary>
    /// What a fish of a school was doing, now and in its last records, newest first.
    /// </summary>
    private static string Doing(Fish fish)
    {
        var culture = CultureInfo.InvariantCulture;
        var now = Time.time;
        var parts = new List<string>
        {
            GoneSince.ContainsKey(fish)
                ? "leaving"
                : Fled.Contains(fish)
                    ? "fleeing"
                    : CastOf.ContainsKey(fish)
                        ? "circling its float"
                        : "found by the sweep"
        };
        if (CastOf.TryGetValue(fish, out var cast) && cast.Float != null)
        {
            parts.Add(
                $"{Across(fish.transform.position, cast.Float.transform.position).ToString("0.0", culture)} m from its float");
        }

        if (LeaptAt.TryGetValue(fish, out var leptAt))
        {
            parts.Add($"leapt {(now - leptAt).ToString("0.0", culture)} s before");
        }

        if (MadeAt.TryGetValue(fish, out var made))
        {
            parts.Add($"made {(now - made).ToString("0.0", culture)} s before");
        }

        parts.Add(
            $"heading for a place {Across(fish.transform.position, FishWaypoint(fish)).ToString("0.0", culture)} m off, its home " +
            $"{Across(fish.transform.position, SpawnPoint(fish)).ToString("0.0", culture)} m off, at {fish.m_speed.ToString("0.0", culture)} m/s");
        var sample = Here(fish);
        parts.Add($"now {sample.Player.ToString("0.0", culture)} m from the nearest player over {sample.Water.ToString("0.0", culture)} m of water");
        if (sample.ForFloat)
        {
            parts.Add("going for a float");
        }

        if (Trail.TryGetValue(fish, out var samples))
        {
            for (var index = samples.Count - 1; index >= 0; index--)
            {
                parts.Add(Told(samples[index], now));
            }
        }

        parts.Add(WetOnce.Contains(fish) ? "had been in the water" : "never in the water");
        return string.Join(", ", parts);
    }

    /// <summary>
    /// Forgets every float and fish, once there is no local player or scene.
    /// </summary>
    private static void Forget()
    {
        if (Casts.Count == 0 && Ours.Count == 0)
        {
            return;
        }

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
        SlowedFrom.Clear();
    }

    private static Vector3 Flat(Vector3 v)
    {
        v.y = 0f;
        // Vectors with almost no horizontal length become forward, so there is never a zero
        // direction.
        return v.sqrMagnitude < 0.0001f ? Vector3.forward : v.normalized;
    }

    private static float Across(Vector3 a, Vector3 b)
    {
        return Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z));
    }

    private static readonly AccessTools.FieldRef<Fish, Vector3> SpawnPoint =
        AccessTools.FieldRefAccess<Fish, Vector3>("m_spawnPoint");

    private static readonly AccessTools.FieldRef<Fish, float> SwimTimer =
        AccessTools.FieldRefAccess<Fish, float>("m_swimTimer");

    private static readonly AccessTools.FieldRef<Fish, Vector3> FishWaypoint =
        AccessTools.FieldRefAccess<Fish, Vector3>("m_waypoint");

    private static readonly AccessTools.FieldRef<Fish, FishingFloat> WaypointFloat =
        AccessTools.FieldRefAccess<Fish, FishingFloat>("m_waypointFF");

    private static readonly AccessTools.FieldRef<Fish, bool> Jumping = AccessTools.FieldRefAccess<Fish, bool>("m_isJumping");

    private static readonly Action<Fish> Jump =
        AccessTools.MethodDelegate<Action<Fish>>(AccessTools.Method(typeof(Fish), "Jump"));

    /// <summary>
    /// Every float being tracked, with its cast.
    /// </summary>
    private static readonly Dictionary<FishingFloat, Cast> Casts = new();

    /// <summary>
    /// Which cast each fish of a school belongs to.
    /// </summary>
    private static readonly Dictionary<Fish, Cast> CastOf = new();

    /// <summary>
    /// Fish of schools known to this session.
    /// </summary>
    private static readonly HashSet<Fish> Ours = new();

    /// <summary>
    /// When each fish of a school may next leap.
    /// </summary>
    private static readonly Dictionary<Fish, float> NextLeap = new();

    /// <summary>
    /// Fish of schools that are leaving, and since when.
    /// </summary>
    private static readonly Dictionary<Fish, float> GoneSince = new();

    /// <summary>
    /// Fish of schools that have been in the water.
    /// </summary>
    private static readonly HashSet<Fish> WetOnce = new();

    /// <summary>
    /// When each fish of a school was made.
    /// </summary>
    private static readonly Dictionary<Fish, float> MadeAt = new();

    /// <summary>
    /// The cast each fish of the world's own was called out for.
    /// </summary>
    private static readonly Dictionary<Fish, Cast> CalledBy = new();

    /// <summary>
    /// The last records of each fish of a school.
    /// </summary>
    private static readonly Dictionary<Fish, List<Sample>> Trail = new();

    /// <summary>
    /// When each fish of a school last leapt.
    /// </summary>
    private static readonly Dictionary<Fish, float> LeaptAt = new();

    private static readonly float[] SidestepTurns = {0f, 45f, -45f, 90f, -90f};

    private static readonly float[] BeyondTurns = {0f, 20f, -20f, 40f, -40f, 60f, -60f};

    /// <summary>
    /// Fish of schools that have fled, so their speed is changed only once.
    /// </summary>
    private static readonly HashSet<Fish> Fled = new();

    private sealed class Cast
    {
        public FishingFloat Float;

        /// <summary>
        /// The float's ZDO id, for the fish of its school to carry.
        /// </summary>
        public ZDOID Id;

        public Vector3 LastPlace;
        public float DueAt;
        public float CameAt;
        public bool Came;

        // Where the school swims in from, and its kind's own speed.
        public Vector3 Start;
        public float OwnSpeed;

        // Whether the school has arrived, and how its swim in goes.
        public bool In;
        public float Wait;
        public float SwimSeconds;
        public float StartUnder;
        public float SwimUnder;

        public bool Hooked;
        public bool Spooked;

        /// <summary>
        /// The fish of the world's own the game called out to this float, if any.
        /// </summary>
        public Fish Called;

        public bool Hinted;
        public bool Away;

        /// <summary>
        /// When the school last had something frightening it.
        /// </summary>
        public float QuietSince;

        public int Fright;
        public bool Flinched;
        public float Shyness;

        /// <summary>
        /// Where the float was last looked at and how fast it was moving then.
        /// </summary>
        public Vector3 FloatSeen;

        public float FloatSpeed;

        public readonly List<Fish> Fish = new();

        public int Biter = -1;
        public float BiterFreeAt = float.MaxValue;
        public float FastSince = -1f;
        public float ReadyAt = -1f;
        public float FloatSeenAt = -1f;

        public readonly HashSet<Fish> Learned = new();
        public readonly List<float> BumpsAt = new();
    }

    /// <summary>
    /// What one record of a fish said.
    /// </summary>
    private struct Sample
    {
        public float At;
        public float Player;
        public float Water;
        public float Place;
        public float Home;
        public bool  ForFloat;
    }

    /// <summary>
    /// Where the fish of a school start from, and at what depth.
    /// </summary>
    private struct StartPlace
    {
        public Vector3 At;
        public float   Under;
    }
}
