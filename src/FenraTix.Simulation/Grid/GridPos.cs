namespace FenraTix.Simulation.Grid;

/// <summary>
/// One cell of the world grid: X grows east, Z grows north. Used as a dictionary key, so it
/// compares by value.
/// </summary>
public readonly struct GridPos : IEquatable<GridPos>
{
    public GridPos(int x, int z)
    {
        X = x;
        Z = z;
    }

    /// <summary>East-west cell index.</summary>
    public int X { get; }

    /// <summary>South-north cell index.</summary>
    public int Z { get; }

    /// <summary>The neighbouring cell in a direction.</summary>
    public GridPos Step(Direction direction)
    {
        GridPos offset = direction.ToOffset();
        return new GridPos(X + offset.X, Z + offset.Z);
    }

    /// <summary>The step from b to a.</summary>
    public static GridPos operator -(GridPos a, GridPos b) => new(a.X - b.X, a.Z - b.Z);

    public static bool operator ==(GridPos a, GridPos b) => a.X == b.X && a.Z == b.Z;

    public static bool operator !=(GridPos a, GridPos b) => !(a == b);

    public bool Equals(GridPos other) => this == other;

    public override bool Equals(object obj) => obj is GridPos other && this == other;

    public override int GetHashCode() => unchecked(X * 73856093 ^ Z * 19349663);

    public override string ToString() => $"({X}, {Z})";
}
