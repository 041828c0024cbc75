namespace Rodnarok;

using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

/// <summary>The water about the switched-on stands is calmed: each started tile near one gets calmed
/// corner depths, worked out from the game's own depths, which are kept and written back once no
/// stand lies near the tile any more.</summary>
internal static class CalmWaters
{
    /// <summary>How far a tile's middle is from a corner.</summary>
    private static readonly float TileReach = 32f * Mathf.Sqrt(2f);

    private static readonly AccessTools.FieldRef<WaterVolume, float[]> Corners =
        AccessTools.FieldRefAccess<WaterVolume, float[]>("m_normalizedDepth");

    private static readonly AccessTools.FieldRef<WaterVolume, float> OneDepth =
        AccessTools.FieldRefAccess<WaterVolume, float>("m_oneDepth");

    private static readonly MethodInfo SetupMaterial =
        AccessTools.Method(typeof(WaterVolume), "SetupMaterial");

    /// <summary>Where the switched-on stands are now.</summary>
    private static List<Vector3> _calming = [];

    /// <summary>The tiles that have started.</summary>
    private static readonly HashSet<WaterVolume> Started = new();

    /// <summary>The game's own depths of each calmed tile, with its one depth.</summary>
    private static readonly Dictionary<WaterVolume, (float[] Corners, float One)> Own = new();

    /// <summary>
    /// -1 means no rules have been seen yet, so the first Tick records them and applies.
    /// </summary>
    private static float _reach = -1, _keep = -1;

    private const float Moved = 0.5f;

    private static bool _changed;

    /// <summary>The places being calmed now - for the tests.</summary>
    [ForTest]
    public static IEnumerable<Vector3> CalmingForTest => _calming;

    /// <summary>The places of the calming stands now: nothing changes when each lies where the last
    /// look had one.</summary>
    public static void CalmAround(List<Vector3> places)
    {
        // A look counts as unchanged when the count is equal and each new place lies within Moved
        // (0.5) of some old one, so small shifts rework no tiles. The matching is not one to one.
        if (places.Count == _calming.Count
            && places.All(p => _calming.Any(c => Vector3.Distance(c, p) < Moved)))
        {
            return;
        }

        // The list is held as given; CalmStands builds a new one on each look.
        _calming = places;
        _changed = true;
    }

    /// <summary>A tile has started: it is kept and the water is worked out again.</summary>
    public static void TileStarted(WaterVolume tile)
    {
        Started.Add(tile);
        _changed = true;
    }

    /// <summary>Every look: when the reach or the keep of the rules or the places have changed, the
    /// tiles are calmed anew.</summary>
    public static void Tick()
    {
        var rules = PlayRules.Now;
        if (!Mathf.Approximately(rules.CalmReach, _reach)
            || !Mathf.Approximately(rules.CalmKeep, _keep))
        {
            _reach = rules.CalmReach;
            _keep = rules.CalmKeep;
            _changed = true;
        }

        if (!_changed)
        {
            return;
        }

        _changed = false;
        Apply(rules);
    }

    private static void Apply(FishingRules rules)
    {
        Started.RemoveWhere(t => t == null);
        // Destroyed tiles are dropped from the kept depths; ToList comes first because the
        // dictionary cannot change while it is enumerated.
        foreach (var tile in Own.Keys.Where(t => t == null).ToList()) { Own.Remove(tile); }

        var places = _calming.Select(p => new Spot(p.x, p.y, p.z)).ToList();
        foreach (var tile in Started)
        {
            if (tile.m_heightmap == null)
            {
                continue;
            }

            Vector3 at = tile.transform.position;
            var centre = new Spot(at.x, at.y, at.z);
            // The reach is widened by the half diagonal (about 45.25), so a stand that reaches
            // only a tile's corner still counts.
            var near = places.Where(p => p.Across(centre) <= rules.CalmReach + TileReach).ToList();
            if (near.Count == 0)
            {
                if (Own.TryGetValue(tile, out var kept))
                {
                    Write(tile, kept.Corners, kept.One);
                    Own.Remove(tile);
                }
            }
            else
            {
                // The game's depths are copied only the first time, so later calming starts from
                // them and never from calmed values.
                if (!Own.TryGetValue(tile, out var game))
                {
                    game = ((float[])Corners(tile).Clone(), OneDepth(tile));
                    Own[tile] = game;
                }

                var calmed = CalmWater.Calmed(game.Corners, centre, near, rules.CalmReach, rules.CalmKeep);
                // A single depth is passed only when every corner is alike; otherwise it is -1.
                Write(tile, calmed, calmed.All(v => Mathf.Approximately(v, calmed[0])) ? calmed[0] : -1);
            }
        }
    }

    private static void Write(WaterVolume tile, float[] corners, float one)
    {
        var depths = Corners(tile);
        // Values are copied into the tile's own array, up to the shorter length.
        for (var i = 0; i < depths.Length && i < corners.Length; i++)
        {
            depths[i] = corners[i];
        }

        OneDepth(tile) = one;
        // The material is set up again so the new depths show. This is skipped when the method was
        // not found.
        SetupMaterial?.Invoke(tile, null);
    }

    /// <summary>The run ended: the calming places, the tiles and their kept depths are forgotten.</summary>
    public static void Forget()
    {
        _calming = [];
        Started.Clear();
        Own.Clear();
    }
}
