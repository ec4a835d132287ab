using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Grid;

namespace FenraTix.Simulation.Entities;

/// <summary>
/// A floor on levels 1 to 3: machines on that level stand on one under each cell, and belts and
/// pipes may lie on it. It does nothing else.
/// </summary>
public sealed class FoundationEntity : Entity
{
    internal FoundationEntity(long id, BuildingDefinition definition, GridPos origin, Direction facing, int level, int ownerId)
        : base(id, definition, origin, facing, level, ownerId)
    {
    }
}
