/*
 * Describes the fixed shape of every prototype building: footprint, item ports, recipes, power
 * draw or output, pole reach, ramp rise and cable points. CreatePrototypeSet builds the whole list
 * in one call, giving each building an id equal to its position from 0 to 38, the same ids
 * BuildCosts prices. A BuildingDefinition's placement flags are all derived from its Kind and
 * Rise, so where a kind may be placed depends on which exclusion lists name it. Ports are plain
 * flow, side and column values, and Recipe pairs a tick count with one output stack and any number
 * of input stacks.
 */
namespace FenraTix.Simulation.Buildings;

using FenraTix.Simulation.Items;

/// <summary>
/// One building as the simulation sees it: what it is, how big it is, and which faces can talk.
/// </summary>
public sealed class BuildingDefinition
{
    public BuildingDefinition( int id, string name, BuildingKind kind, int size,
        PortDefinition[] ports = null, Recipe[] recipes = null, int powerUseKw = 0, int powerOutputKw = 0, int poleReach = 0,
        int rise = 0, int cablePoints = 0 )
    {
        // Zero or negative sizes are rejected, so Size is always at least 1; no other argument is
        // checked.
        if ( size < 1 ) throw new ArgumentOutOfRangeException( nameof( size ), size, "A building covers at least one cell." );

        Id = id;
        Name = name;
        Kind = kind;
        Size = size;
        // Missing ports or recipes become empty arrays, so Ports and Recipes are never null and
        // can be looped over directly.
        Ports = ports ?? Array.Empty<PortDefinition>();
        Recipes = recipes ?? Array.Empty<Recipe>();
        PowerUseKw = powerUseKw;
        PowerOutputKw = powerOutputKw;
        PoleReach = poleReach;
        Rise = rise;
        CablePoints = cablePoints;
    }

    /// <summary>Cable points this building offers; zero where it has none.</summary>
    public int CablePoints { get; }

    /// <summary>Levels a ramp cell lifts whatever runs across it by — 1 climbs, -1 descends, 0 is not a ramp.</summary>
    public int Rise { get; }

    /// <summary>
    /// Ramp Up and Pipe Riser give 1 and Ramp Down gives -1; every other prototype leaves Rise at
    /// 0.
    /// </summary>
    public bool IsRamp => Rise != 0;

    /// <summary>Whether this building can be raised off the ground: conveyors and pipe.</summary>
    public bool CanBeElevated => Kind is BuildingKind.Conveyor or BuildingKind.Pipe;

    /// <summary>
    /// Whether this building may sit on a placed piece of <see cref="BuildingKind.Foundation"/>
    /// instead of the ground.
    /// </summary>
    public bool CanStandOnFoundation =>
        !CanBeElevated
        && Kind != BuildingKind.Foundation
        && Kind != BuildingKind.Drill
        && Kind != BuildingKind.WellPump
        && Kind != BuildingKind.Wellhead
        && Kind != BuildingKind.Rail
        && Kind != BuildingKind.RailSignal
        && Kind != BuildingKind.Locomotive
        && Kind != BuildingKind.HydroTurbine;

    /// <summary>Whether the build level changes where this building sits at all.</summary>
    public bool UsesBuildLevel => CanBeElevated || Kind == BuildingKind.Foundation || CanStandOnFoundation;

    /// <summary>
    /// In the prototype set a building either draws power or produces it, never both; the Lithium
    /// Battery and the unpowered buildings leave both at 0.
    /// </summary>
    public int PowerUseKw { get; }
    public int PowerOutputKw { get; }
    /// <summary>
    /// Only the two power poles set a reach: 12 for the Pylon and 40 for the Relay Tower.
    /// </summary>
    public int PoleReach { get; }
    /// <summary>
    /// Equals the definition's index in CreatePrototypeSet and the key BuildCosts.Of switches on.
    /// </summary>
    public int Id { get; }
    public string Name { get; }
    public BuildingKind Kind { get; }
    /// <summary>
    /// At least 1; the prototype set uses 1, 2, 3 and 5, and every port column it defines lies
    /// between 0 and Size - 1.
    /// </summary>
    public int Size { get; }
    public IReadOnlyList<PortDefinition> Ports { get; }
    public IReadOnlyList<Recipe> Recipes { get; }

    /// <summary>
    /// Whether the terrain under this building has to be flat before it can be placed.
    /// </summary>
    public bool RequiresFlatGround => Kind != BuildingKind.Conveyor
        && Kind != BuildingKind.Pipe && Kind != BuildingKind.Foundation && Kind != BuildingKind.Rail && Kind != BuildingKind.RailSignal
        && Kind != BuildingKind.HydroTurbine;

    /// <summary>
    /// The first port with the given flow, if this building has one.
    /// </summary>
    public bool TryGetPort( PortFlow flow, out PortDefinition port )
    {
        // Scans Ports in declared order, so on a building with two inputs, such as the Container,
        // the column 0 input wins.
        foreach ( var candidate in Ports )
        {
            if ( candidate.Flow == flow )
            {
                port = candidate;
                return true;
            }
        }

        // With no match the out value is a default PortDefinition and means nothing; callers go by
        // the false result.
        port = default;
        return false;
    }
}

/// <summary>
/// The prototype buildings, written down once.
/// </summary>
public static class BuildingDefinitions
{
    /// <summary>
    /// Per-machine power draw in kW, passed as powerUseKw below; the Stoker Boiler constant is used
    /// instead as that building's output.
    /// </summary>
    public const int DrillKw = 4000;
    public const int BlastKilnKw = 6000;
    public const int ShaperKw = 3000;
    public const int AssemblerKw = 8000;
    public const int AnalysisRigKw = 2000;
    public const int WellheadKw = 3000;
    public const int CrackerKw = 5000;
    public const int StokerBoilerKw = 25000;

    /// <summary>Cable points a Pylon offers.</summary>
    public const int PylonCablePoints = 4;

    /// <summary>Cable points a Relay Tower offers.</summary>
    public const int RelayTowerCablePoints = 8;

    /// <summary>Cable points a powered machine offers.</summary>
    public const int MachineCablePoints = 2;

    public const int HydroTurbineMinKw = 45000;
    /// <summary>
    /// The turbine definition declares HydroTurbineMaxKw, 80000 kW, as its output; the minimum is
    /// not part of the definition.
    /// </summary>
    public const int HydroTurbineMaxKw = 80000;

    /// <summary>
    /// Two back inputs and two front outputs at columns 0 and 1, shaped for a size-2 building; a
    /// new array per call keeps the Loading and Unloading Stations from sharing one.
    /// </summary>
    private static PortDefinition[] ContainerPorts() => new[]
    {
        new PortDefinition( PortFlow.Input, PortSide.Back, 0 ),
        new PortDefinition( PortFlow.Input, PortSide.Back, 1 ),
        new PortDefinition( PortFlow.Output, PortSide.Front, 0 ),
        new PortDefinition( PortFlow.Output, PortSide.Front, 1 ),
    };

    /// <summary>
    /// One back input per column, so BackInputs(3) gives inputs at columns 0, 1 and 2 for the
    /// size-3 Cargo Dropship Pad.
    /// </summary>
    private static PortDefinition[] BackInputs( int size )
    {
        var ports = new PortDefinition[size];
        for ( var i = 0; i < size; i++ ) ports[i] = new PortDefinition( PortFlow.Input, PortSide.Back, i );
        return ports;
    }

    /// <summary>
    /// An input on the back and an output on the front at the same column; the Blast Kiln and
    /// Shaper use column 0 and the Assembler column 1.
    /// </summary>
    private static PortDefinition[] InAndOut( int column ) => new[]
    {
        new PortDefinition( PortFlow.Input, PortSide.Back, column ),
        new PortDefinition( PortFlow.Output, PortSide.Front, column ),
    };

    /// <summary>
    /// Returns new objects on each call, listed in id order so that entry i has Id i. Recipe ids
    /// are grouped by machine: 1 to 7 for the Blast Kiln, 10 to 12 for the Shaper, 20 to 24 for the
    /// Assembler, and 30 and 31 for the Cracker. The Cracker's recipes list no inputs, so their
    /// Inputs are empty and Uses is false for every item. Single-port machines put that port at the
    /// middle column, for example column 1 on the size-3 Drill and column 2 on the size-5 Fusion
    /// Core.
    /// </summary>
    public static IReadOnlyList<BuildingDefinition> CreatePrototypeSet()
    {
        return new[]
        {
            new BuildingDefinition( 0, "Beltway", BuildingKind.Conveyor, 1 ),
            new BuildingDefinition( 1, "Crate", BuildingKind.Crate, 1 ),
            new BuildingDefinition( 2, "Drill", BuildingKind.Drill, 3,
                new[] { new PortDefinition( PortFlow.Output, PortSide.Front, 1 ) },
                powerUseKw: DrillKw,
                cablePoints: MachineCablePoints ),
            new BuildingDefinition( 3, "Blast Kiln", BuildingKind.Smelter, 2, InAndOut( 0 ),
                new[]
                {
                    new Recipe( 1, 120, Stack( ItemType.CastIron, 1 ), Stack( ItemType.Ferrite ) ),
                    new Recipe( 2, 120, Stack( ItemType.RefinedCopper ), Stack( ItemType.Cuprite ) ),
                    new Recipe( 3, 120, Stack( ItemType.FusedGlass ), Stack( ItemType.SilicaSand ) ),
                    new Recipe( 4, 180, Stack( ItemType.IndustrialConcrete ), Stack( ItemType.BasaltStone, 2 ) ),
                    new Recipe( 5, 180, Stack( ItemType.Duralumin ), Stack( ItemType.Bauxite, 2 ) ),
                    new Recipe( 6, 180, Stack( ItemType.LithiumCarbonate ), Stack( ItemType.LithiaBrine, 2 ) ),
                    new Recipe( 7, 240, Stack( ItemType.IridiumBillet ), Stack( ItemType.Iridium ) ),
                },
                powerUseKw: BlastKilnKw,
                cablePoints: MachineCablePoints ),
            new BuildingDefinition( 4, "Shaper", BuildingKind.Shaper, 2,
                InAndOut( 0 ),
                new[]
                {
                    new Recipe( 10, 60, Stack( ItemType.IronRod, 1 ), Stack( ItemType.CastIron ) ),
                    new Recipe( 11, 60, Stack( ItemType.CopperWire, 2 ), Stack( ItemType.RefinedCopper ) ),
                    new Recipe( 12, 120, Stack( ItemType.RolledSteelPlate ), Stack( ItemType.TemperedSteel ) ),
                },
                powerUseKw: ShaperKw,
                cablePoints: MachineCablePoints ),
            new BuildingDefinition( 5, "Assembler", BuildingKind.Assembler, 3, InAndOut( 1 ),
                new[]
                {
                    new Recipe( 20, 180, Stack( ItemType.TemperedSteel ), Stack( ItemType.CastIron ), Stack( ItemType.AnthraciteCoal ) ),
                    new Recipe( 21, 240, Stack( ItemType.StructuralGirder ), Stack( ItemType.RolledSteelPlate ), Stack( ItemType.IronRod, 2 ) ),
                    new Recipe( 22, 240, Stack( ItemType.MicroLogicBoard ), Stack( ItemType.CopperWire, 2 ), Stack( ItemType.FusedGlass ) ),
                    new Recipe( 23, 300, Stack( ItemType.BatteryCell ), Stack( ItemType.LithiumCarbonate ), Stack( ItemType.CopperWire, 2 ), Stack( ItemType.Duralumin ) ),
                    new Recipe( 24, 360, Stack( ItemType.SuperconductingCore ), Stack( ItemType.IridiumBillet ), Stack( ItemType.MicroLogicBoard ), Stack( ItemType.CopperWire, 2 ) ),
                },
                powerUseKw: AssemblerKw,
                cablePoints: MachineCablePoints ),
            new BuildingDefinition( 6, "Splitter", BuildingKind.Splitter, 1 ),
            new BuildingDefinition( 7, "Merger", BuildingKind.Merger, 1 ),
            new BuildingDefinition( 8, "Pylon", BuildingKind.PowerPole, 1, poleReach: 12, cablePoints: PylonCablePoints ),
            new BuildingDefinition( 9, "Relay Tower", BuildingKind.PowerPole, 1, poleReach: 40, cablePoints: RelayTowerCablePoints ),
            new BuildingDefinition( 10, "Stoker Boiler", BuildingKind.StokerBoiler, 3,
                new[] { new PortDefinition( PortFlow.Input, PortSide.Back, 1 ) },
                powerOutputKw: StokerBoilerKw,
                cablePoints: MachineCablePoints ),
            new BuildingDefinition( 11, "Well Pump", BuildingKind.WellPump, 1 ),
            new BuildingDefinition( 12, "Ramp Up", BuildingKind.Conveyor, 1, rise: 1 ),
            new BuildingDefinition( 13, "Ramp Down", BuildingKind.Conveyor, 1, rise: -1 ),
            new BuildingDefinition( 14, "Container", BuildingKind.Container, 2,
                new[]
                {
                    new PortDefinition( PortFlow.Input, PortSide.Back, 0 ),
                    new PortDefinition( PortFlow.Input, PortSide.Back, 1 ),

                    new PortDefinition( PortFlow.Output, PortSide.Front, 0 ),
                    new PortDefinition( PortFlow.Output, PortSide.Front, 1 ),
                } ),
            new BuildingDefinition( 15, "Pipe", BuildingKind.Pipe, 1 ),
            new BuildingDefinition( 16, "Pipe Riser", BuildingKind.Pipe, 1, rise: 1 ),
            new BuildingDefinition( 17, "Foundation", BuildingKind.Foundation, 1 ),
            new BuildingDefinition( 18, "Prototype Analysis Rig", BuildingKind.AnalysisRig, 2,
                new[] { new PortDefinition( PortFlow.Input, PortSide.Back, 0 ) },
                powerUseKw: AnalysisRigKw,
                cablePoints: MachineCablePoints ),
            new BuildingDefinition( 19, "Wellhead", BuildingKind.Wellhead, 2,
                powerUseKw: WellheadKw,
                cablePoints: MachineCablePoints ),
            new BuildingDefinition( 20, "Cracker", BuildingKind.Cracker, 2,
                new[] { new PortDefinition( PortFlow.Output, PortSide.Front, 0 ) },
                new[]
                {
                    new Recipe( 30, 120, Stack( ItemType.SyntheticPolymer ) ),
                    new Recipe( 31, 90, Stack( ItemType.PressurizedFuel ) ),
                },
                powerUseKw: CrackerKw,
                cablePoints: MachineCablePoints ),
            new BuildingDefinition( 21, "Rail", BuildingKind.Rail, 1 ),
            new BuildingDefinition( 22, "Rail Signal", BuildingKind.RailSignal, 1 ),
            new BuildingDefinition( 23, "Loading Station", BuildingKind.LoadingStation, 2, ContainerPorts() ),
            new BuildingDefinition( 24, "Unloading Station", BuildingKind.UnloadingStation, 2, ContainerPorts() ),
            new BuildingDefinition( 25, "Locomotive", BuildingKind.Locomotive, 1 ),
            new BuildingDefinition( 26, "Run-of-River Turbine", BuildingKind.HydroTurbine, 2,
                powerOutputKw: HydroTurbineMaxKw,
                cablePoints: MachineCablePoints ),
            new BuildingDefinition( 27, "Cargo Dropship Pad", BuildingKind.DropshipPad, 3, BackInputs( 3 ) ),
            new BuildingDefinition( 28, "Orbital Freight Array", BuildingKind.FreightArray, 5, BackInputs( 5 ) ),
            new BuildingDefinition( 29, "High-Pressure Steam Plant", BuildingKind.SteamPlant, 3,
                new[] { new PortDefinition( PortFlow.Input, PortSide.Back, 1 ) },
                powerOutputKw: 120000,
                cablePoints: MachineCablePoints ),
            new BuildingDefinition( 30, "Solar Array", BuildingKind.SolarArray, 2,
                powerOutputKw: 40000,
                cablePoints: MachineCablePoints ),
            new BuildingDefinition( 31, "Lithium Battery", BuildingKind.Battery, 1,
                cablePoints: MachineCablePoints ),
            new BuildingDefinition( 32, "Geothermal Plant", BuildingKind.GeothermalPlant, 3,
                powerOutputKw: 200000,
                cablePoints: MachineCablePoints ),
            new BuildingDefinition( 33, "Fusion Core", BuildingKind.FusionCore, 5,
                new[] { new PortDefinition( PortFlow.Input, PortSide.Back, 2 ) },
                powerOutputKw: 1200000,
                cablePoints: MachineCablePoints ),
            new BuildingDefinition( 34, "Belt Sensor", BuildingKind.BeltSensor, 1 ),
            new BuildingDefinition( 35, "Storage Sensor", BuildingKind.StorageSensor, 1 ),
            new BuildingDefinition( 36, "Logic Gate", BuildingKind.LogicGate, 1 ),
            new BuildingDefinition( 37, "Sorter", BuildingKind.Sorter, 1 ),
            new BuildingDefinition( 38, "Recycler", BuildingKind.Recycler, 2,
                new[] { new PortDefinition( PortFlow.Input, PortSide.Back, 0 ) } ),
        };
    }

    /// <summary>
    /// Count defaults to 1, so Stack(ItemType.Ferrite) is one unit; recipe 1 thus turns one Ferrite
    /// into one CastIron in 120 ticks.
    /// </summary>
    private static ItemStack Stack( ItemType type, int count = 1 ) => new( type, count );
}

/// <summary>
/// Where a building exchanges items: the flow direction, the face it sits on and the column along
/// that face counted from 0. As a value type it lets TryGetPort hand back a default instance when
/// no port matches.
/// </summary>
public readonly struct PortDefinition
{
    public PortDefinition( PortFlow flow, PortSide side, int column )
    {
        Flow = flow;
        Side = side;
        Column = column;
    }

    public PortFlow Flow { get; }
    public PortSide Side { get; }
    public int Column { get; }
}

/// <summary>
/// How a machine turns what it is given into something else.
/// </summary>
public sealed class Recipe
{
    /// <summary>
    /// Inputs keeps the array passed as params, so a recipe given no inputs gets an empty array
    /// rather than null. Ticks is stored as given; the prototype set uses values from 60 to 360.
    /// </summary>
    public Recipe( int id, int ticks, ItemStack output, params ItemStack[] inputs )
    {
        Id = id;
        Ticks = ticks;
        Output = output;
        Inputs = inputs;
    }

    public int Id { get; }
    public int Ticks { get; }
    public ItemStack Output { get; }
    public IReadOnlyList<ItemStack> Inputs { get; }

    /// <summary>Whether this recipe takes the given kind at all.</summary>
    public bool Uses( ItemType type )
    {
        // Checks only the item type and ignores stack counts, so an input of Stack(CopperWire, 2)
        // still matches CopperWire.
        foreach ( var input in Inputs ) if ( input.Type == type ) return true;
        return false;
    }
}
