using System;

namespace Rodnarok;

// A point where something is: values rather than Unity's Vector3, so the rule by which a
// sign is shaped can be tested with nothing but numbers.
internal readonly struct Spot : IEquatable<Spot>
{
    public Spot(float x, float y, float z) { X = x; Y = y; Z = z; }

    public float X { get; }

    public float Y { get; }

    public float Z { get; }

    /// <summary>
    /// Straight-line distance including height; Across is the flat one.
    /// </summary>
    public float To(Spot other)
    {
        float dx = X - other.X, dy = Y - other.Y, dz = Z - other.Z;
        return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    // Distance across the water: how far away, not how far above.
    public float Across(Spot other)
    {
        float dx = X - other.X, dz = Z - other.Z;
        return (float)Math.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>
    /// Exact comparison with no tolerance. float.Equals counts NaN as equal to NaN.
    /// </summary>
    public bool Equals(Spot other) => X.Equals(other.X) && Y.Equals(other.Y) && Z.Equals(other.Z);

    public override bool Equals(object obj) => obj is Spot a && Equals(a);

    public override int GetHashCode() => (X.GetHashCode() * 397 ^ Y.GetHashCode()) * 397 ^ Z.GetHashCode();

    public static bool operator ==(Spot left, Spot right) => left.Equals(right);

    public static bool operator !=(Spot left, Spot right) => !left.Equals(right);

    /// <summary>
    /// Invariant culture, so the decimal point never depends on the locale.
    /// </summary>
    public override string ToString() => FormattableString.Invariant($"({X}, {Y}, {Z})");
}
