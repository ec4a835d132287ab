/*
 * Shows the matrix nodes as clickable cards inside an overlay, grouped into columns by each node's
 * Column and sorted by Row within a column. Update does work only while the window is open. It
 * rebuilds every card only when a key changes; the key is built from telemetry, licenses, the
 * admin flag and the unlocked node ids, and opening or closing the window clears it so the next
 * Update redraws. NodeCard builds each card, and Update records it in _cards by id, which Outline
 * then uses to toggle highlight classes on linked cards. Clicking a card submits an unlock command
 * through the runner, while admin buttons send learn commands through the session client.
 */
using System.Collections.Generic;
using System.Linq;
using FenraTix.Building;
using FenraTix.Game;
using FenraTix.Simulation;
using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Commands;
using UnityEngine.UIElements;

namespace FenraTix.UI;

/// <summary>
/// The Blueprint Matrix: its nodes laid out in tier columns. Each card shows its
/// cost, the buildings and recipes it unlocks, what it needs and what it leads to,
/// and pointing at a card outlines those links.
/// </summary>
public sealed class MatrixWindow
{
    private readonly SimulationRunner _runner;
    private readonly VisualElement _overlay;
    private readonly Label _title;
    private readonly ScrollView _columns;
    private readonly Button _learnAll;
    // The simulation is not ours to peek at (it is deliberately isolated and may
    // be remote), so the admin flag travels with the session instead.
    private Networking.GameClient Client => _runner.Session?.Client;
    /// <summary>
    /// False when there is no session or no client, because the property pattern does not match
    /// null.
    /// </summary>
    private bool IsAdmin => Client is { IsAdmin: true };
    /// <summary>
    /// Maps node id to the card built by the last rebuild. Outline finds cards here, so it is
    /// cleared and refilled together with _columns.
    /// </summary>
    private readonly Dictionary<int, VisualElement> _cards = new();

    // Only rebuilt when something it shows has changed, so hovering is cheap.
    private string _shown;

    public MatrixWindow(VisualElement hud, SimulationRunner runner)
    {
        _runner = runner;

        // The overlay starts hidden. IsOpen shows or hides it by toggling the "hidden" class
        // rather than by adding or removing elements.
        _overlay = new VisualElement().WithClass("matrix").WithClass("hidden");
        var panel = new VisualElement().WithClass("matrix__panel").WithClass("matrix__panel--tiers");

        var header = new VisualElement().WithClass("matrix__header");
        _title = new Label().WithClass("matrix__title");
        header.Add(_title);
        // With no client the click does nothing. Update also hides this button for anyone who is
        // not an admin, or when the matrix is disabled.
        _learnAll = new Button(() => Client?.SendAdminCommand("/learn all")) { text = "Learn everything (admin)", focusable = false }
            .WithClass("matrix__learn");
        header.Add(_learnAll);
        header.Add(new Button(() => IsOpen = false) { text = "X", focusable = false }.WithClass("machine-panel__close"));
        panel.Add(header);

        panel.Add(new Label("Feed parts to a Prototype Analysis Rig to earn Structural Telemetry. "
            + "Click a node you can afford to unlock it for the whole team. "
            + "Point at a node to outline what it needs (blue) and what it leads to (purple).   "
            + "B or Esc closes.").WithClass("matrix__hint"));

        _columns = new ScrollView(ScrollViewMode.Vertical).WithClass("matrix__tiers");
        panel.Add(_columns);

        _overlay.Add(panel);
        hud.Add(_overlay);
    }

    public bool IsOpen
    {
        get => !_overlay.ClassListContains("hidden");
        // Clearing _shown makes the next Update rebuild even if the key is unchanged, so reopening
        // never shows stale cards.
        set { _overlay.EnableInClassList("hidden", !value); _shown = null; }
    }

    public void Update()
    {
        if (!IsOpen)
        {
            return;
        }

        SimWorld world = _runner.World;
        // With 40 telemetry, 2 licenses, an admin and nodes 1 and 3 unlocked, the key is
        // "40|2|True|1,3". The cards are rebuilt only when one of these parts changes.
        string key = $"{world.Telemetry}|{world.Contracts.Licenses}|{IsAdmin}|"
            + string.Join(",", BlueprintMatrix.Nodes.Where(n => world.IsNodeUnlocked(n.Id)).Select(n => n.Id));
        if (key == _shown)
        {
            return;
        }
        _shown = key;

        _title.text = world.MatrixEnabled
            ? $"Blueprint Matrix   ·   Structural Telemetry: {world.Telemetry}   ·   Requisition Licenses: {world.Contracts.Licenses}"
            : "Blueprint Matrix   ·   this world was made before the Matrix: everything is unlocked";
        _learnAll.EnableInClassList("hidden", !IsAdmin || !world.MatrixEnabled);

        _columns.Clear();
        _cards.Clear();
        // Tier numbers count groups in ascending Column order starting at 1. Columns 0, 2 and 5
        // therefore become TIER 1, 2 and 3, with no gaps.
        var tiers = BlueprintMatrix.Nodes.GroupBy(n => n.Column).OrderBy(g => g.Key);
        int tierNumber = 1;
        foreach (var tier in tiers)
        {
            var column = new VisualElement().WithClass("matrix__tier");
            column.Add(new Label($"TIER {tierNumber++}").WithClass("matrix__tier-label"));
            var stack = new VisualElement().WithClass("matrix__tier-cards");
            foreach (MatrixNode node in tier.OrderBy(n => n.Row))
            {
                var card = NodeCard(world, node);
                _cards[node.Id] = card;
                // Only locked nodes in an enabled matrix get the admin button. The holder wraps
                // the card so the button sits beside it, but _cards still holds the bare card, so
                // outlining keeps working.
                if (IsAdmin && world.MatrixEnabled && !world.IsNodeUnlocked(node.Id))
                {
                    // A button instead of a typed command: you should not
                    // have to remember the node's number.
                    var holder = new VisualElement().WithClass("matrix__node-holder");
                    holder.Add(card);
                    // The lambda captures the foreach variable, which is fresh each iteration, so
                    // each button sends its own node's id.
                    holder.Add(new Button(() => Client.SendAdminCommand($"/learn {node.Id}"))
                        { text = "Learn as admin", focusable = false }
                        .WithClass("matrix__learn"));
                    stack.Add(holder);
                }
                else
                {
                    stack.Add(card);
                }
            }
            column.Add(stack);
            _columns.Add(column);
        }
    }

    private VisualElement NodeCard(SimWorld world, MatrixNode node)
    {
        // When the matrix is disabled, every node counts as unlocked and UnlockProblem is never
        // consulted for the card's look.
        bool unlocked = !world.MatrixEnabled || world.IsNodeUnlocked(node.Id);
        string problem = unlocked ? null : world.UnlockProblem(node);

        var card = new Button(() =>
        {
            // The click checks the current world, not the values computed when the card was built,
            // so a card drawn before a change does not submit based on old state.
            if (_runner.World.MatrixEnabled && _runner.World.UnlockProblem(node) == null)
            {
                _runner.Submit(new UnlockNodeCommand(_runner.LocalPlayerId, node.Id));
            }
        }) { focusable = false }.WithClass("matrix__node");

        card.EnableInClassList("matrix__node--unlocked", unlocked);
        // Available means locked with no problem. A locked card with a problem gets neither class.
        card.EnableInClassList("matrix__node--available", !unlocked && problem == null);

        // PickingMode.Ignore on each label lets pointer events and clicks land on the card button
        // itself rather than on its child labels.
        card.Add(new Label(node.Name) { pickingMode = PickingMode.Ignore }.WithClass("matrix__node-name"));
        card.Add(new Label(unlocked ? "Unlocked"
                : $"{node.Cost} telemetry" + (node.Licenses > 0 ? $" + {node.Licenses} licenses" : ""))
            { pickingMode = PickingMode.Ignore }.WithClass("matrix__node-cost"));

        // What this opens for whoever already has it.
        var unlocks = node.Buildings.Select(id => world.Definitions.FirstOrDefault(d => d.Id == id)?.Name)
            .Concat(node.Recipes.Select(RecipeName)).Where(name => name != null);
        // Building ids with no matching definition, and recipe ids RecipeName cannot find, turn
        // into null and are dropped. The label can therefore be empty.
        card.Add(new Label(string.Join(", ", unlocks)) { pickingMode = PickingMode.Ignore }.WithClass("matrix__node-unlocks"));

        if (node.Requires.Count > 0)
        {
            var needs = string.Join(", ", node.Requires.Select(id =>
            {
                MatrixNode requirement = BlueprintMatrix.Nodes.FirstOrDefault(n => n.Id == id);
                bool met = !world.MatrixEnabled || world.IsNodeUnlocked(id);
                // Met requirements show green and unmet ones red. An id with no matching node
                // falls back to its number.
                return $"<color={(met ? "#5AE66E" : "#FF6A5A")}>{requirement?.Name ?? id.ToString()}</color>";
            }));
            card.Add(new Label("Needs " + (node.Requires.Count > 1 ? "all of" : "") + ": " + needs)
                { pickingMode = PickingMode.Ignore, enableRichText = true }.WithClass("matrix__node-needs"));
        }

        // This is the reverse of Requires: every node that lists this one as a requirement.
        // Outline uses the same test for its purple outline.
        var leadsTo = BlueprintMatrix.Nodes.Where(n => n.Requires.Contains(node.Id)).Select(n => n.Name).ToArray();
        if (leadsTo.Length > 0)
        {
            card.Add(new Label("Leads to: " + string.Join(", ", leadsTo)) { pickingMode = PickingMode.Ignore }.WithClass("matrix__node-next"));
        }

        if (!unlocked && problem != null)
        {
            card.Add(new Label(problem) { pickingMode = PickingMode.Ignore }.WithClass("matrix__node-problem"));
        }

        // The two questions that matter while choosing is: what I need and what I get.
        // Hovering outlines both, so the whole web is visible at a glance.
        card.RegisterCallback<PointerEnterEvent>(_ => Outline(node, true));
        // Leaving the card runs the same Outline with false, turning off exactly the classes that
        // entering turned on.
        card.RegisterCallback<PointerLeaveEvent>(_ => Outline(node, false));
        return card;
    }

    /// <summary>Shows, in colour, what a node needs (blue) and what it leads to (purple).</summary>
    private void Outline(MatrixNode node, bool on)
    {
        foreach (int id in node.Requires)
        {
            // Ids without a card in the current rebuild are skipped silently.
            if (_cards.TryGetValue(id, out VisualElement card))
            {
                card.EnableInClassList("matrix__node--needed", on);
            }
        }
        foreach (MatrixNode next in BlueprintMatrix.Nodes.Where(n => n.Requires.Contains(node.Id)))
        {
            if (_cards.TryGetValue(next.Id, out VisualElement card))
            {
                card.EnableInClassList("matrix__node--next", on);
            }
        }
    }

    /// <summary>
    /// Searches every definition's recipes in order and names the first match by its output item.
    /// It returns null when no recipe has the id, and the caller filters that out.
    /// </summary>
    private string RecipeName(int recipeId)
    {
        foreach (BuildingDefinition definition in _runner.World.Definitions)
        {
            foreach (Recipe recipe in definition.Recipes)
            {
                if (recipe.Id == recipeId)
                {
                    return FenraTix.Building.BuildingStyle.ItemName(recipe.Output.Type) + " recipe";
                }
            }
        }
        return null;
    }
}
