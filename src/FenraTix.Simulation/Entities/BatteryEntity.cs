using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Grid;

namespace FenraTix.Simulation.Entities;

/// <summary>
/// A Lithium Battery: stores 100 MW·min, charges from renewable power its grid does not use and
/// gives it back when the grid falls short, at most 20 MW either way.
/// </summary>
public sealed class BatteryEntity : Entity
{
    /// <summary>100 MW·min, in kW·ticks.</summary>
    internal const long CapacityKwTicks = 100_000L * 60 * SimConstants.TicksPerSecond;

    /// <summary>The most it charges or gives, in kW.</summary>
    internal const int MaxFlowKw = 20_000;

    /// <summary>What it holds, in kW·ticks.</summary>
    private long _stored;

    internal BatteryEntity(long id, BuildingDefinition definition, GridPos origin, Direction facing, int level, int ownerId)
        : base(id, definition, origin, facing, level, ownerId)
    {
    }

    /// <summary>What it gives its grid this tick, in kW; negative while it charges.</summary>
    public int FlowKw { get; private set; }

    /// <summary>How full it is, per mille.</summary>
    public int ChargePermille => (int)(_stored * 1000 / CapacityKwTicks);

    /// <summary>What it could give this tick.</summary>
    internal int CanGiveKw => (int)Math.Min(MaxFlowKw, _stored);

    /// <summary>What it could take this tick.</summary>
    internal int CanTakeKw => (int)Math.Min(MaxFlowKw, CapacityKwTicks - _stored);

    /// <summary>Gives (positive) or takes (negative) power for one tick.</summary>
    internal void Flow(int kw)
    {
        FlowKw = kw;
        _stored -= kw;
    }

    internal override void Save(BinaryWriter writer)
    {
        writer.Write(_stored);
        writer.Write(FlowKw);
    }

    internal override void Load(BinaryReader reader)
    {
        _stored = reader.ReadInt64();
        FlowKw = reader.ReadInt32();
        if (_stored < 0 || _stored > CapacityKwTicks)
        {
            throw new InvalidDataException("The battery in the save holds more than it can.");
        }
    }
}
