using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Commands;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;

namespace FenraTix.Simulation.Entities;

/// <summary>
/// A fuel-burning power plant: the Stoker Boiler (Anthracite Coal), the High-Pressure Steam
/// Plant (Pressurized Fuel) and the Fusion Core (Iridium Billets). It holds ten fuel, fed at its
/// input port or by hand, needs one Well Pump's water, and burns only what its grid uses: one
/// fuel lasts four seconds at full output (15 a minute).
/// </summary>
public sealed class StokerBoilerEntity : Entity
{
    /// <summary>Ticks one fuel lasts at full output.</summary>
    internal const int TicksPerFuel = 240;

    /// <summary>Fuel it holds at most.</summary>
    internal const int FuelCapacity = 10;

    private readonly Inventory _fuel;

    /// <summary>What is left of the fuel burning now, in kW·ticks.</summary>
    private long _burning;

    internal StokerBoilerEntity(long id, BuildingDefinition definition, GridPos origin, Direction facing, int level, int ownerId)
        : base(id, definition, origin, facing, level, ownerId)
    {
        FuelType = definition.Kind switch
        {
            BuildingKind.SteamPlant => ItemType.PressurizedFuel,
            BuildingKind.FusionCore => ItemType.IridiumBillet,
            _ => ItemType.AnthraciteCoal,
        };
        _fuel = new Inventory(1, FuelType, FuelCapacity);
    }

    /// <summary>What it gives its grid this tick, in kW.</summary>
    public int OutputKw { get; internal set; }

    /// <summary>What it burns.</summary>
    public ItemType FuelType { get; }

    /// <summary>Fuel waiting, of <see cref="FuelCapacity"/>.</summary>
    public int Fuel => _fuel.CountOf(FuelType);

    /// <summary>True while a Well Pump of its own gives it water.</summary>
    public bool HasWater { get; private set; }

    /// <summary>Whether it could give power now: water, and fuel waiting or burning.</summary>
    internal bool CanBurn => HasWater && (Fuel > 0 || _burning > 0);

    /// <summary>Working while it gives power; otherwise what it lacks, or standby when its grid wants nothing.</summary>
    public MachineStatus GetStatus(out StatusReason reason)
    {
        reason = !HasWater ? StatusReason.NoWater
            : !CanBurn ? StatusReason.NoFuel
            : !IsOnPowerGrid ? StatusReason.NotConnected
            : OutputKw == 0 ? StatusReason.Standby
            : StatusReason.None;
        return reason switch
        {
            StatusReason.None => MachineStatus.Working,
            StatusReason.Standby => MachineStatus.Idle,
            _ => MachineStatus.Error,
        };
    }

    internal override bool TryInsert(SimWorld world, BeltItem item, GridPos from, Direction travel, int level)
        => item.Type == FuelType && AcceptsFrom(from, travel, level) && _fuel.Add(item.Type, 1) == 1;

    /// <summary>The fuel store; the window shows it as the contents, and fuel put in by hand is an input.</summary>
    internal override Inventory SectionOf(ContainerSection section)
        => section == ContainerSection.Main ? _fuel : null;

    internal override void DropContents(List<ItemStack> into)
    {
        if (Fuel > 0)
        {
            into.Add(new ItemStack(FuelType, Fuel));
        }
    }

    internal override void Update(SimWorld world) => HasWater = world.Pipes.HasWater(world, this);

    /// <summary>Burns what it gave this tick, lighting new fuel as the last runs out.</summary>
    internal void Burn(SimWorld world)
    {
        long perFuel = (long)Definition.PowerOutputKw * TicksPerFuel;
        while (_burning < OutputKw && Fuel > 0)
        {
            _fuel.Remove(FuelType, 1);
            world.Stats.Consume(FuelType, 1);
            _burning += perFuel;
        }
        _burning = Math.Max(0, _burning - OutputKw);
    }

    internal override void Save(BinaryWriter writer)
    {
        _fuel.Save(writer);
        writer.Write(_burning);
        writer.Write(OutputKw);
        writer.Write(HasWater);
    }

    internal override void Load(BinaryReader reader)
    {
        _fuel.Load(reader);
        _burning = reader.ReadInt64();
        OutputKw = reader.ReadInt32();
        HasWater = reader.ReadBoolean();
    }
}
