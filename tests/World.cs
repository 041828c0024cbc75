using System;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Rodnarok.Tests;

/// <summary>
/// The host's part for a test: a lake world (sea level 30, ten metres deep within 150 m of the
/// middle), the plugin loaded as BepInEx loads it, a local player on a pier at the middle, and
/// frames played. Disposing unloads the plugin and the world.
/// </summary>
internal sealed class World : IDisposable
{
    public const float Sea = 30f;

    private readonly string _root = Path.Combine(Path.GetTempPath(), "rodnarok-" + Guid.NewGuid().ToString("N"));
    private readonly GameObject _world;
    private readonly GameObject _prefabs;
    private readonly GameObject _loader;

    public World(bool graphics = true, string config = null, bool player = true, System.Action<GameObject> dress = null)
    {
        PlayRules.ForTest = null;
        UnityEngine.Random.InitState(7);
        Paths.GameRootPath = _root;
        if (config != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, config);
        }

        SystemInfo.graphicsDeviceType = graphics ? GraphicsDeviceType.Vulkan : GraphicsDeviceType.Null;
        _world = new GameObject("World");
        _world.AddComponent<ZNet>();
        Scene = _world.AddComponent<ZNetScene>();
        Zones = _world.AddComponent<ZoneSystem>();
        Zones.GroundHeight = p => new Vector2(p.x, p.z).magnitude < 150f ? Sea - 10f : Sea + 1f;
        Env = _world.AddComponent<EnvMan>();
        _prefabs = new GameObject("Prefabs");
        _prefabs.SetActive(false);
        var spawns = Prefab("ZoneCtrl");
        spawns.AddComponent<SpawnSystem>().m_spawnLists.Add(new SpawnSystemList());
        Zones.m_zoneCtrlPrefab = spawns;
        Water = new GameObject("WaterVolume") { layer = LayerMask.NameToLayer("WaterVolume") };
        Water.AddComponent<Collider>().size = new Vector3(64f, 100f, 64f);
        Water.transform.position = new Vector3(0f, Sea, 0f);
        Tile = Water.AddComponent<WaterVolume>();
        Tile.m_heightmap = _world.AddComponent<Heightmap>();
        FloatPrefab = MakeFloat();

        _loader = new GameObject("BepInEx_Manager");
        Plugin = _loader.AddComponent<Plugin>();
        if (player)
        {
            Player = AddPlayer(new Vector3(0f, Sea + 1f, 0f), dress);
            Player.m_localPlayer = Player;
        }
    }

    public string ConfigPath => Path.Combine(_root, "BepInEx", "config", "fennovex.Rodnarok.cfg");
    public ZNetScene Scene { get; }
    public ZoneSystem Zones { get; }
    public EnvMan Env { get; }
    public GameObject Water { get; }
    public WaterVolume Tile { get; }
    public GameObject FloatPrefab { get; }
    public Plugin Plugin { get; }
    public Player Player { get; }

    /// <summary>A prefab: kept under an inactive holder, so it never wakes until copied.</summary>
    public GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(_prefabs.transform);
        return go;
    }

    private GameObject MakeFloat()
    {
        var ff = Prefab("FishingRodFloat");
        ff.AddComponent<ZNetView>();
        ff.AddComponent<Rigidbody>();
        ff.AddComponent<FishingFloat>();
        var line = new GameObject("Line");
        line.transform.SetParent(ff.transform, false);
        line.AddComponent<LineRenderer>();
        line.AddComponent<LineConnect>();
        Scene.m_prefabs.Add(ff);
        return ff;
    }

    /// <summary>A player with a rod; dress gives the body its parts (a rig) before it wakes.</summary>
    public Player AddPlayer(Vector3 at, System.Action<GameObject> dress = null)
    {
        var go = new GameObject("Player");
        go.transform.position = at;
        dress?.Invoke(go);
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>().isKinematic = true;
        go.AddComponent<ZSyncAnimation>();
        var tip = new GameObject("_RodTop");
        tip.transform.SetParent(go.transform, false);
        tip.transform.localPosition = new Vector3(0f, 2f, 1f);
        var player = go.AddComponent<Player>();
        player.m_rightItem = Rod();
        return player;
    }

    public ItemDrop.ItemData Rod()
    {
        var rod = new ItemDrop.ItemData();
        rod.m_shared.m_ammoType = "$item_fishingbait";
        rod.m_shared.m_attack.m_attackProjectile = FloatPrefab;
        rod.m_shared.m_secondaryAttack.m_attackStamina = 20f;
        return rod;
    }

    /// <summary>A kind of fish taking the given bait, spawning in groups in the biome.</summary>
    public GameObject FishKind(string name, string bait = "FishingBait", float speed = 3f, int groupMin = 3, int groupMax = 5,
        Heightmap.Biome biome = Heightmap.Biome.Meadows, int maxLevel = 1)
    {
        var fish = Prefab(name);
        fish.AddComponent<ZNetView>();
        fish.AddComponent<Rigidbody>();
        fish.AddComponent<ItemDrop>();
        var kind = fish.AddComponent<Fish>();
        kind.m_name = name;
        kind.m_speed = speed;
        if (bait != null)
        {
            var item = Prefab(bait).AddComponent<ItemDrop>();
            kind.m_baits.Add(new Fish.BaitSetting { m_bait = item, m_chance = 1f });
        }
        Scene.m_prefabs.Add(fish);
        Zones.m_zoneCtrlPrefab.GetComponent<SpawnSystem>().m_spawnLists[0].m_spawners.Add(new SpawnSystem.SpawnData
        {
            m_prefab = fish, m_biome = biome, m_groupSizeMin = groupMin, m_groupSizeMax = groupMax, m_maxLevel = maxLevel
        });
        return fish;
    }

    /// <summary>A float of the local player's, landed in the water at the place.</summary>
    public FishingFloat Cast(Vector3 at, string bait = "FishingBait")
    {
        var ff = UnityEngine.Object.Instantiate(FloatPrefab, new Vector3(at.x, Sea + 0.5f, at.z), Quaternion.identity).GetComponent<FishingFloat>();
        ff.Setup(Player, Vector3.zero, Player.GetCurrentWeapon());
        ff.SetBait(bait);
        Until(ff.IsInWater, 2f);
        return ff;
    }

    /// <summary>Plays frames for the given seconds.</summary>
    public void Play(float seconds) => Host.Play(seconds);

    /// <summary>Plays frames until the condition holds, at most for the given seconds; true if it held.</summary>
    public bool Until(Func<bool> done, float seconds)
    {
        for (var t = 0f; t < seconds; t += 0.02f)
        {
            if (done()) return true;
            Host.PlayFrame();
        }
        return done();
    }

    /// <summary>Holds the block button (reeling) for this frame's controls, or lets go.</summary>
    public void Hold(bool on, Player player = null) =>
        (player ?? Player).SetControls(Vector3.zero, false, false, false, false, false, on, false, false, false, false);

    public void Dispose()
    {
        UnityEngine.Object.Destroy(_world);
        UnityEngine.Object.Destroy(_prefabs);
        UnityEngine.Object.Destroy(Water);
        foreach (var ff in FishingFloat.GetAllInstances().ToArray()) UnityEngine.Object.Destroy(ff.gameObject);
        foreach (var p in Player.GetAllPlayers().ToArray()) UnityEngine.Object.Destroy(p.gameObject);
        foreach (var fish in Fish.Instances.ToArray()) UnityEngine.Object.Destroy(((Fish)fish).gameObject);
        foreach (var root in UnityEngine.Object.FindObjectsByType<Transform>().Where(t => t.parent == null && t.gameObject != _loader))
        {
            UnityEngine.Object.Destroy(root.gameObject);
        }
        Host.PlayFrame();
        // A frame with no world loaded, so the plugin forgets what it tracked.
        Host.PlayFrame();
        UnityEngine.Object.Destroy(_loader);
        Host.PlayFrame();
        Player.m_localPlayer = null;
        PlayRules.ForTest = null;
        SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan;
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }
}
