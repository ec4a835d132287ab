using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Grid;

namespace FenraTix.Simulation.Entities;

/// <summary>
/// A Pylon or Relay Tower: nothing but connection points that carry cables further than a
/// machine's antenna does.
/// </summary>
public sealed class PowerPoleEntity : Entity
{
    internal PowerPoleEntity(long id, BuildingDefinition definition, GridPos origin, Direction facing, int level, int ownerId)
        : base(id, definition, origin, facing, level, ownerId)
    {
    }

    /// <summary>How long its cables may be, in cells.</summary>
    public int Reach => Definition.PoleReach;
}
