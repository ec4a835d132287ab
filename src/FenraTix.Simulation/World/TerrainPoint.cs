namespace FenraTix.Simulation.World;

/// <summary>
/// Everything the generator knows about one lattice point: a cell's values are those of its
/// minimum corner, so cells and vertices share one evaluation.
/// </summary>
internal readonly struct TerrainPoint
{
    internal TerrainPoint(int ground, int surface, WaterKind water, bool nearWater)
    {
        Ground = ground;
        Surface = surface;
        Water = water;
        NearWater = nearWater;
    }

    /// <summary>Ground height in 1/10000 m, always a whole number of terraces.</summary>
    internal int Ground { get; }

    /// <summary>Water surface in 1/10000 m; below <see cref="Ground"/> on dry land.</summary>
    internal int Surface { get; }

    /// <summary>The water covering the point, None on dry land.</summary>
    internal WaterKind Water { get; }

    /// <summary>Dry lowland close to a shore or river bank, which grows into wetland.</summary>
    internal bool NearWater { get; }

    /// <summary>True for sea, lake and river points alike.</summary>
    internal bool IsWater => Water != WaterKind.None;
}
