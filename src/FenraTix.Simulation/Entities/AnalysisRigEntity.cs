using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Commands;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;

namespace FenraTix.Simulation.Entities;

/// <summary>
/// The Prototype Analysis Rig: tests the parts fed into it to destruction, one a second at full
/// power, and adds what each is worth to the team's Structural Telemetry. It keeps up to 100
/// parts waiting and takes only parts worth something.
/// </summary>
public sealed class AnalysisRigEntity : Entity
{
    /// <summary>Parts it keeps waiting.</summary>
    internal const int Capacity = ItemTypes.StackSize;

    /// <summary>Power per mille summed over one test: a second at full power.</summary>
    private const int WorkPerPart = SimConstants.TicksPerSecond * 1000;

    // One slot for each of the seven parts TelemetryOf names; together they never
    // hold more than 100, so no part needs two.
    private readonly Inventory _parts = new(7);

    /// <summary>Power per mille summed since the test under way began.</summary>
    private int _work;

    internal AnalysisRigEntity(long id, BuildingDefinition definition, GridPos origin, Direction facing, int level, int ownerId)
        : base(id, definition, origin, facing, level, ownerId)
    {
    }

    /// <summary>Parts waiting to be tested, at most 100.</summary>
    public int Buffered => _parts.Total;

    /// <summary>How many of one part wait.</summary>
    public int CountOf(ItemType type) => _parts.CountOf(type);

    /// <summary>Structural Telemetry a part gives; 0 for what the rig does not take.</summary>
    public static int TelemetryOf(ItemType type) => type switch
    {
        ItemType.IronRod or ItemType.CopperWire => 1,
        ItemType.RolledSteelPlate => 3,
        ItemType.SyntheticPolymer or ItemType.PressurizedFuel => 4,
        ItemType.StructuralGirder => 5,
        ItemType.MicroLogicBoard => 10,
        _ => 0,
    };

    /// <summary>
    /// An error without power or when the belt at its input holds something it does not take;
    /// idle with nothing to test; otherwise working (on low power, slower).
    /// </summary>
    public MachineStatus GetStatus(SimWorld world, out StatusReason reason)
    {
        int permille = PowerPermille(world);
        if (permille == 0)
        {
            reason = StatusReason.NoPower;
            return MachineStatus.Error;
        }
        if (Buffered == 0)
        {
            ItemType waiting = WaitingAtInput(world);
            reason = waiting != ItemType.None && TelemetryOf(waiting) == 0 ? StatusReason.WrongMaterial : StatusReason.WaitingForInput;
            return reason == StatusReason.WrongMaterial ? MachineStatus.Error : MachineStatus.Idle;
        }
        reason = permille < 1000 ? StatusReason.LowPower : StatusReason.None;
        return MachineStatus.Working;
    }

    internal override bool TryInsert(SimWorld world, BeltItem item, GridPos from, Direction travel, int level)
    {
        if (!AcceptsFrom(from, travel, level) || RoomFor(ContainerSection.Input, item.Type) <= 0)
        {
            return false;
        }
        _parts.Add(item.Type, 1);
        return true;
    }

    internal override Inventory SectionOf(ContainerSection section) => section == ContainerSection.Input ? _parts : null;

    internal override int RoomFor(ContainerSection section, ItemType type)
        => section == ContainerSection.Input && TelemetryOf(type) > 0 ? Capacity - Buffered : 0;

    internal override void DropContents(List<ItemStack> into)
    {
        for (int slot = 0; slot < _parts.SlotCount; slot++)
        {
            if (_parts.CountAt(slot) > 0)
            {
                into.Add(new ItemStack(_parts.TypeAt(slot), _parts.CountAt(slot)));
            }
        }
    }

    /// <summary>Works on the first part waiting; when its second has run, the part is used up and its telemetry counted.</summary>
    internal override void Update(SimWorld world)
    {
        if (Buffered == 0)
        {
            _work = 0;
            return;
        }
        _work += PowerPermille(world);
        if (_work < WorkPerPart)
        {
            return;
        }
        _work -= WorkPerPart;
        for (int slot = 0; slot < _parts.SlotCount; slot++)
        {
            ItemType part = _parts.TypeAt(slot);
            if (part != ItemType.None)
            {
                _parts.Remove(part, 1);
                world.Telemetry += TelemetryOf(part);
                world.Stats.Consume(part, 1);
                return;
            }
        }
    }

    internal override void Save(BinaryWriter writer)
    {
        _parts.Save(writer);
        writer.Write(_work);
    }

    internal override void Load(BinaryReader reader)
    {
        _parts.Load(reader);
        _work = reader.ReadInt32();
        if (_work < 0 || _work >= WorkPerPart || Buffered > Capacity)
        {
            throw new InvalidDataException("The save holds a broken analysis rig.");
        }
    }
}
