namespace FenraTix.Simulation.World;

/// <summary>
/// Samples the terrain point by point for whole-map renders on a background thread. A
/// render asks several questions about the same point in a row, so the last point is kept.
/// </summary>
public sealed class TerrainSampler
{
    private readonly TerrainModel _terrain;

    // Swapped as a whole immutable object, so a sampler shared between threads can never
    // read the coordinates of one point with the values of another.
    private Last _last;

    internal TerrainSampler(TerrainModel terrain)
    {
        _terrain = terrain;
    }

    /// <summary>Whether sea, lake or river water covers the point.</summary>
    public bool IsWater(int x, int z) => Point(x, z).IsWater;

    /// <summary>The water surface at the point in 1/10000 m; below the ground where it is dry.</summary>
    public int WaterSurface(int x, int z) => Point(x, z).Surface;

    /// <summary>The ground height at the point in 1/10000 m.</summary>
    public int Height(int x, int z) => Point(x, z).Ground;

    /// <summary>The biome at the point.</summary>
    public Biome BiomeAt(int x, int z)
    {
        Last last = Sample(x, z);
        return _terrain.BiomeOf(x, z, last.Point);
    }

    private TerrainPoint Point(int x, int z) => Sample(x, z).Point;

    private Last Sample(int x, int z)
    {
        Last last = _last;
        if (last == null || last.X != x || last.Z != z)
        {
            last = new Last(x, z, _terrain.Sample(x, z));
            _last = last;
        }
        return last;
    }

    /// <summary>The most recently sampled point.</summary>
    private sealed class Last
    {
        public Last(int x, int z, TerrainPoint point)
        {
            X = x;
            Z = z;
            Point = point;
        }

        public int X { get; }

        public int Z { get; }

        public TerrainPoint Point { get; }
    }
}
