using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Commands;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;

namespace FenraTix.Simulation.Entities;

/// <summary>
/// A building standing in the world. Each kind of building has its own subclass, which steps
/// itself every tick and writes its own state into the save (and so into the checksum).
/// </summary>
public abstract class Entity
{
    protected Entity(long id, BuildingDefinition definition, GridPos origin, Direction facing, int level, int ownerId)
    {
        Id = id;
        Definition = definition;
        Origin = origin;
        Facing = facing;
        Level = level;
        OwnerId = ownerId;
    }

    /// <summary>Unique in its world and never reused, so views can key on it.</summary>
    public long Id { get; }

    /// <summary>What was built.</summary>
    public BuildingDefinition Definition { get; }

    /// <summary>The footprint's minimum corner.</summary>
    public GridPos Origin { get; internal set; }

    /// <summary>The front side, which places the ports.</summary>
    public Direction Facing { get; internal set; }

    /// <summary>Build level, 0 (the ground) to 3.</summary>
    public int Level { get; }

    /// <summary>Side of the square footprint in cells.</summary>
    public int Size => Definition.Size;

    /// <summary>The player who built it; 0 or less is nobody.</summary>
    public int OwnerId { get; }

    /// <summary>True while cables join it to a grid.</summary>
    public bool IsOnPowerGrid { get; internal set; }

    /// <summary>Share of its grid's demand the grid meets, per mille; 0 off the grid.</summary>
    public int PowerSatisfaction { get; internal set; }

    /// <summary>Whether a cell lies under the footprint.</summary>
    internal bool Covers(GridPos cell)
        => cell.X >= Origin.X && cell.X < Origin.X + Size && cell.Z >= Origin.Z && cell.Z < Origin.Z + Size;

    /// <summary>
    /// A footprint cell by its column, counted from the left looking forward, and its row,
    /// counted from the back: the layout the ports' columns use.
    /// </summary>
    internal GridPos CellAt(int column, int row)
    {
        int last = Size - 1;
        return Facing switch
        {
            Direction.East => new GridPos(Origin.X + row, Origin.Z + last - column),
            Direction.South => new GridPos(Origin.X + last - column, Origin.Z + last - row),
            Direction.West => new GridPos(Origin.X + last - row, Origin.Z + column),
            _ => new GridPos(Origin.X + column, Origin.Z + row),
        };
    }

    /// <summary>
    /// Where a port stands: the footprint cell behind it and the way items cross it (inwards for
    /// an input, outwards for an output). The cell beyond is <c>inside.Step(travel)</c> for an
    /// output and <c>inside.Step(travel.Opposite())</c> for an input.
    /// </summary>
    internal void PortCell(PortDefinition port, out GridPos inside, out Direction travel)
    {
        bool front = port.Side == PortSide.Front;
        inside = CellAt(port.Column, front ? Size - 1 : 0);
        Direction outwards = front ? Facing : Facing.Opposite();
        travel = port.Flow == PortFlow.Output ? outwards : outwards.Opposite();
    }

    /// <summary>
    /// Whether an item that leaves cell <paramref name="from"/> going <paramref name="travel"/> on
    /// <paramref name="level"/> comes in here: through an input port unless a subclass says otherwise.
    /// </summary>
    internal virtual bool AcceptsFrom(GridPos from, Direction travel, int level)
        => level == Level && HasPort(PortFlow.Input, from.Step(travel), travel);

    /// <summary>
    /// Whether this building sends items into <paramref name="cell"/> going
    /// <paramref name="travel"/> on <paramref name="level"/>: through an output port unless a
    /// subclass says otherwise.
    /// </summary>
    internal virtual bool FeedsInto(GridPos cell, Direction travel, int level)
        => level == Level && HasPort(PortFlow.Output, cell.Step(travel.Opposite()), travel);

    /// <summary>
    /// Takes one item handed over from cell <paramref name="from"/>; false leaves it with the
    /// sender, which tries again later.
    /// </summary>
    internal virtual bool TryInsert(SimWorld world, BeltItem item, GridPos from, Direction travel, int level) => false;

    /// <summary>The stock a player reaches in a section of the building's window; null where it has none.</summary>
    internal virtual Inventory SectionOf(ContainerSection section) => null;

    /// <summary>
    /// How many of an item a player may put into a section by hand; the stock's own slots limit
    /// it further.
    /// </summary>
    internal virtual int RoomFor(ContainerSection section, ItemType type) => int.MaxValue;

    /// <summary>Adds everything the building holds to <paramref name="into"/>, for the crate left when it goes.</summary>
    internal virtual void DropContents(List<ItemStack> into)
    {
    }

    /// <summary>How fast it may work, per mille: its grid's share, or full speed where machines need no power.</summary>
    protected int PowerPermille(SimWorld world) => world.MachinesNeedPower ? Math.Max(0, Math.Min(PowerSatisfaction, 1000)) : 1000;

    /// <summary>
    /// Puts a new item out through one output port onto the belt or into the building beyond;
    /// true when it was taken.
    /// </summary>
    protected bool Output(SimWorld world, PortDefinition port, ItemType type)
    {
        PortCell(port, out GridPos inside, out Direction travel);
        if (!world.Deliver(inside, travel, Level, new BeltItem(world.NextItemId, type, 0)))
        {
            return false;
        }
        world.NextItemId++;
        return true;
    }

    /// <summary>
    /// The item waiting at the front edge of a belt that feeds one of the input ports; None when
    /// no belt holds one there. A machine that refuses it is jammed.
    /// </summary>
    protected ItemType WaitingAtInput(SimWorld world)
    {
        foreach (PortDefinition port in Definition.Ports)
        {
            if (port.Flow != PortFlow.Input)
            {
                continue;
            }
            PortCell(port, out GridPos inside, out Direction travel);
            if (world.EntityAt(inside.Step(travel.Opposite()), Level) is ConveyorEntity belt && belt.FeedsInto(inside, travel, Level)
                && belt.Items.Count > 0 && belt.Items[0].Progress == SimConstants.SubunitsPerTile)
            {
                return belt.Items[0].Type;
            }
        }
        return ItemType.None;
    }

    /// <summary>Whether a port of this flow has its footprint cell at <paramref name="inside"/> and items crossing it going <paramref name="travel"/>.</summary>
    private bool HasPort(PortFlow flow, GridPos inside, Direction travel)
    {
        foreach (PortDefinition port in Definition.Ports)
        {
            if (port.Flow != flow)
            {
                continue;
            }
            PortCell(port, out GridPos cell, out Direction way);
            if (cell == inside && way == travel)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>One tick of the building's work.</summary>
    internal virtual void Update(SimWorld world)
    {
    }

    /// <summary>Writes what the subclass keeps beyond the common fields.</summary>
    internal virtual void Save(BinaryWriter writer)
    {
    }

    /// <summary>Reads what <see cref="Save"/> wrote.</summary>
    internal virtual void Load(BinaryReader reader)
    {
    }

    /// <summary>The right subclass for a definition.</summary>
    internal static Entity Create(long id, BuildingDefinition definition, GridPos origin, Direction facing, int level, int ownerId)
    {
        switch (definition.Kind)
        {
            case BuildingKind.Smelter:
            case BuildingKind.Shaper:
            case BuildingKind.Assembler:
            case BuildingKind.Cracker:
                return new CrafterEntity(id, definition, origin, facing, level, ownerId);
            case BuildingKind.Drill:
                return new DrillEntity(id, definition, origin, facing, level, ownerId);
            case BuildingKind.AnalysisRig:
                return new AnalysisRigEntity(id, definition, origin, facing, level, ownerId);
            case BuildingKind.Recycler:
                return new RecyclerEntity(id, definition, origin, facing, level, ownerId);
            case BuildingKind.Crate:
            case BuildingKind.Container:
            case BuildingKind.LoadingStation:
            case BuildingKind.UnloadingStation:
                return new CrateEntity(id, definition, origin, facing, level, ownerId);
            case BuildingKind.Conveyor:
                return new ConveyorEntity(id, definition, origin, facing, level, ownerId);
            case BuildingKind.Splitter:
            case BuildingKind.Merger:
            case BuildingKind.Sorter:
                return new SplitterEntity(id, definition, origin, facing, level, ownerId);
            case BuildingKind.Foundation:
                return new FoundationEntity(id, definition, origin, facing, level, ownerId);
            case BuildingKind.Pipe:
                return new PipeEntity(id, definition, origin, facing, level, ownerId);
            case BuildingKind.BeltSensor:
            case BuildingKind.StorageSensor:
            case BuildingKind.LogicGate:
                return new LogicEntity(id, definition, origin, facing, level, ownerId);
            case BuildingKind.DropshipPad:
                return new DropshipPadEntity(id, definition, origin, facing, level, ownerId);
            case BuildingKind.Rail:
            case BuildingKind.RailSignal:
                return new RailEntity(id, definition, origin, facing, level, ownerId);
            case BuildingKind.Locomotive:
                return new TrainEntity(id, definition, origin, facing, level, ownerId);
            case BuildingKind.FreightArray:
                return new FreightArrayEntity(id, definition, origin, facing, level, ownerId);
            case BuildingKind.PowerPole:
                return new PowerPoleEntity(id, definition, origin, facing, level, ownerId);
            case BuildingKind.StokerBoiler:
            case BuildingKind.SteamPlant:
            case BuildingKind.FusionCore:
                return new StokerBoilerEntity(id, definition, origin, facing, level, ownerId);
            case BuildingKind.WellPump:
                return new WellPumpEntity(id, definition, origin, facing, level, ownerId);
            case BuildingKind.Wellhead:
                return new WellheadEntity(id, definition, origin, facing, level, ownerId);
            case BuildingKind.SolarArray:
            case BuildingKind.GeothermalPlant:
                return new RenewableEntity(id, definition, origin, facing, level, ownerId);
            case BuildingKind.HydroTurbine:
                return new HydroTurbineEntity(id, definition, origin, facing, level, ownerId);
            case BuildingKind.Battery:
                return new BatteryEntity(id, definition, origin, facing, level, ownerId);
            default:
                throw new InvalidDataException($"The simulation has no {definition.Name} yet.");
        }
    }
}
