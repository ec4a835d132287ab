using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;

namespace FenraTix.Simulation.World;

/// <summary>
/// One resource deposit: a small disc of cells that a drill can mine. A single instance
/// stands for the whole deposit, so callers may compare depots by reference (one drill per
/// depot, revealed depots).
/// </summary>
public sealed class Depot
{
    internal Depot(ItemType resource, DepotRichness richness, GridPos centre, int radiusSquared)
    {
        Resource = resource;
        Richness = richness;
        Centre = centre;
        RadiusSquared = radiusSquared;
    }

    /// <summary>The raw resource mined here.</summary>
    public ItemType Resource { get; }

    /// <summary>How rich the deposit is; it fixes the drill output.</summary>
    public DepotRichness Richness { get; }

    /// <summary>Drill output: Thin 30, Rich 60, Motherlode 120 items a minute.</summary>
    public int ItemsPerMinute => Richness switch
    {
        DepotRichness.Motherlode => 120,
        DepotRichness.Rich => 60,
        _ => 30,
    };

    /// <summary>The middle cell of the deposit, a stable place to label or scan it.</summary>
    internal GridPos Centre { get; }

    /// <summary>
    /// Cells whose squared distance to <see cref="Centre"/> is at most this belong to the
    /// deposit (water cells excepted).
    /// </summary>
    internal int RadiusSquared { get; }

    /// <summary>Whether a cell lies in the deposit's disc, ignoring water.</summary>
    internal bool Covers(GridPos cell)
    {
        int dx = cell.X - Centre.X;
        int dz = cell.Z - Centre.Z;
        return dx * dx + dz * dz <= RadiusSquared;
    }

    public override string ToString() => $"{Richness} {Resource} at {Centre}";
}
