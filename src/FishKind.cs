using System.Collections.Generic;

namespace Rodnarok
{
    // A species the game itself can have on a hook, and the bait each one takes when it does.
    internal sealed class FishKind
    {
        public FishKind(string prefab, IReadOnlyList<string> baits, int biomes = 0)
        {
            Prefab = prefab;
            // A null bait list becomes empty, so Baits is never null.
            Baits = baits ?? System.Array.Empty<string>();
            Biomes = biomes;
        }

        public string Prefab { get; }
        public IReadOnlyList<string> Baits { get; }
        public int Biomes { get; }
    }
}
