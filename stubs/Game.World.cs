// Stand-in for the game's world (global namespace): the zone system's sea level and ground,
// water tiles with their corner wave depths and waves, the environment's light, day and wind,
// and the small helpers the game offers (Utils, Localization, the console, message types).
// The ground, the biome and the weather are set by the host that builds the world.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16,
        AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512
    }

    [Flags]
    public enum BiomeArea { Edge = 1, Median = 2 }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance { get; private set; }

    public float m_waterLevel = 30f;
    public GameObject m_zoneCtrlPrefab;

    /// <summary>The ground's height at a point, and the biome there, as the host's world has them.</summary>
    public Func<Vector3, float> GroundHeight = _ => 0f;
    public Func<Vector3, Heightmap.Biome> BiomeAt = _ => Heightmap.Biome.Meadows;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        height = GroundHeight(p);
        return !float.IsNaN(height);
    }

    public void GetGroundData(ref Vector3 p, out Vector3 normal, out Heightmap.Biome biome, out Heightmap.BiomeArea biomeArea, out Heightmap hmap)
    {
        p.y = GroundHeight(p);
        normal = Vector3.up;
        biome = BiomeAt(p);
        biomeArea = Heightmap.BiomeArea.Median;
        hmap = null;
    }
}

public enum LiquidType { Water, Tar, All = 10 }

/// <summary>A 64 m tile of water whose waves are as high as its corners' depths say.</summary>
public class WaterVolume : MonoBehaviour
{
    public const float WaveHeight = 0.5f;

    public Heightmap m_heightmap;
    private float[] m_normalizedDepth = { 1f, 1f, 1f, 1f };
    private float m_oneDepth = 1f;

    private void Start() => SetupMaterial();

    private void SetupMaterial()
    {
    }

    public LiquidType GetLiquidType() => LiquidType.Water;

    /// <summary>The corners' depths blended across the tile, in the corner order (-X,+Z), (+X,+Z), (+X,-Z), (-X,-Z).</summary>
    public float Depth(Vector3 point)
    {
        var local = point - transform.position;
        var u = Mathf.Clamp01(local.x / 64f + 0.5f);
        var v = Mathf.Clamp01(local.z / 64f + 0.5f);
        var far = Mathf.Lerp(m_normalizedDepth[0], m_normalizedDepth[1], u);
        var near = Mathf.Lerp(m_normalizedDepth[3], m_normalizedDepth[2], u);
        return Mathf.Lerp(near, far, v);
    }

    /// <summary>The sea level with the waves at this point, which the wind and the depth raise.</summary>
    public float GetWaterSurface(Vector3 point, float waveFactor = 1f)
    {
        var wind = EnvMan.instance != null ? EnvMan.instance.GetWindIntensity() : 0f;
        var level = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
        return level + WaveHeight * waveFactor * wind * Depth(point) * Mathf.Sin(Time.time * 1.3f + point.x * 0.35f + point.z * 0.2f);
    }
}

public static class Floating
{
    /// <summary>The liquid's surface at a point, or -10000 where no water volume holds it.</summary>
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.Water)
    {
        var hits = new Collider[4];
        var count = Physics.OverlapSphereNonAlloc(p, 0f, hits, LayerMask.GetMask("WaterVolume"));
        for (var i = 0; i < count; i++)
        {
            var water = hits[i].GetComponent<WaterVolume>();
            if (water != null && (type == LiquidType.All || water.GetLiquidType() == type)) return water.GetWaterSurface(p, waveFactor);
        }
        return -10000f;
    }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance { get; private set; }

    public Light m_dirLight;

    /// <summary>The time of day and the wind, as the host's weather has them.</summary>
    public float DayFraction = 0.5f;
    public float WindIntensity;
    public Vector3 WindDir = Vector3.forward;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public float GetDayFraction() => DayFraction;
    public float GetWindIntensity() => WindIntensity;
    public Vector3 GetWindDir() => WindDir;
}

public static class Utils
{
    public enum IterativeSearchType { DepthFirst, BreadthFirst }

    public static string GetPrefabName(GameObject go)
    {
        var name = go.name;
        var clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }

    public static Transform FindChild(Transform parent, string name, IterativeSearchType searchType = IterativeSearchType.BreadthFirst)
    {
        var open = new List<Transform> { parent };
        while (open.Count > 0)
        {
            var at = searchType == IterativeSearchType.DepthFirst ? open.Count - 1 : 0;
            var t = open[at];
            open.RemoveAt(at);
            if (t != parent && t.name == name) return t;
            var children = Enumerable.Range(0, t.childCount).Select(t.GetChild);
            open.AddRange(searchType == IterativeSearchType.DepthFirst ? children.Reverse() : children);
        }
        return null;
    }

    public static Camera GetMainCamera() => Camera.main;
}

public class Localization
{
    public static Localization instance { get; } = new Localization();

    /// <summary>The stand-in has no translations, so text comes back as given.</summary>
    public string Localize(string text) => text;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public static class ZInput
{
    public static bool IsGamepadActive() => false;
}

public class PrivateArea : MonoBehaviour
{
    /// <summary>No ward stands in the stand-in world, so every place is open.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) => true;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; private set; }

    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() => instance = this;

    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(i => i != null && i.name.GetStableHashCode() == hash);
}

/// <summary>The game's console: commands by name, run from a typed line, answers kept as lines.</summary>
public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);

    public readonly List<string> m_chatBuffer = new List<string>();

    public void AddString(string text) => m_chatBuffer.Add(text);

    public void TryRunCommand(string text)
    {
        var words = text.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length > 0 && commands.TryGetValue(words[0], out var command)) command.RunAction(new ConsoleEventArgs(text, this));
    }

    public class ConsoleEventArgs
    {
        public ConsoleEventArgs(string line, Terminal context)
        {
            Args = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var space = line.Trim().IndexOf(' ');
            ArgsAll = space < 0 ? "" : line.Trim().Substring(space + 1);
            Context = context;
        }

        public string[] Args { get; }
        public string ArgsAll { get; }
        public Terminal Context { get; }
        public int Length => Args.Length;
    }

    public class ConsoleCommand
    {
        private readonly ConsoleEvent _action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command;
            Description = description;
            _action = action;
            commands[command] = this;
        }

        public string Command { get; }
        public string Description { get; }
        public void RunAction(ConsoleEventArgs args) => _action(args);
    }
}
