using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;

namespace FenraTix.Simulation.Entities;

/// <summary>
/// Storage: the Crate (10 stacks), the Container and the two train stations (50 stacks each).
/// </summary>
public sealed class CrateEntity : Entity
{
    internal CrateEntity(long id, BuildingDefinition definition, GridPos origin, Direction facing, int level, int ownerId)
        : base(id, definition, origin, facing, level, ownerId)
    {
        Contents = new Inventory(definition.Kind == BuildingKind.Crate ? 10 : 50);
    }

    /// <summary>What it holds.</summary>
    public Inventory Contents { get; }

    internal override void Save(BinaryWriter writer) => Contents.Save(writer);

    internal override void Load(BinaryReader reader) => Contents.Load(reader);
}
