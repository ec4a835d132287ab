using FenraTix.Simulation.Entities;
using FenraTix.Simulation.Grid;

namespace FenraTix.Simulation.Commands;

/// <summary>
/// Tears down the building on a cell and level: its cost comes back to the player and what it
/// held is left in a Crate there. A train on the cell goes first; a Foundation goes only once
/// nothing stands on it.
/// </summary>
public sealed class RemoveBuildingCommand : SimCommand
{
    public RemoveBuildingCommand(int playerId, GridPos origin, int level) : base(playerId)
    {
        Origin = origin;
        Level = level;
    }

    /// <summary>A cell of the building.</summary>
    public GridPos Origin { get; }

    /// <summary>The level it stands on.</summary>
    public int Level { get; }

    internal override void Apply(SimWorld world)
    {
        // A train on the cell goes before the rail under it, as a click picks the train first.
        Entity entity = (Level == 0 ? world.TrainAt(Origin, null) : null) ?? world.EntityAt(Origin, Level);
        if (entity != null && !(entity is FoundationEntity && world.IsCarrying(entity)))
        {
            world.Demolish(entity, PlayerId);
        }
    }
}
