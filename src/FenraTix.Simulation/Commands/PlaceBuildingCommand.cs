using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;

namespace FenraTix.Simulation.Commands;

/// <summary>
/// Puts a building down: where <see cref="SimWorld.CheckPlacement"/> allows it and the player can
/// pay, its cost leaves the player's slots (unless they build for free) and it is theirs.
/// </summary>
public sealed class PlaceBuildingCommand : SimCommand
{
    public PlaceBuildingCommand(int playerId, int definitionId, GridPos origin, Direction facing, int level) : base(playerId)
    {
        DefinitionId = definitionId;
        Origin = origin;
        Facing = facing;
        Level = level;
    }

    /// <summary>What is built, by definition id.</summary>
    public int DefinitionId { get; }

    /// <summary>The footprint's minimum corner.</summary>
    public GridPos Origin { get; }

    /// <summary>Its front side.</summary>
    public Direction Facing { get; }

    /// <summary>Build level, 0 to 3.</summary>
    public int Level { get; }

    internal override void Apply(SimWorld world)
    {
        if (DefinitionId < 0 || DefinitionId >= world.Definitions.Count || (uint)Facing > 3)
        {
            return;
        }
        BuildingDefinition definition = world.Definitions[DefinitionId];
        if (world.CheckPlacement(definition, Origin, Level) != PlacementResult.Ok || world.MissingFor(PlayerId, definition).Count > 0)
        {
            return;
        }
        if (world.BuildingCosts && !world.HasUnlimitedMaterials(PlayerId))
        {
            foreach (ItemStack cost in BuildCosts.Of(definition.Id))
            {
                world.PlayerInventory(PlayerId).Remove(cost.Type, cost.Count);
            }
        }
        world.Spawn(definition, Origin, Facing, Level, PlayerId);
    }
}
