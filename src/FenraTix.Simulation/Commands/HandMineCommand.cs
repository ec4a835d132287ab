using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;
using FenraTix.Simulation.World;

namespace FenraTix.Simulation.Commands;

/// <summary>
/// The drone's hand drill: one item from the revealed deposit on a cell into the player's slots.
/// Oil and geothermal vents cannot be dug by hand.
/// </summary>
public sealed class HandMineCommand : SimCommand
{
    public HandMineCommand(int playerId, GridPos cell) : base(playerId)
    {
        Cell = cell;
    }

    /// <summary>The cell dug at.</summary>
    public GridPos Cell { get; }

    internal override void Apply(SimWorld world)
    {
        Depot depot = world.Map.DepotAt(Cell);
        if (PlayerId <= 0 || depot == null || !world.IsRevealed(depot)
            || depot.Resource is ItemType.CrudeHydrocarbons or ItemType.GeothermalVent)
        {
            return;
        }
        if (world.PlayerOf(PlayerId).Inventory.Add(depot.Resource, 1) == 1)
        {
            world.Stats.Produce(depot.Resource, 1);
        }
    }
}
