using FenraTix.Simulation.Grid;

namespace FenraTix.Simulation.World;

/// <summary>
/// The ground of one world. Every answer is computed on demand from (seed, half size,
/// generator version), because a 16384×16384 world is far too large to hold; only the
/// deposit instances are cached, behind a thread-safe dictionary. Terrain queries past the
/// rim still answer (the terrain simply goes on), so renders may sample over the edge.
/// </summary>
public sealed class WorldMap
{
    /// <summary>How far a scan reveals hidden deposits, in cells.</summary>
    public const int ScanRadius = 60;

    private readonly TerrainModel _terrain;
    private readonly DepotLayout _depots;

    internal WorldMap(int halfSize, ulong seed, int generatorVersion, int profile)
    {
        HalfSize = halfSize;
        Seed = seed;
        GeneratorVersion = generatorVersion;
        _terrain = new TerrainModel(seed, profile);
        _depots = new DepotLayout(_terrain, seed);
    }

    /// <summary>The world seed everything is derived from.</summary>
    public ulong Seed { get; }

    /// <summary>Cells run from -HalfSize to HalfSize - 1 on both axes.</summary>
    public int HalfSize { get; }

    /// <summary>The generator rules the map was made with; saved so the map never changes.</summary>
    public int GeneratorVersion { get; }

    /// <summary>
    /// A point sampler for renders on other threads: it reads only the immutable terrain
    /// model, so the world may keep ticking meanwhile.
    /// </summary>
    public TerrainSampler CreateSampler() => new(_terrain);

    /// <summary>
    /// Ground height at a cell corner in 1/10000 m; corners past the rim take the rim's
    /// height, as the client draws them.
    /// </summary>
    public int VertexHeight(int x, int z) => _terrain.Sample(Clamp(x), Clamp(z)).Ground;

    /// <summary>The water surface of a cell in 1/10000 m; below the ground where it is dry.</summary>
    public int WaterSurfaceAt(GridPos cell) => _terrain.Sample(cell.X, cell.Z).Surface;

    /// <summary>Whether a cell lies in the world: x and z in [-HalfSize, HalfSize).</summary>
    public bool IsInside(GridPos cell)
        => cell.X >= -HalfSize && cell.X < HalfSize && cell.Z >= -HalfSize && cell.Z < HalfSize;

    /// <summary>Whether sea, lake or river water covers a cell.</summary>
    public bool IsWater(GridPos cell) => _terrain.Sample(cell.X, cell.Z).IsWater;

    /// <summary>Whether a cell holds flowing river water, which a run-of-river turbine needs.</summary>
    public bool IsRiver(GridPos cell) => _terrain.Sample(cell.X, cell.Z).Water == WaterKind.River;

    /// <summary>
    /// Whether buildings may stand on a cell: inside, dry and with four corners on one
    /// terrace. Any other cell is a hill (or water) where only belts may go.
    /// </summary>
    public bool IsFlat(GridPos cell) => IsInside(cell) && _terrain.IsFlatDry(cell.X, cell.Z);

    /// <summary>The biome of a cell.</summary>
    public Biome BiomeAt(GridPos cell)
    {
        TerrainPoint point = _terrain.Sample(cell.X, cell.Z);
        return _terrain.BiomeOf(cell.X, cell.Z, point);
    }

    /// <summary>
    /// The deposit under a cell, or null. All cells of a deposit return the same instance,
    /// so it can serve as a key (one drill per deposit, revealed deposits).
    /// </summary>
    public Depot DepotAt(GridPos cell) => IsInside(cell) ? _depots.At(cell) : null;

    private int Clamp(int v) => v < -HalfSize ? -HalfSize : v > HalfSize ? HalfSize : v;
}
