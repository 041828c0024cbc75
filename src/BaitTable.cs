using System;
using System.Collections.Generic;
using System.Linq;

namespace Rodnarok
{
    /// <summary>What each bait catches: some fish come for a named bait, and plain
    /// bait with BiomeFishOnBait on catches by biome.</summary>
    internal sealed class BaitTable
    {
        /// <summary>
        /// The one bait that, with BiomeFishOnBait on, also calls the fish of the biome and not
        /// only those naming it.
        /// </summary>
        public const string PlainBait = "FishingBait";

        /// <summary>
        /// Shared empty answer for unknown baits, so callers never get null.
        /// </summary>
        private static readonly IReadOnlyList<string> NoFish = Array.Empty<string>();

        private readonly Dictionary<string, List<string>> _fish =
            new Dictionary<string, List<string>>(StringComparer.Ordinal);

        // The full catalogue, for the biome half of the catch.
        private readonly List<FishKind> _kinds = new List<FishKind>();

        public BaitTable(IEnumerable<FishKind> fish)
        {
            // A null catalogue gives an empty table rather than throwing.
            foreach (var kind in fish ?? Enumerable.Empty<FishKind>())
            {
                _kinds.Add(kind);
                // Blank bait names are skipped, and a fish naming the same bait twice is listed
                // once under it.
                foreach (var bait in kind.Baits.Where(b => !string.IsNullOrEmpty(b)).Distinct(StringComparer.Ordinal))
                {
                    // Fish are kept in catalogue order under each bait, which is the order Pick
                    // indexes into.
                    if (!_fish.TryGetValue(bait, out var list)) _fish[bait] = list = new List<string>();
                    list.Add(kind.Prefab);
                }
            }
            // A snapshot of the baits at construction, in dictionary key order.
            Baits = _fish.Keys.ToList();
        }

        public IReadOnlyList<string> Baits { get; }

        /// <summary>The fish a bait can call. Unknown baits have none.</summary>
        public IReadOnlyList<string> FishFor(string bait)
            => bait != null && _fish.TryGetValue(bait, out var list) ? list : NoFish;

        /// <summary>
        /// The fish a bait can call where the angler is; for plain bait with
        /// BiomeFishOnBait on, the biome counts too. A biome of none means wherever fish live.
        /// </summary>
        public IReadOnlyList<string> FishFor(string bait, int biome, bool biomeFishOnBait)
        {
            // With BiomeFishOnBait off, with any other bait, or with no biome, only fish naming the
            // bait come.
            if (!biomeFishOnBait || bait != PlainBait || biome == 0) return FishFor(bait);
            // Plain bait here gathers fish that name it or live in any bit of the biome mask; a
            // prefab listed twice in the catalogue appears once.
            return _kinds.Where(k => Takes(k, bait, biome, true))
                         .Select(k => k.Prefab).Distinct(StringComparer.Ordinal).ToList();
        }

        /// <summary>Whether one fish of the catalogue bites one bait — by name, or by
        /// biome for plain bait. Unknown fish bite nothing.</summary>
        public bool Takes(string prefab, string bait, int biome, bool biomeFishOnBait)
        {
            // The first catalogue entry with this prefab decides; later duplicates are never
            // consulted.
            var kind = _kinds.FirstOrDefault(k => k.Prefab == prefab);
            return kind != null && Takes(kind, bait, biome, biomeFishOnBait);
        }

        /// <summary>
        /// Biomes are bit flags, so one shared bit is enough for plain bait to call the fish.
        /// </summary>
        private static bool Takes(FishKind kind, string bait, int biome, bool biomeFishOnBait)
            => kind.Baits.Contains(bait, StringComparer.Ordinal)
               || (biomeFishOnBait && bait == PlainBait && (kind.Biomes & biome) != 0);

        /// <summary>Chooses a fish for a bait, optionally only one the spot in hand
        /// can hold. <paramref name="roll"/> is in [0..1].</summary>
        public string Choose(string bait, double roll, Func<string, bool> fits,
            int biome, bool biomeFishOnBait)
            => Pick(FishFor(bait, biome, biomeFishOnBait), roll, fits);

        /// <summary>The same choice with no check on where the fish fits.</summary>
        public string Choose(string bait, double roll)
            => Choose(bait, roll, null);

        /// <summary>
        /// Ignores biome and BiomeFishOnBait, so only fish naming the bait are candidates.
        /// </summary>
        public string Choose(string bait, double roll, Func<string, bool> fits)
            => Pick(FishFor(bait), roll, fits);

        private static string Pick(IReadOnlyList<string> all, double roll, Func<string, bool> fits)
        {
            // Returns null when no candidate passes the filter or the bait calls nothing.
            var candidates = fits == null ? all : all.Where(fits).ToList();
            if (candidates.Count == 0) return null;
            // Negative rolls count as zero; e.g. roll 0.5 of 4 candidates gives index 2.
            var index = (int)Math.Floor(Math.Max(0, roll) * candidates.Count);
            // A roll of 1 or more would index past the end, so it takes the last candidate.
            return candidates[Math.Min(index, candidates.Count - 1)];
        }
    }
}
