/*
 * Gives each building kind and item type the color, size, name and help text that the interface
 * and the 3D view use, through static lookups that share no state and can be called in any order.
 * ColorOf, ItemColor and ItemSize each switch on one enum and fall back to a default for any value
 * they don't list. Description builds a building's help text from its definition in three steps: a
 * fixed text chosen by kind, with some numbers taken from the definition; then a power note if the
 * building uses power; then one line per recipe, written by RecipeText. RecipeText, Cost and Stack
 * all get item names from ItemName, which spells out names of more than one word and otherwise
 * uses the enum name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using FenraTix.Simulation;
using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Items;
using FenraTix.Simulation.World;
using UnityEngine;

namespace FenraTix.Building
{
    /// <summary>
    /// How a kind of building looks and how it is described, so every panel and warning
    /// says the same thing.
    /// </summary>
    public static class BuildingStyle
    {
        /// <summary>
        /// Each kind gets a fixed RGB color; Unity's three-argument Color constructor sets alpha to
        /// 1, so every color is opaque. Rail and RailSignal share one arm, so a signal looks like
        /// plain track. PowerPole and Foundation have the same values even though they are separate
        /// arms. Any kind not listed falls to the purple default. Merger, for example, has help
        /// text in Description but no arm here, so it is drawn in that purple.
        /// </summary>
        public static Color ColorOf(BuildingKind kind) => kind switch
        {
            BuildingKind.Conveyor => new Color(0.86f, 0.68f, 0.18f),
            BuildingKind.Crate => new Color(0.58f, 0.41f, 0.24f),
            BuildingKind.Drill => new Color(0.22f, 0.48f, 0.52f),
            BuildingKind.Smelter => new Color(0.52f, 0.29f, 0.23f),
            BuildingKind.Shaper => new Color(0.45f, 0.47f, 0.52f),
            BuildingKind.Assembler => new Color(0.33f, 0.5f, 0.72f),
            BuildingKind.Splitter => new Color(0.42f, 0.62f, 0.38f),
            BuildingKind.Sorter => new Color(0.3f, 0.55f, 0.7f),
            BuildingKind.Recycler => new Color(0.35f, 0.55f, 0.3f),
            BuildingKind.PowerPole => new Color(0.55f, 0.56f, 0.58f),
            BuildingKind.StokerBoiler => new Color(0.3f, 0.32f, 0.36f),
            BuildingKind.WellPump => new Color(0.25f, 0.45f, 0.62f),
            BuildingKind.Container => new Color(0.8f, 0.42f, 0.16f),
            BuildingKind.Pipe => new Color(0.42f, 0.56f, 0.66f),
            BuildingKind.Foundation => new Color(0.55f, 0.56f, 0.58f),
            BuildingKind.AnalysisRig => new Color(0.3f, 0.5f, 0.72f),
            BuildingKind.Wellhead => new Color(0.22f, 0.22f, 0.24f),
            BuildingKind.Cracker => new Color(0.62f, 0.52f, 0.2f),
            BuildingKind.Rail or BuildingKind.RailSignal => new Color(0.45f, 0.42f, 0.4f),
            BuildingKind.LoadingStation => new Color(0.3f, 0.55f, 0.35f),
            BuildingKind.UnloadingStation => new Color(0.62f, 0.38f, 0.22f),
            BuildingKind.Locomotive => new Color(0.75f, 0.18f, 0.15f),
            BuildingKind.HydroTurbine => new Color(0.2f, 0.42f, 0.62f),
            BuildingKind.DropshipPad => new Color(0.85f, 0.65f, 0.15f),
            BuildingKind.FreightArray => new Color(0.7f, 0.75f, 0.85f),
            BuildingKind.SteamPlant => new Color(0.55f, 0.2f, 0.18f),
            BuildingKind.SolarArray => new Color(0.75f, 0.78f, 0.82f),
            BuildingKind.Battery => new Color(0.25f, 0.55f, 0.35f),
            BuildingKind.GeothermalPlant => new Color(0.7f, 0.4f, 0.2f),
            BuildingKind.FusionCore => new Color(0.3f, 0.32f, 0.55f),
            BuildingKind.BeltSensor => new Color(0.2f, 0.5f, 0.45f),
            BuildingKind.StorageSensor => new Color(0.45f, 0.4f, 0.2f),
            BuildingKind.LogicGate => new Color(0.25f, 0.3f, 0.4f),
            _ => new Color(0.6f, 0.42f, 0.62f),
        };

        /// <summary>True for a belt: built tile by tile, drawn with an arrow.</summary>
        public static bool IsDrawnAsLine(BuildingDefinition definition) =>
            definition.Kind == BuildingKind.Conveyor && !definition.IsRamp;

        /// <summary>
        /// The instructions shown next to the building list.
        /// </summary>
        public static string Description(BuildingDefinition definition)
        {
            // The text is chosen by Kind; only Conveyor and Pipe also look at Rise. For Conveyor,
            // a Rise above zero gives the upward ramp text, below zero the downward text, and zero
            // the flat belt text. For Pipe, only a Rise above zero gives the riser text, so a
            // negative Rise gets the water pipe text. The SteamPlant, SolarArray, GeothermalPlant,
            // FusionCore and StokerBoiler texts show PowerOutputKw divided by 1000 as MW, so 45000
            // reads as 45. Kinds without an arm here, such as Smelter, Shaper and Assembler, get
            // the generic recipe text.
            string text = definition.Kind switch
            {
                BuildingKind.Conveyor => definition.Rise > 0
                    ? "Carries items up one level: in at the back on the level you build it on, out at the front one level higher. PageUp/PageDown chooses the level."
                    : definition.Rise < 0
                        ? "Carries items down one level: in at the back one level above the level you build it on, out at the front on it. PageUp/PageDown chooses the level."
                        : "Belt, 1st tier. Press where it starts, drag to where it ends; it connects itself to machines (R: another way). Can be built anywhere, also over hills and water. PageUp/PageDown builds on a higher level, over other belts.",
                BuildingKind.Crate =>
                    "Your own storage: 10 stacks of 100. Click it to see and move its stacks. Belts do not use it (build a Container for that).",
                BuildingKind.Container =>
                    "Factory storage (2x2): 50 stacks of 100. Belts fill it through the two green inputs at the back and take items out of the two orange outputs at the front. Click it to see and move its stacks.",
                BuildingKind.Foundation =>
                    "A floor on levels 1–3 (PageUp/PageDown). Machines on that level stand on Foundations, one under each cell; belts and pipes may lie on them. Remove what stands on it first.",
                BuildingKind.AnalysisRig =>
                    "Prototype Analysis Rig: tests parts fed at its green input to destruction and gives Structural Telemetry for the Blueprint Matrix (B). Iron Rod and Copper Wire 1, Rolled Steel Plate 3, Synthetic Polymer and Pressurized Fuel 4, Structural Girder 5, Micro-Logic Board 10.",
                BuildingKind.Wellhead =>
                    "Pumps crude oil from the oil Depot it stands on into the pipes next to it. Feeds Crackers in its pipes: Thin 1, Rich 2, Motherlode 4. Keep water pumps out of oil pipes.",
                BuildingKind.Cracker =>
                    "Makes Synthetic Polymer or Pressurized Fuel from the crude in its pipes (join it to a Wellhead). Output at the orange port. Click it to choose the product.",
                BuildingKind.Rail =>
                    "Rail track: drag to lay it. Tiles next to each other join (corners and junctions too). Trains find the shortest way over it to their next station.",
                BuildingKind.RailSignal =>
                    "A rail tile with a block signal: a train goes past it only when the stretch of track beyond (up to the next signal) has no other train on it.",
                BuildingKind.LoadingStation =>
                    "Train station (2x2): belts fill it (green inputs); trains stopping on a rail tile beside it are loaded from it. Add it to a train's schedule.",
                BuildingKind.UnloadingStation =>
                    "Train station (2x2): trains stopping on a rail tile beside it are unloaded into it; belts take it out (orange outputs). Add it to a train's schedule.",
                BuildingKind.Locomotive =>
                    "A train: a locomotive and 2 freight cars (40 stacks). Place it on a rail tile, then click it to set the stations it runs between.",
                BuildingKind.HydroTurbine =>
                    "Run-of-River Turbine (2x2): stands in a river (flowing water, not a lake or the sea) and gives 45–80 MW, more with more water around it. No fuel. Cable it to your grid.",
                BuildingKind.DropshipPad =>
                    "Cargo Dropship Pad (3x3): click it to choose a Colony Supply Contract, then feed what it asks for into the green inputs at the back. When all is in, the dropship lifts off and the team gets Requisition Licenses (for the heavy machinery in the Matrix).",
                BuildingKind.FreightArray =>
                    "Orbital Freight Array (5x5): the endgame. Built once. Feed each of its four phases what it needs (green inputs at the back); the fourth completes the game. Click it to see the phase.",
                BuildingKind.SteamPlant =>
                    $"High-Pressure Steam Plant (3x3): burns Pressurized Fuel (green input at the back) for {definition.PowerOutputKw / 1000} MW. Needs water like a Stoker Boiler. Cable it to your grid.",
                BuildingKind.SolarArray =>
                    $"Solar Array (2x2): up to {definition.PowerOutputKw / 1000} MW at noon, less at dawn and dusk, nothing at night. Pair it with Lithium Batteries.",
                BuildingKind.Battery =>
                    $"Lithium Battery: stores 100 MW·min. Charges from free power left over (solar, hydro, geothermal) and helps out when the grid needs more, up to 20 MW.",
                BuildingKind.GeothermalPlant =>
                    $"Geothermal Plant (3x3): stands on a Geothermal Vent (find vents with a scan, G) and gives {definition.PowerOutputKw / 1000} MW day and night. No fuel.",
                BuildingKind.FusionCore =>
                    $"Fusion Core (5x5): burns Iridium Billets (green input at the back) for {definition.PowerOutputKw / 1000} MW. Needs water.",
                BuildingKind.BeltSensor =>
                    "Belt Sensor: its signal is the number of items on the belt in front of it. Wire it with the Signal tool (L) to a gate or a machine.",
                BuildingKind.StorageSensor =>
                    "Storage Sensor: its signal is how many items the Crate, Container, station or machine in front of it holds. Wire it with the Signal tool (L).",
                BuildingKind.LogicGate =>
                    "Logic Gate: combines the signals wired into it (AND, OR, NOT, or compares with a number) and gives 1 or 0. Click it to choose. A machine, Drill, Splitter or Merger with signal wires into it runs only while a signal is above 0.",
                BuildingKind.Pipe => definition.Rise > 0
                    ? "Pipe Riser: joins the pipes on the level you build it on with those one level higher. PageUp/PageDown chooses the level."
                    : "Water pipe: joins the pipes next to it on its level, and on the ground the Well Pumps and Stoker Boilers next to it. Each boiler needs one pump's water in its network. Drag to lay several; PageUp/PageDown builds on a higher level.",
                BuildingKind.Drill => "Extracts the Depot it stands on and outputs at the orange port. Only one Drill per Depot. Thin = 30/min, Rich = 60/min, Motherlode = 120/min.",
                BuildingKind.Recycler => "Recycler (2x2): takes anything into the green input at the back, four a second, no power needed, and turns it into Scrap Credits for the Shop (K): raw materials 1, made things 3, fine parts 8. Put an overflow belt into it.",
                BuildingKind.Sorter =>
                    "Sorter: takes items from behind and sends each to the output you chose for it (left, front or right). Click it to choose what each output takes: one material, \"Everything else\", \"Overflow\" (what cannot go its own way because it is full, or because no output takes it) or nothing. An item with nowhere to go waits.",
                BuildingKind.Splitter => "Takes items from behind and shares them in turn to the left, front and right.",
                BuildingKind.Merger => "Takes items from the left, back and right in turn and sends them out at the front.",
                BuildingKind.PowerPole => $"{definition.CablePoints} connection points, each holding one cable, at most {definition.PoleReach} cells long. "
                    + "Click a point, then a point on another pole, machine or boiler. Right click a cable to remove it. Everything joined by cables is one grid.",
                BuildingKind.StokerBoiler => $"Generator: {definition.PowerOutputKw / 1000} MW from Anthracite Coal (fed at the green port at the back) "
                    + "and water from a Well Pump next to it or joined to it by pipes. Burns only what its grid uses (15 coal/min at full power). Cable it from one of the two connection points on its antenna.",
                BuildingKind.WellPump => "Hand-Primed Well Pump, 30 L/s: gives water to a Stoker Boiler next to it or through pipes (enough for one at full power). Needs no power.",
                _ => "Click the placed machine to choose its recipe. Feed the green input port at the back; results leave at the orange output port.",
            };
            // Only a building with a PowerUseKw above zero gets the power note; zero or a negative
            // value skips it. The note is added to the kind text before any recipes, so it always
            // comes right after that text.
            if (definition.PowerUseKw > 0)
            {
                // Dividing by 1000f gives MW as a float, and the 0.# format keeps at most one
                // decimal: 1500 kW reads "1.5 MW" and 2000 kW reads "2 MW". The leading space
                // joins the note to the kind text. A Drill gets the hand-crank clause in place of
                // the plain full stop. Its CablePoints value is shown as it is, while the rest of
                // the sentence always speaks of one cable in and one out.
                text += $" Uses {definition.PowerUseKw / 1000f:0.#} MW while working"
                    + (definition.Kind == BuildingKind.Drill ? " (without power it is hand-cranked at 25%)." : ".")
                    + $" Its antenna has {definition.CablePoints} connection points: one for the cable in, one to pass power on to the next machine.";
            }
            // With no recipes the text goes back as it is, so there is never an empty "Recipes:"
            // heading.
            if (definition.Recipes.Count == 0) return text;

            // The builder starts with the text so far, so the kind text and the power note stay
            // ahead of the recipe list.
            var recipes = new StringBuilder(text);
            recipes.Append("\nRecipes:");
            // Recipes are listed in the order definition.Recipes gives them, each on its own line
            // and indented two spaces under the heading.
            foreach (Recipe recipe in definition.Recipes) recipes.Append("\n  ").Append(RecipeText(recipe));
            return recipes.ToString();
        }

        /// <summary>
        /// Writes a recipe as its inputs joined by " + ", an arrow, the output and the crafting
        /// time in seconds. For example, with 60 ticks a second, a recipe taking 2 Cast Iron and 1
        /// Iron Rod to make 1 Structural Girder in 90 ticks reads "2 Cast Iron + Iron Rod  →
        /// Structural Girder  (1.5 s)". A recipe with no inputs writes nothing before the arrow.
        /// </summary>
        public static string RecipeText(Recipe recipe)
        {
            var text = new StringBuilder();
            // The first input gets no separator and every later input gets " + " in front of it,
            // so there is never a leading or trailing plus sign.
            for (int i = 0; i < recipe.Inputs.Count; i++)
                text.Append(i == 0 ? "" : " + ").Append(Stack(recipe.Inputs[i]));
            // Ticks is divided as a float so that part of a second is kept, and 0.# drops a zero
            // fraction: 120 ticks at 60 a second reads "2 s", not "2.0 s". The spaces around the
            // arrow and before the time are part of the layout shown in the recipe list.
            return text.Append("  →  ").Append(Stack(recipe.Output)).Append($"  ({recipe.Ticks / (float)SimConstants.TicksPerSecond:0.#} s)").ToString();
        }

        /// <summary>
        /// Lists stacks as "count name", separated by comma and space. Unlike Stack, it always
        /// writes the count, so a single item reads "1 Iron Rod". An empty sequence gives an empty
        /// string. The stacks are read once, in the order given.
        /// </summary>
        public static string Cost(System.Collections.Generic.IEnumerable<ItemStack> stacks) =>
            string.Join(", ", stacks.Select(s => $"{s.Count} {ItemName(s.Type)}"));

        /// <summary>
        /// Only types whose shown name differs from the enum name have an arm; they need spaces or
        /// a hyphen, as in "Micro-Logic Board". Every other type, such as Cuprite, Ferrite, Bauxite
        /// or Iridium, falls to ToString and is shown by its enum name. Renaming such an enum
        /// member therefore changes the text players see.
        /// </summary>
        public static string ItemName(ItemType type) => type switch
        {
            ItemType.AnthraciteCoal => "Anthracite Coal",
            ItemType.BasaltStone => "Basalt Stone",
            ItemType.SilicaSand => "Silica Sand",
            ItemType.CastIron => "Cast Iron",
            ItemType.RefinedCopper => "Refined Copper",
            ItemType.FusedGlass => "Fused Glass",
            ItemType.TemperedSteel => "Tempered Steel",
            ItemType.IndustrialConcrete => "Industrial Concrete",
            ItemType.IronRod => "Iron Rod",
            ItemType.CopperWire => "Copper Wire",
            ItemType.RolledSteelPlate => "Rolled Steel Plate",
            ItemType.StructuralGirder => "Structural Girder",
            ItemType.MicroLogicBoard => "Micro-Logic Board",
            ItemType.CrudeHydrocarbons => "Crude Hydrocarbons",
            ItemType.SyntheticPolymer => "Synthetic Polymer",
            ItemType.PressurizedFuel => "Pressurized Fuel",
            ItemType.LithiaBrine => "Lithia Brine",
            ItemType.GeothermalVent => "Geothermal Vent",
            ItemType.LithiumCarbonate => "Lithium Carbonate",
            ItemType.IridiumBillet => "Iridium Billet",
            ItemType.BatteryCell => "Battery Cell",
            ItemType.SuperconductingCore => "Superconducting Core",
            _ => type.ToString(),
        };

        /// <summary>
        /// Returns the enum member's name unchanged, so the displayed richness text depends
        /// directly on the DepotRichness member names.
        /// </summary>
        public static string RichnessName(DepotRichness richness) => richness.ToString();

        /// <summary>
        /// Raw ores and most products have their own color here, but any type without an arm gets
        /// the green default. MicroLogicBoard is one such type: it has a special box size in
        /// ItemSize but no color of its own here. AnthraciteCoal and CrudeHydrocarbons are both
        /// nearly black, so their color alone barely tells them apart.
        /// </summary>
        public static Color ItemColor(ItemType type) => type switch
        {
            ItemType.Cuprite => new Color(0.45f, 0.3f, 0.27f),
            ItemType.Ferrite => new Color(0.62f, 0.3f, 0.2f),
            ItemType.AnthraciteCoal => new Color(0.09f, 0.09f, 0.1f),
            ItemType.BasaltStone => new Color(0.3f, 0.31f, 0.33f),
            ItemType.SilicaSand => new Color(0.86f, 0.8f, 0.62f),
            ItemType.CastIron => new Color(0.5f, 0.52f, 0.55f),
            ItemType.RefinedCopper => new Color(0.85f, 0.5f, 0.28f),
            ItemType.FusedGlass => new Color(0.55f, 0.78f, 0.85f),
            ItemType.TemperedSteel => new Color(0.7f, 0.73f, 0.78f),
            ItemType.IndustrialConcrete => new Color(0.68f, 0.68f, 0.64f),
            ItemType.IronRod => new Color(0.58f, 0.6f, 0.63f),
            ItemType.CopperWire => new Color(0.95f, 0.58f, 0.3f),
            ItemType.RolledSteelPlate => new Color(0.78f, 0.8f, 0.84f),
            ItemType.StructuralGirder => new Color(0.8f, 0.45f, 0.15f),
            ItemType.CrudeHydrocarbons => new Color(0.1f, 0.08f, 0.07f),
            ItemType.SyntheticPolymer => new Color(0.9f, 0.9f, 0.84f),
            ItemType.PressurizedFuel => new Color(0.85f, 0.25f, 0.18f),
            ItemType.Bauxite => new Color(0.72f, 0.38f, 0.25f),
            ItemType.LithiaBrine => new Color(0.7f, 0.85f, 0.88f),
            ItemType.Iridium => new Color(0.8f, 0.82f, 0.9f),
            ItemType.GeothermalVent => new Color(0.85f, 0.35f, 0.1f),
            ItemType.Duralumin => new Color(0.82f, 0.84f, 0.86f),
            ItemType.LithiumCarbonate => new Color(0.95f, 0.95f, 0.97f),
            ItemType.IridiumBillet => new Color(0.62f, 0.66f, 0.8f),
            ItemType.BatteryCell => new Color(0.25f, 0.65f, 0.4f),
            ItemType.SuperconductingCore => new Color(0.35f, 0.45f, 0.95f),
            _ => new Color(0.2f, 0.55f, 0.3f),
        };

        /// <summary>True for the metal items.</summary>
        public static bool IsMetal(ItemType type) =>
            type is ItemType.CastIron or ItemType.RefinedCopper or ItemType.TemperedSteel or ItemType.IronRod
                or ItemType.CopperWire or ItemType.RolledSteelPlate or ItemType.StructuralGirder
                or ItemType.Duralumin or ItemType.IridiumBillet;

        /// <summary>
        /// The size an item's box is drawn at: a bar for an ingot, a thin bar for a rod,
        /// a block for a wire spool, a slab for a plate, a long beam for a girder, a flat
        /// board for a circuit, and a cube for everything else.
        /// </summary>
        public static UnityEngine.Vector3 ItemSize(ItemType type) => type switch
        {
            ItemType.IronRod => new UnityEngine.Vector3(0.06f, 0.06f, 0.30f),
            ItemType.CopperWire => new UnityEngine.Vector3(0.16f, 0.08f, 0.16f),
            ItemType.RolledSteelPlate => new UnityEngine.Vector3(0.26f, 0.04f, 0.26f),
            ItemType.StructuralGirder => new UnityEngine.Vector3(0.10f, 0.12f, 0.32f),
            ItemType.MicroLogicBoard => new UnityEngine.Vector3(0.24f, 0.03f, 0.18f),
            ItemType.CastIron or ItemType.RefinedCopper or ItemType.FusedGlass or ItemType.TemperedSteel or ItemType.IndustrialConcrete => new UnityEngine.Vector3(0.14f, 0.10f, 0.26f),
            _ => new UnityEngine.Vector3(0.20f, 0.18f, 0.20f),
        };

        /// <summary>
        /// Leaves out a count of one, so recipe lines read naturally: one Iron Rod reads "Iron Rod"
        /// and three read "3 Iron Rod". The name is not made plural. RecipeText is the only caller,
        /// for both inputs and output; Cost formats its own stacks and always writes the count.
        /// </summary>
        private static string Stack(ItemStack stack) => stack.Count == 1
            ? ItemName(stack.Type)
            : $"{stack.Count} {ItemName(stack.Type)}";
    }
}
