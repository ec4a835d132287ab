using System.Collections.Concurrent;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;
using FenraTix.Simulation.Random;

namespace FenraTix.Simulation.World;

/// <summary>
/// Where the deposits lie: five fixed starting deposits around the centre, and elsewhere at
/// most one deposit per square region, placed and typed by hashing the seed and the region.
/// Regions are resolved on demand and cached, so each deposit is one shared instance.
/// </summary>
internal sealed class DepotLayout
{
    /// <summary>Edge of a region in cells; a deposit keeps a margin inside its region.</summary>
    internal const int RegionSize = 48;

    /// <summary>Regular deposits keep this far (Chebyshev) from the centre, clear of the start set.</summary>
    private const int StartZone = 64;

    private const int Margin = 6;

    /// <summary>Resources of the regular deposits with their odds; the weights add up to 100.</summary>
    private static readonly (ItemType Type, int Weight)[] Weights =
    {
        (ItemType.Ferrite, 22), (ItemType.Cuprite, 16), (ItemType.AnthraciteCoal, 16),
        (ItemType.BasaltStone, 12), (ItemType.SilicaSand, 10), (ItemType.CrudeHydrocarbons, 8),
        (ItemType.Bauxite, 6), (ItemType.LithiaBrine, 4), (ItemType.GeothermalVent, 4),
        (ItemType.Iridium, 2),
    };

    /// <summary>Five directions 72° apart, 28 cells out: the start deposits' home spots.</summary>
    private static readonly (int X, int Z)[] StartSpots = { (28, 0), (9, 27), (-23, 16), (-23, -16), (9, -27) };

    private static readonly ItemType[] StartResources =
    {
        ItemType.Ferrite, ItemType.Cuprite, ItemType.AnthraciteCoal, ItemType.BasaltStone, ItemType.SilicaSand,
    };

    private readonly TerrainModel _terrain;
    private readonly ulong _seed;
    private readonly Depot[] _start;
    // Null values are stored too: "this region has no deposit" is worth remembering.
    private readonly ConcurrentDictionary<long, Depot> _regions = new();

    internal DepotLayout(TerrainModel terrain, ulong seed)
    {
        _terrain = terrain;
        _seed = IntNoise.Derive(seed, 201);
        _start = CreateStartSet();
    }

    /// <summary>The deposit covering a cell, or null.</summary>
    internal Depot At(GridPos cell)
    {
        Depot depot = null;
        if (Math.Max(Math.Abs(cell.X), Math.Abs(cell.Z)) < StartZone)
        {
            foreach (Depot start in _start)
            {
                if (start.Covers(cell))
                {
                    depot = start;
                    break;
                }
            }
        }
        if (depot == null)
        {
            int rx = IntNoise.FloorDiv(cell.X, RegionSize);
            int rz = IntNoise.FloorDiv(cell.Z, RegionSize);
            depot = _regions.GetOrAdd(((long)rx << 32) | (uint)rz, _ => CreateRegion(rx, rz));
            if (depot == null || !depot.Covers(cell))
            {
                return null;
            }
        }
        // A disc may reach into a river or lake; the wet cells are not part of it.
        return _terrain.Sample(cell.X, cell.Z).IsWater ? null : depot;
    }

    /// <summary>
    /// The five basic resources, shuffled over the five spots and jittered a little, all Rich.
    /// They lie inside the dry start zone, so they are always on flat land.
    /// </summary>
    private Depot[] CreateStartSet()
    {
        var random = new Pcg32(_seed, 1);
        var order = (ItemType[])StartResources.Clone();
        for (int i = order.Length - 1; i > 0; i--)
        {
            int j = random.Range(0, i + 1);
            (order[i], order[j]) = (order[j], order[i]);
        }
        var depots = new Depot[order.Length];
        for (int i = 0; i < depots.Length; i++)
        {
            var centre = new GridPos(StartSpots[i].X + random.Range(-5, 6), StartSpots[i].Z + random.Range(-5, 6));
            depots[i] = new Depot(order[i], DepotRichness.Rich, centre, 8);
        }
        return depots;
    }

    /// <summary>The one candidate deposit of a region, or null when it has none.</summary>
    private Depot CreateRegion(int rx, int rz)
    {
        var random = new Pcg32(IntNoise.Derive(_seed ^ ((ulong)(uint)rx << 32), (uint)rz), 2);
        // A quarter of the regions stay empty so the pattern does not look like a grid.
        if (random.Range(0, 4) == 0)
        {
            return null;
        }
        int cx = rx * RegionSize + random.Range(Margin, RegionSize - Margin);
        int cz = rz * RegionSize + random.Range(Margin, RegionSize - Margin);
        if (Math.Max(Math.Abs(cx), Math.Abs(cz)) < StartZone || !_terrain.IsFlatDry(cx, cz))
        {
            return null;
        }

        int roll = random.Range(0, 100);
        ItemType resource = ItemType.Ferrite;
        foreach ((ItemType type, int weight) in Weights)
        {
            if (roll < weight)
            {
                resource = type;
                break;
            }
            roll -= weight;
        }

        // Richness grows with distance: up to +12288 on a 0..65535 roll from 2048 cells out.
        int richRoll = random.Range(0, 65536) + Math.Min(TerrainModel.CentreDistance(cx, cz), 2048) * 6;
        DepotRichness richness = richRoll >= 62000 ? DepotRichness.Motherlode
            : richRoll >= 46000 ? DepotRichness.Rich : DepotRichness.Thin;
        // Richer deposits are also larger: 13, 21 or 37 cells.
        int radiusSquared = richness == DepotRichness.Motherlode ? 10 : richness == DepotRichness.Rich ? 5 : 4;
        return new Depot(resource, richness, new GridPos(cx, cz), radiusSquared);
    }
}
