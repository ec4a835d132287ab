/*
 * Shows a panel for whatever project entity the build controller has selected, and hides it when
 * nothing is selected. Update builds a key from either the Array's phase and delivery counts or
 * the contracts' counts, licenses and active progress, and redraws only when the key differs.
 * Clearing the key on deselect makes the next selection redraw. A FreightArrayEntity gets its
 * phase requirements. Anything else gets the colony contracts: the active contract's progress, or,
 * when none is active, one button per offer that submits a choose command.
 */
using System;
using System.Collections.Generic;
using System.Text;
using FenraTix.Building;
using FenraTix.Game;
using FenraTix.Simulation;
using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Commands;
using FenraTix.Simulation.Entities;
using FenraTix.Simulation.Items;
using UnityEngine.UIElements;

namespace FenraTix.UI;

/// <summary>
/// The window that opens when you use a Colony Supply Pad or the Orbital
/// Freight Array: what the shared objective needs and what it pays out.
///
/// For the Array you are shown the current phase. For a contract you
/// first choose which of the offers to take.
/// </summary>
public sealed class ProjectPanel
{
    private readonly SimulationRunner _runner;
    private readonly BuildController _build;
    private readonly VisualElement _panel;
    private readonly Label _title;
    private readonly Label _text;
    private readonly VisualElement _offers;
    private string _shown;

    public ProjectPanel(VisualElement hud, SimulationRunner runner, BuildController build)
    {
        _runner = runner;
        _build = build;

        _panel = new VisualElement().WithClass("tool-info").WithClass("machine-panel").WithClass("hidden");

        var header = new VisualElement().WithClass("machine-panel__header");
        _title = new Label().WithClass("tool-info__name");
        header.Add(_title);
        header.Add(new Button(build.CloseMachine) { text = "X", focusable = false }.WithClass("machine-panel__close"));
        _panel.Add(header);

        _text = new Label { enableRichText = true }.WithClass("tool-info__description");
        _panel.Add(_text);

        _offers = new VisualElement().WithClass("machine-panel__recipes");
        _panel.Add(_offers);

        hud.Add(_panel);
    }

    public void Update()
    {
        Entity project = _build.SelectedProject;
        // The panel is hidden through its class whenever nothing is selected, and shown otherwise.
        _panel.EnableInClassList("hidden", project == null);
        if (project == null)
        {
            _shown = null;
            return;
        }

        ColonyContracts contracts = _runner.World.Contracts;
        // The "A" and "P" prefixes keep the two kinds of key distinct, so switching between an
        // Array and a pad redraws. For example, phase 1 with 5, 0 and 2 delivered gives
        // "A1|5|0|2".
        string key = project is FreightArrayEntity array
            ? $"A{array.Phase}|{array.DeliveredOf(0)}|{array.DeliveredOf(1)}|{array.DeliveredOf(2)}"
            : $"P{contracts.Completed}|{contracts.Active}|{contracts.Licenses}|{Progress(contracts.ActiveContract)}";
        if (key == _shown)
        {
            return;
        }
        _shown = key;

        // Offer buttons are cleared on every redraw. Only the contract view with no active
        // contract refills them.
        _offers.Clear();
        if (project is FreightArrayEntity arrayEntity)
        {
            ShowArray(arrayEntity);
        }
        else
        {
            ShowContracts(contracts);
        }
    }

    private void ShowContracts(ColonyContracts contracts)
    {
        _title.text = "Colony Supply Contracts";

        var text = new StringBuilder($"Requisition Licenses: <b>{contracts.Licenses}</b>   ·   contracts finished: {contracts.Completed}\n");
        ColonyContracts.Contract active = contracts.ActiveContract;
        if (active != null)
        {
            text.Append("\n<b>Delivering now</b> (feed the green inputs at the back of any pad):\n");
            for (int i = 0; i < active.Types.Count; i++)
            {
                // A line turns green once its delivered count reaches or passes the amount, and
                // stays orange before that.
                bool complete = active.DeliveredOf(i) >= active.Amounts[i];
                text.Append($"<color={(complete ? "#5AE66E" : "#F0A030")}>  {BuildingStyle.ItemName(active.Types[i])}: " +
                    $"{active.DeliveredOf(i)} / {active.Amounts[i]}</color>\n");
            }
            text.Append($"Pays {active.Licenses} licenses when all is in.");
            _text.text = text.ToString();
            // Returning here leaves _offers empty, so no offers are listed while a contract is
            // active.
            return;
        }

        text.Append("\nChoose a contract:");
        _text.text = text.ToString();

        IReadOnlyList<ColonyContracts.Contract> offers = contracts.Offers;
        for (int i = 0; i < offers.Count; i++)
        {
            // The for loop's i is shared across iterations, so the button captures this copy to
            // keep its own offer index.
            int offer = i;
            var needs = new List<string>();
            for (int j = 0; j < offers[i].Types.Count; j++)
            {
                needs.Add($"{offers[i].Amounts[j]} {BuildingStyle.ItemName(offers[i].Types[j])}");
            }
            _offers.Add(new Button(() => _runner.Submit(new ChooseContractCommand(_runner.LocalPlayerId, offer)))
            {
                text = $"{string.Join(", ", needs)}   →   {offers[i].Licenses} licenses",
                focusable = false,
            }.WithClass("machine-panel__recipe"));
        }
    }

    private void ShowArray(FreightArrayEntity array)
    {
        _title.text = "Orbital Freight Array";
        if (array.IsComplete)
        {
            // A finished Array replaces the whole text with this message and lists no phases.
            _text.text = "<b><color=#5AE66E>Complete!</color></b> All four phases are built. The colony is linked to orbit: you have finished WellaVel. The world stays yours to build on.";
            return;
        }

        // Phase is zero-based in the entity and shown one-based, so Phase 0 reads "Phase 1 of N".
        var text = new StringBuilder($"Phase <b>{array.Phase + 1} of {FreightArrayEntity.Phases.Count}</b>: feed the green inputs at the back.\n");
        IReadOnlyList<ItemStack> phase = FreightArrayEntity.Phases[array.Phase];
        for (int i = 0; i < phase.Count; i++)
        {
            bool complete = array.DeliveredOf(i) >= phase[i].Count;
            text.Append($"<color={(complete ? "#5AE66E" : "#F0A030")}>  {BuildingStyle.ItemName(phase[i].Type)}: " +
                $"{array.DeliveredOf(i)} / {phase[i].Count}</color>\n");
        }
        _text.text = text.ToString();
    }

    /// <summary>
    /// Turns the active contract's delivered counts into a string such as "3,0,7," for a three-item
    /// contract. With no active contract it returns "-", so the key changes when a contract starts
    /// or ends.
    /// </summary>
    private static string Progress(ColonyContracts.Contract contract)
    {
        if (contract == null)
        {
            return "-";
        }
        var sum = new StringBuilder();
        for (int i = 0; i < contract.Types.Count; i++)
        {
            sum.Append(contract.DeliveredOf(i)).Append(',');
        }
        return sum.ToString();
    }
}
