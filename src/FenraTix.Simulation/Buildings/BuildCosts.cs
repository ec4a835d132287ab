/*
 * Gives the items a building consumes when it is placed, looked up by definition id through one
 * switch. The ids are the ones CreatePrototypeSet assigns, so entry 37 is the Sorter and 38 the
 * Recycler even though they sit out of numeric order here. Each known id builds a fresh array of
 * one to three stacks through the Cost overloads, in the order its item and count pairs are
 * written. Ids with no entry, negatives included, get the shared empty array.
 */
namespace FenraTix.Simulation.Buildings;

using FenraTix.Simulation.Items;

/// <summary>
/// What a building takes to put down, keyed by its <see cref="BuildingDefinition.Id"/>.
/// </summary>
public static class BuildCosts
{
    public const int CableCopperWire = 2;

    /// <summary>
    /// Each arm is a constant pattern, so arm order has no effect, and "6 or 7" style arms let
    /// paired buildings share a price. For example, Of(37) returns CastIron 4, IronRod 2 and
    /// CopperWire 2, Of(12) and Of(13) both return CastIron 3, and Of(99) returns an empty list.
    /// </summary>
    public static IReadOnlyList<ItemStack> Of( int definitionId ) => definitionId switch
    {
        0 => Cost( ItemType.CastIron, 1 ),                                                        // Beltway
        1 => Cost( ItemType.CastIron, 5 ),                                                        // Crate
        2 => Cost( ItemType.Ferrite, 20, ItemType.BasaltStone, 10 ),                              // Drill
        3 => Cost( ItemType.BasaltStone, 30 ),                                                    // Blast Kiln
        4 => Cost( ItemType.CastIron, 20, ItemType.RefinedCopper, 5 ),                            // Shaper
        5 => Cost( ItemType.RolledSteelPlate, 15, ItemType.CopperWire, 10 ),                      // Assembler
        6 or 7 => Cost( ItemType.CastIron, 4, ItemType.IronRod, 2 ),                              // Splitter, Merger
        37 => Cost( ItemType.CastIron, 4, ItemType.IronRod, 2, ItemType.CopperWire, 2 ),          // Sorter
        8 => Cost( ItemType.CastIron, 4, ItemType.RefinedCopper, 2 ),                             // Pylon
        9 => Cost( ItemType.IronRod, 10, ItemType.CopperWire, 6 ),                                // Relay Tower
        10 => Cost( ItemType.CastIron, 20, ItemType.BasaltStone, 20 ),                            // Stoker Boiler
        11 => Cost( ItemType.CastIron, 10 ),                                                      // Well Pump
        12 or 13 => Cost( ItemType.CastIron, 3 ),                                                 // Ramp Up, Ramp Down
        14 => Cost( ItemType.CastIron, 30 ),                                                      // Container
        15 => Cost( ItemType.IronRod, 1 ),                                                        // Pipe
        16 => Cost( ItemType.IronRod, 3 ),                                                        // Pipe Riser
        17 => Cost( ItemType.IndustrialConcrete, 4 ),                                             // Foundation
        38 => Cost( ItemType.CastIron, 15, ItemType.IronRod, 5 ),                                 // Recycler
        18 => Cost( ItemType.CastIron, 20, ItemType.RefinedCopper, 10 ),                          // Prototype Analysis Rig
        19 => Cost( ItemType.RolledSteelPlate, 20, ItemType.StructuralGirder, 5 ),                // Wellhead
        20 => Cost( ItemType.StructuralGirder, 10, ItemType.MicroLogicBoard, 5 ),                 // Cracker
        21 => Cost( ItemType.IronRod, 2, ItemType.IndustrialConcrete, 1 ),                        // Rail
        22 => Cost( ItemType.IronRod, 4, ItemType.CopperWire, 2 ),                                // Rail Signal
        23 or 24 => Cost( ItemType.CastIron, 30, ItemType.RolledSteelPlate, 10 ),                 // Loading, Unloading Station
        25 => Cost( ItemType.RolledSteelPlate, 30, ItemType.StructuralGirder, 10 ),               // Locomotive
        26 => Cost( ItemType.RolledSteelPlate, 20, ItemType.IndustrialConcrete, 20 ),             // Run-of-River Turbine
        27 => Cost( ItemType.CastIron, 40, ItemType.IronRod, 20 ),                                // Cargo Dropship Pad
        28 => Cost( ItemType.StructuralGirder, 100, ItemType.MicroLogicBoard, 50 ),               // Orbital Freight Array
        29 => Cost( ItemType.RolledSteelPlate, 40, ItemType.StructuralGirder, 20 ),               // High-Pressure Steam Plant
        30 => Cost( ItemType.FusedGlass, 20, ItemType.Duralumin, 10 ),                            // Solar Array
        31 => Cost( ItemType.BatteryCell, 10, ItemType.CastIron, 10 ),                            // Lithium Battery
        32 => Cost( ItemType.RolledSteelPlate, 50, ItemType.IndustrialConcrete, 30 ),             // Geothermal Plant
        33 => Cost( ItemType.SuperconductingCore, 50, ItemType.StructuralGirder, 100 ),           // Fusion Core
        34 or 35 => Cost( ItemType.CastIron, 4, ItemType.CopperWire, 4 ),                         // Belt Sensor, Storage Sensor
        36 => Cost( ItemType.CopperWire, 6, ItemType.IronRod, 2 ),                                // Logic Gate

        // Everything else costs nothing.
        _ => Array.Empty<ItemStack>(),
    };

    /// <summary>
    /// Single-stack price; each arm picks its overload by how many item and count pairs it passes.
    /// </summary>
    private static ItemStack[] Cost( ItemType type, int count ) =>
        new[] { new ItemStack( type, count ) };

    /// <summary>
    /// Three-stack price, used here only by the Sorter; the stacks keep the argument order.
    /// </summary>
    private static ItemStack[] Cost( ItemType a, int countA, ItemType b, int countB, ItemType c, int countC ) =>
        new[] { new ItemStack( a, countA ), new ItemStack( b, countB ), new ItemStack( c, countC ) };

    /// <summary>
    /// Two-stack price, the most common shape in the table; the first pair comes first in the
    /// result.
    /// </summary>
    private static ItemStack[] Cost( ItemType a, int countA, ItemType b, int countB ) =>
        new[] { new ItemStack( a, countA ), new ItemStack( b, countB ) };
}
