using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Rodnarok
{
    /// <summary>
    /// What the game actually made of this prefab list — read off `ZNetScene.instance` and
    /// `ZoneSystem.instance.m_zoneCtrlPrefab`, never the game's assets.
    /// </summary>
    internal sealed class FishBook
    {
        private FishBook()
        {
            // Only prefabs that carry a Fish component are indexed.
            var donors = ZNetScene.instance.m_prefabs.Where(p => p != null && p.GetComponent<Fish>() != null).ToList();
            foreach (GameObject p in donors)
            {
                _prefabs[p.name] = p;
            }

            // Which biomes each kind's spawn data put it in, across every zone entry that has one.
            Dictionary<string, int> biomes = new Dictionary<string, int>(StringComparer.Ordinal);
            // With no zone control prefab or spawn system, there is no spawn data and every kind
            // gets biome mask 0.
            SpawnSystem zones = ZoneSystem.instance?.m_zoneCtrlPrefab?.GetComponent<SpawnSystem>();
            if (zones != null)
            {
                foreach (SpawnSystem.SpawnData spawn in zones.m_spawnLists
                    .Where(l => l != null).SelectMany(l => l.m_spawners))
                {
                    // Disabled entries and entries for prefabs that are not fish are skipped.
                    if (spawn?.m_prefab == null || !spawn.m_enabled || spawn.m_prefab.GetComponent<Fish>() == null)
                    {
                        continue;
                    }

                    if (!_spawns.ContainsKey(spawn.m_prefab.name))
                    {
                        _spawns[spawn.m_prefab.name] = spawn;
                    }

                    biomes.TryGetValue(spawn.m_prefab.name, out int seen);
                    // Biome flags are OR-ed across entries; entries with flags 2 and 8 give 10.
                    biomes[spawn.m_prefab.name] = seen | (int)spawn.m_biome;
                }
            }

            // A kind with no spawn entry gets mask 0.
            Baits = new BaitTable(donors.Select(p => new FishKind(
                p.name,
                p.GetComponent<Fish>().m_baits.Where(b => b?.m_bait != null).Select(b => b.m_bait.name).ToList(),
                biomes.TryGetValue(p.name, out int mask) ? mask : 0)));
        }

        /// <summary>
        /// The book for the current scene, read once per scene; `null` while there is no scene or
        /// zone system.
        /// </summary>
        public static FishBook Current
        {
            get
            {
                if (ZNetScene.instance == null || ZoneSystem.instance == null)
                {
                    return null;
                }

                // The book is rebuilt whenever a different ZNetScene instance appears, so a new
                // scene never reads the last scene's prefabs.
                if (_readFor != ZNetScene.instance)
                {
                    _current = new FishBook();
                    _readFor = ZNetScene.instance;
                }

                return _current;
            }
        }

        private static FishBook _current;
        private static ZNetScene _readFor;

        public BaitTable Baits { get; }

        public GameObject Prefab(string name) =>
            name != null && _prefabs.TryGetValue(name, out GameObject p) ? p : null;

        /// <summary>The kind's swim speed; 0 for a kind not in the book.</summary>
        public float Speed(string name)
        {
            Fish fish = Prefab(name)?.GetComponent<Fish>();
            return fish != null ? fish.m_speed : 0f;
        }

        /// <summary>
        /// The fish's spawn data's group range; <see cref="GroupSize.Unknown"/> where the kind has no
        /// spawn data.
        /// </summary>
        public GroupSize Group(string name) =>
            name == null || !_spawns.TryGetValue(name, out SpawnSystem.SpawnData spawn)
                ? GroupSize.Unknown
                : new GroupSize(spawn.m_groupSizeMin, spawn.m_groupSizeMax);

        /// <summary>
        /// How a caught fish's level comes out: its spawn data's range and the level-up chance at the
        /// place it is hooked; 1 to 5 where the kind has no spawn data.
        /// </summary>
        public int RollQuality(string name, Vector3 place)
        {
            if (name != null && _spawns.TryGetValue(name, out SpawnSystem.SpawnData spawn))
            {
                return Stars.Roll(
                    spawn.m_minLevel, spawn.m_maxLevel, SpawnSystem.GetLevelUpChance(place, spawn),
                    () => UnityEngine.Random.Range(0f, 100f));
            }

            // A kind with no spawn data rolls from 1 to 5, with a base level-up chance of 0 at the
            // place.
            return Stars.Roll(1, 5, SpawnSystem.GetLevelUpChance(place, 0f), () => UnityEngine.Random.Range(0f, 100f));
        }

        /// <summary>Fish prefabs by name.</summary>
        private readonly Dictionary<string, GameObject> _prefabs
            = new Dictionary<string, GameObject>(StringComparer.Ordinal);

        /// <summary>
        /// Spawn data by kind name. A kind spawning in several biome lists keeps the first.
        /// </summary>
        private readonly Dictionary<string, SpawnSystem.SpawnData> _spawns =
            new Dictionary<string, SpawnSystem.SpawnData>(StringComparer.Ordinal);

        /// <summary>
        /// <c>null</c> runs the real biome read; the tests pin it.
        /// </summary>
        [ForTest] public static int? BiomeForTest { get; set; }

        public static int BiomeAt(Vector3 place)
        {
            // A pinned value skips the world read entirely.
            if (BiomeForTest is int pinned)
            {
                return pinned;
            }

            if (ZoneSystem.instance == null)
            {
                return 0;
            }

            // The position is copied first because the game's call takes it by ref.
            var probe = place;
            ZoneSystem.instance.GetGroundData(ref probe, out Vector3 _, out Heightmap.Biome biome, out Heightmap.BiomeArea _, out Heightmap _);
            return (int)biome;
        }
    }
}
