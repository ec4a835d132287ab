using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Grid;

namespace FenraTix.Simulation.Entities;

/// <summary>
/// A Hand-Primed Well Pump: 30 L/s, water for one boiler next to it or in its pipes. It needs no
/// power.
/// </summary>
public sealed class WellPumpEntity : Entity
{
    private MachineStatus _status = MachineStatus.Idle;
    private StatusReason _reason = StatusReason.NotConnected;

    internal WellPumpEntity(long id, BuildingDefinition definition, GridPos origin, Direction facing, int level, int ownerId)
        : base(id, definition, origin, facing, level, ownerId)
    {
    }

    /// <summary>Working while it waters a boiler; idle when its boilers have pumps enough or it has none.</summary>
    public MachineStatus GetStatus(out StatusReason reason)
    {
        reason = _reason;
        return _status;
    }

    internal override void Update(SimWorld world) => _status = world.Pipes.PumpStatus(world, this, out _reason);

    internal override void Save(BinaryWriter writer)
    {
        writer.Write((byte)_status);
        writer.Write((byte)_reason);
    }

    internal override void Load(BinaryReader reader)
    {
        _status = (MachineStatus)reader.ReadByte();
        _reason = (StatusReason)reader.ReadByte();
        if (_status > MachineStatus.Error || _reason > StatusReason.HandCranked)
        {
            throw new InvalidDataException("The well pump in the save is in no known state.");
        }
    }
}
