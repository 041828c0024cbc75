/*
 * An immutable point of three floats with full and horizontal distances, value equality, a hash
 * that matches it and culture-independent text.
 */
using System;
using System.Runtime.CompilerServices;

namespace Rodnarok
{

    // A place in the world: x and height and z.
    internal readonly struct Spot : IEquatable<Spot>
    {
        public Spot(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public float X { get; }
        public float Y { get; }
        public float Z { get; }

        // How far it is to another place, across and down and deep.
        public float To(Spot other)
        {
            float dx = X - other.X;
            float dy = Y - other.Y;
            float dz = Z - other.Z;
            // Straight-line distance; from (0,0,0) to (1,2,2) it is sqrt(1+4+4) = 3.
            return (float)Math.Sqrt((dx * dx) + (dy * dy) + (dz * dz));
        }

        // How far it is across the water, leaving the depth out.
        public float Across(Spot other)
        {
            float dx = X - other.X;
            float dz = Z - other.Z;
            // Only x and z count, so the same pair gives sqrt(1+4), about 2.24.
            return (float)Math.Sqrt((dx * dx) + (dz * dz));
        }

        public bool Equals(Spot other)
        {
            // Exact float comparison with no tolerance; float.Equals treats NaN as equal to NaN,
            // so a spot holding NaN still equals itself.
            return X.Equals(other.X) && Y.Equals(other.Y) && Z.Equals(other.Z);
        }

        public override bool Equals(object obj)
        {
            return obj is Spot spot && Equals(spot);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hash = X.GetHashCode();
                // Multiplying by 397 before each XOR mixes the parts, and unchecked lets the
                // product wrap instead of throwing; equal spots always get equal hashes.
                hash = (hash * 397) ^ Y.GetHashCode();
                hash = (hash * 397) ^ Z.GetHashCode();
                return hash;
            }
        }

        public static bool operator ==(Spot left, Spot right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(Spot left, Spot right)
        {
            return !left.Equals(right);
        }

        public override string ToString()
        {
            // Invariant formatting keeps a dot as the decimal separator whatever the machine's
            // culture.
            return FormattableString.Invariant($"({X}, {Y}, {Z})");
        }
    }
}
