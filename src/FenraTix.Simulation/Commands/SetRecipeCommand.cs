using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Entities;
using FenraTix.Simulation.Grid;

namespace FenraTix.Simulation.Commands;

/// <summary>
/// Chooses what a machine makes: one of its own recipes that the team has learned.
/// </summary>
public sealed class SetRecipeCommand : SimCommand
{
    public SetRecipeCommand(int playerId, GridPos origin, int recipeId) : base(playerId)
    {
        Origin = origin;
        RecipeId = recipeId;
    }

    /// <summary>The machine's footprint corner.</summary>
    public GridPos Origin { get; }

    /// <summary>The recipe, by id.</summary>
    public int RecipeId { get; }

    internal override void Apply(SimWorld world)
    {
        if (world.BuildingAt(Origin, e => e is CrafterEntity) is CrafterEntity machine)
        {
            Recipe recipe = machine.Definition.Recipes.FirstOrDefault(r => r.Id == RecipeId);
            if (recipe != null && world.IsLearned(recipe))
            {
                machine.SetRecipe(recipe);
            }
        }
    }
}
