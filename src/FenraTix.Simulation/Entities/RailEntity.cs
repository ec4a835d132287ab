using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Grid;

namespace FenraTix.Simulation.Entities;

/// <summary>
/// A rail tile, plain or with a block signal. Rail tiles next to each other join, whatever their
/// facing, so corners and junctions need no pieces of their own; trains work out their way over
/// them (see <see cref="TrainEntity"/>). A signal tile splits the track into blocks.
/// </summary>
public sealed class RailEntity : Entity
{
    internal RailEntity(long id, BuildingDefinition definition, GridPos origin, Direction facing, int level, int ownerId)
        : base(id, definition, origin, facing, level, ownerId)
    {
    }

    /// <summary>True for the Rail Signal: a train passes it only into a block with no other train on it.</summary>
    public bool IsSignal => Definition.Kind == BuildingKind.RailSignal;
}
