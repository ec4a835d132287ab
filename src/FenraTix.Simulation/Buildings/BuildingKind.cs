namespace FenraTix.Simulation.Buildings;

/// <summary>
/// Values are explicit so kinds keep the same number; add new kinds at the end rather than
/// renumbering.
/// </summary>
public enum BuildingKind
{
    Conveyor = 0,
    Crate = 1,
    Drill = 2,
    Smelter = 3,
    Shaper = 4,
    Assembler = 5,
    Splitter = 6,
    Merger = 7,
    PowerPole = 8,
    StokerBoiler = 9,
    WellPump = 10,
    Container = 11,
    Pipe = 12,
    Foundation = 13,
    AnalysisRig = 14,
    Wellhead = 15,
    Cracker = 16,
    Rail = 17,
    RailSignal = 18,
    LoadingStation = 19,
    UnloadingStation = 20,
    Locomotive = 21,
    HydroTurbine = 22,
    DropshipPad = 23,
    FreightArray = 24,
    SteamPlant = 25,
    SolarArray = 26,
    Battery = 27,
    GeothermalPlant = 28,
    FusionCore = 29,
    BeltSensor = 30,
    StorageSensor = 31,
    LogicGate = 32,
    Sorter = 33,
    Recycler = 34,

    // Kinds the client's build catalogue sorts that no building definition has: they stand after
    // every kind in use, so no building, save or report meets them.
    DistributionPalletizer = 35,
    FluidTank = 36,
    GasTurbine = 37,
    Helipad = 38,
    LiftConveyor = 39,
    Miniport = 40,
    OverflowGate = 41,
    PowerSwitch = 42,
    PrioritySplitter = 43,
    RelayTower = 44,
    Road = 45,
    Truck = 46,
    Tunnel = 47,
    UndergroundBelt = 48,
    WindTurbine = 49,
}
