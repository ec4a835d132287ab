using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Commands;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;
using FenraTix.Simulation.Power;
using FenraTix.Simulation.World;

namespace FenraTix.Simulation.Entities;

/// <summary>
/// The Drill: mines the deposit under the middle of its footprint at the deposit's rate (30, 60
/// or 120 a minute) scaled by its power, or at a quarter of it by hand while no powered grid
/// drives it. What it mines waits in its store, up to a stack, until the belt at its output
/// port takes it; with the store full it stops.
/// </summary>
public sealed class DrillEntity : Entity
{
    /// <summary>Items the store keeps when nothing takes them.</summary>
    internal const int Capacity = ItemTypes.StackSize;

    /// <summary>Progress one item takes: a minute of ticks at full power (per mille).</summary>
    private const int ProgressPerItem = SimConstants.TicksPerSecond * 60 * 1000;

    /// <summary>A hand-cranked drill runs at a quarter of its rate.</summary>
    private const int HandCrankedPermille = 250;

    private readonly Inventory _store = new(1);

    /// <summary>Items-per-minute times power per mille, summed over the ticks since the last item.</summary>
    private int _progress;

    internal DrillEntity(long id, BuildingDefinition definition, GridPos origin, Direction facing, int level, int ownerId)
        : base(id, definition, origin, facing, level, ownerId)
    {
    }

    /// <summary>The deposit it works; placement makes sure there is one.</summary>
    public Depot Depot { get; private set; }

    /// <summary>What it mines.</summary>
    public ItemType Resource => Depot?.Resource ?? ItemType.None;

    /// <summary>Mined items waiting to leave, at most 100.</summary>
    public int Stored => _store.Total;

    /// <summary>
    /// True while the store is full and the drill stands still; also while what it mined before
    /// a move still waits to leave.
    /// </summary>
    public bool IsBlocked => Stored >= Capacity || (Stored > 0 && _store.TypeAt(0) != Resource);

    /// <summary>
    /// Working (by hand too, which the reason tells) or, with a full store, idle. A drill off the
    /// grid is hand-cranked; one on a grid that gives nothing says there is no power.
    /// </summary>
    public MachineStatus GetStatus(SimWorld world, out StatusReason reason)
    {
        if (world.IsSwitchedOff(this))
        {
            reason = StatusReason.Standby;
            return MachineStatus.Idle;
        }
        if (IsBlocked)
        {
            reason = StatusReason.OutputBlocked;
            return MachineStatus.Idle;
        }
        reason = !world.MachinesNeedPower ? StatusReason.None
            : !IsOnPowerGrid ? StatusReason.HandCranked
            : PowerSatisfaction <= 0 ? StatusReason.NoPower
            : PowerSatisfaction < 1000 ? StatusReason.LowPower
            : StatusReason.None;
        return MachineStatus.Working;
    }

    /// <summary>Finds the deposit under its middle again, after it was put up, moved or loaded.</summary>
    internal void FindDepot(SimWorld world) => Depot = world.DepotUnder(Definition, Origin);

    /// <summary>A player takes mined items out of the store; nothing goes in by hand.</summary>
    internal override Inventory SectionOf(ContainerSection section) => section == ContainerSection.Output ? _store : null;

    internal override int RoomFor(ContainerSection section, ItemType type) => 0;

    internal override void DropContents(List<ItemStack> into)
    {
        if (Stored > 0)
        {
            into.Add(new ItemStack(_store.TypeAt(0), Stored));
        }
    }

    internal override void Update(SimWorld world)
    {
        if (Depot != null && !IsBlocked && !world.IsSwitchedOff(this))
        {
            int permille = PowerSystem.IsHandCranked(this, world) ? HandCrankedPermille
                : PowerPermille(world);
            _progress += Depot.ItemsPerMinute * permille;
            if (_progress >= ProgressPerItem)
            {
                _progress -= ProgressPerItem;
                _store.Add(Depot.Resource, 1);
                world.Stats.Produce(Depot.Resource, 1);
            }
        }
        if (Stored > 0 && Definition.TryGetPort(PortFlow.Output, out PortDefinition port) && Output(world, port, _store.TypeAt(0)))
        {
            _store.Remove(_store.TypeAt(0), 1);
        }
    }

    internal override void Save(BinaryWriter writer)
    {
        _store.Save(writer);
        writer.Write(_progress);
    }

    internal override void Load(BinaryReader reader)
    {
        _store.Load(reader);
        _progress = reader.ReadInt32();
        if (_progress < 0 || _progress >= ProgressPerItem)
        {
            throw new InvalidDataException("The save holds a drill with broken progress.");
        }
    }
}
