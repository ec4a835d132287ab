/*
 * Builds a hidden overlay on the HUD with a scrolling list of entries on the left and one
 * rich-text label on the right. The list is filled the first time the window opens. Each entry
 * button runs a Show method that rebuilds the whole label text from the current world's building
 * definitions, recipes, build costs, telemetry values and Blueprint Matrix nodes. Item pages
 * follow each item's first recipe down through its inputs to draw a production tree. Lock notes
 * colour recipes and buildings by whether this world has learned or unlocked them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using FenraTix.Building;
using FenraTix.Game;
using FenraTix.Simulation;
using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Entities;
using FenraTix.Simulation.Items;
using UnityEngine.UIElements;

namespace FenraTix.UI
{
    /// <summary>
    /// The in-game guide: a list of raw materials and machines on one side, and what ever is chosen explained on the other (how it is made, where it comes from, what you can build with it). Everything is drawn from the simulation's own recipes, so it cannot go out of date.
    /// </summary>
    public sealed class HandbookWindow
    {
        /// <summary>
        /// Caps how deep AppendTree expands. Lines at depth 7 are still printed but their inputs
        /// are not, so a tree shows at most eight levels (0 to 7).
        /// </summary>
        private const int TreeDepth = 7;
        /// <summary>
        /// Hex colours are placed inside rich-text &lt;color&gt; tags. Green marks unlocked or
        /// known things, Red marks locked ones, and Orange is used for headings and entry labels.
        /// </summary>
        private const string Green = "#5AE66E";
        private const string Red = "#FF5A4A";
        private const string Orange = "#F0A030";

        private readonly SimulationRunner _runner;
        private readonly VisualElement _overlay;
        private readonly ScrollView _list;
        private readonly Label _detail;
        /// <summary>
        /// Set on the first opening, so FillList runs once. Later openings keep the same entries
        /// and whichever detail page was shown last.
        /// </summary>
        private bool _filled;
        /// <summary>
        /// Optional supplier of logbook notes, called each time the logbook page is shown. When it
        /// is null, the page reads "Nothing logged yet."
        /// </summary>
        private readonly Func<IReadOnlyList<string>> _logbook;

        public HandbookWindow(VisualElement hud, SimulationRunner runner, Func<IReadOnlyList<string>> logbook = null)
        {
            _runner = runner;
            _logbook = logbook;
            // The overlay starts with the "hidden" class. IsOpen both reads and toggles that
            // class, so no separate open flag is kept.
            _overlay = new VisualElement().WithClass("matrix").WithClass("hidden");
            var panel = new VisualElement().WithClass("matrix__panel").WithClass("handbook");

            var header = new VisualElement().WithClass("matrix__header");
            header.Add(new Label("Handbook   ·   materials, machines and how to make everything").WithClass("matrix__title"));
            // The close button only sets IsOpen to false. It is made non-focusable so clicking it
            // does not take keyboard focus.
            header.Add(new Button(() => IsOpen = false) { text = "X", focusable = false }.WithClass("machine-panel__close"));
            panel.Add(header);

            var body = new VisualElement().WithClass("handbook__body");
            _list = new ScrollView().WithClass("handbook__list");
            // Only the label inside the detail view is kept as a field. Every Show method replaces
            // that label's text in full.
            var detail = new ScrollView().WithClass("handbook__detail");
            _detail = new Label { enableRichText = true }.WithClass("handbook__text");
            detail.Add(_detail);
            body.Add(_list);
            body.Add(detail);
            panel.Add(body);

            _overlay.Add(panel);
            hud.Add(_overlay);
        }

        public bool IsOpen
        {
            get => !_overlay.ClassListContains("hidden");
            set
            {
                _overlay.EnableInClassList("hidden", !value);
                // The first opening builds the list and shows the Basic Frame page, so the detail
                // side is never blank.
                if (value && !_filled)
                {
                    _filled = true;
                    FillList();
                    ShowItem(ItemType.BasicFrame);
                }
            }
        }

        /// <summary>
        /// The world is read through the runner on every access, so each page reflects the world's
        /// state at the moment it is drawn.
        /// </summary>
        private SimWorld World => _runner.World;

        /// <summary>
        /// Flattens every definition's recipes into (building, recipe) pairs, in definition order
        /// and then recipe order. AppendTree depends on this order, because it takes the first pair
        /// that makes an item.
        /// </summary>
        private IEnumerable<(BuildingDefinition definition, Recipe recipe)> AllRecipes()
            => World.Definitions.SelectMany(d => d.Recipes.Select(r => (d, r)));

        private void FillList()
        {
            _list.Clear();

            AddHeading("PROGRESSION");
            AddEntry("Structural Telemetry", ShowTelemetry);
            AddEntry("HALDEN logbook", ShowLogbook);
            AddEntry("Controls and tips", ShowTips);

            AddHeading("RAW MATERIALS");
            // The raw-material test relies on enum order: every value up to Lithium counts as raw,
            // plus four named extras. An item that also comes out of a recipe is listed again
            // under the next heading.
            foreach (var type in Items(t => t <= ItemType.Lithium || t == ItemType.CrudeHydrocarbons || t == ItemType.FoundationBlock || t == ItemType.FuelCell || t == ItemType.ColonyModule).OrderBy(BuildingStyle.ItemName))
            {
                AddEntry(BuildingStyle.ItemName(type), () => ShowItem(type));
            }

            AddHeading("MADE IN MACHINES");
            // Lists every item that is the output of any recipe. AllRecipes is rebuilt for each
            // enum value tested.
            foreach (var type in Items(t => AllRecipes().Any(r => r.recipe.Output.Type == t)).OrderBy(BuildingStyle.ItemName))
            {
                AddEntry(BuildingStyle.ItemName(type), () => ShowItem(type));
            }

            AddHeading("BUILDINGS");
            foreach (var definition in World.Definitions.OrderBy(d => d.Name))
            {
                AddEntry(definition.Name, () => ShowBuilding(definition));
            }
        }

        private static IEnumerable<ItemType> Items(Func<ItemType, bool> filter)
            => ((ItemType[])Enum.GetValues(typeof(ItemType))).Where(t => t != ItemType.None && filter(t));

        private void ShowLogbook()
        {
            var notes = _logbook?.Invoke();
            var text = new StringBuilder("<b>HALDEN logbook</b>\nThe colony AI's notes from this world, oldest first.\n\n");
            // Both a missing supplier and an empty list end up here.
            if (notes == null || notes.Count == 0)
            {
                text.Append("Nothing logged yet.");
            }
            else
            {
                for (int i = 0; i < notes.Count; i++)
                {
                    // Entries are numbered from 1 in the order the supplier gives them.
                    text.Append($"<color={Orange}>Entry {i + 1}</color>  {notes[i]}\n\n");
                }
            }
            _detail.text = text.ToString();
        }

        private void ShowTips()
        {
            _detail.text =
                "<b>Controls and tips</b>\n\n" +
                "<b>Getting started:</b> F is the hand drill: hold the left button on a Depot. Q opens the build menu; drag buildings onto the hotbar (1–0).\n\n" +
                "<b>Belts:</b> press on a machine and release on another; the belt connects itself. R steps through the ways it can go. Shift + right click removes a whole belt line.\n\n" +
                "<b>Power:</b> C is the Cable tool. Click a connection point, then another. Machines run hand-cranked at 25 % without power.\n\n" +
                "<b>Scanning:</b> G pulses the drone's scanner around the camera's centre (every 10 s). Bauxite, Lithia Brine, Iridium and Geothermal Vents only show after a scan.\n\n" +
                "<b>Logic:</b> Belt Sensor and Storage Sensor measure what is in front of them. L is the Signal tool: click a sensor, then a Logic Gate or a machine. A machine, Drill, Splitter or Merger with signal wires into it runs only while a signal is above 0. Click a gate to change its mode, Shift+click for its number.\n\n" +
                "<b>Power plants:</b> Solar gives power by day only; Lithium Batteries store what is left over. Geothermal Plants need a scanned vent. The Steam Plant burns Pressurized Fuel, the Fusion Core Iridium Billets; both need water.\n\n" +
                "<b>Statistics:</b> T shows what the factory makes and uses per minute, and its bottlenecks.\n\n" +
                "<b>Day and night:</b> a day lasts 24 minutes. The clock is in the status line.\n\n" +
                "<b>Other keys:</b> M move a building, I inventory, B Blueprint Matrix, H this Handbook, PgUp/PgDn build level, Enter chat, Esc menu.";
        }

        private void AddHeading(string text)
        {
            _list.Add(new Label(text).WithClass("handbook__heading"));
        }

        private void AddEntry(string text, Action show)
        {
            // Clicking the button runs the given Show action, which overwrites the detail text.
            var button = new Button(show) { text = text, focusable = false }.WithClass("handbook__entry");
            _list.Add(button);
        }

        private void ShowItem(ItemType type)
        {
            var text = new StringBuilder();
            text.Append($"<size=20><b>{BuildingStyle.ItemName(type)}</b></size>\n\n");

            text.Append($"<color={Orange}><b>HOW TO GET IT</b></color>\n");
            // Each page starts a new, empty path set, which AppendTree uses to stop on cycles.
            AppendTree(text, type, 0, new HashSet<ItemType>());

            text.Append($"\n<color={Orange}><b>USED FOR</b></color>\n");
            int uses = 0;
            // Lists every recipe, in any building, whose inputs include this item, as decided by
            // Recipe.Uses.
            foreach (var (definition, recipe) in AllRecipes().Where(r => r.recipe.Uses(type)))
            {
                text.Append($"•  {Describe(recipe)} in a {definition.Name}  {LockNote(recipe)}\n");
                uses++;
            }
            foreach (var definition in World.Definitions.Where(d => BuildCosts.Of(d.Id).Any(c => c.Type == type)))
            {
                // Only the first cost entry for this item is shown if a cost list names it more
                // than once.
                int count = BuildCosts.Of(definition.Id).First(c => c.Type == type).Count;
                text.Append($"•  building a {definition.Name} ({count})\n");
                uses++;
            }
            // The remaining uses are not described by recipes or build costs, so they are checked
            // one by one.
            if (type == ItemType.CopperWire)
            {
                text.Append($"•  power cables ({BuildCosts.CableCopperWire} each)\n");
                uses++;
            }
            int telemetry = AnalysisRigEntity.TelemetryOf(type);
            if (telemetry > 0)
            {
                text.Append($"•  Structural Telemetry: {telemetry} per part in the Prototype Analysis Rig\n");
                uses++;
            }
            if (type == ItemType.AnthraciteCoal)
            {
                text.Append($"•  fuel for the Stoker Boiler (15 per minute at full power)\n");
                uses++;
            }
            // The counter covers every kind of use above. "nothing yet" appears only when none of
            // them matched.
            if (uses == 0)
            {
                text.Append($"•  nothing yet\n");
            }

            // Reports 0 when the local player has no inventory.
            int carried = World.PlayerInventory(_runner.LocalPlayerId)?.CountOf(type) ?? 0;
            text.Append($"\nYou carry {carried}.");
            _detail.text = text.ToString();
        }

        private void AppendTree(StringBuilder text, ItemType type, int depth, HashSet<ItemType> path)
        {
            // Each level adds five spaces, and every level below the root gets a branch mark. For
            // example, depth 2 gives ten spaces followed by "└ ".
            string indent = new string(' ', depth * 5) + (depth > 0 ? "└ " : "");
            string name = $"<b>{BuildingStyle.ItemName(type)}</b>";

            if (type == ItemType.CrudeHydrocarbons)
            {
                // Crude oil is handled before the recipe lookup and ends the branch. First
                // requires at least one Cracker definition to exist.
                text.Append($"{indent}{name}: pumped by a Wellhead on an oil Depot, through pipes to a Cracker  {LockNote(World.Definitions.First(d => d.Kind == BuildingKind.Cracker))}\n");
                return;
            }

            var makers = AllRecipes().Where(r => r.recipe.Output.Type == type).ToList();
            // An item that no recipe produces is treated as mined from Depots.
            if (makers.Count == 0)
            {
                text.Append($"{indent}{name}: mined from {BuildingStyle.ItemName(type)} Depots with a Drill, or by hand with the drone's drill (F)\n");
                return;
            }

            // Only the first producing recipe is drawn. Any other recipe for the same item does
            // not appear in the tree.
            var (definition, recipe) = makers[0];
            // A recipe with no item inputs is described as fed with crude oil from pipes.
            string inputs = recipe.Inputs.Count == 0 ? "crude oil from its pipes" : string.Join(" + ", recipe.Inputs.Select(i => $"{i.Count} {BuildingStyle.ItemName(i.Type)}"));
            // Time is Ticks divided by TicksPerSecond, shown with at most one decimal. For
            // example, 90 ticks at 20 ticks per second gives 4.5 s, and 60 ticks gives 3 s. Both
            // the recipe and the building lock notes are appended.
            text.Append($"{indent}{name} ×{recipe.Output.Count}  ←  <color={Orange}>{definition.Name}</color> ({recipe.Ticks / (float)SimConstants.TicksPerSecond:0.#} s): {inputs}  {LockNote(recipe)} {LockNote(definition)}\n");

            // The line is printed before this check, so an item that already appears among its own
            // ancestors is listed once more but not expanded. That stops the recursion on cycles,
            // as does the depth cap.
            if (depth >= TreeDepth || !path.Add(type))
            {
                return;
            }
            foreach (var input in recipe.Inputs)
            {
                AppendTree(text, input.Type, depth + 1, path);
            }
            if (recipe.Inputs.Count == 0)
            {
                // A recipe with no inputs recurses into crude oil, which prints the Wellhead line
                // one level deeper.
                AppendTree(text, ItemType.CrudeHydrocarbons, depth + 1, path);
            }
            // Removing the item after its children keeps only ancestors in the set. As a result,
            // the same item in sibling branches is still fully expanded.
            path.Remove(type);
        }

        private static string Describe(Recipe recipe)
        {
            // Matches the input text in AppendTree, with the shorter "crude oil" wording for
            // recipes with no inputs.
            string inputs = recipe.Inputs.Count == 0 ? "crude oil" : string.Join(" + ", recipe.Inputs.Select(i => $"{i.Count} {BuildingStyle.ItemName(i.Type)}"));
            return $"{inputs} → {recipe.Output.Count} {BuildingStyle.ItemName(recipe.Output.Type)}";
        }

        private void ShowTelemetry()
        {
            var text = new StringBuilder("<size=20><b>Structural Telemetry</b></size>\n\n");
            text.Append("Earned by testing parts to destruction in a <b>Prototype Analysis Rig</b>: feed it parts on a belt at its green input. ")
                .Append("It tests one per second at full power. The team shares the total and spends it in the <b>Blueprint Matrix</b> (B).\n\n");
            text.Append($"<color={Orange}><b>WHAT EACH PART GIVES</b></color>\n");
            // Parts are sorted by telemetry value from low to high, with ties broken by display
            // name.
            foreach (var type in Items(t => AnalysisRigEntity.TelemetryOf(t) > 0).OrderBy(t => AnalysisRigEntity.TelemetryOf(t)).ThenBy(BuildingStyle.ItemName))
            {
                text.Append($"•  {BuildingStyle.ItemName(type)}: {AnalysisRigEntity.TelemetryOf(type)}\n");
            }
            text.Append($"\n<color={Orange}><b>WHAT IT UNLOCKS</b></color>\n");
            foreach (var node in BlueprintMatrix.Nodes.OrderBy(n => n.Cost).ThenBy(n => n.Name))
            {
                // With the Matrix off, every node reads as unlocked. Otherwise, a locked node
                // shows its cost.
                string state = !World.MatrixEnabled || World.IsNodeUnlocked(node.Id) ? $"<color={Green}>unlocked</color>" : $"{node.Cost}";
                text.Append($"•  {node.Name} ({state})\n");
            }
            text.Append(World.MatrixEnabled
                ? $"\nThe team has {World.Telemetry} now."
                : "\nThis world was made before the Matrix: everything is unlocked.");
            _detail.text = text.ToString();
        }

        private void ShowBuilding(BuildingDefinition definition)
        {
            var text = new StringBuilder();
            text.Append($"<size=20><b>{definition.Name}</b></size>   {definition.Size}×{definition.Size}   ·   {BuildCatalog.CategoryOf(definition.Kind)}   {LockNote(definition)}\n\n");
            text.Append(BuildingStyle.Description(definition)).Append("\n\n");
            var cost = BuildCosts.Of(definition.Id);
            text.Append($"<color={Orange}><b>COST</b></color>  ");
            // There are three cases. With building costs off in this world it reads "free in this
            // world", an empty cost list reads "free", and otherwise the formatted cost is shown.
            text.Append(!World.BuildingCosts ? "free in this world" : (cost.Count == 0 ? "free" : BuildingStyle.Cost(cost))).Append("  (all back when torn down)\n");
            if (definition.PowerUseKw > 0)
            {
                // Converts kW to MW with one optional decimal. For example, 1500 kW shows "1.5 MW"
                // and 2000 kW shows "2 MW".
                text.Append($"<color={Orange}><b>POWER</b></color>  {definition.PowerUseKw / 1000f:0.#} MW while working\n");
            }
            if (definition.Recipes.Count > 0)
            {
                text.Append($"\n<color={Orange}><b>RECIPES</b></color>\n");
                foreach (var recipe in definition.Recipes)
                {
                    text.Append($"•  {Describe(recipe)}  ({recipe.Ticks / (float)SimConstants.TicksPerSecond:0.#} s)  {LockNote(recipe)}\n");
                }
            }
            _detail.text = text.ToString();
        }

        private string LockNote(Recipe recipe)
        {
            if (World.IsLearned(recipe))
            {
                // A learned recipe is marked "(known)" only when the Matrix is on. Otherwise it
                // gets no note.
                return World.MatrixEnabled ? $"<color={Green}>(known)</color>" : "";
            }
            // Names the first Matrix node that lists this recipe. If no node lists it, the text
            // falls back to "Matrix".
            var node = BlueprintMatrix.Nodes.FirstOrDefault(n => n.Recipes.Contains(recipe.Id));
            return $"<color={Red}>(locked: {node?.Name ?? "Matrix"} in the Blueprint Matrix, B)</color>";
        }

        private string LockNote(BuildingDefinition definition)
        {
            if (World.IsUnlocked(definition))
            {
                // An unlocked building adds nothing to the line. A locked one names the first node
                // listing it, falling back to "Matrix".
                return "";
            }
            var node = BlueprintMatrix.Nodes.FirstOrDefault(n => n.Buildings.Contains(definition.Id));
            return $"<color={Red}>({definition.Name} locked: {node?.Name ?? "Matrix"}, B)</color>";
        }
    }
}
