using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rodnarok {
  internal static class ArrivalSigns {
    private const int RingPoints = 28;
    private const int SpritePixels = 32;
    private static Material _material;
    private static Sprite _dot;
    private static Mesh _fin;
    private static readonly Dictionary<ZDOID, Coming> Floats = new Dictionary<ZDOID, Coming>();
    private static readonly List<Piece> Pieces = new List<Piece>();
    private static readonly List<ZDOID> Gone = new List<ZDOID>();
    private static readonly HashSet<ZDOID> Seen = new HashSet<ZDOID>();
    private static float _darkness;

    private sealed class Piece {
      public GameObject Go;
      public float Age;
      public float Life;
      public float Delay;
      public Action<Piece, float> Show;
    }

    private sealed class Coming {
      public ArrivalSignKind Kind;
      public float NextAt;
      public bool Swirled; // a swirl is announced once, and is gone
      public GameObject Lasting;
      public int Shown; // announcements made (0 until the fish is close enough)
      public float Nearness; // 0..1: how close the fish is
      public readonly List<Fish> Fish = new List<Fish>();
    }

    // What the sign for one float's school is doing, for the tests: its kind,
    // how many beats it has shown, and how close the fish is.
    [ForTest]
    public static (ArrivalSignKind Kind, int Shown, float Nearness) ForTest(ZDOID floatId) {
      if (!Floats.TryGetValue(floatId, out Coming coming)) return (ArrivalSignKind.Rings, 0, 0f);
      return (coming.Kind, coming.Shown, coming.Nearness);
    }

    public static void Tick() {
      EnvMan env = EnvMan.instance;
      _darkness = env != null ? ArrivalSign.Darkness(env.GetDayFraction()) : 0f;

      // Which floats have a school coming to them right now.
      foreach (Coming coming in Floats.Values) coming.Fish.Clear();
      Seen.Clear();
      foreach (IMonoUpdater updater in Fish.Instances) {
        Fish fish = updater as Fish;
        if (fish == null) continue;
        ZDOID target = Schools.ComingTo(fish);
        if (target.IsNone()) continue;
        if (!Floats.TryGetValue(target, out Coming coming)) {
          // The kind is fixed by the first fish found for this float. The first announcement waits
          // one second after that.
          coming = new Coming { Kind = ArrivalSign.Of(Utils.GetPrefabName(fish.gameObject)), NextAt = Time.time + 1f };
          Floats[target] = coming;
        }
        coming.Fish.Add(fish);
        Seen.Add(target);
      }

      // A float that has no school coming, or is no longer in the world,
      // takes its sign with it.
      Gone.Clear();
      // Only a float seen this tick with a live instance is stepped. Any other float is only
      // collected here, because End removes it from Floats, which cannot change while it is being
      // enumerated.
      foreach (KeyValuePair<ZDOID, Coming> entry in Floats) {
        GameObject float_ =
            Seen.Contains(entry.Key) && ZNetScene.instance != null
                ? ZNetScene.instance.FindInstance(entry.Key)
                : null;
        if (float_ == null) {
          Gone.Add(entry.Key);
          continue;
        }
        Step(entry.Value, float_.transform.position);
      }
      // Removal runs after the loop over Floats has finished.
      foreach (ZDOID id in Gone) End(id);

      Age(Time.deltaTime);
    }

    // The nearest fish of the school sets how close the school is; the lasting
    // sign, if the kind has one, follows that fish.
    private static void Step(Coming coming, Vector3 at) {
      Fish lead = null;
      float lead_across = float.MaxValue;
      foreach (Fish fish in coming.Fish) {
        float across = Across(fish.transform.position, at);
        if (across < lead_across) {
          lead_across = across;
          lead = fish;
        }
      }
      // This is reached only if the school's list is empty, which Tick prevents for any float it
      // steps. It also keeps Fish[Random.Range] below from indexing an empty list.
      if (lead == null) return;

      float nearness = ArrivalSign.Nearness(lead_across);
      coming.Nearness = nearness;
      float surface = Surface(lead.transform.position);

      // Bulge, glow and fin stay for the whole run.
      if (Lasts(coming.Kind)) {
        if (coming.Lasting == null) coming.Lasting = Lasting(coming.Kind);
        Place(coming.Lasting, coming.Kind, lead, at, nearness, surface);
        // A lasting sign counts as shown from its first frame, so Shown is at least 1 while it is
        // on screen, even before any timed announcement.
        coming.Shown = Math.Max(coming.Shown, 1);
      }

      // The timer check comes before the swirl check, so a swirl is marked Swirled only when it
      // would really be shown.
      if (Time.time < coming.NextAt || !ArrivalSign.Shows(coming.Kind, nearness)) return;
      if (coming.Kind == ArrivalSignKind.Swirl) {
        if (coming.Swirled) return; // a swirl is announced once, and gone
        coming.Swirled = true;
      }

      // A random fish of the school shows the sign.
      Fish at_fish = coming.Fish[UnityEngine.Random.Range(0, coming.Fish.Count)];
      Show(coming, at_fish.transform.position, at, nearness, Surface(at_fish.transform.position));
      coming.Shown++;

      // Fizz ignores Every and depends on nearness alone: 0.33 s between bursts when far (nearness
      // 0) and 0.08 s when on top (nearness 1). Dome waits one and a half times the usual gap.
      float every = ArrivalSign.Every(nearness);
      coming.NextAt =
          Time.time +
          (coming.Kind == ArrivalSignKind.Fizz
               ? 0.08f + 0.25f * (1f - nearness)
               : coming.Kind == ArrivalSignKind.Dome ? every * 1.5f : every);
    }

    // Bulge, glow and fin are lasting signs, on screen for the whole run.
    private static bool Lasts(ArrivalSignKind kind) =>
        kind == ArrivalSignKind.Bulge || kind == ArrivalSignKind.Glow ||
        kind == ArrivalSignKind.Fin;

    private static void Show(
        Coming coming, Vector3 by, Vector3 float_, float nearness, float surface) {
      float strength = ArrivalSign.Strength(nearness);
      // The 0.02 raise keeps flat rings just above the water surface.
      Vector3 at = new Vector3(by.x, surface + 0.02f, by.z);
      switch (coming.Kind) {
        case ArrivalSignKind.Rings:
          Ring(Jitter(at, 0.8f), 1.1f, 1.3f, strength);
          break;
        case ArrivalSignKind.Flicker:
          for (int i = 0; i < 5; i++)
            Ring(Jitter(at, 1.4f), 0.45f, 0.7f, strength,
                 UnityEngine.Random.Range(0f, 0.15f));
          break;
        case ArrivalSignKind.Swirl: {
            // Two rings near the float and the water under them darkening.
            Vector3 center = Vector3.MoveTowards(new Vector3(float_.x, at.y, float_.z), at, 0.6f);
            // The swirl uses full strength and its own widths instead of the nearness-based
            // strength.
            Ring(center, 1.4f, 1.6f, 1f, 0f, 0.1f);
            Ring(center, 0.7f, 1.6f, 1f, 0.1f, 0.08f);
            Blob(center, new Vector3(1.3f, 0.5f, 1f),
                 new Color(0.05f, 0.1f, 0.15f), 0.5f, 1.6f, dark: true);
            break;
          }
        case ArrivalSignKind.Bloop: {
            Vector3 spot = Jitter(at, 0.5f);
            Dot(spot, 0.3f, 0.35f, 0.05f, strength, 0f, Color.white);
            Ring(spot, 0.85f, 0.8f, strength, 0.33f);
            break;
          }
        case ArrivalSignKind.Fizz:
          for (int i = 0; i < 5; i++)
            Dot(Jitter(at, 0.8f), 0.1f, UnityEngine.Random.Range(0.5f, 0.9f), 0.15f,
                strength, 0f, Color.white);
          break;
        case ArrivalSignKind.Dome: {
            Vector3 spot = Jitter(at, 0.4f);
            Arc(spot, 0.55f, 1.5f, strength);
            Ring(spot, 1.1f, 0.7f, strength, 1.5f);
            break;
          }
        case ArrivalSignKind.Steam:
          Puff(Jitter(at, 0.6f), strength);
          break;
        case ArrivalSignKind.Boil:
          for (int i = 0; i < 6; i++) {
            Vector3 spot = Jitter(at, 1.1f);
            float delay = UnityEngine.Random.Range(0f, 0.25f);
            Splash(spot, UnityEngine.Random.Range(0.3f, 0.55f),
                   UnityEngine.Random.Range(0.45f, 0.75f), strength, delay);
            Ring(spot, 0.45f, 0.6f, strength * 0.7f, delay);
          }
          break;
        case ArrivalSignKind.Zigzag: {
            // Along a random heading, its dots swinging to either side.
            float heading = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            Vector3 spot = at;
            for (int i = 0; i < 6; i++) {
              // Headings alternate 0.9 rad to either side of the base heading, so each step of
              // 0.45 zigzags along it. The dots are staggered 0.05 s apart.
              float side = heading + (i % 2 == 0 ? 0.9f : -0.9f);
              spot += new Vector3(Mathf.Cos(side), 0f, Mathf.Sin(side)) * 0.45f;
              Dot(spot, 0.13f, 0.4f, 0f, strength, i * 0.05f,
                  new Color(0.9f, 0.96f, 1f));
              Ring(spot, 0.25f, 0.4f, strength * 0.7f, i * 0.05f);
            }
            break;
          }
        // Bulge, glow and fin are the lasting signs.
      }
    }

    private static GameObject Lasting(ArrivalSignKind kind) {
      GameObject go = new GameObject("RodnarokSign" + kind);
      switch (kind) {
        case ArrivalSignKind.Bulge: {
            // A flattened dot on the water and two wakes behind it.
            SpriteRenderer bulge = new GameObject("Bulge").AddComponent<SpriteRenderer>();
            bulge.sprite = DotSprite();
            bulge.transform.SetParent(go.transform, false);
            bulge.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            bulge.transform.localScale = new Vector3(2.6f, 1f, 1f);
            Wake(go, "WakeLeft");
            Wake(go, "WakeRight");
            break;
          }
        case ArrivalSignKind.Glow: {
            // A lure: a point light on the water that holds in the dark too.
            Light lure = new GameObject("Lure").AddComponent<Light>();
            lure.transform.SetParent(go.transform, false);
            lure.type = LightType.Point;
            lure.shadows = LightShadows.None;
            lure.renderMode = LightRenderMode.ForcePixel;
            lure.color = new Color(0.82f, 1f, 0.67f);

            SpriteRenderer halo = new GameObject("Halo").AddComponent<SpriteRenderer>();
            halo.sprite = DotSprite();
            halo.transform.SetParent(go.transform, false);
            halo.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            break;
          }
        case ArrivalSignKind.Fin: {
            // A fin above the water, a triangle in the sign material, with its
            // wake.
            GameObject fin = new GameObject("Fin");
            fin.transform.SetParent(go.transform, false);
            fin.AddComponent<MeshFilter>().sharedMesh = FinMesh();
            fin.transform.localScale = Vector3.one * 1.6f;
            fin.AddComponent<MeshRenderer>().sharedMaterial = SignMaterial();
            Wake(go, "Wake");
            break;
          }
      }
      return go;
    }

    // A lasting sign goes to the nearest fish of the school, on the surface,
    // facing the float.
    private static void Place(
        GameObject go, ArrivalSignKind kind, Fish lead, Vector3 float_, float nearness,
        float surface) {
      float strength = ArrivalSign.Strength(nearness);
      // Flat falls back to forward when the fish is straight under the float, so LookRotation
      // never gets a zero vector.
      Vector3 heading = Flat(float_ - lead.transform.position);
      Vector3 at = new Vector3(
          lead.transform.position.x, surface + 0.03f, lead.transform.position.z);
      go.transform.position = at;
      go.transform.rotation = Quaternion.LookRotation(heading, Vector3.up);
      // This is the unit vector to the heading's side in the water plane, used to spread the left
      // and right wakes apart.
      Vector3 side = Vector3.Cross(Vector3.up, heading);
      switch (kind) {
        case ArrivalSignKind.Bulge:
          go.transform.Find("Bulge").GetComponent<SpriteRenderer>().color =
              Tint(Color.white, 0.5f * strength, light: true);
          SetWake(go.transform.Find("WakeLeft"), at - heading * 0.3f - side * 0.25f,
                  at - heading * 1.4f - side * 0.9f, 0.7f * strength);
          SetWake(go.transform.Find("WakeRight"), at - heading * 0.3f + side * 0.25f,
                  at - heading * 1.4f + side * 0.9f, 0.7f * strength);
          break;
        case ArrivalSignKind.Glow: {
            // A lure on the water: it holds its own light, and flickers a
            // little, as though it were not quite fast.
            float flick = 0.75f + 0.25f * Mathf.Sin(Time.time * 3f);
            Light lure = go.GetComponentInChildren<Light>();
            // The light sits 0.6 below the surface point.
            lure.transform.position = at + Vector3.down * 0.6f;
            lure.intensity = (0.6f + 1.4f * nearness) * flick;
            lure.range = 2f + 2f * nearness;
            SpriteRenderer halo = go.transform.Find("Halo").GetComponent<SpriteRenderer>();
            halo.color = new Color(0.82f, 1f, 0.67f, (0.15f + 0.4f * nearness) * flick);
            halo.transform.localScale = Vector3.one * (0.8f + 0.8f * nearness);
            break;
          }
        case ArrivalSignKind.Fin: {
            // The fin dips in and out of the water; its colour follows the
            // night.
            bool up = Mathf.Sin(Time.time * 1.7f + 1f) > -0.2f;
            Transform fin = go.transform.Find("Fin");
            fin.gameObject.SetActive(up);
            // .material makes a per-renderer copy, so tinting one fin leaves the shared sign
            // material alone.
            fin.GetComponent<MeshRenderer>().material.color =
                Tint(Color.Lerp(new Color(0.12f, 0.16f, 0.2f), new Color(0.5f, 0.6f, 0.7f),
                                _darkness),
                     0.9f, light: false);
            SetWake(go.transform.Find("Wake"), at - heading * 0.15f,
                    at - heading * 1.6f, up ? 0.6f * strength : 0f);
            break;
          }
      }
    }

    private static void Wake(GameObject parent, string name) {
      LineRenderer line = new GameObject(name).AddComponent<LineRenderer>();
      line.transform.SetParent(parent.transform, false);
      line.useWorldSpace = true;
      line.positionCount = 2;
      line.widthMultiplier = 0.07f;
      line.sharedMaterial = SignMaterial();
    }

    // A wake is a trail from where the fish is to where it has come across,
    // fading to nothing.
    private static void SetWake(Transform wake, Vector3 from, Vector3 to, float alpha) {
      LineRenderer line = wake.GetComponent<LineRenderer>();
      line.SetPosition(0, from);
      line.SetPosition(1, to);
      Color colour = Tint(Color.white, alpha);
      line.startColor = colour;
      line.endColor = new Color(colour.r, colour.g, colour.b, 0f);
    }

    // Every picture is one of these, or more: a ring, a dot, a puff, a wash of
    // water, played over time. Life 1 ends it.
    private static void Ring(
        Vector3 at, float radius, float life, float strength, float delay = 0f,
        float width = 0.07f) {
      LineRenderer line = new GameObject("RodnarokSignRing").AddComponent<LineRenderer>();
      line.transform.position = at;
      line.useWorldSpace = false;
      line.loop = true;
      line.positionCount = RingPoints;
      line.widthMultiplier = width;
      line.sharedMaterial = SignMaterial();
      // Renderers start disabled and are enabled in the first Show call, so a delayed piece never
      // flashes at a default position.
      line.enabled = false;
      Add(line.gameObject, life, delay, (p, t) => {
        // The radius grows from a quarter of full to full over the life. The width is capped at
        // 12% of the radius so that small early rings do not look like solid discs.
        float r = radius * (0.25f + 0.75f * t);
        line.widthMultiplier = Mathf.Min(width, r * 0.12f);
        for (int i = 0; i < RingPoints; i++) {
          float angle = i * Mathf.PI * 2f / RingPoints;
          line.SetPosition(i, new Vector3(Mathf.Cos(angle) * r, 0f, Mathf.Sin(angle) * r));
        }
        // Alpha fades in over the first sixth of the life, then falls linearly to zero at the end.
        float alpha = 0.6f * strength * Mathf.Min(1f, t * 6f) * (1f - t);
        Color colour = Tint(Color.white, alpha);
        line.startColor = colour;
        line.endColor = colour;
        line.enabled = true;
      });
    }

    private static void Dot(
        Vector3 at, float size, float life, float rise, float strength, float delay,
        Color colour) {
      SpriteRenderer dot = new GameObject("RodnarokSignDot").AddComponent<SpriteRenderer>();
      dot.sprite = DotSprite();
      dot.enabled = false;
      Vector3 start = at;
      Add(dot.gameObject, life, delay, (p, t) => {
        dot.transform.position = start + Vector3.up * rise * t;
        dot.transform.localScale = Vector3.one * size;
        Face(dot.transform);
        dot.color = Tint(colour, 0.85f * strength * (1f - t));
        dot.enabled = true;
      });
    }

    private static void Puff(Vector3 at, float strength) {
      // A whitish ball that rises and grows and fades.
      SpriteRenderer puff = new GameObject("RodnarokSignSteam").AddComponent<SpriteRenderer>();
      puff.sprite = DotSprite();
      Add(puff.gameObject, 1.8f, 0f, (p, t) => {
        puff.transform.position = at + new Vector3(0.1f * t, 1.2f * t, 0f);
        puff.transform.localScale = Vector3.one * (0.5f + 1.2f * t);
        Face(puff.transform);
        puff.color = Tint(new Color(0.92f, 0.92f, 0.92f), 0.65f * strength * (1f - t));
      });
    }

    private static void Splash(
        Vector3 at, float height, float life, float strength, float delay) {
      // One jet of the boiling water: a line that rises and falls.
      LineRenderer line = new GameObject("RodnarokSignSplash").AddComponent<LineRenderer>();
      line.useWorldSpace = true;
      line.positionCount = 2;
      line.widthMultiplier = 0.07f;
      line.sharedMaterial = SignMaterial();
      line.enabled = false;
      Vector3 lean = new Vector3(UnityEngine.Random.Range(-0.05f, 0.05f), 0f,
                                 UnityEngine.Random.Range(-0.05f, 0.05f));
      Add(line.gameObject, life, delay, (p, t) => {
        line.SetPosition(0, at);
        // The jet height follows sin(pi t): it rises to full height at t = 0.5 and is back to zero
        // at t = 1.
        line.SetPosition(1, at + lean + Vector3.up * height * Mathf.Sin(t * Mathf.PI));
        Color colour = Tint(Color.white, 0.9f * strength * (1f - t));
        line.startColor = colour;
        line.endColor = colour;
        line.enabled = true;
      });
    }

    private static void Arc(Vector3 at, float radius, float life, float strength) {
      // A half dome above the water, across the camera's view, so that it can
      // be seen against the surface from every side.
      LineRenderer line = new GameObject("RodnarokSignDome").AddComponent<LineRenderer>();
      line.useWorldSpace = true;
      line.positionCount = 15;
      line.widthMultiplier = 0.07f;
      line.sharedMaterial = SignMaterial();
      Add(line.gameObject, life, 0f, (p, t) => {
        Camera cam = Utils.GetMainCamera();
        // The dome is drawn across the camera's right axis, flattened, so the arch is always seen
        // face-on.
        Vector3 side = cam != null ? Flat(cam.transform.right) : Vector3.right;
        float r = 0.05f + radius * t;
        for (int i = 0; i <= 14; i++) {
          float angle = i * Mathf.PI / 14f;
          line.SetPosition(i, at + side * Mathf.Cos(angle) * r +
                                  Vector3.up * Mathf.Sin(angle) * r * 0.8f);
        }
        Color colour = Tint(Color.white, 0.8f * strength);
        line.startColor = colour;
        line.endColor = colour;
      });
    }

    private static void Blob(
        Vector3 at, Vector3 scale, Color colour, float alpha, float life, bool dark) {
      // A flat dot on the surface that grows and fades: the swirl's dark water.
      SpriteRenderer blob = new GameObject("RodnarokSignBlob").AddComponent<SpriteRenderer>();
      blob.sprite = DotSprite();
      blob.transform.position = at;
      blob.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
      Add(blob.gameObject, life, 0f, (p, t) => {
        blob.transform.localScale = scale * (1f + t);
        blob.color = Tint(colour, alpha * (1f - t), !dark);
      });
    }

    private static void Add(GameObject go, float life, float delay, Action<Piece, float> show) {
      Pieces.Add(new Piece { Go = go, Life = life, Delay = delay, Show = show });
    }

    private static void Age(float seconds) {
      // The loop walks backwards so that RemoveAt does not skip the piece after a removed one.
      for (int i = Pieces.Count - 1; i >= 0; i--) {
        Piece piece = Pieces[i];
        piece.Age += seconds;
        // t runs 0..1 over the piece's life after its delay. Before the delay t is negative and
        // nothing is shown; for example Age 0.3, Delay 0.5 and Life 1 give t = -0.2, so the piece
        // stays hidden.
        float t = (piece.Age - piece.Delay) / piece.Life;
        // A piece whose object was destroyed elsewhere is dropped without calling Show, so the
        // callbacks never touch a destroyed renderer.
        if (piece.Go == null || t >= 1f) {
          if (piece.Go != null) UnityEngine.Object.Destroy(piece.Go);
          Pieces.RemoveAt(i);
        } else if (t >= 0f) {
          piece.Show(piece, t);
        }
      }
    }

    private static void End(ZDOID id) {
      // End is safe to call for an id that is not in Floats; it only removes the entry.
      if (Floats.TryGetValue(id, out Coming coming) && coming.Lasting != null) {
        // The fin's own copy of its material does not go with the object.
        if (coming.Kind == ArrivalSignKind.Fin)
          UnityEngine.Object.Destroy(coming.Lasting.transform.Find("Fin").GetComponent<MeshRenderer>().material);
        UnityEngine.Object.Destroy(coming.Lasting);
      }
      Floats.Remove(id);
    }

    // Removes every sign on screen.
    public static void Forget() {
      // Forget clears everything without checking whether a float still exists. Pieces already
      // destroyed by the scene are skipped.
      foreach (Coming coming in Floats.Values)
        if (coming.Lasting != null) {
          if (coming.Kind == ArrivalSignKind.Fin)
            UnityEngine.Object.Destroy(coming.Lasting.transform.Find("Fin").GetComponent<MeshRenderer>().material);
          UnityEngine.Object.Destroy(coming.Lasting);
        }
      Floats.Clear();
      foreach (Piece piece in Pieces)
        if (piece.Go != null) UnityEngine.Object.Destroy(piece.Go);
      Pieces.Clear();
    }

    // With light on, a colour is tinted blue and dimmed as it gets dark.
    private static Color Tint(Color colour, float alpha, bool light = true) {
      // When light is false the colour keeps its RGB and takes only the given alpha, with no night
      // tint or dimming.
      if (!light) return new Color(colour.r, colour.g, colour.b, alpha);
      Color dark = new Color(0.67f, 0.82f, 0.94f);
      // At full darkness the colour is multiplied by a pale blue, and alpha drops to 65%. For
      // example, alpha 0.6 at darkness 1 becomes 0.39.
      Color c = Color.Lerp(colour, dark * colour, _darkness);
      return new Color(c.r, c.g, c.b, alpha * (1f - 0.35f * _darkness));
    }

    // The water level at a point, or the world's sea level.
    private static float Surface(Vector3 at) {
      float level = Floating.GetLiquidLevel(at, 1f, LiquidType.Water);
      // GetLiquidLevel is treated as having no water when it returns -1000 or lower. Then the
      // zone's water level is used, and if there is no zone system, the point's own height.
      if (level > -1000f) return level;
      return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : at.y;
    }

    // A random point on the water around a spot.
    private static Vector3 Jitter(Vector3 at, float spread) =>
        at + new Vector3(
            UnityEngine.Random.Range(-spread, spread), 0f,
            UnityEngine.Random.Range(-spread, spread) * 0.6f);

    // A flat sprite, turned to the camera when it is a dot; the rings stay in
    // the water.
    private static void Face(Transform t) {
      Camera cam = Utils.GetMainCamera();
      if (cam != null) t.rotation = cam.transform.rotation;
    }

    private static float Across(Vector3 a, Vector3 b) =>
        new Vector2(a.x - b.x, a.z - b.z).magnitude;

    private static Vector3 Flat(Vector3 v) {
      v.y = 0f;
      // Vectors shorter than 0.01 in length fall back to forward instead of normalising to NaN.
      return v.sqrMagnitude < 1e-4f ? Vector3.forward : v.normalized;
    }

    private static Material SignMaterial() {
      if (_material == null) {
        _material = new Material(Shader.Find("Sprites/Default")) { name = "RodnarokSign" };
      }
      return _material;
    }

    private static Sprite DotSprite() {
      if (_dot != null) return _dot;
      Texture2D texture = new Texture2D(SpritePixels, SpritePixels, TextureFormat.RGBA32,
                                        mipChain: false) { name = "RodnarokSignDot" };
      texture.wrapMode = TextureWrapMode.Clamp;
      // The centre is 15.5 for 32 pixels, halfway between the middle two pixels. Alpha falls off
      // as the square of 1 - distance, which gives a soft edge that is fully clear at the rim.
      float center = SpritePixels / 2f - 0.5f;
      for (int y = 0; y < SpritePixels; y++) {
        for (int x = 0; x < SpritePixels; x++) {
          float dx = x - center, dy = y - center;
          float d = Mathf.Sqrt(dx * dx + dy * dy) / center;
          float a = Mathf.Clamp01(1f - d);
          texture.SetPixel(x, y, new Color(1f, 1f, 1f, a * a));
        }
      }
      texture.Apply();
      // Pixels-per-unit equals the texture size, so the dot is one world unit across at scale 1.
      _dot = Sprite.Create(texture, new Rect(0, 0, SpritePixels, SpritePixels),
                           new Vector2(0.5f, 0.5f), SpritePixels);
      return _dot;
    }

    // A single triangle, seen from both sides, for the fin.
    private static Mesh FinMesh() {
      if (_fin != null) return _fin;
      _fin = new Mesh { name = "RodnarokFin" };
      _fin.vertices = new[] {
        new Vector3(0f, 0f, -0.18f),
        new Vector3(0f, 0.26f, -0.05f),
        new Vector3(0f, 0f, 0.14f),
      };
      // Each triangle is listed in both windings so the fin is drawn from either side despite
      // back-face culling.
      _fin.triangles = new[] { 0, 1, 2, 2, 1, 0 };
      _fin.colors = new[] { Color.white, Color.white, Color.white };
      _fin.RecalculateNormals();
      return _fin;
    }
  }
}
