/*
 * Draws the signs on the water of fish coming to fishing floats, a chevron for a fish that flees,
 * and a tilt on a float when a fish closes on it. Tick is the only entry: it reads light, fog and
 * wind into static fields, groups fish by the float Schools says each is coming to, steps each
 * float's Coming record, ends records whose float has gone, and then ages every short-lived piece.
 * Short effects take a pooled Part and register a Piece whose Show callback Age runs each frame
 * with t going from 0 to 1, after which the part goes back to its pool. Lasting kinds own one
 * object per float, which Place moves every frame. _size and _bold are shared: Tick resets them to
 * 1, then each Step sets them for its own float before building that float's effects.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace Rodnarok;

// The first thing a player sees of a fish. Before one has risen, the water shows it: rings, a
// flicker, a swirl, bubbles, a boil, a zigzag, steam, or a lasting hump, fin or glow that follows
// the fish's path with a wake behind it. A fish that flees darts off across the surface, and a
// float with a fish close to it trembles.
//
// Client only.
internal static class ArrivalSigns
{
    // Every part of a sign is taken from a pool and put back when it is done with, and the arrays
    // and gradients that describe it are the part's own and only changed when they have to be.
    //
    // Shapes this mod owns build their mesh or sprite once, when the first one is needed.
    private const int RingPoints = 28;
    /// <summary>
    /// Side of the dot texture in pixels, and also its pixels per unit, so the sprite is one world
    /// unit wide at scale 1.
    /// </summary>
    private const int SpritePixels = 32;
    /// <summary>
    /// WakeHeights reads the water at every fourth trail point and fills in the heights between by
    /// interpolation.
    /// </summary>
    private const int WakeEvery = 4;
    /// <summary>
    /// Capacity of each float's wake arrays; trail points past this count are not drawn.
    /// </summary>
    private const int WakePoints = 34;

    // How long a fish that has stopped coming to a float is still watched for darting off.
    private const float WatchAfter = 10f;

    /// <summary>
    /// Segments across the hump and the dome arc; each of them has HumpPoints + 1 points.
    /// </summary>
    private const int HumpPoints = 14;
    /// <summary>
    /// Spray lines made per Bulge sign, named Spray0 upward; Hump finds them again by those names.
    /// </summary>
    private const int SprayTicks = 3;
    /// <summary>
    /// Handed to every PartPool that NewPool makes.
    /// </summary>
    private const int PartsKept = 64;
    /// <summary>
    /// Water heights sampled around each ring; the part's Heights array has this length.
    /// </summary>
    private const int RingSamples = 8;
    /// <summary>
    /// Colour and alpha keys per ring gradient; Unity gradients take at most eight keys of each
    /// kind.
    /// </summary>
    private const int GradientKeys = 8;

    /// <summary>
    /// One Sprites/Default material shared by every line and mesh this class draws, made on first
    /// use by SignMaterial.
    /// </summary>
    private static Material _material;
    private static Sprite _dot;
    private static Mesh _fin;
    /// <summary>
    /// Night share from ArrivalSign.Darkness, set each Tick and 0 without an EnvMan; it pulls the
    /// fin's colour toward the crest colour.
    /// </summary>
    private static float _darkness;
    /// <summary>
    /// Last known main camera position. It is kept when no camera is found, and drives fog and the
    /// Near test.
    /// </summary>
    private static Vector3 _camera;
    /// <summary>
    /// Fog mode, density, start and end are copied from RenderSettings on each Tick, so FogAt needs
    /// no render state of its own.
    /// </summary>
    private static SignFog _fogMode;
    private static float _fogDensity;
    private static float _fogStart;
    private static float _fogEnd;
    /// <summary>
    /// Highlight colour, recomputed only while a sun light exists; otherwise it keeps its last
    /// value.
    /// </summary>
    private static Color _crest = Color.white;
    /// <summary>
    /// Shadow colour for troughs and blobs, rebuilt from the ambient light on every Tick.
    /// </summary>
    private static Color _trough = new(0.1f, 0.12f, 0.14f);
    /// <summary>
    /// Unit vector toward the sun, the negated light forward; rings brighten on the side that faces
    /// it.
    /// </summary>
    private static Vector3 _toSun = Vector3.up;
    private static Color _fogColour = Color.grey;
    /// <summary>
    /// Wind intensity, which feeds water roughness and downwind drift.
    /// </summary>
    private static float _wind;
    /// <summary>
    /// Contrast setting from PlayRules and the line width SignLight derives from it; both are read
    /// live by every draw.
    /// </summary>
    private static float _contrast = 1f;
    private static float _lineWidth = 1f;
    /// <summary>
    /// Horizontal unit wind direction; it keeps its last value when there is no EnvMan.
    /// </summary>
    private static Vector3 _windFlat = Vector3.forward;
    /// <summary>
    /// Scale and strength of the float being stepped. Each effect captures them when it is made, so
    /// later floats do not resize it.
    /// </summary>
    private static float _size = 1f;
    private static float _bold = 1f;
    /// <summary>
    /// One pool per part shape, each made on first use by Take.
    /// </summary>
    private static PartPool<Part> _rings;
    private static PartPool<Part> _lines;
    private static PartPool<Part> _spots;
    /// <summary>
    /// Count of darts drawn, only reported to tests.
    /// </summary>
    private static int _darts;
    /// <summary>
    /// Layer mask for water volumes, looked up on first use.
    /// </summary>
    private static int _waterMask;

    /// <summary>
    /// One Coming per float that some fish is coming to. End removes an entry once its float is not
    /// seen.
    /// </summary>
    private static readonly Dictionary<ZDOID, Coming> Floats = new();
    /// <summary>
    /// Every short-lived effect still alive, aged by Age.
    /// </summary>
    private static readonly List<Piece> Pieces = new();
    /// <summary>
    /// Scratch list, so Floats is not changed while it is being enumerated.
    /// </summary>
    private static readonly List<ZDOID> Gone = new();
    /// <summary>
    /// Floats that had at least one fish coming this tick.
    /// </summary>
    private static readonly HashSet<ZDOID> Seen = new();
    /// <summary>
    /// The last time each fish was coming to a float, kept for WatchAfter seconds so a fish that
    /// flees can still dart.
    /// </summary>
    private static readonly Dictionary<Fish, float> Lately = new();
    /// <summary>
    /// The flight time last drawn for each fish, so each flight draws one dart.
    /// </summary>
    private static readonly Dictionary<Fish, long> DartedAt = new();
    /// <summary>
    /// Scratch list of fish to drop from Lately and DartedAt after the loop.
    /// </summary>
    private static readonly List<Fish> Dropped = new();
    /// <summary>
    /// Index buffer shared by every hump band, built once.
    /// </summary>
    private static readonly int[] HumpTriangles = BandTriangles();
    /// <summary>
    /// Constant width curve of 1, put back on pooled lines so no earlier taper carries over.
    /// </summary>
    private static readonly AnimationCurve Even = AnimationCurve.Constant(0f, 1f, 1f);
    /// <summary>
    /// Overlap buffer for WaterOf; overlaps past eight are ignored.
    /// </summary>
    private static readonly Collider[] WaterHits = new Collider[8];

    // What the light just decided.
    [ForTest]
    public static (float Contrast, float LineWidth) ContrastForTest()
            => (_contrast, _lineWidth);

    /// <summary>
    /// Reports the light as read: with no sun the sun colour is black and the strength 0, and
    /// Height is the up part of the direction to the sun.
    /// </summary>
    [ForTest]
    public static (Color Crest, Color Trough, Color Sun, float Strength, float Height, Color Ambient, SignFog Mode, (float Density, Color Colour) Fog) LightForTest()
    {
        EnvMan env = EnvMan.instance;
        Light sun = env != null && env.m_dirLight != null ? env.m_dirLight : null;
        return (_crest, _trough, sun != null ? sun.color : Color.black, sun != null ? sun.intensity : 0f,
                _toSun.y, RenderSettings.ambientLight, _fogMode, (_fogDensity, RenderSettings.fogColor));
    }

    // A sign for this float, as it has happened so far: what the run watches to see whether a sign has shown.
    [ForTest]
    public static (ArrivalSignKind Kind, int Shown, float Nearness) ForTest(ZDOID floatId)
            => Floats.TryGetValue(floatId, out Coming coming) ? (coming.Kind, coming.Shown, coming.Nearness) : (ArrivalSignKind.Rings, 0, 0f);

    // The path of a float's sign as it stands just now: whether it has gone quiet, whether it is
    // going, where it is, which way it heads, how much of it shows and where it last showed.
    [ForTest]
    public static (bool Quiet, bool Going, Vector3 At, Vector3 Heading, float Showing, Vector3 ShownAt)? PathForTest(ZDOID floatId)
    {
        // Returns null when no sign exists for the float.
        if (!Floats.TryGetValue(floatId, out Coming coming))
        {
            return null;
        }

        SignPath path = coming.Path;

        // SignPath stores plain coordinates; the heading is flattened to the ground plane.
        return (path.Quiet, path.Going, new Vector3(path.At.X, path.At.Y, path.At.Z),
                new Vector3(path.HeadX, 0f, path.HeadZ), path.Showing, coming.ShownAt);
    }

    public static void Tick()
    {
        // The light must be read before any effect is built or drawn this frame, since colours
        // come from these fields.
        EnvMan env = EnvMan.instance;
        _darkness = env != null ? ArrivalSign.Darkness(env.GetDayFraction()) : 0f;
        ReadLight(env);

        foreach (Coming coming in Floats.Values)
        {
            // Fish lists are emptied and refilled below, so a fish that stops coming to a float
            // leaves that float's list.
            coming.Fish.Clear();
        }

        Seen.Clear();

        foreach (IMonoUpdater updater in Fish.Instances)
        {
            // Fish.Instances holds updaters; anything that is not a Fish is skipped.
            Fish fish = updater as Fish;

            if (fish == null)
            {
                continue;
            }

            // A none id means this fish is not coming to any float.
            ZDOID floatId = Schools.ComingTo(fish);

            if (floatId.IsNone())
            {
                continue;
            }

            if (!Floats.TryGetValue(floatId, out Coming coming))
            {
                // The first fish seen for a float sets its kind from its prefab name, and later
                // fish do not change it. The first sign waits one second.
                coming = new Coming
                         {
                                 Kind = ArrivalSign.Of(Utils.GetPrefabName(fish.gameObject)),
                                 NextAt = Time.time + 1f,
                         };
                Floats[floatId] = coming;
            }

            coming.Fish.Add(fish);
            Seen.Add(floatId);
        }

        // Reset before the darts below, so darts draw at normal size.
        _size = 1f;
        _bold = 1f;

        foreach (Coming coming in Floats.Values)
        {
            foreach (Fish fish in coming.Fish)
            {
                // Only fish in this tick's lists are listed, so only those get a fresh time.
                Lately[fish] = Time.time;
            }
        }

        Dropped.Clear();

        foreach (KeyValuePair<Fish, float> seen in Lately)
        {
            Fish fish = seen.Key;

            // A destroyed fish compares equal to null, and a fish unseen for more than WatchAfter
            // seconds stops being watched.
            if (fish == null || Time.time - seen.Value > WatchAfter)
            {
                Dropped.Add(fish);
            }
            else if (Schools.FledJustNow(fish, out Vector3 from, out long when)
                     && (!DartedAt.TryGetValue(fish, out long darted) || darted != when))
            {
                // A flight is drawn only when its time differs from the last one drawn for this
                // fish.
                DartedAt[fish] = when;
                Dart(fish.transform.position, from);
            }
        }

        foreach (Fish fish in Dropped)
        {
            // Removed after the loop, since a dictionary cannot change while it is enumerated.
            Lately.Remove(fish);
            DartedAt.Remove(fish);
        }

        Gone.Clear();

        foreach (KeyValuePair<ZDOID, Coming> entry in Floats)
        {
            // A float is gone when no fish came to it this tick or when the scene has no instance
            // for it; either way End clears its sign.
            GameObject floatObject = Seen.Contains(entry.Key) && ZNetScene.instance != null
                                             ? ZNetScene.instance.FindInstance(entry.Key)
                                             : null;

            if (floatObject == null)
            {
                Gone.Add(entry.Key);
            }
            else
            {
                Step(entry.Value, floatObject, entry.Key);
            }
        }

        foreach (ZDOID id in Gone)
        {
            End(id);
        }

        // Ages after every Step, so an effect made this frame with no delay shows at once with t =
        // deltaTime / life.
        Age(Time.deltaTime);
    }

    private static void Step(Coming coming, GameObject floatObject, ZDOID floatId)
    {
        Vector3 floatAt = floatObject.transform.position;
        // Closest horizontal fish distance to the float, and the first fish whose target is this
        // float.
        float closest = float.MaxValue;
        Fish going = null;
        coming.Places.Clear();

        foreach (Fish fish in coming.Fish)
        {
            Vector3 fishAt = fish.transform.position;
            closest = Mathf.Min(closest, Across(fishAt, floatAt));
            coming.Places.Add(new Spot(fishAt.x, fishAt.y, fishAt.z));

            if (going == null && Schools.GoingFor(fish) == floatId)
            {
                going = fish;
            }
        }

        // Guard against a float with no fish, since the centre and nearness below need at least
        // one.
        if (coming.Places.Count == 0)
        {
            return;
        }

        // Quality starts at 1, so a fish with no quality read still counts as one star.
        int best = 1;

        foreach (Fish fish in coming.Fish)
        {
            best = Math.Max(best, Quality(fish));
        }

        int goingQuality = going != null ? Quality(going) : 1;
        coming.Size = SignStars.Size(best, going != null, goingQuality);
        coming.Bold = SignStars.Boldness(best, going != null, goingQuality);
        // The tilt runs every step, even when no sign shows this frame.
        Tremble(coming, going, floatObject);

        float nearness = ArrivalSign.Nearness(closest);
        coming.Nearness = nearness;

        // The sign follows the fish going for the float if there is one, and otherwise the centre
        // of all its fish.
        Spot from = going != null
                            ? new Spot(going.transform.position.x, going.transform.position.y, going.transform.position.z)
                            : SignPath.Centre(coming.Places);
        Spot target = new(floatAt.x, floatAt.y, floatAt.z);
        SignPath path = coming.Path;
        path.Step(from, going != null, target, Time.deltaTime);

        Vector3 pathAt = new(path.At.X, path.At.Y, path.At.Z);
        float surface = Surface(pathAt);
        // Under is positive when the path point lies below the surface. The depth factors then
        // scale the shared size and strength for every effect built below and for Place.
        coming.Under = surface - pathAt.y;
        _size = coming.Size * SignDepth.Size(coming.Under);
        _bold = coming.Bold * SignDepth.Boldness(coming.Under);

        bool lasts = Lasts(coming.Kind);

        // Lasting signs are made once and moved every frame, whatever NextAt says. Being placed
        // counts as shown at least once.
        if (lasts)
        {
            if (coming.Lasting == null)
            {
                coming.Lasting = Lasting(coming.Kind);
            }

            Place(coming, pathAt, nearness, surface);
            coming.Shown = Math.Max(coming.Shown, 1);
        }

        // Steps below only drop a new one-off effect, and only at NextAt.
        if (Time.time < coming.NextAt)
        {
            return;
        }

        // Lasting kinds drop an extra ring only while their path is quiet.
        if (lasts && !path.Quiet)
        {
            return;
        }

        // Other kinds show only at nearness values that ArrivalSign.Shows allows.
        if (!lasts && !ArrivalSign.Shows(coming.Kind, nearness))
        {
            return;
        }

        if (coming.Kind == ArrivalSignKind.Swirl)
        {
            // A swirl is drawn once per float.
            if (coming.Swirled)
            {
                return;
            }

            coming.Swirled = true;
        }

        Spot show = path.ShowAt(target);
        // Scatter is wider when quiet (0.4) than when moving (0.15), with the z scatter held to
        // 0.6 of that.
        Vector3 shownAt = Jitter(new Vector3(show.X, show.Y, show.Z), path.Quiet ? 0.4f : 0.15f);
        coming.ShownAt = shownAt;

        if (lasts)
        {
            Ring(new Vector3(shownAt.x, Surface(shownAt) + 0.02f, shownAt.z), 1.1f, 1.6f,
                 Mathf.Min(1f, ArrivalSign.Strength(nearness) * _bold) * 0.8f, 0f);
        }
        else
        {
            Show(coming, shownAt, floatAt, nearness, Surface(shownAt));
        }

        ++coming.Shown;
        // Quiet wins over every kind. Fizz speeds up with nearness: 0.08 s at nearness 1 and 0.33
        // s at 0. Going comes next, then the dome at 1.5 times the usual gap, then the path's own
        // gap.
        coming.NextAt = Time.time + (path.Quiet ? SignPath.QuietEvery
                                     : coming.Kind == ArrivalSignKind.Fizz ? 0.08f + (0.25f * (1f - nearness))
                                     : path.Going ? SignPath.GoingEvery
                                     : coming.Kind == ArrivalSignKind.Dome ? path.Every(nearness) * 1.5f
                                     : path.Every(nearness));
    }

    private static bool Lasts(ArrivalSignKind kind)
            => kind is ArrivalSignKind.Bulge or ArrivalSignKind.Glow or ArrivalSignKind.Fin;

    private static void Show(Coming coming, Vector3 by, Vector3 floatAt, float nearness, float surface)
    {
        // Strength is capped at 1 after boldness; the effects sit 0.02 above the water.
        float strength = Mathf.Min(1f, ArrivalSign.Strength(nearness) * _bold);
        Vector3 at = new(by.x, surface + 0.02f, by.z);

        switch (coming.Kind)
        {
            case ArrivalSignKind.Rings:
                Ring(at, 1.1f, 1.3f, strength, 0f);
                break;

            case ArrivalSignKind.Flicker:
                // Five small rings scattered up to 1.4 out, with start delays of up to 0.15 s.
                for (int i = 0; i < 5; ++i)
                {
                    Ring(Jitter(at, 1.4f), 0.45f, 0.7f, strength, Random.Range(0f, 0.15f));
                }

                break;

            case ArrivalSignKind.Swirl:
            {
                // The centre is moved up to 0.6 from the float toward the shown point. The rings
                // are drawn at full strength, whatever the nearness.
                Vector3 centre = Vector3.MoveTowards(new Vector3(floatAt.x, at.y, floatAt.z), at, 0.6f);
                Ring(centre, 1.4f, 1.6f, 1f, 0f, 0.1f);
                Ring(centre, 0.7f, 1.6f, 1f, 0.1f, 0.08f);
                Blob(centre, new Vector3(1.3f, 0.5f, 1f), 0.5f, 1.6f);
                break;
            }

            case ArrivalSignKind.Bloop:
                // A dot rising 0.05, then a ring that starts 0.33 s later.
                Dot(at, 0.3f, 0.35f, 0.05f, strength, 0f, Color.white);
                Ring(at, 0.85f, 0.8f, strength, 0.33f);
                break;

            case ArrivalSignKind.Fizz:
                // Five bubbles scattered around the point, each rising 0.15 over a random life.
                for (int i = 0; i < 5; ++i)
                {
                    Dot(Jitter(at, 0.8f), 0.1f, Random.Range(0.5f, 0.9f), 0.15f, strength, 0f, Color.white);
                }

                break;

            case ArrivalSignKind.Dome:
                // The ring's delay of 1.5 s equals the arc's life, so it starts as the arc ends.
                Arc(at, 0.55f, 1.5f, strength);
                Ring(at, 1.1f, 0.7f, strength, 1.5f);
                break;

            case ArrivalSignKind.Steam:
                Puff(at, strength);
                break;

            case ArrivalSignKind.Boil:
                // Six splashes, each with a ring at the same spot and the same delay.
                for (int i = 0; i < 6; ++i)
                {
                    Vector3 spot = Jitter(at, 1.1f);
                    float delay = Random.Range(0f, 0.25f);
                    Splash(spot, Random.Range(0.3f, 0.55f), Random.Range(0.45f, 0.75f), strength, delay);
                    Ring(spot, 0.45f, 0.6f, strength * 0.7f, delay);
                }

                break;

            case ArrivalSignKind.Zigzag:
            {
                // Six steps of 0.45, turned +0.9 and -0.9 radians from the heading in turn. Each
                // step moves about 0.28 along the heading, about 1.68 in all, and starts 0.05 s
                // after the one before.
                float heading = Mathf.Atan2(coming.Path.HeadZ, coming.Path.HeadX);
                Vector3 point = at;

                for (int i = 0; i < 6; ++i)
                {
                    float turn = heading + (i % 2 == 0 ? 0.9f : -0.9f);
                    point += new Vector3(Mathf.Cos(turn), 0f, Mathf.Sin(turn)) * 0.45f;
                    Dot(point, 0.13f, 0.4f, 0f, strength, i * 0.05f, new Color(0.9f, 0.96f, 1f));
                    Ring(point, 0.25f, 0.4f, strength * 0.7f, i * 0.05f);
                }

                break;
            }
        }
    }

    // The object a lasting sign is drawn with, made once for the float and moved each frame.
    private static GameObject Lasting(ArrivalSignKind kind)
    {
        // Child names here are the ones Place and Hump look up with Find, so both sides must keep
        // them alike.
        GameObject sign = new("RodnarokSign" + kind);

        switch (kind)
        {
            case ArrivalSignKind.Bulge:
            {
                GameObject band = new("Band");
                band.transform.SetParent(sign.transform, false);
                // Each Bulge gets its own mesh, which Hump rewrites and Clear destroys.
                band.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "RodnarokHump" };
                band.AddComponent<MeshRenderer>().sharedMaterial = SignMaterial();

                LineRenderer crest = new GameObject("Crest").AddComponent<LineRenderer>();
                crest.transform.SetParent(sign.transform, false);
                crest.useWorldSpace = true;
                crest.positionCount = HumpPoints + 1;
                crest.sharedMaterial = SignMaterial();

                for (int i = 0; i < SprayTicks; ++i)
                {
                    LineRenderer spray = new GameObject("Spray" + i).AddComponent<LineRenderer>();
                    spray.transform.SetParent(sign.transform, false);
                    spray.useWorldSpace = true;
                    spray.positionCount = 2;
                    spray.sharedMaterial = SignMaterial();
                }

                Wake(sign, "WakeLeftTrough");
                Wake(sign, "WakeRightTrough");
                Wake(sign, "WakeLeft");
                Wake(sign, "WakeRight");
                break;
            }

            case ArrivalSignKind.Glow:
            {
                // A point light with no shadows, forced per pixel. Its strength and range are set
                // each frame by Place.
                Light lure = new GameObject("Lure").AddComponent<Light>();
                lure.transform.SetParent(sign.transform, false);
                lure.type = LightType.Point;
                lure.shadows = LightShadows.None;
                lure.renderMode = LightRenderMode.ForcePixel;
                lure.color = new Color(0.82f, 1f, 0.67f);

                SpriteRenderer halo = new GameObject("Halo").AddComponent<SpriteRenderer>();
                halo.sprite = DotSprite();
                halo.transform.SetParent(sign.transform, false);
                // Rotated 90 degrees about X so the halo lies flat on the water.
                halo.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                break;
            }

            case ArrivalSignKind.Fin:
            {
                GameObject fin = new("Fin");
                fin.transform.SetParent(sign.transform, false);
                // The shared fin mesh; only its scale and material colour differ per float.
                fin.AddComponent<MeshFilter>().sharedMesh = FinMesh();
                fin.transform.localScale = Vector3.one * 1.6f;
                fin.AddComponent<MeshRenderer>().sharedMaterial = SignMaterial();
                Wake(sign, "Wake");
                break;
            }
        }

        return sign;
    }

    private static void Place(Coming coming, Vector3 pathAt, float nearness, float surface)
    {
        GameObject sign = coming.Lasting;
        SignPath path = coming.Path;
        float showing = path.Showing;
        coming.Water = WaterOf(pathAt);
        // Strength includes the path's showing fraction and the water's clarity at this point.
        float strength = Mathf.Min(1f, ArrivalSign.Strength(nearness) * _bold) * showing
                         * WaterMood.Clarity(RoughnessAt(coming.Water, pathAt));
        // Wake heights must be filled before SetWake reads them.
        WakeHeights(coming, surface);
        float moving = SignPath.Moving(path.Speed);
        Vector3 heading = new(path.HeadX, 0f, path.HeadZ);
        Vector3 at = new(pathAt.x, surface + 0.03f, pathAt.z);
        sign.transform.position = at;
        // The whole sign turns to face the path's heading.
        sign.transform.rotation = Quaternion.LookRotation(heading, Vector3.up);

        switch (coming.Kind)
        {
            case ArrivalSignKind.Bulge:
                Hump(coming, sign, at, heading, strength, moving);
                // The troughs sit lower, are pushed 0.09 further out and are fainter than the
                // light wakes. Every wake scales with moving, so a still hump leaves none.
                SetWake(sign.transform.Find("WakeLeftTrough"), coming, 0.025f, -1f, 0.45f * strength * moving, true);
                SetWake(sign.transform.Find("WakeRightTrough"), coming, 0.025f, 1f, 0.45f * strength * moving, true);
                SetWake(sign.transform.Find("WakeLeft"), coming, 0.03f, -1f, 0.7f * strength * moving);
                SetWake(sign.transform.Find("WakeRight"), coming, 0.03f, 1f, 0.7f * strength * moving);
                break;

            case ArrivalSignKind.Glow:
            {
                // The pulse swings from 0.5 to 1.0 of showing, once about every 2.1 s.
                float pulse = (0.75f + (0.25f * Mathf.Sin(Time.time * 3f))) * showing;
                Light lure = sign.GetComponentInChildren<Light>();
                lure.transform.position = at + (Vector3.down * 0.6f);
                // From 0.6 at nearness 0 to 2.0 at nearness 1, times the pulse and the clamped
                // contrast.
                lure.intensity = (0.6f + (1.4f * nearness)) * pulse * Mathf.Clamp(_contrast, SignLight.MinContrast, SignLight.MaxContrast);
                lure.range = (2f + (2f * nearness)) * _size;

                SpriteRenderer halo = sign.transform.Find("Halo").GetComponent<SpriteRenderer>();
                halo.color = new Color(0.82f, 1f, 0.67f,
                                       SignLight.Shown((0.15f + (0.4f * nearness)) * pulse, _contrast) * (1f - FogAt(at)));
                halo.transform.localScale = Vector3.one * (0.8f + (0.8f * nearness)) * _size;
                break;
            }

            case ArrivalSignKind.Fin:
            {
                // Up while sin(1.7t + 1) > -0.2, which is about 56% of each 3.7 s cycle, and only
                // while the sign shows at all.
                bool up = Mathf.Sin((Time.time * 1.7f) + 1f) > -0.2f && showing > 0.02f;
                Transform fin = sign.transform.Find("Fin");
                fin.gameObject.SetActive(up);
                fin.localScale = Vector3.one * 1.6f * _size;
                Color body = Color.Lerp(new Color(0.12f, 0.16f, 0.2f), _crest * 0.75f, _darkness);
                // Renderer.material makes a copy of the material for this renderer, which is why
                // Clear destroys it on its own.
                fin.GetComponent<MeshRenderer>().material.color = Fogged(at, new Color(body.r, body.g, body.b, 0.9f * showing));
                SetWake(sign.transform.Find("Wake"), coming, 0.03f, 0f, up ? 0.6f * strength * moving : 0f);
                break;
            }
        }
    }

    // The band under the hump: two triangles between each pair of columns, top then bottom vertex.
    private static int[] BandTriangles()
    {
        // Column i owns vertex 2i on top and 2i+1 below. For i = 0 this gives triangles 0,2,1 and
        // 1,2,3, and the 30 vertices match HumpVerts.
        int[] triangles = new int[HumpPoints * 6];

        for (int i = 0; i < HumpPoints; ++i)
        {
            int triangle = i * 6;
            int vertex = i * 2;
            triangles[triangle] = vertex;
            triangles[triangle + 1] = vertex + 2;
            triangles[triangle + 2] = vertex + 1;
            triangles[triangle + 3] = vertex + 1;
            triangles[triangle + 4] = vertex + 2;
            triangles[triangle + 5] = vertex + 3;
        }

        return triangles;
    }

    private static void Hump(Coming coming, GameObject sign, Vector3 at, Vector3 heading, float strength, float moving)
    {
        // Surge counts elapsed surge periods and never resets for a float.
        coming.Surge += Time.deltaTime / TrollHump.SurgeSeconds;
        Camera camera = Utils.GetMainCamera();
        // The hump is laid across the screen, using the camera's flattened right, so it is seen
        // side on. Facing picks the leading side and the length.
        Vector3 across = camera != null ? Flat(camera.transform.right) : Vector3.right;
        float facing = Vector3.Dot(heading, across);
        float side = facing >= 0f ? 1f : -1f;
        float length = TrollHump.Length(facing) * _size;
        float height = TrollHump.Height(coming.Surge, moving) * _size;
        float spray = TrollHump.Spray(coming.Surge) * moving;
        coming.HumpHeight = height;
        coming.HumpLength = length;
        coming.HumpSpray = spray;

        bool near = Near(at);
        float shown = strength * (0.4f + (0.6f * moving));
        Color top = Dark(at, 0.5f * shown);
        Color bottom = new(top.r, top.g, top.b, top.a * 0.3f);

        for (int i = 0; i <= HumpPoints; ++i)
        {
            // along runs from -1 at i = 0 through 0 at i = 7 to 1 at i = 14.
            float along = (i / (float)HumpPoints * 2f) - 1f;
            Vector3 point = at + (across * (along * length / 2f));
            // Near the camera the band follows the waves. Further out it sits on a flat level just
            // under the sign.
            float water = near ? SurfaceOn(coming.Water, point) : at.y - 0.03f;
            float crest = water + 0.01f + (height * TrollHump.Arch(along, side));
            coming.HumpTop[i] = new Vector3(point.x, crest, point.z);
            coming.HumpVerts[i * 2] = new Vector3(point.x, crest - 0.01f, point.z);
            coming.HumpVerts[(i * 2) + 1] = new Vector3(point.x, water - 0.02f, point.z);
            coming.HumpColours[i * 2] = top;
            coming.HumpColours[(i * 2) + 1] = bottom;
        }

        Transform band = sign.transform.Find("Band");
        // The vertices are world positions, so the band sits at the origin without rotation.
        band.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
        Mesh mesh = band.GetComponent<MeshFilter>().sharedMesh;
        coming.HumpMesh = mesh;
        // Vertices go in before triangles, since Unity rejects indices beyond the current vertex
        // count. Triangles are set only while the mesh has none.
        mesh.vertices = coming.HumpVerts;
        mesh.colors = coming.HumpColours;

        if (mesh.triangles.Length == 0)
        {
            mesh.triangles = HumpTriangles;
        }

        // Bounds follow the moving vertices so culling stays right.
        mesh.RecalculateBounds();

        LineRenderer crestLine = sign.transform.Find("Crest").GetComponent<LineRenderer>();
        crestLine.SetPositions(coming.HumpTop);
        crestLine.widthMultiplier = 0.05f * _lineWidth;
        Color crestColour = Lit(at, 0.85f * shown);
        crestLine.startColor = crestColour;
        crestLine.endColor = crestColour;

        // Spray rises at 85% of the half length on the leading side.
        Vector3 sprayAt = at + (across * (side * length / 2f * 0.85f));
        float sprayWater = near ? SurfaceOn(coming.Water, sprayAt) : at.y - 0.03f;
        Color sprayColour = Lit(sprayAt, 0.8f * spray * strength);

        for (int i = 0; i < SprayTicks; ++i)
        {
            LineRenderer tick = sign.transform.Find("Spray" + i).GetComponent<LineRenderer>();
            Vector3 from = new(sprayAt.x, sprayWater + 0.03f, sprayAt.z);
            // The three ticks lean outward by 0.05, 0.2 and 0.35 and reach 0.25, 0.35 and 0.45 of
            // the spray length.
            Vector3 lean = across * (side * (0.2f + (0.15f * (i - 1))));
            tick.SetPosition(0, from);
            tick.SetPosition(1, from + ((Vector3.up + lean).normalized * (spray * (0.25f + (0.1f * i)) * _size)));
            tick.widthMultiplier = 0.035f * _lineWidth;
            tick.startColor = sprayColour;
            tick.endColor = new Color(sprayColour.r, sprayColour.g, sprayColour.b, 0f);
        }
    }

    [ForTest]
    public static (float Height, float Length, float Spray) HumpForTest(ZDOID floatId)
            => Floats.TryGetValue(floatId, out Coming coming)
                       ? (coming.HumpHeight, coming.HumpLength, coming.HumpSpray)
                       : (0f, 0f, 0f);

    private static void Wake(GameObject parent, string name)
    {
        LineRenderer wake = new GameObject(name).AddComponent<LineRenderer>();
        wake.transform.SetParent(parent.transform, false);
        wake.useWorldSpace = true;
        // No points until SetWake fills them; the width tapers from 1 to SignLight.Taper(1).
        wake.positionCount = 0;
        wake.widthMultiplier = 0.07f;
        wake.widthCurve = AnimationCurve.Linear(0f, 1f, 1f, SignLight.Taper(1f));
        wake.sharedMaterial = SignMaterial();
    }

    private static void SetWake(Transform wake, Coming coming, float lift, float side, float alpha, bool dark = false)
    {
        LineRenderer line = wake.GetComponent<LineRenderer>();
        IReadOnlyList<(Spot At, float Age)> trail = coming.Path.Trail;
        // The wake follows the path's trail, up to the capacity of the wake array.
        int count = Math.Min(trail.Count, coming.Wake.Length);

        for (int i = 0; i < count; ++i)
        {
            Spot point = trail[i].At;
            // The direction comes from the two neighbouring points, clamped at the ends to a
            // one-sided difference. The offset is pushed along its perpendicular (-dz, dx).
            Spot behind = trail[Math.Max(0, i - 1)].At;
            Spot ahead = trail[Math.Min(count - 1, i + 1)].At;
            float dx = behind.X - ahead.X;
            float dz = behind.Z - ahead.Z;
            float length = Mathf.Sqrt((dx * dx) + (dz * dz));

            // When the neighbours coincide, the path heading stands in for the direction.
            if (length < 0.0001f)
            {
                dx = coming.Path.HeadX;
                dz = coming.Path.HeadZ;
                length = 1f;
            }

            // Side -1 or 1 puts the wake to one flank and 0 keeps it on the trail. The width grows
            // with each point's age through WakeSide.
            float offset = side * ((SignPath.WakeSide(trail[i].Age) * _size) + (dark ? 0.09f : 0f));
            coming.Wake[i] = new Vector3(point.X - (dz / length * offset), coming.WakeY[i] + lift,
                                         point.Z + (dx / length * offset));
        }

        line.positionCount = count;
        line.widthMultiplier = 0.07f * _lineWidth;

        if (count > 0)
        {
            line.SetPositions(coming.Wake);
        }

        Vector3 head = new(coming.Path.At.X, coming.WakeY[0] + lift, coming.Path.At.Z);
        // Colour is taken at the head of the path and fades to clear at the far end.
        Color colour = dark ? Dark(head, alpha) : Lit(head, alpha);
        line.startColor = colour;
        line.endColor = new Color(colour.r, colour.g, colour.b, 0f);
    }

    [ForTest]
    public static int PartsMadeForTest()
            => (_rings?.Made ?? 0) + (_lines?.Made ?? 0) + (_spots?.Made ?? 0);

    private static PartPool<Part> NewPool(Func<Part> make)
            => new(make,
                   part =>
                   {
                       // The pool gets two callbacks: one hides a part's object and one destroys
                       // it.
                       if (part.Go != null)
                       {
                           part.Go.SetActive(false);
                       }
                   },
                   part =>
                   {
                       if (part.Go != null)
                       {
                           Object.Destroy(part.Go);
                       }
                   },
                   PartsKept);

    private static Part Take(ref PartPool<Part> pool, Func<Part> make)
    {
        // Each pool is made on first use, through the ref to its static field.
        pool ??= NewPool(make);

        Part part = pool.Take();

        // Parts whose object has been destroyed are skipped.
        while (part.Go == null)
        {
            part = pool.Take();
        }

        // The part remembers its pool so Age returns it to the right one.
        part.Pool = pool;
        part.Go.SetActive(true);

        return part;
    }

    private static LineRenderer NewLine(GameObject go)
    {
        LineRenderer line = go.AddComponent<LineRenderer>();
        line.sharedMaterial = SignMaterial();
        // Renderers start disabled and stay hidden until the first Show enables them.
        line.enabled = false;

        return line;
    }

    private static Part MakeRing()
    {
        GameObject go = new("RodnarokSignRing");
        LineRenderer line = NewLine(go);
        // Points are local, so moving the object moves the whole ring.
        line.useWorldSpace = false;
        line.loop = true;
        line.positionCount = RingPoints;

        LineRenderer trough = NewLine(new GameObject("Trough"));
        trough.transform.SetParent(go.transform, false);
        // The trough lies 0.005 below the ring and is drawn at 93% of its radius.
        trough.transform.localPosition = Vector3.down * 0.005f;
        trough.useWorldSpace = false;
        trough.loop = true;
        trough.positionCount = RingPoints;

        // Each ring keeps its own gradient, key arrays and height buffer, which are reused every
        // frame.
        return new Part
               {
                       Go = go,
                       Line = line,
                       Trough = trough,
                       Gradient = new Gradient(),
                       Colours = new GradientColorKey[GradientKeys],
                       Alphas = new GradientAlphaKey[GradientKeys],
                       Heights = new float[RingSamples],
               };
    }

    private static Part MakeLine()
    {
        GameObject go = new("RodnarokSignLine");
        LineRenderer line = NewLine(go);
        line.useWorldSpace = true;

        return new Part { Go = go, Line = line };
    }

    private static Part MakeSpot()
    {
        GameObject go = new("RodnarokSignSpot");
        SpriteRenderer sprite = go.AddComponent<SpriteRenderer>();
        sprite.sprite = DotSprite();
        sprite.enabled = false;

        return new Part { Go = go, Sprite = sprite };
    }

    private static Part Line(int points, float width)
    {
        Part part = Take(ref _lines, MakeLine);
        LineRenderer line = part.Line;
        // Reset the pooled line, since an earlier user may have changed its loop, point count,
        // width or curve.
        line.loop = false;
        line.positionCount = points;
        line.widthMultiplier = width * _lineWidth;
        line.widthCurve = Even;
        line.enabled = false;

        return part;
    }

    private static Part Spot(Vector3 at)
    {
        Part part = Take(ref _spots, MakeSpot);
        // Reset the pose and scale of the pooled sprite; Blob sets its own rotation after this.
        part.Go.transform.SetPositionAndRotation(at, Quaternion.identity);
        part.Go.transform.localScale = Vector3.one;
        part.Sprite.enabled = false;

        return part;
    }

    // A ring spreading out from where it is dropped, riding the waves near the camera, lit on the
    // side facing the sun with a dark trough just inside it.
    private static void Ring(Vector3 at, float radius, float life, float strength, float delay, float width = 0.07f)
    {
        // Size is applied once here, and water, roughness, clarity and seed are fixed at the drop.
        // The seed keeps the ring's broken pattern the same for its whole life.
        radius *= _size;
        Part part = Take(ref _rings, MakeRing);
        LineRenderer line = part.Line;
        LineRenderer trough = part.Trough;
        part.Go.transform.SetPositionAndRotation(at, Quaternion.identity);
        line.enabled = false;
        trough.enabled = false;
        WaterVolume water = WaterOf(at);
        float roughness = RoughnessAt(water, at);
        float clarity = WaterMood.Clarity(roughness);
        float seed = Random.value;

        Add(part, life, delay, (piece, t) =>
        {
            // Reach grows from 25% to 100% of the radius: 0.275 at t = 0 for a radius of 1.1.
            // Width is capped at 12% of reach, so a young ring gets 0.033 rather than 0.07.
            float reach = radius * (0.25f + (0.75f * t));
            float lineWidth = Mathf.Min(width, reach * 0.12f) * SignLight.Taper(t) * _lineWidth;
            line.widthMultiplier = lineWidth;
            trough.widthMultiplier = lineWidth * 1.4f;

            // The ring drifts downwind with age, and only rides the waves near the camera.
            Vector3 centre = at + Downwind(t * life);
            bool near = Near(centre);
            float y = near ? SurfaceOn(water, centre) + 0.02f : at.y;
            piece.Part.Go.transform.position = new Vector3(centre.x, y, centre.z);

            float[] heights = piece.Part.Heights;

            // Heights are sampled at RingSamples points around the rim relative to the centre,
            // then AroundLoop spreads them over the 28 drawn points.
            for (int i = 0; i < heights.Length; ++i)
            {
                float angle = i * Mathf.PI * 2f / heights.Length;
                heights[i] = near
                                     ? SurfaceOn(water, centre + new Vector3(Mathf.Cos(angle) * reach, 0f, Mathf.Sin(angle) * reach)) + 0.02f - y
                                     : 0f;
            }

            for (int i = 0; i < RingPoints; ++i)
            {
                float angle = i * Mathf.PI * 2f / RingPoints;
                float rise = WaterMood.AroundLoop(heights, i / (float)RingPoints);
                line.SetPosition(i, new Vector3(Mathf.Cos(angle) * reach, rise, Mathf.Sin(angle) * reach));
                trough.SetPosition(i, new Vector3(Mathf.Cos(angle) * reach * 0.93f, rise, Mathf.Sin(angle) * reach * 0.93f));
            }

            // Fades in over the first sixth of life, then out toward the end: at t = 0.1 the alpha
            // is 0.6 × 0.6 × 0.9 = 0.324 of the strength.
            float alpha = 0.6f * strength * Mathf.Min(1f, t * 6f) * (1f - t) * clarity;
            Color colour = Lit(centre, alpha);
            Vector3 sun = Flat(_toSun);

            for (int i = 0; i < GradientKeys; ++i)
            {
                // The keys run once around the loop; key 0 and key 7 both fall at angle 0, so the
                // colour meets where the loop closes.
                float along = i / (float)(GradientKeys - 1);
                float angle = along * Mathf.PI * 2f;
                float facing = (Mathf.Cos(angle) * sun.x) + (Mathf.Sin(angle) * sun.z);
                piece.Part.Colours[i] = new GradientColorKey(colour * SignLight.SunSide(facing), along);
                piece.Part.Alphas[i] = new GradientAlphaKey(colour.a * WaterMood.Broken(roughness, along, seed), along);
            }

            piece.Part.Gradient.SetKeys(piece.Part.Colours, piece.Part.Alphas);
            line.colorGradient = piece.Part.Gradient;

            Color shadow = Dark(centre, alpha * 0.5f);
            trough.startColor = shadow;
            trough.endColor = shadow;
            line.enabled = true;
            trough.enabled = true;
        });
    }

    private static void Dot(Vector3 at, float size, float life, float rise, float strength, float delay, Color colour)
    {
        size *= _size;
        Part part = Spot(at);
        SpriteRenderer dot = part.Sprite;
        WaterVolume water = WaterOf(at);
        float clarity = WaterMood.Clarity(RoughnessAt(water, at));

        Add(part, life, delay, (piece, t) =>
        {
            Vector3 drifted = at + Downwind(t * life);
            // Drifts downwind and sits on the waves only near the camera; it rises by rise × t.
            float y = Near(drifted) ? SurfaceOn(water, drifted) + 0.02f : at.y;
            dot.transform.position = new Vector3(drifted.x, y + (rise * t), drifted.z);
            dot.transform.localScale = Vector3.one * size;
            // Turns the sprite to the camera, then fades it straight down over its life.
            Face(dot.transform);
            dot.color = Lit(dot.transform.position, 0.85f * strength * (1f - t) * clarity, colour);
            dot.enabled = true;
        });
    }

    private static void Puff(Vector3 at, float strength)
    {
        // Size is captured now, since _size changes as later floats step.
        float size = _size;
        Part part = Spot(at);
        SpriteRenderer puff = part.Sprite;

        Add(part, 1.8f, 0f, (piece, t) =>
        {
            // Rises 1.2 over its life and drifts ever more downwind (1 + 2t); it does not follow
            // the water.
            puff.transform.position = at + new Vector3(0.1f * t, 1.2f * t, 0f) + (Downwind(t * 1.8f) * (1f + (2f * t)));
            puff.transform.localScale = Vector3.one * (0.5f + (1.2f * t)) * size;
            Face(puff.transform);
            puff.color = Lit(puff.transform.position, 0.65f * strength * (1f - t), new Color(0.92f, 0.92f, 0.92f));
            puff.enabled = true;
        });
    }

    private static void Splash(Vector3 at, float height, float life, float strength, float delay)
    {
        height *= _size;
        Part part = Line(2, 0.07f);
        LineRenderer line = part.Line;
        // A random lean of up to 0.05 on each flat axis.
        Vector3 lean = new(Random.Range(-0.05f, 0.05f), 0f, Random.Range(-0.05f, 0.05f));
        WaterVolume water = WaterOf(at);
        float clarity = WaterMood.Clarity(RoughnessAt(water, at));

        Add(part, life, delay, (piece, t) =>
        {
            // The foot is sampled each frame, so the splash rides the waves.
            Vector3 foot = Near(at) ? new Vector3(at.x, SurfaceOn(water, at) + 0.02f, at.z) : at;
            line.SetPosition(0, foot);
            // Height follows a sine, peaking at t = 0.5 and back to nothing at the end.
            line.SetPosition(1, foot + lean + (Vector3.up * height * Mathf.Sin(t * Mathf.PI)));
            Color colour = Lit(foot, 0.9f * strength * (1f - t) * clarity);
            line.startColor = colour;
            line.endColor = colour;
            line.enabled = true;
        });
    }

    private static void Arc(Vector3 at, float radius, float life, float strength)
    {
        radius *= _size;
        Part part = Line(HumpPoints + 1, 0.07f);
        LineRenderer line = part.Line;
        WaterVolume water = WaterOf(at);
        float clarity = WaterMood.Clarity(RoughnessAt(water, at));

        Add(part, life, 0f, (piece, t) =>
        {
            Camera camera = Utils.GetMainCamera();
            Vector3 across = camera != null ? Flat(camera.transform.right) : Vector3.right;
            Vector3 foot = Near(at) ? new Vector3(at.x, SurfaceOn(water, at) + 0.02f, at.z) : at;
            // A half circle across the screen, rising to 0.8 of its width. Its reach grows from
            // 0.05 to 0.05 + radius, and its alpha does not fade with age.
            float reach = 0.05f + (radius * t);

            for (int i = 0; i <= HumpPoints; ++i)
            {
                float angle = i * Mathf.PI / HumpPoints;
                line.SetPosition(i, foot + (across * Mathf.Cos(angle) * reach) + (Vector3.up * Mathf.Sin(angle) * reach * 0.8f));
            }

            Color colour = Lit(foot, 0.8f * strength * clarity);
            line.startColor = colour;
            line.endColor = colour;
            line.enabled = true;
        });
    }

    private static void Blob(Vector3 at, Vector3 scale, float alpha, float life)
    {
        scale *= _size;
        Part part = Spot(at);
        SpriteRenderer blob = part.Sprite;
        // Laid flat on the water; it moves with the waves only near the camera.
        blob.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
        WaterVolume water = WaterOf(at);
        float clarity = WaterMood.Clarity(RoughnessAt(water, at));

        Add(part, life, 0f, (piece, t) =>
        {
            if (Near(at))
            {
                blob.transform.position = new Vector3(at.x, SurfaceOn(water, at) + 0.02f, at.z);
            }

            // Doubles in size over its life while its dark colour fades.
            blob.transform.localScale = scale * (1f + t);
            blob.color = Dark(at, alpha * (1f - t) * clarity);
            blob.enabled = true;
        });
    }

    [ForTest]
    public static int DartsForTest() => _darts;

    // A fish that has just fled: a ring where it was and a chevron shooting off away from what scared it.
    private static void Dart(Vector3 fishAt, Vector3 from)
    {
        (float awayX, float awayZ) = ScatterBurst.Away(fishAt.x, fishAt.z, from.x, from.z);
        // side is away turned a quarter turn flat. Darts are drawn after Tick resets _size, so
        // they are always full size.
        Vector3 away = new(awayX, 0f, awayZ);
        Vector3 side = new(-awayZ, 0f, awayX);
        Vector3 start = new(fishAt.x, Surface(fishAt) + 0.03f, fishAt.z);
        ++_darts;
        Ring(start, 0.6f, 0.7f, 0.9f, 0f);

        Part part = Line(3, 0.06f);
        LineRenderer line = part.Line;
        WaterVolume water = WaterOf(start);
        float clarity = WaterMood.Clarity(RoughnessAt(water, start));

        Add(part, 0.8f, 0f, (piece, t) =>
        {
            // The tip runs off by ScatterBurst.Run(t). The two arms end 0.9 behind it and spread
            // from 0.3 to 0.7 to each side.
            Vector3 tip = start + (away * ScatterBurst.Run(t));
            float spread = 0.3f + (0.4f * t);
            // OnWater keeps each point on the waves near the camera and flat at the start height
            // further away.
            line.SetPosition(0, OnWater(water, tip - (away * 0.9f) - (side * spread), start.y));
            line.SetPosition(1, OnWater(water, tip, start.y));
            line.SetPosition(2, OnWater(water, tip - (away * 0.9f) + (side * spread), start.y));
            line.widthMultiplier = 0.06f * SignLight.Taper(t) * _lineWidth;
            Color colour = Lit(tip, ScatterBurst.Alpha(t) * clarity);
            line.startColor = colour;
            line.endColor = colour;
            line.enabled = true;
        });
    }

    // The float tilting as the fish going for it comes close, and settling back once it is not.
    private static void Tremble(Coming coming, Fish going, GameObject floatObject)
    {
        // Tilt only builds while a fish going for this float is close enough for a positive
        // closeness.
        float tilt = 0f;

        if (going != null)
        {
            Vector3 toFish = going.transform.position - floatObject.transform.position;
            float closeness = FloatTremble.Closeness(new Vector2(toFish.x, toFish.z).magnitude);

            if (closeness > 0f)
            {
                coming.Phase += Time.deltaTime / FloatTremble.Seconds(closeness);
                tilt = FloatTremble.Degrees(closeness, coming.Phase);
                (float axisX, float axisZ) = FloatTremble.Axis(toFish.x, toFish.z);
                // The axis keeps its last value once the fish is no longer close.
                coming.Axis = new Vector3(axisX, 0f, axisZ);
            }
        }

        // A larger tilt takes hold at once; a smaller one is reached at 60 degrees a second, so 12
        // degrees settles to 0 in 0.2 s.
        coming.Tilt = tilt > coming.Tilt ? tilt : Mathf.MoveTowards(coming.Tilt, tilt, 60f * Time.deltaTime);

        // A float that has never tilted is left alone and its children are not scanned.
        if (coming.Tilt <= 0f && coming.Look == null)
        {
            return;
        }

        // The upright pose is captured on the first tilt and kept until Upright.
        coming.Look ??= LookOf(floatObject);

        TiltLook(coming, floatObject.transform);
    }

    // The float's visible children, without its line, with where they sit when upright.
    internal static List<(Transform Child, Vector3 Position, Quaternion Rotation)> LookOf(GameObject floatObject)
    {
        // Only direct children are looked at. A child holding a LineRenderer anywhere under it is
        // left out. A child is kept when it or anything under it, inactive or not, has a mesh or
        // skinned mesh renderer.
        List<(Transform Child, Vector3 Position, Quaternion Rotation)> look = new();
        Transform root = floatObject.transform;

        for (int i = 0; i < root.childCount; ++i)
        {
            Transform child = root.GetChild(i);

            if (child.GetComponentInChildren<LineRenderer>(true) != null)
            {
                continue;
            }

            if (child.GetComponentInChildren<MeshRenderer>(true) != null
                || child.GetComponentInChildren<SkinnedMeshRenderer>(true) != null)
            {
                look.Add((child, child.localPosition, child.localRotation));
            }
        }

        return look;
    }

    private static void TiltLook(Coming coming, Transform root)
    {
        // The world axis is made local, so the turn is applied in the float's own space.
        Vector3 axis = root.InverseTransformDirection(coming.Axis);
        Quaternion turn = coming.Tilt > 0f && axis.sqrMagnitude > 0.0001f
                                  ? Quaternion.AngleAxis(coming.Tilt, axis)
                                  : Quaternion.identity;

        foreach ((Transform child, Vector3 position, Quaternion rotation) in coming.Look)
        {
            if (child == null)
            {
                continue;
            }

            // Both the offset and the rotation are turned, so each child pivots about the float's
            // origin rather than its own.
            child.localPosition = turn * position;
            child.localRotation = turn * rotation;
        }
    }

    private static void Upright(Coming coming)
    {
        // Nothing to restore when the float never tilted.
        if (coming.Look == null)
        {
            return;
        }

        foreach ((Transform child, Vector3 position, Quaternion rotation) in coming.Look)
        {
            if (child == null)
            {
                continue;
            }

            child.localPosition = position;
            child.localRotation = rotation;
        }

        // Dropping the look makes the next tilt capture the pose afresh.
        coming.Look = null;
        coming.Tilt = 0f;
    }

    [ForTest]
    public static (float Tilt, Vector3 Axis, int Parts) TrembleForTest(ZDOID floatId)
            => Floats.TryGetValue(floatId, out Coming coming)
                       ? (coming.Tilt, coming.Axis, coming.Look?.Count ?? 0)
                       : (0f, Vector3.zero, 0);

    [ForTest]
    public static (float Size, float Bold) StarsForTest(ZDOID floatId)
            => Floats.TryGetValue(floatId, out Coming coming) ? (coming.Size, coming.Bold) : (1f, 1f);

    [ForTest]
    public static (float Under, float Size, float Bold) DepthForTest(ZDOID floatId)
            => Floats.TryGetValue(floatId, out Coming coming)
                       ? (coming.Under, SignDepth.Size(coming.Under), SignDepth.Boldness(coming.Under))
                       : (float.NaN, 1f, 1f);

    private static int Quality(Fish fish)
    {
        // Quality defaults to 1 without a net view or ZDO.
        ZDO zdo = fish != null ? fish.GetComponent<ZNetView>()?.GetZDO() : null;

        return zdo != null ? zdo.GetInt(ZDOVars.s_quality, 1) : 1;
    }

    private static void Add(Part part, float life, float delay, Action<Piece, float> show)
            => Pieces.Add(new Piece { Part = part, Life = life, Delay = delay, Show = show });

    private static void Age(float seconds)
    {
        // Runs backwards so RemoveAt does not skip the next piece.
        for (int i = Pieces.Count - 1; i >= 0; --i)
        {
            Piece piece = Pieces[i];
            piece.Age += seconds;
            // t is negative while delayed, so nothing shows and the part stays hidden. For a life
            // of 0.8, a delay of 0.2 and an age of 0.6, t is 0.5.
            float t = (piece.Age - piece.Delay) / piece.Life;

            // A piece is returned once its life is spent or its object has been destroyed.
            if (piece.Go == null || t >= 1f)
            {
                piece.Part.Pool.Return(piece.Part);
                Pieces.RemoveAt(i);
            }
            else if (t >= 0f)
            {
                piece.Show(piece, t);
            }
        }
    }

    private static void End(ZDOID id)
    {
        if (Floats.TryGetValue(id, out Coming coming))
        {
            Clear(coming);
        }

        // Remove does nothing when no entry exists.
        Floats.Remove(id);
    }

    // A float's lasting sign, its hump mesh and its tilt go with it.
    private static void Clear(Coming coming)
    {
        // Destroying the lasting object leaves a mesh made with new Mesh behind, so the hump mesh
        // is destroyed on its own below.
        if (coming.Lasting != null)
        {
            // The fin's own copy of its material does not go with the object.
            if (coming.Kind == ArrivalSignKind.Fin)
            {
                Object.Destroy(coming.Lasting.transform.Find("Fin").GetComponent<MeshRenderer>().material);
            }

            Object.Destroy(coming.Lasting);
        }

        if (coming.HumpMesh != null)
        {
            Object.Destroy(coming.HumpMesh);
        }

        // Puts the float's children back where they stood.
        Upright(coming);
    }

    public static void Forget()
    {
        foreach (Coming coming in Floats.Values)
        {
            Clear(coming);
        }

        Floats.Clear();

        // Live pieces are destroyed directly, since they are out of their pools. Seen, Gone and
        // Dropped are rebuilt on each Tick.
        foreach (Piece piece in Pieces)
        {
            if (piece.Go != null)
            {
                Object.Destroy(piece.Go);
            }
        }

        Pieces.Clear();
        _rings?.Clear();
        _lines?.Clear();
        _spots?.Clear();
        Lately.Clear();
        DartedAt.Clear();
    }

    private static void ReadLight(EnvMan env)
    {
        Light sun = env != null ? env.m_dirLight : null;
        Color ambient = RenderSettings.ambientLight;
        Shade ambientShade = new(ambient.r, ambient.g, ambient.b);

        if (sun != null)
        {
            // The crest is rebuilt only with a sun light, from its colour, strength and height,
            // the ambient and the fog colour.
            _toSun = -sun.transform.forward;
            Color fog = RenderSettings.fogColor;
            Shade crest = SignLight.Crest(new Shade(sun.color.r, sun.color.g, sun.color.b), sun.intensity, _toSun.y,
                                          ambientShade, new Shade(fog.r, fog.g, fog.b));
            _crest = new Color(crest.R, crest.G, crest.B);
        }

        Shade trough = SignLight.Trough(ambientShade);
        _trough = new Color(trough.R, trough.G, trough.B);
        _fogColour = RenderSettings.fogColor;
        // Any fog mode other than linear or exponential is treated as exponential squared.
        _fogMode = !RenderSettings.fog ? SignFog.None
                   : RenderSettings.fogMode == FogMode.Linear ? SignFog.Linear
                   : RenderSettings.fogMode == FogMode.Exponential ? SignFog.Exponential
                   : SignFog.ExponentialSquared;
        _fogDensity = RenderSettings.fogDensity;
        _fogStart = RenderSettings.fogStartDistance;
        _fogEnd = RenderSettings.fogEndDistance;

        Camera camera = Utils.GetMainCamera();

        if (camera != null)
        {
            // The camera position is kept from before when no camera is found.
            _camera = camera.transform.position;
        }

        _contrast = PlayRules.Now.SignContrast;
        _lineWidth = SignLight.LineWidth(_contrast);
        _wind = env != null ? env.GetWindIntensity() : 0f;

        if (env != null)
        {
            _windFlat = Flat(env.GetWindDir());
        }
    }

    // The water height under each point of the wake: sampled every few points and filled in
    // between, or flat when the wake is too far from the camera to follow the waves.
    private static void WakeHeights(Coming coming, float surface)
    {
        // The wake goes flat when its first trail point is too far from the camera.
        IReadOnlyList<(Spot At, float Age)> trail = coming.Path.Trail;
        int count = Math.Min(trail.Count, coming.WakeY.Length);

        if (count == 0)
        {
            return;
        }

        if (!Near(new Vector3(trail[0].At.X, surface, trail[0].At.Z)))
        {
            for (int i = 0; i < count; ++i)
            {
                coming.WakeY[i] = surface;
            }

            return;
        }

        // For 34 points, samples fall at 0, 4, … 32 and then 33, ten in all, which is exactly the
        // size of the sample arrays.
        int samples = 0;

        for (int i = 0; i < count; i += WakeEvery)
        {
            Sample(coming, i, samples++, surface);
        }

        // The last point is sampled too, so interpolation never runs past the final sample.
        if (coming.WakeIndex[samples - 1] != count - 1)
        {
            Sample(coming, count - 1, samples++, surface);
        }

        int before = 0;

        for (int i = 0; i < count; ++i)
        {
            // With one sample, at count 1, its height is used for every point.
            if (samples == 1)
            {
                coming.WakeY[i] = coming.WakeSamples[0];
                continue;
            }

            // Moves to the pair of samples around i. The limit keeps before + 1 in range, and i =
            // 6 between samples 4 and 8 lerps at 0.5.
            while (before < samples - 2 && i > coming.WakeIndex[before + 1])
            {
                ++before;
            }

            int from = coming.WakeIndex[before];
            int to = coming.WakeIndex[before + 1];
            coming.WakeY[i] = Mathf.Lerp(coming.WakeSamples[before], coming.WakeSamples[before + 1],
                                         to > from ? (i - from) / (float)(to - from) : 0f);
        }
    }

    private static void Sample(Coming coming, int point, int slot, float surface)
    {
        Spot at = coming.Path.Trail[point].At;
        // Records which trail point this slot stands for, and the water height there.
        coming.WakeIndex[slot] = point;
        coming.WakeSamples[slot] = SurfaceOn(coming.Water, new Vector3(at.X, surface, at.Z));
    }

    private static WaterVolume WaterOf(Vector3 at)
    {
        if (_waterMask == 0)
        {
            _waterMask = LayerMask.GetMask("WaterVolume");
        }

        // A sphere of radius zero tests only the point. The first volume with water as its liquid
        // wins, and null means there is none.
        int hits = Physics.OverlapSphereNonAlloc(at, 0f, WaterHits, _waterMask);

        for (int i = 0; i < hits; ++i)
        {
            WaterVolume water = WaterHits[i] != null ? WaterHits[i].GetComponent<WaterVolume>() : null;

            if (water != null && water.GetLiquidType() == LiquidType.Water)
            {
                return water;
            }
        }

        return null;
    }

    /// <summary>
    /// Falls back to Surface when there is no water volume.
    /// </summary>
    private static float SurfaceOn(WaterVolume water, Vector3 at)
            => water != null ? water.GetWaterSurface(at, 1f) : Surface(at);

    private static Vector3 OnWater(WaterVolume water, Vector3 at, float flatY)
            => new(at.x, Near(at) ? SurfaceOn(water, at) + 0.03f : flatY, at.z);

    /// <summary>
    /// Without a volume the roughness is 0.
    /// </summary>
    private static float RoughnessAt(WaterVolume water, Vector3 at)
            => water != null ? WaterMood.Roughness(water.Depth(at), _wind) : 0f;

    private static Vector3 Downwind(float seconds) => _windFlat * WaterMood.Drift(_wind, seconds);

    private static bool Near(Vector3 at) => WaterMood.FollowsWaves(Vector3.Distance(_camera, at));

    [ForTest]
    public static (float Roughness, float Clarity, float Depth, float Wind) WaterForTest(Vector3 at)
    {
        WaterVolume water = WaterOf(at);
        float roughness = RoughnessAt(water, at);

        // Depth reads -1 when no water volume is found.
        return (roughness, WaterMood.Clarity(roughness), water != null ? water.Depth(at) : -1f, _wind);
    }

    // How far the rings being drawn near the camera sit off the water they ride, at their worst; -1 with none.
    [ForTest]
    public static float RingFitForTest()
    {
        // Only enabled ring parts near the camera are measured, at every fourth point, against the
        // surface plus the 0.02 lift rings are drawn with.
        float worst = -1f;

        foreach (Piece piece in Pieces)
        {
            Part part = piece.Part;

            if (part?.Trough == null || part.Go == null || !part.Line.enabled || !Near(part.Go.transform.position))
            {
                continue;
            }

            for (int i = 0; i < RingPoints; i += 4)
            {
                Vector3 point = part.Go.transform.TransformPoint(part.Line.GetPosition(i));
                worst = Mathf.Max(worst, Mathf.Abs(point.y - (Surface(point) + 0.02f)));
            }
        }

        return worst;
    }

    private static float FogAt(Vector3 at)
    {
        // The fog's share at the camera distance under the fog settings read this tick; Fogged,
        // Lit, Dark and the halo scale by it.
        return SignLight.FogShare(_fogMode, _fogDensity, _fogStart, _fogEnd, Vector3.Distance(_camera, at));
    }

    // A colour faded into the fog by distance, its alpha through the contrast setting.
    private static Color Fogged(Vector3 at, Color colour) =>
            new(Color.Lerp(colour, _fogColour, FogAt(at)).r, Color.Lerp(colour, _fogColour, FogAt(at)).g,
                Color.Lerp(colour, _fogColour, FogAt(at)).b, SignLight.Shown(colour.a, _contrast) * (1f - FogAt(at)));

    // The sun-lit crest colour, tinted if asked, through the fog.
    private static Color Lit(Vector3 at, float alpha, Color? tint = null)
    {
        // A tint multiplies the crest colour, so white keeps it as it is.
        Color colour = tint.HasValue ? _crest * tint.Value : _crest;

        return Fogged(at, new Color(colour.r, colour.g, colour.b, alpha));
    }

    // The dark trough colour, through the fog.
    private static Color Dark(Vector3 at, float alpha) =>
            new(Color.Lerp(_trough, _fogColour, FogAt(at)).r, Color.Lerp(_trough, _fogColour, FogAt(at)).g,
                Color.Lerp(_trough, _fogColour, FogAt(at)).b, SignLight.Shown(alpha, _contrast) * (1f - FogAt(at)));

    private static float Surface(Vector3 at)
    {
        // A level of -1000 or below means no water was found. Then the world water level is used,
        // or the point's own height when there is no zone system.
        float level = Floating.GetLiquidLevel(at, 1f, LiquidType.Water);

        if (level > -1000f)
        {
            return level;
        }

        return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : at.y;
    }

    private static Vector3 Jitter(Vector3 at, float spread)
            => at + new Vector3(Random.Range(-spread, spread), 0f, Random.Range(-spread, spread) * 0.6f);

    private static void Face(Transform t)
    {
        Camera camera = Utils.GetMainCamera();

        if (camera != null)
        {
            // Copies the camera's rotation so the sprite lies parallel to the view.
            t.rotation = camera.transform.rotation;
        }
    }

    private static float Across(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

    private static Vector3 Flat(Vector3 v)
    {
        v.y = 0f;

        // A vector with no flat part, such as one pointing straight down, gives forward.
        return v.sqrMagnitude < 0.0001f ? Vector3.forward : v.normalized;
    }

    private static Material SignMaterial()
    {
        if (_material == null)
        {
            // Sprites/Default tints by vertex colour, so line and sprite colours show through.
            _material = new Material(Shader.Find("Sprites/Default")) { name = "RodnarokSign" };
        }

        return _material;
    }

    // The one sprite this mod makes: a round puff that fades at its edges, white where it is full,
    // so every tint of it comes from the object's colour rather than from pixels that bake one in.
    private static Sprite DotSprite()
    {
        if (_dot != null)
        {
            return _dot;
        }

        Texture2D texture = new(SpritePixels, SpritePixels, TextureFormat.RGBA32, false)
                              {
                                      wrapMode = TextureWrapMode.Clamp,
                                      name = "RodnarokSignDot",
                              };
        // With 32 pixels the midpoint is 15.5. A pixel halfway out has fade 0.5 and alpha 0.25,
        // and the corners are fully clear.
        const float midpoint = (SpritePixels - 1) / 2f;

        for (int y = 0; y < SpritePixels; ++y)
        {
            for (int x = 0; x < SpritePixels; ++x)
            {
                // 1 at the middle, 0 at the edge, squared so the fade is gentle almost to the end
                float distance = Mathf.Sqrt(((x - midpoint) * (x - midpoint)) + ((y - midpoint) * (y - midpoint)))
                                 / midpoint;
                float fade = Mathf.Clamp01(1f - distance);

                texture.SetPixel(x, y, new Color(1f, 1f, 1f, fade * fade));
            }
        }

        texture.Apply();
        // The pivot is the centre, and 32 pixels per unit make the sprite one unit across.
        _dot = Sprite.Create(texture, new Rect(0f, 0f, SpritePixels, SpritePixels), new Vector2(0.5f, 0.5f),
                             SpritePixels);

        return _dot;
    }

    private static Mesh FinMesh()
    {
        if (_fin != null)
        {
            return _fin;
        }

        // A flat triangle in the YZ plane, 0.32 long and 0.26 tall, with white vertex colours so
        // the material colour shows.
        _fin = new Mesh
               {
                       name = "RodnarokFin",
                       vertices = new[]
                                  {
                                          new Vector3(0f, 0f, -0.18f),
                                          new Vector3(0f, 0.26f, -0.05f),
                                          new Vector3(0f, 0f, 0.14f),
                                  },
                       triangles = new[]
                                   {
                                           // front (+X) then back (-X), so the fin shows from both sides
                                           0, 1, 2,
                                           2, 1, 0,
                                   },
                       colors = new[] { Color.white, Color.white, Color.white },
               };

        _fin.RecalculateNormals();

        return _fin;
    }

    private sealed class Piece
    {
        public Part Part;
        /// <summary>
        /// Age counts up from the piece's creation, and Delay holds t below 0 until it has passed.
        /// </summary>
        public float Age;
        public float Life;
        public float Delay;
        public Action<Piece, float> Show;

        /// <summary>
        /// Null once the part or its object is gone, and Age then returns the part.
        /// </summary>
        public GameObject Go => Part?.Go;
    }

    private sealed class Coming
    {
        /// <summary>
        /// The kind is fixed when the entry is made, and NextAt gates one-off effects.
        /// </summary>
        public ArrivalSignKind Kind;
        public float NextAt;
        public bool Swirled;
        public GameObject Lasting;
        /// <summary>
        /// Shown counts signs drawn; lasting kinds count at least one once placed.
        /// </summary>
        public int Shown;
        public float Nearness;
        public Vector3 ShownAt;
        /// <summary>
        /// Phase drives the tremble, Tilt is the current angle in degrees, and Axis is the last
        /// tilt axis.
        /// </summary>
        public float Phase;
        public float Tilt;
        public Vector3 Axis;
        /// <summary>
        /// The children's upright pose, null while the float stands upright.
        /// </summary>
        public List<(Transform Child, Vector3 Position, Quaternion Rotation)> Look;
        /// <summary>
        /// The water volume under the lasting sign, refreshed by each Place.
        /// </summary>
        public WaterVolume Water;
        public float Surge;
        /// <summary>
        /// The last hump height, length and spray, kept for tests.
        /// </summary>
        public float HumpHeight;
        public float HumpLength;
        public float HumpSpray;
        public Mesh HumpMesh;
        public readonly SignPath Path = new();
        public readonly List<Fish> Fish = new();
        public readonly List<Spot> Places = new();
        public readonly Vector3[] Wake = new Vector3[WakePoints];
        public float Size = 1f;
        public float Bold = 1f;
        /// <summary>
        /// NaN until the first Step measures the depth.
        /// </summary>
        public float Under = float.NaN;
        public readonly Vector3[] HumpTop = new Vector3[HumpPoints + 1];
        public readonly Vector3[] HumpVerts = new Vector3[(HumpPoints + 1) * 2];
        public readonly Color[] HumpColours = new Color[(HumpPoints + 1) * 2];
        public readonly float[] WakeY = new float[WakePoints];
        /// <summary>
        /// Sized for one sample per WakeEvery points plus the last point.
        /// </summary>
        public readonly float[] WakeSamples = new float[(WakePoints / WakeEvery) + 2];
        public readonly int[] WakeIndex = new int[(WakePoints / WakeEvery) + 2];
    }

    private sealed class Part
    {
        /// <summary>
        /// Rings use Line, Trough, Gradient, the key arrays and Heights; lines only use Line, and
        /// spots only use Sprite.
        /// </summary>
        public GameObject Go;
        public LineRenderer Line;
        public LineRenderer Trough;
        public SpriteRenderer Sprite;
        public Gradient Gradient;
        public GradientColorKey[] Colours;
        public GradientAlphaKey[] Alphas;
        /// <summary>
        /// Set by Take so Age can return the part.
        /// </summary>
        public PartPool<Part> Pool;
        public float[] Heights;
    }
}
