using System.Collections.Generic;
using System.Linq;
using FenraTix.Simulation.Buildings;

namespace FenraTix.Building
{
    // Groups the definition list into the build menu's categories. Each category
    // gathers the structures that share the same job.
    public static class BuildCatalog
    {
        /// <summary>
        /// Enum.GetValues returns the values sorted by their underlying number, so the order of
        /// this list follows the enum's numbering.
        /// </summary>
        public static IReadOnlyList<BuildCategory> Categories { get; } =
            (BuildCategory[])System.Enum.GetValues(typeof(BuildCategory));

        public static BuildCategory CategoryOf(BuildingKind kind)
        {
            switch (kind)
            {
                case BuildingKind.Foundation:
                    return BuildCategory.Architecture;
                case BuildingKind.Drill:
                case BuildingKind.Smelter:
                case BuildingKind.Assembler:
                case BuildingKind.Cracker:
                    return BuildCategory.Production;
                case BuildingKind.Conveyor:
                case BuildingKind.LiftConveyor:
                case BuildingKind.Splitter:
                case BuildingKind.UndergroundBelt:
                case BuildingKind.Sorter:
                case BuildingKind.OverflowGate:
                case BuildingKind.PrioritySplitter:
                    return BuildCategory.Logistics;
                case BuildingKind.Pipe:
                case BuildingKind.WellPump:
                case BuildingKind.FluidTank:
                    return BuildCategory.Fluids;
                case BuildingKind.Road:
                case BuildingKind.Rail:
                case BuildingKind.LoadingStation:
                case BuildingKind.Truck:
                case BuildingKind.Locomotive:
                case BuildingKind.Tunnel:
                case BuildingKind.Helipad:
                    return BuildCategory.Transport;
                case BuildingKind.StokerBoiler:
                case BuildingKind.PowerPole:
                case BuildingKind.RelayTower:
                case BuildingKind.SolarArray:
                case BuildingKind.Battery:
                case BuildingKind.GasTurbine:
                case BuildingKind.WindTurbine:
                case BuildingKind.SteamPlant:
                case BuildingKind.PowerSwitch:
                    return BuildCategory.Power;
                // Storage pieces join the conveyor pieces under Logistics. Both groups must be
                // changed together if Logistics is split.
                case BuildingKind.Container:
                case BuildingKind.DistributionPalletizer:
                case BuildingKind.Miniport:
                    return BuildCategory.Logistics;
                // Any kind not listed here, including a newly added one, shows up under Production
                // until it gets a case.
                default:
                    // Everything else collects under production.
                    return BuildCategory.Production;
            }
        }

        // Descriptive subtitle for a catalog category - what a player should expect to
        // find inside, stated as plain examples.
        public static string PlannedContents(BuildCategory category)
        {
            switch (category)
            {
                case BuildCategory.Logistics: return "Belts, Lifts, Splitters, Undergrounds";
                case BuildCategory.Production: return "Drills, Smelters, Assemblers, Crackers";
                case BuildCategory.Fluids: return "Pipes, Pumps, Valves, Tanks";
                case BuildCategory.Power: return "Generators, Pylons, Relay Towers, Solar, Batteries";
                case BuildCategory.Transport: return "Roads, Rails, Stations, Trucks, Locomotives";
                // Architecture and any category without its own case share this text.
                default: return "Foundations, Ramps, Walls, Railings, Bridges";
            }
        }

        // Definitions ordered the way the menu shows them: grouped by category,
        // ramps tucked after the main pieces, everything stable between presses.
        public static IReadOnlyList<BuildingDefinition> Ordered(IReadOnlyList<BuildingDefinition> definitions)
        {
            // The category goes first, so the menu order follows the declaration order of
            // BuildCategory values, the same order Categories lists them in.
            return definitions
                .OrderBy(d => CategoryOf(d.Kind))
                .ThenBy(d => d.IsRamp ? 8 : OrderWithin(d.Kind))
                .ThenBy(d => d.Id)
                .ToList();
        }

        private static int OrderWithin(BuildingKind kind)
        {
            switch (kind)
            {
                // Logistics: the belt is the everyday tool, then the more advanced pieces.
                case BuildingKind.Conveyor: return 0;
                case BuildingKind.Sorter: return 1;
                case BuildingKind.LiftConveyor: return 2;
                case BuildingKind.UndergroundBelt: return 3;
                case BuildingKind.Splitter: return 4;
                // Fluids: pipe first, the rest follows.
                case BuildingKind.Pipe: return 0;
                // Production: extraction first, then processing.
                case BuildingKind.Drill: return 0;
                case BuildingKind.Smelter: return 1;
                case BuildingKind.Assembler: return 2;
                case BuildingKind.Cracker: return 3;
                // Power: the generator, then the pieces that carry its output.
                case BuildingKind.StokerBoiler: return 0;
                case BuildingKind.PowerPole: return 1;
                case BuildingKind.RelayTower: return 2;
                // Unlisted kinds share rank 9 and fall back to Id order at the end of their
                // category.
                default: return 9;
            }
        }
    }
}
