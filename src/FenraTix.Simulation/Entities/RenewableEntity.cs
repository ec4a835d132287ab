using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Grid;

namespace FenraTix.Simulation.Entities;

/// <summary>
/// A power plant that burns nothing: the Solar Array follows the daylight and is dark at night,
/// the Geothermal Plant gives its full output day and night on its vent. Its grid takes it before
/// any boiler.
/// </summary>
public class RenewableEntity : Entity
{
    internal RenewableEntity(long id, BuildingDefinition definition, GridPos origin, Direction facing, int level, int ownerId)
        : base(id, definition, origin, facing, level, ownerId)
    {
    }

    /// <summary>What it gives its grid this tick, in kW: what the grid uses or stores of what is available.</summary>
    public int OutputKw { get; internal set; }

    /// <summary>What it could give now, in kW.</summary>
    public virtual int AvailableKw(SimWorld world)
        => Definition.Kind == BuildingKind.SolarArray
            ? (int)((long)Definition.PowerOutputKw * world.DaylightPermille / 1000)
            : Definition.PowerOutputKw;

    internal override void Save(BinaryWriter writer) => writer.Write(OutputKw);

    internal override void Load(BinaryReader reader) => OutputKw = reader.ReadInt32();
}
