using FenraTix.Simulation.Entities;
using FenraTix.Simulation.Grid;

namespace FenraTix.Simulation.Commands;

/// <summary>
/// Moves a building on its own level, free of charge; what it holds comes along.
/// </summary>
public sealed class MoveBuildingCommand : SimCommand
{
    public MoveBuildingCommand(int playerId, GridPos from, int fromLevel, GridPos to, Direction facing) : base(playerId)
    {
        From = from;
        FromLevel = fromLevel;
        To = to;
        Facing = facing;
    }

    /// <summary>A cell of the building as it stands.</summary>
    public GridPos From { get; }

    /// <summary>The level it stands on, and stays on.</summary>
    public int FromLevel { get; }

    /// <summary>The new footprint's minimum corner.</summary>
    public GridPos To { get; }

    /// <summary>The new front side.</summary>
    public Direction Facing { get; }

    internal override void Apply(SimWorld world)
    {
        Entity entity = world.EntityAt(From, FromLevel);
        if (entity == null || (uint)Facing > 3 || (entity is FoundationEntity && world.IsCarrying(entity)))
        {
            return;
        }
        if (world.CheckPlacement(entity.Definition, To, entity.Level, entity) == PlacementResult.Ok)
        {
            world.Relocate(entity, To, Facing);
        }
    }
}
