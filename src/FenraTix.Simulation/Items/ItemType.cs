namespace FenraTix.Simulation.Items;

/// <summary>
/// None is zero and marks an empty slot; keep numbers stable and add new items at the end.
/// </summary>
public enum ItemType
{
    None = 0,
    Ferrite = 1,
    Cuprite = 2,
    AnthraciteCoal = 3,
    BasaltStone = 4,
    SilicaSand = 5,
    CastIron = 6,
    RefinedCopper = 7,
    FusedGlass = 8,
    TemperedSteel = 9,
    IndustrialConcrete = 10,
    IronRod = 11,
    CopperWire = 12,
    RolledSteelPlate = 13,
    StructuralGirder = 14,
    MicroLogicBoard = 15,
    CrudeHydrocarbons = 16,
    SyntheticPolymer = 17,
    PressurizedFuel = 18,
    Bauxite = 19,
    LithiaBrine = 20,
    Iridium = 21,
    GeothermalVent = 22,
    Duralumin = 23,
    LithiumCarbonate = 24,
    IridiumBillet = 25,
    BatteryCell = 26,
    SuperconductingCore = 27,

    // Names the client's windows test against that are no item: they stand past ItemTypes.Count,
    // so no stock, belt, recipe or command holds them.
    BasicFrame = 28,
    Lithium = 29,
    FoundationBlock = 30,
    FuelCell = 31,
    ColonyModule = 32,
    Power = 33,
    StackingMachineV0 = 34,
}
