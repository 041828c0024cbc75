using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Rodnarok
{
    // What the loaded scene says about each fish: its prefab, its spawner and its baits.
    internal sealed class FishBook
    {
        private static FishBook _current;
        private static ZNetScene _readFor;

        /// <summary>
        /// Names are compared ordinally, so lookups are exact and case-sensitive.
        /// </summary>
        private readonly Dictionary<string, GameObject> _prefabs =
            new Dictionary<string, GameObject>(System.StringComparer.Ordinal);

        // The first enabled spawner met for each fish, by prefab name.
        private readonly Dictionary<string, SpawnSystem.SpawnData> _spawns =
            new Dictionary<string, SpawnSystem.SpawnData>(System.StringComparer.Ordinal);

        private FishBook()
        {
            // Only prefabs carrying a Fish component are kept.
            List<GameObject> fish = ZNetScene.instance.m_prefabs
                .Where(p => p != null && p.GetComponent<Fish>() != null)
                .ToList();
            foreach (GameObject prefab in fish)
            {
                _prefabs[prefab.name] = prefab;
            }

            // The biomes each fish spawns in, read off the zone's spawn lists.
            Dictionary<string, int> biomes = new Dictionary<string, int>(System.StringComparer.Ordinal);
            // Without a zone controller there are no spawners, so every fish gets no spawn data
            // and biome zero.
            SpawnSystem ctrl = ZoneSystem.instance?.m_zoneCtrlPrefab?.GetComponent<SpawnSystem>();
            if (ctrl != null)
            {
                foreach (SpawnSystem.SpawnData spawn in ctrl.m_spawnLists
                             .Where(l => l != null)
                             .SelectMany(l => l.m_spawners))
                {
                    if (spawn?.m_prefab == null || !spawn.m_enabled
                        || spawn.m_prefab.GetComponent<Fish>() == null)
                    {
                        continue;
                    }
                    // The first enabled spawner wins; later ones only add to the fish's biomes.
                    if (!_spawns.ContainsKey(spawn.m_prefab.name))
                    {
                        _spawns[spawn.m_prefab.name] = spawn;
                    }
                    // Several entries can spawn one fish in different biomes: its biomes
                    // are all of them.
                    biomes.TryGetValue(spawn.m_prefab.name, out int bits);
                    // The biomes are combined bit by bit: spawners for biomes 1 and 8 give 9.
                    biomes[spawn.m_prefab.name] = bits | (int)spawn.m_biome;
                }
            }

            // Empty bait entries are dropped, and a fish with no spawner gets biome zero.
            Baits = new BaitTable(fish.Select(p => new FishKind(
                p.name,
                p.GetComponent<Fish>().m_baits.Where(b => b?.m_bait != null)
                    .Select(b => b.m_bait.name).ToList(),
                biomes.TryGetValue(p.name, out int biome) ? biome : 0)));
        }

        // The biome at a place, as the game's ground data reads it.
        [ForTest]
        public static int? BiomeForTest { get; set; }

        public static int BiomeAt(Vector3 place)
        {
            // A test value, when set, replaces the ground lookup.
            if (BiomeForTest != null)
            {
                return BiomeForTest.Value;
            }
            if (ZoneSystem.instance == null)
            {
                // Without a zone system the biome reads as zero.
                return 0;
            }
            // By value: the game writes through the references it is given, and `place`
            // here is a caller's own vector.
            Vector3 spot = place;
            ZoneSystem.instance.GetGroundData(
                ref spot, out Vector3 _, out Heightmap.Biome biome, out Heightmap.BiomeArea _, out Heightmap _);
            return (int)biome;
        }

        // Read again whenever the scene changes.
        public static FishBook Current
        {
            get
            {
                if (ZNetScene.instance == null || ZoneSystem.instance == null)
                {
                    return null;
                }
                // The book is rebuilt once for each new scene instance; the check compares
                // references.
                if (_readFor != ZNetScene.instance)
                {
                    _current = new FishBook();
                    _readFor = ZNetScene.instance;
                }
                return _current;
            }
        }

        public BaitTable Baits { get; }

        // The fish prefab of that name, or null.
        public GameObject Prefab(string name)
        {
            return name != null && _prefabs.TryGetValue(name, out GameObject prefab) ? prefab : null;
        }

        // A fish's move speed, zero where the name is not in the read scene.
        public float Speed(string name)
        {
            Fish fish = Prefab(name)?.GetComponent<Fish>();
            return fish != null ? fish.m_speed : 0f;
        }

        // How many of a fish the game makes in one place: its spawner's group. Unknown
        // for a name this book did not meet.
        public GroupSize Group(string name)
        {
            // The group sizes come from the first enabled spawner found for that fish.
            return name != null && _spawns.TryGetValue(name, out SpawnSystem.SpawnData s)
                ? new GroupSize(s.m_groupSizeMin, s.m_groupSizeMax)
                : GroupSize.Unknown;
        }

        // The level the game would roll for this fish at this place: the spawner's minimum
        // and maximum and its chance of levelling up there. One to five for a fish this book
        // has no spawner for.
        public int RollQuality(string name, Vector3 place)
        {
            if (name != null && _spawns.TryGetValue(name, out SpawnSystem.SpawnData spawn))
            {
                return Stars.Roll(
                    spawn.m_minLevel,
                    spawn.m_maxLevel,
                    SpawnSystem.GetLevelUpChance(place, spawn),
                    () => Random.Range(0f, 100f));
            }

            // The roll draws a percentage from zero to one hundred each time it is asked.
            return Stars.Roll(1, 5, SpawnSystem.GetLevelUpChance(place, 0f), () => Random.Range(0f, 100f));
        }
    }
}
