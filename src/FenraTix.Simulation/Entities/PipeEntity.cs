using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Grid;

namespace FenraTix.Simulation.Entities;

/// <summary>
/// A pipe or pipe riser: joins the pipes next to it on its level (a riser also those one level
/// higher) into one network.
/// </summary>
public sealed class PipeEntity : Entity
{
    internal PipeEntity(long id, BuildingDefinition definition, GridPos origin, Direction facing, int level, int ownerId)
        : base(id, definition, origin, facing, level, ownerId)
    {
    }
}
