using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Commands;
using FenraTix.Simulation.Grid;

namespace FenraTix.Simulation.Entities;

/// <summary>
/// A signal block. The Belt Sensor counts the items on the belt in front of it, the Storage Sensor
/// those held by the building in front of it; the Logic Gate combines the signals wired into it and
/// gives 1 or 0.
/// </summary>
public sealed class LogicEntity : Entity
{
    internal LogicEntity(long id, BuildingDefinition definition, GridPos origin, Direction facing, int level, int ownerId)
        : base(id, definition, origin, facing, level, ownerId)
    {
    }

    /// <summary>The signal it gives: a count for a sensor, 1 or 0 for a gate.</summary>
    public int Value { get; private set; }

    /// <summary>True for the Logic Gate.</summary>
    public bool IsGate => Definition.Kind == BuildingKind.LogicGate;

    /// <summary>How a gate combines its inputs.</summary>
    public LogicMode Mode { get; internal set; }

    /// <summary>The number a comparing gate compares the sum of its inputs with.</summary>
    public int Threshold { get; internal set; }

    internal override void Update(SimWorld world)
    {
        if (IsGate)
        {
            Value = Combine(world.SignalsInto(this)) ? 1 : 0;
            return;
        }
        Entity front = world.EntityAt(Origin.Step(Facing), Level);
        if (Definition.Kind == BuildingKind.BeltSensor)
        {
            Value = front is ConveyorEntity belt ? belt.Items.Count : 0;
            return;
        }
        int held = 0;
        foreach (ContainerSection section in new[] { ContainerSection.Main, ContainerSection.Input, ContainerSection.Output })
        {
            held += front?.SectionOf(section)?.Total ?? 0;
        }
        Value = held;
    }

    private bool Combine(List<int> inputs) => Mode switch
    {
        LogicMode.And => inputs.Count > 0 && inputs.All(v => v > 0),
        LogicMode.Or => inputs.Any(v => v > 0),
        LogicMode.Not => inputs.Sum() == 0,
        LogicMode.Greater => inputs.Sum() > Threshold,
        LogicMode.Less => inputs.Sum() < Threshold,
        _ => inputs.Sum() == Threshold,
    };

    internal override void Save(BinaryWriter writer)
    {
        writer.Write(Value);
        writer.Write((byte)Mode);
        writer.Write(Threshold);
    }

    internal override void Load(BinaryReader reader)
    {
        Value = reader.ReadInt32();
        Mode = (LogicMode)reader.ReadByte();
        Threshold = reader.ReadInt32();
        if (Mode > LogicMode.Equal)
        {
            throw new InvalidDataException("The save holds a gate in no mode.");
        }
    }
}
