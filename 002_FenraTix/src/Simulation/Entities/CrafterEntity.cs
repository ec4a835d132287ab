using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Grid;

namespace FenraTix.Simulation.Entities;

/// <summary>
/// A machine that turns inputs into an output by a recipe: Blast Kiln, Shaper, Assembler and
/// Cracker.
/// </summary>
public sealed class CrafterEntity : Entity
{
    internal CrafterEntity(long id, BuildingDefinition definition, GridPos origin, Direction facing, int level, int ownerId)
        : base(id, definition, origin, facing, level, ownerId)
    {
    }

    /// <summary>True while it is making something.</summary>
    public bool IsWorking { get; private set; }

    internal override void Save(BinaryWriter writer) => writer.Write(IsWorking);

    internal override void Load(BinaryReader reader) => IsWorking = reader.ReadBoolean();
}
