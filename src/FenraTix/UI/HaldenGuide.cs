    /*
     * Drives an optional step-by-step tutorial overlay from observed game state. Update, throttled
     * to twice a second, walks the ordered Steps array as far as each condition holds, and
     * separately fires each unsaid Story beat whose condition holds. Every line is appended to a
     * log and, except on the first evaluation, spoken through the supplied callback. Progress,
     * told story keys and the log persist in PlayerPrefs under a per-key entry: it is loaded in
     * the constructor and saved only after something new was told.
     */
    using System.Collections.Generic;
    using System.Linq;
    using FenraTix.Game;
    using FenraTix.Simulation;
    using FenraTix.Simulation.Buildings;
    using FenraTix.Simulation.Entities;
    using UnityEngine;
    using UnityEngine.UIElements;

namespace FenraTix.UI
{
    /// <summary>
    /// The Tier 1 quest giver "HALDEN": a voice in the corner, a logistics-log feed, and
    /// current-objective text. Every line is grounded in real state (an objective is cleared when
    /// its condition is observed), so it never says "done" for something that is not actually
    /// done - and it never blocks play: the player can ignore it all.
    /// </summary>
    public sealed class HaldenGuide
    {
        private readonly SimulationRunner _runner;
        private readonly System.Action<string> _say;
        /// <summary>
        /// Persisted under "halden|" plus the given key, so each distinct key keeps its own
        /// progress.
        /// </summary>
        private readonly string _key;
        /// <summary>
        /// Index of the current objective in Steps; equal to Steps.Length once all are done.
        /// </summary>
        private int _step;
        /// <summary>
        /// Starts at 0, so the first Update call with a non-negative time evaluates at once.
        /// </summary>
        private float _nextCheck;

        /// <summary>
        /// First evaluation is silent: condition checks are idempotent, so on a save where the
        /// player is already past step 1, theatrically announcing the old step before the new one
        /// would be a lie about what HALDEN observed. Later evaluations speak normally.
        /// </summary>
        private bool _checked;
        private readonly List<string> _log = new();
        /// <summary>
        /// Keys of Story beats already told; persisted so a beat is said at most once per save.
        /// </summary>
        private readonly HashSet<string> _toldStory = new();
        private readonly Label _objective;
        private readonly VisualElement _box;

        public HaldenGuide(VisualElement hud, SimulationRunner runner, System.Action<string> say, string key)
        {
            _runner = runner;
            _say = say;
            _key = "halden|" + key;
            // PickingMode.Ignore on the box and its labels lets clicks pass through to the game.
            _box = new VisualElement { pickingMode = PickingMode.Ignore }.WithClass("halden");
            _box.Add(new Label("HALDEN · OBJECTIVE") { pickingMode = PickingMode.Ignore }.WithClass("halden__title"));
            _objective = new Label { pickingMode = PickingMode.Ignore }.WithClass("halden__text");
            _box.Add(_objective);
            hud.Add(_box);
            // Runs last because it overwrites _step, _toldStory and _log, which the field
            // initialisers set to fresh values.
            Load();
        }

        /// <summary>Logistics log, newest last.</summary>
        public IReadOnlyList<string> Log => _log;

        /// <summary>Called every frame; real work happens at 2 Hz.</summary>
        public void Update(float now)
        {
            if (now < _nextCheck) return;
            // Throttles evaluation to every half second, e.g. a check at 3.2 skips calls until
            // 3.7.
            _nextCheck = now + 0.5f;
            var world = _runner.World;
            var playerId = _runner.LocalPlayerId;
            // The intro is added only when no log was loaded. It is spoken even on the first
            // evaluation, and it is not saved by itself.
            if (_log.Count == 0) Tell(Intro);
            var firstEval = !_checked;

            // Story beats are checked independently of the objectives; _step only advances in order.
            var advanced = false;
            // A while loop, so several objectives can clear in one pass. For example, a loaded
            // save with 10 Ferrite held and a Drill placed clears steps 0 and 1 and leaves _step
            // at 2.
            while (_step < Steps.Length && Steps[_step].Done(world, playerId))
            {
                Tell(Steps[_step].Said, firstEval);
                _step++;
                advanced = true;
            }
            // Each beat is tested every pass whatever _step is, and several can fire together.
            foreach (var (key, done, said) in Story)
            {
                if (!_toldStory.Contains(key) && done(world))
                {
                    _toldStory.Add(key);
                    Tell(said, firstEval);
                    advanced = true;
                }
            }
            // Set after both loops, so everything cleared in this pass, not just the first item,
            // is logged quietly.
            _checked = true;

            // Hides the panel once every step is cleared, and blanks the text.
            _box.EnableInClassList("hidden", _step >= Steps.Length);
            // At _step 0 this shows the first objective with "Step 1 of 13".
            _objective.text = _step < Steps.Length
                ? $"{Steps[_step].Objective}\n<size=10>Step {_step + 1} of {Steps.Length}</size>"
                : "";
            // Saves only when something was told, so idle passes do not write PlayerPrefs.
            if (advanced) Save();
        }

        /// <summary>
        /// Quiet lines are still logged and later saved; only the spoken callback is skipped.
        /// </summary>
        private void Tell(string text, bool quiet = false)
        {
            _log.Add(text);
            // First-paint evaluation logs silently (see the comment on _checked).
            if (!quiet) _say("<color=#5AC8E6>HALDEN:</color> " + text);
        }

        private void Load()
        {
            // A missing entry gives an empty string, which splits into one part and falls to the
            // fresh-start branch below.
            var raw = PlayerPrefs.GetString(_key, "");
            // Layout matches Save: the step index, then comma-joined story keys, then one field
            // per log line, all split by the unit-separator character.
            var parts = raw.Split('\u001f');
            // TryParse already sets _step to 0 on failure. The explicit reset also covers a parse
            // that succeeds on a record with too few parts.
            if (parts.Length < 3 || !int.TryParse(parts[0], out _step)) { _step = 0; return; }
            // Filters out empty pieces, so an empty key list adds nothing.
            foreach (var s in parts[1].Split(',').Where(x => x.Length > 0)) _toldStory.Add(s);
            _log.AddRange(parts.Skip(2).Where(x => x.Length > 0));
        }

        /// <summary>
        /// Story keys are sorted so the stored string does not depend on set order. Every log line
        /// is rewritten on each save.
        /// </summary>
        private void Save() =>
            PlayerPrefs.SetString(_key, string.Join("\u001f", new[] { _step.ToString(), string.Join(",", _toldStory.OrderBy(s => s)) }.Concat(_log)));

        /// <summary>
        /// A missing inventory counts as zero held.
        /// </summary>
        private static int Held(SimWorld world, int player, Simulation.Items.ItemType type) =>
            world.PlayerInventory(player)?.CountOf(type) ?? 0;

        /// <summary>
        /// True if any entity in the world is of type T or a subtype.
        /// </summary>
        private static bool Any<T>(SimWorld world) where T : Entity => world.Entities.Any(e => e is T);

        /// <summary>
        /// One ordered objective: the text shown while it is current, the condition that clears it,
        /// and the line HALDEN says when it clears.
        /// </summary>
        private sealed class Step
        {
            public Step(string objective, System.Func<SimWorld, int, bool> done, string said)
            {
                Objective = objective;
                Done = done;
                Said = said;
            }

            public string Objective { get; }
            /// <summary>
            /// Receives the world and the local player id. Conditions that ignore the player test
            /// world-wide state.
            /// </summary>
            public System.Func<SimWorld, int, bool> Done { get; }
            public string Said { get; }
        }

        /// <summary>
        /// Order matters because Update only advances through this array one entry at a time. Some
        /// conditions also accept later evidence, such as a Drill already placed counting as
        /// Ferrite drilled, so a player who skipped ahead is not held back.
        /// </summary>
        private static readonly Step[] Steps =
        {
            new("Hand-drill 10 Ferrite: press F and hold the left button on a Ferrite Depot.", (w, p) => Held(w, p, Simulation.Items.ItemType.Ferrite) >= 10 || Any<DrillEntity>(w),
                "Ferrite confirmed. Iron-bearing, good grade. Hand drilling will not feed a colony, though. Build a Drill (Q, Production)."),
            new("Build a Drill on a Depot.", (w, _) => Any<DrillEntity>(w),
                "The Drill is running. Now belt its output into a Blast Kiln: press on the Drill and release on the Kiln, the belt finds its own way."),
            new("Make Cast Iron in a Blast Kiln, fed by a Beltway.", (w, p) => w.Stats.Produced(Simulation.Items.ItemType.CastIron) > 0 || Held(w, p, Simulation.Items.ItemType.CastIron) > 0,
                "First metal of the colony. I have logged it. Next we need wire: a Shaper turns Refined Copper into Copper Wire."),
            new("Make Copper Wire in a Shaper (Cuprite → Refined Copper → Copper Wire).", (w, p) => w.Stats.Produced(Simulation.Items.ItemType.CopperWire) > 0 || Held(w, p, Simulation.Items.ItemType.CopperWire) > 0,
                "Wire. Now we can have power. The machines are hand-cranked at a quarter of their speed; a Stoker Boiler with a Well Pump next to it changes that."),
            new("Power your machines: a Stoker Boiler with a Well Pump beside it, coal on a belt, and cables (C).", (w, _) => w.Entities.OfType<StokerBoilerEntity>().Any(b => b.OutputKw > 0),
                "Grid energised. I can feel the factory hum. To learn more we must study what we make: build a Prototype Analysis Rig."),
            new("Feed parts into a Prototype Analysis Rig to earn Structural Telemetry.", (w, _) => w.Telemetry > 0,
                "Telemetry is coming in. Spend it in the Blueprint Matrix (B) to unlock new machines."),
            new("Unlock a node in the Blueprint Matrix (B).", (w, p) => Enumerable.Range(1, 30).Any(w.IsNodeUnlocked),
                "Blueprint filed. The colony fleet wants proof that we deliver. Build a Cargo Dropship Pad and pick a contract."),
            new("Choose a Colony Supply Contract at a Cargo Dropship Pad.", (w, _) => w.Contracts.Active >= 0 || w.Contracts.Completed > 0,
                "Contract accepted. Belt what it asks for into the pad's green inputs."),
            new("Finish your first contract.", (w, _) => w.Contracts.Completed > 0,
                "Dropship away. The licenses it brought pay for the heavy machinery. There is more under this ground than we can see: scan with G."),
            new("Scan for hidden resources: press G (it pulses around the camera's centre).", (w, _) => w.LastScan.Tick >= 0,
                "Scanner calibrated. Bauxite, Lithia Brine, Iridium and Geothermal Vents only show up when scanned. They feed the better power plants."),
            new("Automate: a Belt Sensor or Storage Sensor wired (L) to a machine.", (w, _) => w.SignalCables.Count > 0,
                "Logic circuit closed. The factory can now decide for itself. The fleet's final request is the Orbital Freight Array. Build it when the Matrix allows."),
            new("Build the Orbital Freight Array.", (w, _) => Any<FreightArrayEntity>(w),
                "Foundation of the Array laid. Four phases. Feed it, and the colony will have its line to the stars."),
            new("Complete all four phases of the Orbital Freight Array.", (w, _) => w.Entities.OfType<FreightArrayEntity>().Any(a => a.IsComplete),
                "Array complete. The fleet acknowledges. Architect, it has been an honour. I will keep the lights on.")
        };

        /// <summary>
        /// Logged as the first line whenever the log starts empty.
        /// </summary>
        private const string Intro = "HALDEN online. Good morning, Architect. The colony ship is in orbit and the landing zone is yours. I am the colony's logistics intelligence; I will keep the log and tell you what we need. First: raw material. Your drone has a hand drill.";

        /// <summary>Story beats (flavour) not tied to a specific objective.</summary>
        private static readonly (string Key, System.Func<SimWorld, bool> Done, string Said)[] Story =
        {
            ("night", w => w.DaylightPermille < 250, "Dusk. Solar output falls to nothing at night; lamps and furnaces will be the only light. The machines do not mind the dark."),
            ("dawn", w => w.Tick > 43200 && w.TimeOfDayPermille > 250 && w.TimeOfDayPermille < 300, "Sunrise over the landing zone. Day two of the colony, by my count. Or day something."),
            ("contract3", w => w.Contracts.Completed >= 3, "Three contracts delivered. The fleet has raised its expectations. So have I."),
            ("contract6", w => w.Contracts.Completed >= 6, "Six contracts. The settlers aboard have started calling this place 'the Works'. I have not corrected them."),
            ("solar", w => Any<RenewableEntity>(w), "Renewable generation on the grid. Batteries will carry it through the night."),
            ("fusion", w => w.Entities.Any(e => e.Definition.Kind == BuildingKind.FusionCore), "Fusion Core online. A small star, kept in a box. Please do not open the box."),
            ("array1", w => w.Entities.OfType<FreightArrayEntity>().Any(a => a.Phase >= 1), "Array phase one complete. The tower rises."),
            ("array2", w => w.Entities.OfType<FreightArrayEntity>().Any(a => a.Phase >= 2), "Array phase two complete. Orbital tracking confirms alignment."),
            ("array3", w => w.Entities.OfType<FreightArrayEntity>().Any(a => a.Phase >= 3), "Array phase three complete. One more.")
        };
    }
}
