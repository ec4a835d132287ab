using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Grid;

namespace FenraTix.Simulation.Entities;

/// <summary>
/// The Cargo Dropship Pad: belts at its three back inputs deliver to the colony's open contract,
/// and only what that contract still wants goes in. Every pad serves the one contract board; the
/// delivery that finishes a contract is the lift-off, which the board records and pays.
/// </summary>
public sealed class DropshipPadEntity : Entity
{
    internal DropshipPadEntity(long id, BuildingDefinition definition, GridPos origin, Direction facing, int level, int ownerId)
        : base(id, definition, origin, facing, level, ownerId)
    {
    }

    /// <summary>Hands the item to the open contract; anything it does not want waits on the belt.</summary>
    internal override bool TryInsert(SimWorld world, BeltItem item, GridPos from, Direction travel, int level)
        => AcceptsFrom(from, travel, level) && world.Contracts.TryDeliver(item.Type, world.Tick);
}
