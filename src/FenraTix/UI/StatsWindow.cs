/*
 * Keeps a ten-minute history of how much of each item is made and used, and shows it as a
 * per-minute list, a detail graph and a list of idle machines. StatsWindow.Update must be called
 * regularly with the current time. Once a second it copies totals from the world's stats into two
 * ring buffers indexed by item. Rates are then differences between samples in those buffers.
 * Refresh rebuilds the list and the bottleneck text, and ShowSelected refills TelemetryGraph from
 * scratch, which keeps its own fixed-size ring of point pairs and paints them as two lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using FenraTix.Building;
using FenraTix.Game;
using FenraTix.Simulation;
using FenraTix.Simulation.Entities;
using FenraTix.Simulation.Items;
using FenraTix.UI;
using UnityEngine;
using UnityEngine.UIElements;
using Button = UnityEngine.UIElements.Button;
using Label = UnityEngine.UIElements.Label;

namespace FenraTix.UI
{
    /// <summary>
    /// The statistics window: made versus used per item per minute over the last ten minutes, plus notes on
    /// what is slowing the factory down. Sampled once a second and remembered in ring buffers.
    /// </summary>
    public sealed class StatsWindow
    {
        /// <summary>
        /// Length of each ring buffer in samples; at one sample a second this is ten minutes.
        /// </summary>
        private const int HistorySeconds = 600;
        /// <summary>
        /// Both the longest averaging window in seconds for RatePerMinute and the number of points
        /// the graph holds.
        /// </summary>
        private const int GraphPoints = 60;
        private const string Green = "#5AE66E";
        private const string Red = "#FF5A4A";

        private readonly SimulationRunner _runner;
        private readonly VisualElement _overlay;
        private readonly ScrollView _list;
        private readonly Label _overview;
        private readonly Label _detail;
        private readonly TelemetryGraph _graph;

        /// Ring buffers, one per tracked item, sampled once a second.
        private readonly long[][] _made = new long[ItemTypes.Count][];
        private readonly long[][] _used = new long[ItemTypes.Count][];
        /// <summary>
        /// Index the next sample will be written to, so the newest sample sits at _head - 1.
        /// </summary>
        private int _head;
        /// <summary>
        /// Count of samples written so far, capped at HistorySeconds; it keeps reads away from
        /// slots that were never filled.
        /// </summary>
        private int _samples;
        /// <summary>
        /// Time at or after which the next sample is due; it starts at zero, so the first Update
        /// samples at once.
        /// </summary>
        private float _nextSample;
        /// <summary>
        /// Item shown in the detail pane; None until Refresh picks the busiest item or the user
        /// clicks an entry.
        /// </summary>
        private ItemType _selected = ItemType.None;

        public StatsWindow(VisualElement hud, SimulationRunner runner)
        {
            _runner = runner;

            // Every item index gets a buffer, even index 0, which Update and Refresh skip.
            for (var type = 0; type < ItemTypes.Count; type++)
            {
                _made[type] = new long[HistorySeconds];
                _used[type] = new long[HistorySeconds];
            }

            // The overlay starts with the "hidden" class, so the window is created closed.
            _overlay = new VisualElement().WithClass("matrix").WithClass("hidden");
            var panel = new VisualElement().WithClass("matrix__panel").WithClass("handbook");

            var header = new VisualElement().WithClass("matrix__header");
            header.Add(new Label("Production statistics   ·   per minute, over the last minute").WithClass("matrix__title"));
            header.Add(new Button(() => IsOpen = false) { text = "X", focusable = false }.WithClass("machine-panel__close"));
            panel.Add(header);

            var body = new VisualElement().WithClass("handbook__body");
            _list = new ScrollView().WithClass("handbook__list");
            var right = new ScrollView().WithClass("handbook__detail");
            _detail = new Label { enableRichText = true }.WithClass("handbook__text");

            _graph = new TelemetryGraph(GraphPoints);
            _graph.style.height = 140;
            _graph.style.width = Length.Percent(100);
            _graph.style.marginTop = 6;
            _graph.style.marginBottom = 10;

            _overview = new Label { enableRichText = true }.WithClass("handbook__text");

            right.Add(_detail);
            right.Add(_graph);
            right.Add(_overview);
            body.Add(_list);
            body.Add(right);
            panel.Add(body);

            _overlay.Add(panel);
            hud.Add(_overlay);
        }

        public bool IsOpen
        {
            // Open and closed are both kept as the "hidden" class, with no separate flag; opening
            // also refreshes so the window does not show stale text.
            get => !_overlay.ClassListContains("hidden");
            set
            {
                _overlay.EnableInClassList("hidden", !value);
                if (value)
                {
                    Refresh();
                }
            }
        }

        private SimWorld World => _runner.World;

        public void Update(float now)
        {
            if (now < _nextSample)
            {
                return;
            }

            // The next sample is due one second after this call, not after the previous due time,
            // so a late frame pushes later samples back.
            _nextSample = now + 1f;
            var stats = World.Stats;
            // Starts at 1, so index 0 is never sampled. Stored values are read back as totals
            // since the world began, which is why rates are differences between two samples.
            for (var type = 1; type < ItemTypes.Count; type++)
            {
                _made[type][_head] = stats.Produced((ItemType)type);
                _used[type][_head] = stats.Consumed((ItemType)type);
            }

            // Example: with _head at 599, the next sample wraps to slot 0.
            _head = (_head + 1) % HistorySeconds;
            // Once 600 samples exist, each new one overwrites the oldest.
            _samples = Math.Min(_samples + 1, HistorySeconds);
            if (IsOpen)
            {
                Refresh();
            }
        }

        /// Total `secondsAgo` seconds before the newest sample (the ring buffer).
        private long At(long[] ring, int secondsAgo) => ring[((_head - 1 - secondsAgo) % HistorySeconds + HistorySeconds) % HistorySeconds];

        /// Average per minute over the `secondsAgo..secondsAgo + GraphPoints` window.
        private float RatePerMinute(long[] ring, int secondsAgo)
        {
            // The window is shortened when there is too little history. Example: _samples = 30,
            // secondsAgo = 0 gives available = 29. If the total rose by 58 between those samples,
            // the rate is 58 * 60 / 29 = 120 per minute. With one sample or fewer, available is
            // zero or negative and the rate is 0.
            var available = Math.Min(GraphPoints, _samples - 1 - secondsAgo);
            // The double modulo in At keeps the index in range for negative offsets. For example,
            // _head = 0 and secondsAgo = 0 reads slot (-1 % 600 + 600) % 600 = 599.
            return available <= 0 ? 0f : (At(ring, secondsAgo) - At(ring, secondsAgo + available)) * 60f / available;
        }

        private void Refresh()
        {
            var rows = new List<(ItemType Type, float Made, float Used)>();
            for (var type = 1; type < ItemTypes.Count; type++)
            {
                var item = (ItemType)type;
                // An item is listed once its total since the world began is non-zero, even if its
                // current rate is 0.
                if (_samples > 0 && (At(_made[type], 0) > 0 || At(_used[type], 0) > 0))
                {
                    rows.Add((item, RatePerMinute(_made[type], 0), RatePerMinute(_used[type], 0)));
                }
            }

            _list.Clear();
            if (rows.Count == 0)
            {
                _list.Add(new Label("Nothing made yet.").WithClass("handbook__text"));
            }

            // Busiest items come first, ranked by made plus used per minute.
            foreach (var row in rows.OrderByDescending(r => r.Made + r.Used))
            {
                var item = row.Type;
                var balance = row.Made - row.Used;
                var balanceText = $"<color={(balance >= 0 ? Green : Red)}>{(balance >= 0 ? "+" : "")}{balance:0}</color>";
                // The lambda captures the local item rather than the loop row, so each button
                // selects its own item.
                var button = new Button(() => Select(item)) { text = $"{BuildingStyle.ItemName(item)}   +{row.Made:0} / -{row.Used:0}   =  {balanceText}", focusable = false };
                button.enableRichText = true;
                _list.Add(button.WithClass("handbook__entry"));
            }

            // Once an item is chosen it stays selected on later refreshes, even if its row is no
            // longer the busiest.
            if (_selected == ItemType.None && rows.Count > 0)
            {
                _selected = rows.OrderByDescending(r => r.Made + r.Used).First().Type;
            }

            ShowSelected();
            _overview.text = Overview(rows);
        }

        private void Select(ItemType type)
        {
            _selected = type;
            ShowSelected();
        }

        private void ShowSelected()
        {
            // The graph is cleared and refilled on each call, so its ring never mixes two items or
            // two refreshes.
            _graph.ResetSamples();
            if (_selected == ItemType.None)
            {
                _detail.text = "Make something: every item a machine or Drill makes, and every item used, is counted here.";
                return;
            }

            var index = (int)_selected;
            var made = RatePerMinute(_made[index], 0);
            var used = RatePerMinute(_used[index], 0);
            var balance = made - used;
            var color = balance >= 0 ? Green : Red;
            _detail.text = $"<b>{BuildingStyle.ItemName(_selected)}</b>\nMade: {made:0.#}/min   Used: {used:0.#}/min   Net: <color={color}>{(balance >= 0 ? "+" : "")}{balance:0.#}/min</color>\n"
                + $"Since the world began: {At(_made[index], 0)} made, {At(_used[index], 0)} used\n<size=11>Graph: the last ten minutes (green made, orange used).</size>";

            // Ten minutes of history in sixty points: ten seconds each, oldest on the left.
            const int step = 10;
            // Points are added from 590 seconds ago down to 0, so the graph's insertion order runs
            // oldest to newest, left to right.
            for (var point = 59; point >= 0; point--)
            {
                var secondsAgo = point * step;
                // Points older than the recorded history are skipped. Example: with 25 samples
                // only secondsAgo 0, 10 and 20 are added, giving three points.
                if (secondsAgo < _samples - 1)
                {
                    _graph.Add(RatePerMinute(_made[index], secondsAgo), RatePerMinute(_used[index], secondsAgo));
                }
            }
        }

        /// Bottlenecks and why machines are idle, counted from the live factory.
        private string Overview(List<(ItemType Type, float Made, float Used)> rows)
        {
            var text = new StringBuilder("<b>Bottlenecks</b>\n");

            // The 0.5 per minute margin keeps rounding noise out of the list; the worst shortfall
            // is listed first.
            var starved = rows.Where(r => r.Used > r.Made + 0.5f).OrderByDescending(r => r.Used - r.Made).ToList();
            text.Append(starved.Count == 0
                ? "Nothing is used faster than it is made.\n"
                : "Used faster than made: " + string.Join(", ", starved.Select(r => $"<color={Red}>{BuildingStyle.ItemName(r.Type)} ({r.Used - r.Made:0}/min)</color>")) + "\n");

            // Maps each idle reason to machine definition names and how many entities with that
            // name report it.
            var stopped = new Dictionary<StatusReason, Dictionary<string, int>>();
            foreach (var entity in World.Entities)
            {
                StatusReason reason;
                switch (entity)
                {
                    case CrafterEntity crafter:
                        crafter.GetStatus(World, out reason);
                        break;
                    case DrillEntity drill:
                        drill.GetStatus(World, out reason);
                        break;
                    default:
                        continue;
                }

                // Entities whose reason is None count as busy and are left out.
                if (reason is StatusReason.None)
                {
                    continue;
                }

                if (!stopped.TryGetValue(reason, out var byKind))
                {
                    stopped[reason] = byKind = new Dictionary<string, int>();
                }

                byKind.TryGetValue(entity.Definition.Name, out var count);
                byKind[entity.Definition.Name] = count + 1;
            }

            // Reasons are listed in enum order and names alphabetically within each, so the text
            // does not reorder between refreshes.
            foreach (var (reason, byKind) in stopped.OrderBy(p => p.Key).Select(p => (p.Key, p.Value)))
            {
                text.Append(ReasonText(reason) + ": " + string.Join(", ", byKind.OrderBy(p => p.Key).Select(p => $"{p.Value} {p.Key}")) + "\n");
            }

            // Checks only the status counts; the starved-items line above is written in either
            // case.
            if (stopped.Count == 0)
            {
                text.Append("Every machine and Drill is busy.");
            }

            return text.ToString();
        }

        /// <summary>
        /// Reasons without a phrase here fall back to the enum member's name.
        /// </summary>
        private static string ReasonText(StatusReason reason) => reason switch
        {
            StatusReason.WaitingForInput => "Waiting for input",
            StatusReason.OutputBlocked => "Output full",
            StatusReason.NoPower => "No power",
            StatusReason.LowPower => "Low power",
            StatusReason.Standby => "Standby (no recipe or switched off)",
            StatusReason.NoCrude => "No crude oil",
            _ => reason.ToString()
        };
    }

    /// <summary>
    /// A two-line graph: made (green) and used (orange). Values are per minute.
    /// </summary>
    public sealed class TelemetryGraph : VisualElement
    {
        private static readonly Color SupplyColor = new(0.35f, 0.85f, 0.45f);
        private static readonly Color DemandColor = new(0.94f, 0.63f, 0.19f);

        private readonly float[] _supply;
        private readonly float[] _demand;
        private int _count;
        private int _next;

        /// <summary>
        /// The sample count fixes the capacity of both arrays and the horizontal spacing of points.
        /// Ignore picking lets clicks pass through the graph.
        /// </summary>
        public TelemetryGraph(int samples)
        {
            _supply = new float[samples];
            _demand = new float[samples];
            pickingMode = PickingMode.Ignore;
            AddToClassList("telemetry-graph");
            generateVisualContent += Draw;
        }

        public void Add(float supply, float demand)
        {
            _supply[_next] = supply;
            _demand[_next] = demand;
            // Past capacity, each new pair overwrites the oldest, and _count stays at the
            // capacity.
            _next = (_next + 1) % _supply.Length;
            _count = Mathf.Min(_count + 1, _supply.Length);
            MarkDirtyRepaint();
        }

        public void ResetSamples()
        {
            // The values stay in the arrays, but with _count at zero nothing is drawn until two
            // new points arrive.
            _count = 0;
            _next = 0;
            MarkDirtyRepaint();
        }

        private void Draw(MeshGenerationContext context)
        {
            var rect = contentRect;
            if (_count < 2 || rect.width <= 0 || rect.height <= 0)
            {
                return;
            }

            // Starting at 1 keeps the scale from collapsing when every value is 0. Each point is
            // then divided by max, and the extra 10 percent leaves headroom at the top.
            var max = 1f;
            for (var i = 0; i < _count; i++)
            {
                max = Mathf.Max(max, _supply[i], _demand[i]);
            }

            max *= 1.1f;
            var painter = context.painter2D;
            Line(painter, _supply, max, rect, SupplyColor, 2f);
            // Used is drawn thinner so the curves cross without burying each other.
            Line(painter, _demand, max, rect, DemandColor, 1.5f);
        }

        private void Line(Painter2D painter, float[] values, float max, Rect rect, Color color, float width)
        {
            painter.strokeColor = color;
            painter.lineWidth = width;
            painter.BeginPath();
            // Finds the oldest stored point. Example: capacity 60, _next = 5 and _count = 60 gives
            // start 5.
            var start = (_next - _count + values.Length) % values.Length;
            for (var i = 0; i < _count; i++)
            {
                var value = values[(start + i) % values.Length];
                // x spacing uses the full capacity, not _count. With fewer than 60 points the line
                // covers only the left part of the graph. Values are clamped, so none is drawn
                // outside the rectangle.
                var point = new Vector2(rect.xMin + rect.width * i / (_supply.Length - 1), rect.yMax - rect.height * Mathf.Clamp01(value / max));
                if (i == 0)
                {
                    painter.MoveTo(point);
                }
                else
                {
                    painter.LineTo(point);
                }
            }

            painter.Stroke();
        }
    }
}
