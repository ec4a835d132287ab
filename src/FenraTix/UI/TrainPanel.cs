/*
 * Shows the train selected in BuildController and lets the player edit its schedule. The
 * constructor builds the fixed layout once into the HUD. Update, called each frame, hides the
 * panel when no train is selected. Otherwise it rebuilds the text and both button lists only when
 * a fingerprint of what they show changes. Buttons never edit the train directly: they submit a
 * SetTrainScheduleCommand with the complete new station list through the SimulationRunner.
 */
using System.Linq;
using FenraTix.Building;
using FenraTix.Simulation.Commands;
using FenraTix.Simulation.Entities;
using FenraTix.Simulation.Items;
using UnityEngine.UIElements;

namespace FenraTix.UI
{
    /// <summary>
    /// The selected train's panel: its state, cargo and schedule. It shares the HUD
    /// and the style classes with the machine panel.
    /// </summary>
    public sealed class TrainPanel
    {
        public TrainPanel(VisualElement hud, Game.SimulationRunner runner, BuildController build)
        {
            _runner = runner;
            _build = build;
            // Starts hidden; Update toggles the hidden class each frame.
            _panel = new VisualElement().WithClass("tool-info").WithClass("machine-panel").WithClass("hidden");
            var header = new VisualElement().WithClass("machine-panel__header");
            _title = new Label().WithClass("tool-info__name");
            header.Add(_title);
            header.Add(new Button(build.CloseMachine) { text = "X", focusable = false }.WithClass("machine-panel__close"));
            _panel.Add(header);
            _status = new Label().WithClass("tool-info__description");
            _panel.Add(_status);
            _panel.Add(new Label("Schedule (runs through these in order, then starts over):").WithClass("machine-panel__heading"));
            _schedule = new VisualElement().WithClass("machine-panel__recipes");
            _panel.Add(_schedule);
            _panel.Add(new Label("Add a station:").WithClass("machine-panel__heading"));
            _stations = new VisualElement().WithClass("machine-panel__recipes");
            _panel.Add(_stations);
            hud.Add(_panel);
        }

        public void Update()
        {
            var train = _build.SelectedTrain;
            _panel.EnableInClassList("hidden", train == null);
            // Clearing the fingerprint makes the next selected train, even the same one, rebuild
            // the panel.
            if (train == null) { _shown = null; return; }

            var world = _runner.World;
            // Any CrateEntity flagged as a train station can be scheduled; this list feeds both
            // the add buttons and the fingerprint's station count.
            var stations = world.Entities.OfType<CrateEntity>().Where(s => s.IsTrainStation).ToList();
            // The modulo keeps the target in range: TargetIndex 5 with 3 stations names the
            // station at index 2.
            var state = train.Schedule.Count == 0 ? "no schedule: add stations below"
                : train.IsAtStation ? "at a station, loading or unloading"
                : train.IsWaiting ? "waiting (track ahead taken, or no way to the next station)"
                : $"on its way to {Name(world.FindEntity(train.Schedule[train.TargetIndex % train.Schedule.Count]))}";
            // The string covers the id, schedule, target, state text, cargo total and station
            // count, so the buttons are recreated only when one of these changes.
            var fingerprint = $"{train.Id}|{string.Join(",", train.Schedule)}|{train.TargetIndex}|{state}|{train.Cargo.Total}|{stations.Count}";
            if (fingerprint == _shown) return;
            _shown = fingerprint;

            _title.text = $"Train #{train.Id}";
            // Slots are grouped by item type and summed. Slots holding iron 30, copper 10 and iron
            // 20 give iron 50 and copper 10, which BuildingStyle.Cost formats.
            var cargo = BuildingStyle.Cost(Enumerable.Range(0, train.Cargo.SlotCount)
                .Where(i => train.Cargo.CountAt(i) > 0)
                .GroupBy(i => train.Cargo.TypeAt(i))
                .Select(g => new ItemStack(g.Key, g.Sum(i => train.Cargo.CountAt(i)))));
            _status.text = $"{state}\nCargo: {train.Cargo.Total} items ({cargo})";

            _schedule.Clear();
            for (int i = 0; i < train.Schedule.Count; i++)
            {
                // A copy per iteration is needed because all the lambdas share the one for
                // variable; without it every button would remove at the final value of i.
                int index = i;
                string marked = i == train.TargetIndex % train.Schedule.Count ? "▶ " : "";
                // Removal is by position, so with schedule [7, 9, 7], clicking the third entry
                // gives [7, 9] and keeps the first 7.
                var remove = new Button(() => SetSchedule(train,
                    train.Schedule.Where((_, j) => j != index).ToList()))
                    { text = $"{marked}{i + 1}. {Name(world.FindEntity(train.Schedule[i]))}   (click to remove)", focusable = false };
                _schedule.Add(remove.WithClass("machine-panel__recipe"));
            }

            _stations.Clear();
            foreach (var station in stations)
            {
                // Appends the station id, so the same station may appear more than once.
                var add = new Button(() => SetSchedule(train, train.Schedule.Concat(new[] { station.Id }).ToList()))
                    { text = $"+ {Name(station)}", focusable = false };
                _stations.Add(add.WithClass("machine-panel__recipe"));
            }
        }

        private void SetSchedule(TrainEntity train, System.Collections.Generic.IReadOnlyList<long> stations)
            => _runner.Submit(new SetTrainScheduleCommand(_runner.LocalPlayerId, train.Id, stations));

        /// <summary>
        /// An id no longer found in the world shows as "(removed)".
        /// </summary>
        private static string Name(Entity station) => station == null ? "(removed)" : $"{station.Definition.Name} #{station.Id} at ({station.Origin.X}, {station.Origin.Z})";

        private readonly Game.SimulationRunner _runner;
        private readonly BuildController _build;
        private readonly VisualElement _panel;
        private readonly Label _title, _status;
        private readonly VisualElement _schedule, _stations;
        private string _shown;
    }
}
