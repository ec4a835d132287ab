/*
 * Builds the HUD's compass, power and water telemetry, and summary panel into a UI Toolkit tree,
 * then refreshes them from the simulation world. The constructor creates every element once and
 * keeps references to the labels and graphs it later rewrites. Update is meant to be called every
 * frame: it moves the compass marks on each call, but rebuilds telemetry and summary text only
 * once each half-second window passes. All figures are re-derived from the runner's current world
 * on each refresh, so nothing but the graph samples and the refresh deadline carries over between
 * refreshes.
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
using FenraTix.Simulation.Power;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenraTix.UI;

/// <summary>
/// The always-on HUD furniture: the heading compass, the generation/load
/// readout, the water readout, and the summary panel with inventory, contract
/// progress, the freight array and lamp warnings. Text is refreshed a couple
/// of times a second — it is for reading, not for tweening.
/// </summary>
public sealed class HudPanels
{
    /// <summary>
    /// SampleSeconds spaces out telemetry and summary refreshes; GraphSamples sets how many samples
    /// each graph is constructed with.
    /// </summary>
    const float SampleSeconds = 0.5f;
    const int GraphSamples = 120;

    /// <summary>Major headings with the cardinal letters baked in.</summary>
    static readonly (string label, float bearing)[] Headings =
    {
        ("N", 0), ("NE", 45), ("E", 90), ("SE", 135), ("S", 180), ("SW", 225), ("W", 270), ("NW", 315),
    };

    /// <summary>
    /// A mark shows only while its bearing lies strictly within 90° of the heading, and half the
    /// tape's width spans those 90°.
    /// </summary>
    const float CompassHalfWidthDegrees = 90f;

    readonly SimulationRunner _runner;
    readonly CameraRigController _camera;

    readonly VisualElement _compassTape;
    readonly List<Label> _compassMarks = new();
    readonly Label _compassHeading;
    readonly TelemetryGraph _powerGraph = new TelemetryGraph(GraphSamples);
    readonly TelemetryGraph _waterGraph = new TelemetryGraph(GraphSamples);
    readonly Label _powerValue, _waterValue;
    readonly Label _summary;
    readonly Label _powerNote;

    /// <summary>
    /// Starts at zero, so the first Update with a non-negative time refreshes straight away.
    /// </summary>
    float _nextSample;

    public HudPanels(VisualElement hud, SimulationRunner runner, CameraRigController camera)
    {
        _runner = runner;
        _camera = camera;

        // Every element ignores picking, so pointer input passes through the HUD to whatever lies
        // beneath it.
        var compass = new VisualElement { pickingMode = PickingMode.Ignore }.WithClass("compass");
        _compassTape = new VisualElement { pickingMode = PickingMode.Ignore }.WithClass("compass__tape");
        foreach (var (label, _) in Headings)
        {
            var mark = new Label(label) { pickingMode = PickingMode.Ignore }.WithClass("compass__mark");
            // Only the single-letter cardinals (N, E, S, W) get the main-mark class.
            mark.EnableInClassList("compass__mark--main", label.Length == 1);
            _compassMarks.Add(mark);
            _compassTape.Add(mark);
        }
        _compassTape.Add(new VisualElement { pickingMode = PickingMode.Ignore }.WithClass("compass__centre"));
        compass.Add(_compassTape);
        _compassHeading = new Label { pickingMode = PickingMode.Ignore }.WithClass("compass__heading");
        compass.Add(_compassHeading);
        // Each block is inserted at index 0, so the final order is summary, telemetry, compass,
        // then any existing children.
        hud.Insert(0, compass);

        // Generation and water: labelled figures with a graph behind each.
        var telemetry = new VisualElement { pickingMode = PickingMode.Ignore }.WithClass("telemetry");
        _powerValue = AddGraph(telemetry, "POWER", _powerGraph);
        _waterValue = AddGraph(telemetry, "WATER", _waterGraph);
        _powerNote = new Label { pickingMode = PickingMode.Ignore, enableRichText = true }.WithClass("telemetry__note");
        telemetry.Add(_powerNote);
        hud.Insert(0, telemetry);

        _summary = new Label { pickingMode = PickingMode.Ignore, enableRichText = true }.WithClass("hud-summary");
        hud.Insert(0, _summary);
    }

    /// <summary>
    /// Adds a header row holding the title and an empty value label, then the graph beneath it, and
    /// returns the value label so sampling can rewrite its text.
    /// </summary>
    static Label AddGraph(VisualElement parent, string title, TelemetryGraph graph)
    {
        var header = new VisualElement { pickingMode = PickingMode.Ignore }.WithClass("telemetry__header");
        header.Add(new Label(title) { pickingMode = PickingMode.Ignore }.WithClass("telemetry__title"));
        var value = new Label { pickingMode = PickingMode.Ignore }.WithClass("telemetry__value");
        header.Add(value);
        parent.Add(header);
        parent.Add(graph);
        return value;
    }

    public void Update(float now)
    {
        UpdateCompass();
        if (now < _nextSample)
            return;
        // The next deadline counts from now rather than from the last deadline, so a long stall
        // brings one refresh, not a burst of catch-up refreshes.
        _nextSample = now + SampleSeconds;

        var world = _runner.World;
        SampleTelemetry(world);
        UpdateSummary(world);
    }

    void UpdateCompass()
    {
        if (_camera == null)
            return;

        // Repeat wraps any yaw, including negative values, into [0, 360).
        var heading = Mathf.Repeat(_camera.Yaw, 360f);
        // Before layout has resolved, the width gives no positive centre, and the inView test then
        // hides every mark.
        var centre = _compassTape.resolvedStyle.width * 0.5f;
        for (var i = 0; i < Headings.Length; i++)
        {
            // DeltaAngle gives the signed shortest difference, so with heading 350 the NE mark
            // (45) gets +55, not -305.
            var delta = Mathf.DeltaAngle(heading, Headings[i].bearing);
            var mark = _compassMarks[i];
            var inView = Mathf.Abs(delta) < CompassHalfWidthDegrees && centre > 0;
            mark.style.display = inView ? DisplayStyle.Flex : DisplayStyle.None;
            // Maps the delta linearly onto the tape and shifts the mark 12 px left. With width 400
            // the centre is 200, and delta 45 gives 200 + 100 - 12 = 288.
            mark.style.left = centre + delta / CompassHalfWidthDegrees * centre - 12f;
        }
        // Rounding 359.6 gives 360, which the modulo turns back into 0.
        _compassHeading.text = $"{Mathf.RoundToInt(heading) % 360}°";
    }

    void SampleTelemetry(SimWorld world)
    {
        // Capacity and demand are summed in kW across every grid, so the readout is world-wide,
        // not per grid.
        long capacity = 0, demand = 0;
        foreach (var grid in world.Power.Grids)
        {
            capacity += grid.CapacityKw;
            demand += grid.DemandKw;
        }
        int pumps = 0;
        float waterWantedLps = 0f;
        foreach (var entity in world.Entities)
        {
            if (entity is WellPumpEntity)
                pumps++;
            else if (entity is StokerBoilerEntity boiler)
                waterWantedLps += boiler.OutputKw * 30f / boiler.Definition.PowerOutputKw;
        }
        long wanted = 0;
        int handCranked = 0;
        long sun = 0;
        long batteryPermille = 0, batteryFullPermille = 0;
        foreach (var entity in world.Entities)
        {
            // The wanted total adds every entity's nominal use, whether or not it is running or on
            // a grid.
            wanted += entity.Definition.PowerUseKw;
            if (entity is RenewableEntity renewable && entity.Definition.Kind == BuildingKind.SolarArray)
                sun += renewable.AvailableKw(world);
            else if (entity is BatteryEntity battery)
            {
                batteryPermille += battery.ChargePermille;
                // Each battery adds 1000 to the full total, so two batteries at 500 and 1000 per
                // mille show 1500 × 100 / 2000 = 75%.
                batteryFullPermille += 1000;
            }
            if (world.MachinesNeedPower && !entity.IsOnPowerGrid && PowerSystem.IsHandCranked(entity, world))
                handCranked++;
        }
        // The sun figure appears whenever any solar array exists, even at zero output, and the
        // battery figure appears only when a battery exists.
        _powerNote.text = $"wanted {wanted / 1000f:0.#} MW" + (handCranked > 0 ? $"  ·  <color=#F0A030>{handCranked} hand-cranked</color>" : "") + (sun > 0 || world.Entities.Any(e => e.Definition.Kind == BuildingKind.SolarArray) ? $"  ·  sun {sun / 1000f:0.#} MW" : "") + (batteryFullPermille > 0 ? $"  ·  batteries {batteryPermille * 100 / batteryFullPermille}%" : "");

        // Each well pump adds a fixed 30 L/s to the water ceiling.
        var waterMaxLps = pumps * 30;
        _powerGraph.Add(capacity / 1000f, demand / 1000f);
        _waterGraph.Add(waterMaxLps, waterWantedLps);

        _powerValue.text = $"{demand / 1000f:0.#} / {capacity / 1000f:0.#} MW";
        _waterValue.text = $"{waterWantedLps:0} / {waterMaxLps:0} L/s";
    }

    void UpdateSummary(SimWorld world)
    {
        var builder = new StringBuilder();

        // The inventory can be null, and both slot loops test for it, so that case shows 0 stacks
        // and no items.
        var inventory = world.PlayerInventory(_runner.LocalPlayerId);
        var counts = new Dictionary<ItemType, int>();
        for (var i = 0; inventory != null && i < inventory.SlotCount; i++)
        {
            if (inventory.CountAt(i) > 0)
            {
                // Slots of the same item type merge into one total.
                counts[inventory.TypeAt(i)] = counts.TryGetValue(inventory.TypeAt(i), out var n) ? n + inventory.CountAt(i) : inventory.CountAt(i);
            }
        }
        var occupied = 0;
        for (var i = 0; inventory != null && i < inventory.SlotCount; i++)
            occupied += inventory.CountAt(i) > 0 ? 1 : 0;
        builder.Append($"<b>Drone</b>  {occupied}/20 stacks (I)");
        if (world.BuildingCosts && world.HasUnlimitedMaterials(_runner.LocalPlayerId))
            builder.Append("   <color=#FFD278>Unlimited materials</color>");
        var ordered = counts.OrderBy(p => BuildingStyle.ItemName(p.Key)).ToList();
        for (var i = 0; i < ordered.Count; i++)
        {
            // Items are laid out two per line. Even indices open a new small-text line and odd
            // indices or the last item close it, so three items give one closed pair and a single
            // item that is closed on its own.
            builder.Append(i % 2 == 0 ? "\n<size=11>" : "   ·   ");
            builder.Append($"{BuildingStyle.ItemName(ordered[i].Key)} <b>{ordered[i].Value}</b>");
            if (i % 2 == 1 || i == ordered.Count - 1)
                builder.Append("</size>");
        }
        if (world.MatrixEnabled)
            builder.Append($"\n<b>Telemetry</b>  {world.Telemetry}   <b>Licenses</b>  {world.Contracts.Licenses}   <b>Credits</b>  {world.Credits}");

        var contract = world.Contracts.ActiveContract;
        if (contract != null)
        {
            var needed = contract.Amounts.Sum();
            // Each type's delivery is capped at its required amount, so over-delivery cannot lift
            // the percentage. Amounts 10 and 10 with 15 and 5 delivered give 15 × 100 / 20 = 75%.
            var done = Enumerable.Range(0, contract.Types.Count).Sum(i => Math.Min(contract.DeliveredOf(i), contract.Amounts[i]));
            builder.Append($"\n<b>Contract</b>  {done * 100 / Math.Max(1, needed)}% delivered");
        }
        var freight = world.FreightArray;
        if (freight != null)
            builder.Append(freight.IsComplete ? "\n<b>Orbital Freight Array</b>  complete" : $"\n<b>Orbital Freight Array</b>  phase {freight.Phase + 1}/{FreightArrayEntity.Phases.Count}");

        // Lamp warnings: the top few problems, deduplicated and counted.
        var problems = new Dictionary<string, int>();
        foreach (var entity in world.Entities)
        {
            if (MachineLamps.TryGetStatus(entity, world, out var status, out var reason) && status == MachineStatus.Error)
            {
                var text = MachineLamps.Describe(reason, entity);
                // Entities whose problem text is identical collapse into one line with a count.
                problems[text] = problems.TryGetValue(text, out var count) ? count + 1 : 1;
            }
        }
        // Only the four most frequent problem texts are shown.
        foreach (var (text, count) in problems.OrderByDescending(a => a.Value).Take(4).Select(a => (a.Key, a.Value)))
            builder.Append($"\n<color=#FF5A4A>⚠ {count} × {text}</color>");

        _summary.text = builder.ToString();
    }
}
