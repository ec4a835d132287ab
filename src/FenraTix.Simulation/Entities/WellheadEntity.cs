using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;
using FenraTix.Simulation.World;

namespace FenraTix.Simulation.Entities;

/// <summary>
/// A Wellhead on an oil Depot: while powered it pumps crude into its pipes for as many Crackers
/// as the deposit allows: Thin 1, Rich 2, Motherlode 4.
/// </summary>
public sealed class WellheadEntity : Entity
{
    internal WellheadEntity(long id, BuildingDefinition definition, GridPos origin, Direction facing, int level, int ownerId)
        : base(id, definition, origin, facing, level, ownerId)
    {
    }

    /// <summary>What it is doing: feeding Crackers, waiting for one, or stopped for want of power or oil.</summary>
    public MachineStatus GetStatus(SimWorld world, out StatusReason reason)
    {
        if (Shares(world) == 0)
        {
            reason = StatusReason.NoCrude;
            return MachineStatus.Error;
        }
        if (!IsPumping(world))
        {
            reason = StatusReason.NoPower;
            return MachineStatus.Error;
        }
        int crackers = world.Pipes.CrackersFor(world, this, out int takenBefore);
        reason = crackers == 0 ? StatusReason.NotConnected
            : takenBefore >= crackers ? StatusReason.Standby
            : world.MachinesNeedPower && PowerSatisfaction < 1000 ? StatusReason.LowPower
            : StatusReason.None;
        return reason is StatusReason.NotConnected or StatusReason.Standby ? MachineStatus.Idle : MachineStatus.Working;
    }

    /// <summary>Whether it pumps now: on oil and, where machines need power, with some.</summary>
    internal bool IsPumping(SimWorld world) => Shares(world) > 0 && (!world.MachinesNeedPower || PowerSatisfaction > 0);

    /// <summary>How many Crackers its deposit feeds; 0 off oil.</summary>
    internal int Shares(SimWorld world)
    {
        Depot depot = world.DepotUnder(Definition, Origin);
        if (depot?.Resource != ItemType.CrudeHydrocarbons)
        {
            return 0;
        }
        return depot.Richness switch
        {
            DepotRichness.Motherlode => 4,
            DepotRichness.Rich => 2,
            _ => 1,
        };
    }
}
