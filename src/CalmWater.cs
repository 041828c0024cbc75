using System.Collections.Generic;
using System.Linq;

namespace Rodnarok
{
    /// <summary>
    /// Calm water as the heightmap draws it: each corner of a tile within reach of a
    /// calming holder has its depth scaled down.
    /// </summary>
    internal static class CalmWater
    {
        /// <summary>
        /// Tile edge length; Corners sits each corner half of this from the centre.
        /// </summary>
        public const float Tile = 64f;

        /// <summary>The four corners of the tile around a centre, in the order of
        /// <see cref="Calmed"/>.</summary>
        public static Spot[] Corners(Spot tileCentre) => new[]
        {
            new Spot(tileCentre.X - 32f, tileCentre.Y, tileCentre.Z + 32f),
            new Spot(tileCentre.X + 32f, tileCentre.Y, tileCentre.Z + 32f),
            new Spot(tileCentre.X + 32f, tileCentre.Y, tileCentre.Z - 32f),
            new Spot(tileCentre.X - 32f, tileCentre.Y, tileCentre.Z - 32f)
        };

        /// <summary>The depths with every corner within reach of some stand scaled to
        /// <paramref name="keep"/>; corners without one keep their depth, and the
        /// input is never changed.</summary>
        public static float[] Calmed(float[] depth, Spot tileCentre,
            IEnumerable<Spot> stands, float reach, float keep)
        {
            // Corner order matches the depth array's order.
            var reads = Corners(tileCentre);
            // Held to 0..1 so calming can only lessen depth, never deepen or invert it.
            var ease = System.Math.Max(0f, System.Math.Min(1f, keep));
            // A null set of stands calms nothing.
            var standing = stands?.ToList() ?? new List<Spot>();
            // Works on a copy so the caller's depths stay as they were.
            var drawn = (float[])depth.Clone();
            // Extra entries on either side are left as they are.
            for (var i = 0; i < drawn.Length && i < reads.Length; i++)
                if (standing.Exists(piece => piece.Across(reads[i]) <= reach))
                    drawn[i] = depth[i] * ease;
            // Distance is measured by Across, not To; a corner within reach of any one stand is
            // calmed.
            return drawn;
        }
    }
}
