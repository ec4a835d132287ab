/*
 * Reads mouse and keyboard each frame through input actions it creates itself. It runs a small
 * pointer state machine and turns clicks and drags into commands submitted to the simulation
 * runner, rather than changing the world directly. LateUpdate drives everything in a fixed order:
 * stale selections are dropped, keys are handled, the cable under the cursor is picked, the
 * pointer state advances, ghosts are placed, and the hover text is written, with later steps
 * overwriting HoverInfo. The tools (building in hand, cable, signal, move, hand drill) exclude
 * each other, and turning one on puts the others away. Selection, container and hotbar changes are
 * announced through events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using FenraTix.Building.Visuals;
using FenraTix.Game;
using FenraTix.Simulation;
using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Commands;
using FenraTix.Simulation.Entities;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;
using FenraTix.Simulation.Power;
using FenraTix.Simulation.World;
using FenraTix.UI;

namespace FenraTix.Building
{
    /// <summary>
    /// Turns the mouse and keyboard into building: placing, drawing belts, removing, moving,
    /// cabling, signal wiring and the hand drill, and describes what the cursor is over.
    /// </summary>
    [DefaultExecutionOrder(100)]
    [DisallowMultipleComponent]
    public sealed class BuildController : MonoBehaviour
    {
        /// <summary>
        /// A press that travels further than this many pixels before release stops being a click.
        /// Squared distances are compared, so a move of 4 and 5 pixels (16 + 25 = 41 &gt; 36) turns
        /// a left press into a pan and a right press into a camera rotation.
        /// </summary>
        private const float ClickDragThresholdPixels = 6f;
        /// <summary>
        /// Camera rotation per pixel of right-drag, so a 40-pixel horizontal drag turns the view by
        /// 10 degrees; vertical movement is applied with its sign flipped.
        /// </summary>
        private const float RotateDegreesPerPixel = 0.25f;
        /// <summary>
        /// Size handed to the grid overlay factory when the overlay is first created; after that
        /// the overlay only follows the camera focus.
        /// </summary>
        private const int GridPatchHalfSize = 60;

        [SerializeField] private CameraRigController _cameraRig;
        [SerializeField] private SimulationRunner _runner;
        [SerializeField] private WorldView _worldView;

        /// <summary>
        /// Passed to UiPointer.IsOverUi every frame; while the pointer is over it, no new pointer
        /// action starts and the world-facing steps treat the pointer as off the map.
        /// </summary>
        [Tooltip("The HUD. Clicks on its buttons must not build or move the camera.")]
        [SerializeField] private UnityEngine.UIElements.UIDocument _hudDocument;

        /// <summary>
        /// The building type in hand, null when nothing is selected; only Select changes it, and
        /// that also rebuilds the ghost.
        /// </summary>
        private BuildingDefinition _selected;
        /// <summary>
        /// Facing for new placements: R rotates it, picking a building up copies that building's
        /// facing, and a committed line leaves it at the last step's facing.
        /// </summary>
        private Direction _facing;
        private GhostView _ghost;
        private InputAction _pointAction;
        private InputAction _primaryAction;
        private InputAction _secondaryAction;
        private InputAction _middleAction;
        private InputAction _rotateAction;
        private InputAction _shiftAction;
        private InputAction _levelUpAction;
        private InputAction _levelDownAction;
        private InputAction _cableAction;
        private GameObject _cablePreview;
        private InputAction[] _selectActions;
        /// <summary>
        /// Current state of the pointer machine advanced in UpdatePointer; None means a new press
        /// may start an action.
        /// </summary>
        private PointerMode _pointerMode;
        /// <summary>
        /// The button that started the current pan (left after a drag past the threshold, or
        /// middle), polled to know when the pan ends.
        /// </summary>
        private InputAction _panButton;
        private Vector2 _primaryPressPosition;
        private Vector2 _lastRotatePointer;
        private Vector2 _secondaryPressPosition;
        /// <summary>
        /// Footprint origin of the previous placement in a drag, used to fill cells skipped between
        /// frames; only meaningful while _hasLastPlacedOrigin is true.
        /// </summary>
        private GridPos _lastPlacedOrigin;
        private bool _hasLastPlacedOrigin;
        private GridPos _lineStart;
        /// <summary>
        /// Whether a drawn line runs along X first: null until the pointer first leaves the start
        /// cell, then fixed by the larger axis of that first move, and cleared when the pointer
        /// comes back to the start cell.
        /// </summary>
        private bool? _lineHorizontalFirst;
        /// <summary>
        /// Which entry of _lineOptions is shown while a line is drawn; R cycles it.
        /// </summary>
        private int _optionIndex;
        private GridPos _lineEnd;
        private bool _hasLineEnd;
        /// <summary>
        /// Cell the single-cell hover options were built for; when the hovered cell changes,
        /// _hoverIndex goes back to 0.
        /// </summary>
        private GridPos _hoverCell;
        private bool _hasHoverCell;
        private int _hoverIndex;
        /// <summary>
        /// Result of the ghost check, set in UpdateGhosts and read by UpdateHoverInfo in the same
        /// frame, so the ghost step has to run first.
        /// </summary>
        private PlacementResult _placement;
        private GameObject _gridOverlay;
        private GameObject _areaMarker;
        /// <summary>
        /// Cable connection point under the cursor, refreshed every frame by UpdateCablePick; null
        /// when nothing is hovered or a building is in hand.
        /// </summary>
        private Entity _hoverPointEntity;
        private CableLink? _hoverCable;
        /// <summary>
        /// Filled on the first read of Catalog and not rebuilt afterwards.
        /// </summary>
        private IReadOnlyList<BuildingDefinition> _catalog;

        private const float HandDrillSeconds = 2f;
        private InputAction _drillAction;
        /// <summary>
        /// Seconds the left button has been held on a diggable Depot; set back to 0 whenever
        /// digging stops, and keeps its remainder after each dig.
        /// </summary>
        private float _drillTime;

        public const float ScanCooldown = 10f;
        private InputAction _scanAction;
        private InputAction _signalAction;
        private InputAction _lampAction;

        public const int HotbarSize = 20;
        public const int HotbarRow = 10;
        private const string HotbarPrefsKey = "WellaVel.Hotbar";
        /// <summary>
        /// Null until Hotbar is first read; after that it always has HotbarSize entries, with null
        /// for an empty slot.
        /// </summary>
        private BuildingDefinition[] _hotbar;

        /// <summary>
        /// The existing building being moved. Its definition is selected too, so the next placement
        /// of that type becomes a move instead of a new building.
        /// </summary>
        private Entity _moving;
        private InputAction _moveAction;

        public event Action SelectionChanged;
        public event Action MachineSelectionChanged;

        public Entity SelectedBuilding { get; private set; }
        /// <summary>
        /// Null when the selected building is not a crafter.
        /// </summary>
        public CrafterEntity SelectedMachine => SelectedBuilding as CrafterEntity;

        public void SetSorterFilter(SplitterEntity sorter, int output, int filter)
        {
            // Only submits the command; the filter changes when the simulation processes it.
            _runner.Submit(new SetSorterFilterCommand(_runner.LocalPlayerId, sorter.Origin, output, filter));
        }

        public void OpenSelectedInventory()
        {
            if (HasContents(SelectedBuilding)) OpenContainer(SelectedBuilding);
        }

        /// <summary>
        /// Buildings that open a machine panel when clicked: any non-null entity except the listed
        /// belt, rail, pipe, foundation, project and train types.
        /// </summary>
        private static bool HasPanel(Entity entity)
            => entity != null && !(entity is ConveyorEntity) && !(entity is RailEntity) && !(entity is PipeEntity)
               && !(entity is FoundationEntity) && !(entity is DropshipPadEntity) && !(entity is FreightArrayEntity)
               && !(entity is TrainEntity);

        private Entity BuildingUnder(Vector2 pointer)
        {
            // A ray pick against the rendered objects wins, but only if the world still returns
            // that same object for its id. Otherwise the ground cell under the pointer is used:
            // the entity at the current build level first, then the top entity on that cell.
            var camera = Camera.main;
            if (camera != null && _worldView.TryPickEntity(camera.ScreenPointToRay(pointer), out var picked)
                && World.FindEntity(picked.Id) == picked)
                return picked;
            if (!_cameraRig.TryGetGroundPoint(pointer, out var ground)) return null;
            var cell = GridMath.CellAt(ground);
            return World.EntityAt(cell, BuildLevel) ?? World.TopEntityAt(cell);
        }

        public IEnumerable<Recipe> LearnedRecipesOf(CrafterEntity machine)
        {
            // Lazily yields the machine's recipes that the world marks as learned, in the
            // definition's order.
            foreach (var recipe in machine.Definition.Recipes)
                if (World.IsLearned(recipe))
                    yield return recipe;
        }

        public void ChooseRecipe(Recipe recipe)
        {
            // Does nothing when no crafter is selected; the recipe is sent by id.
            if (SelectedMachine != null)
                _runner.Submit(new SetRecipeCommand(_runner.LocalPlayerId, SelectedMachine.Origin, recipe.Id));
        }

        public Entity SelectedProject { get; private set; }
        public TrainEntity SelectedTrain { get; private set; }

        public void CloseMachine()
        {
            // Clears train, project, machine and container selections together; each event is
            // raised only if its value actually changes.
            SelectedTrain = null;
            SelectedProject = null;
            SelectMachine(null);
            OpenContainer(null);
        }

        /// <summary>
        /// Built from the world's definitions on first read and cached after that; the default
        /// hotbar is filled from it.
        /// </summary>
        public IReadOnlyList<BuildingDefinition> Catalog => _catalog ??= BuildCatalog.Ordered(_runner.World.Definitions);

        public Texture IconOf(BuildingDefinition definition) => _worldView.Icons.Icon(definition);
        public BuildingDefinition SelectedType => _selected;
        public bool HasSelection => _selected != null;
        /// <summary>What the cursor is on and how to use it, or null when there is nothing to say.</summary>
        public string HoverInfo { get; private set; }
        public int BuildLevel { get; private set; }
        public bool CableMode { get; private set; }
        public Entity CableStart { get; private set; }
        public int CableStartPoint { get; private set; }

        private SimWorld World => _runner.World;

        /// <summary>
        /// The level actually used for placing: BuildLevel only for definitions that use build
        /// levels, otherwise ground level 0.
        /// </summary>
        private int PlacementLevel => _selected == null || !_selected.UsesBuildLevel ? 0 : BuildLevel;

        public void ToggleSelection(BuildingDefinition definition)
        {
            // Choosing from the catalogue puts the move, hand drill and signal tools away first;
            // choosing the type already in hand deselects it.
            MoveMode = false; HandDrillMode = false; SignalMode = false; _moving = null;
            Select(_selected == definition ? null : definition);
        }

        public void ToggleCableMode()
        {
            // Turning the cable tool on drops the selection and the other tools. Either way, any
            // half-made cable start is forgotten.
            var enable = !CableMode;
            if (enable) { MoveMode = false; HandDrillMode = false; SignalMode = false; ClearSelection(); }
            CableMode = enable;
            CableStart = null;
            CableStartPoint = -1;
            SelectionChanged?.Invoke();
        }

        /// <summary>
        /// Page Up and Page Down step this value; it is clamped to levels 0 to 3, so extra presses
        /// at either end change nothing.
        /// </summary>
        public void ChangeBuildLevel(int delta) => BuildLevel = Mathf.Clamp(BuildLevel + delta, 0, 3);
        public void ClearSelection() { _moving = null; Select(null); }

        /// <summary>Whether the hand drill is out.</summary>
        public bool HandDrillMode { get; private set; }

        /// <summary>Switches the hand drill on or off (turning it on puts anything else away).</summary>
        public void ToggleHandDrill()
        {
            // The cable tool is switched off through its own toggle, so its start and event are
            // reset too. The drill timer restarts at 0 in both directions.
            var enable = !HandDrillMode;
            if (enable && CableMode) ToggleCableMode();
            MoveMode = false; SignalMode = false; ClearSelection();
            HandDrillMode = enable;
            _drillTime = 0f;
            SelectionChanged?.Invoke();
        }

        /// <summary>Holding the left button on a revealed Depot (not oil) digs one item from it every
        /// <see cref="HandDrillSeconds" /> seconds.</summary>
        private void UpdateHandDrill(Vector2 pointer, bool overUi)
        {
            if (!HandDrillMode) return;
            // cell stays at its default when the pointer is over the HUD or off the ground. depot
            // is then null, canDig is false, and that default cell is never sent.
            Depot depot = null;
            var cell = default(GridPos);
            if (!overUi && _cameraRig.TryGetGroundPoint(pointer, out var ground))
            {
                cell = GridMath.CellAt(ground);
                depot = World.Map.DepotAt(cell);
            }
            // Only revealed Depots can be dug, and not those whose resource is crude hydrocarbons
            // or a geothermal vent.
            var canDig = depot != null && World.IsRevealed(depot) && depot.Resource != ItemType.CrudeHydrocarbons && depot.Resource != ItemType.GeothermalVent;
            if (!canDig || !_primaryAction.IsPressed())
            {
                _drillTime = 0f;
                HoverInfo = canDig
                    ? $"Hand drill: hold the left button to dig {BuildingStyle.ItemName(depot.Resource)} (1 every {HandDrillSeconds:0} s).   F or Esc: put it away"
                    : "Hand drill: point at a Depot (not oil) and hold the left button.   F or Esc: put it away";
                return;
            }
            // Time adds up only while the button is held on a diggable Depot. Subtracting instead
            // of zeroing keeps the overshoot: a frame that reaches 2.03 s sends one command and
            // starts the next dig at 0.03 s.
            _drillTime += Time.deltaTime;
            if (_drillTime >= HandDrillSeconds)
            {
                _drillTime -= HandDrillSeconds;
                _runner.Submit(new HandMineCommand(_runner.LocalPlayerId, cell));
            }
            HoverInfo = $"Hand drill: digging {BuildingStyle.ItemName(depot.Resource)}  {_drillTime:0.0} / {HandDrillSeconds:0} s";
        }

        /// <summary>Whether the drone's lamp is on.</summary>
        public bool DroneLamp => _worldView.DroneLamp;

        public void ToggleDroneLamp()
        {
            _worldView.DroneLamp = !_worldView.DroneLamp;
            SelectionChanged?.Invoke();
        }

        /// <summary>Seconds until the next scan may be sent (0 when ready).</summary>
        public float ScanReadyIn => Mathf.Max(0f, _lastScan + ScanCooldown - Time.time);

        public void Scan()
        {
            // Presses before the cooldown ends are ignored. _lastScan starts at -1000, so the
            // first scan is ready at once. Example: after a scan at 50 s, ScanReadyIn at 53 s is
            // 50 + 10 - 53 = 7. The scan centres on the cell under the camera focus, not under the
            // pointer.
            if (ScanReadyIn > 0f) return;
            _lastScan = Time.time;
            _runner.Submit(new ScanCommand(_runner.LocalPlayerId, GridMath.CellAt(_cameraRig.Focus)));
        }

        public bool SignalMode { get; private set; }
        public Entity SignalStart { get; private set; }

        public void ToggleSignalMode()
        {
            var enable = !SignalMode;
            if (enable)
            {
                if (CableMode) ToggleCableMode();
                MoveMode = false;
                HandDrillMode = false;
                ClearSelection();
            }
            SignalMode = enable;
            SignalStart = null;
            SelectionChanged?.Invoke();
        }

        private Entity EntityUnder(Vector2 pointer) => BuildingUnder(pointer);

        private void OnSignalClick(Vector2 pointer, bool overUi)
        {
            // A signal wire takes two clicks. The first must land on a LogicEntity to become the
            // start; anything else leaves no start. The second, on any other entity, submits a
            // toggle for the wire between the two, and clicking the start again keeps it as the
            // start.
            var target = overUi ? null : EntityUnder(pointer);
            if (target == null) return;
            if (SignalStart == null)
            {
                SignalStart = target is LogicEntity ? target : null;
                return;
            }
            if (target != SignalStart)
            {
                _runner.Submit(new ToggleSignalCableCommand(_runner.LocalPlayerId, SignalStart.Origin, target.Origin));
                SignalStart = null;
            }
        }

        private string DescribeSignal(Vector2 pointer, bool overUi)
        {
            var target = overUi ? null : EntityUnder(pointer);
            if (SignalStart == null)
            {
                if (!(target is LogicEntity logic))
                    return "Signal tool: click a sensor or a Logic Gate to start a wire.   L or right click: put it away";
                return $"Signal tool: click to start a wire from this {logic.Definition.Name} (signal {logic.Value}).   L or right click: put it away";
            }
            if (target == null || target == SignalStart)
                return "Signal tool: wire from " + SignalStart.Definition.Name + ": click a Logic Gate, machine, Drill, Splitter or Merger.   Right click: let go";
            // SignalProblem gives either a reason text or null; null means the pair can be wired,
            // and the click prompt is shown instead of the reason.
            var problem = SimWorld.SignalProblem(SignalStart, target);
            if (problem == null)
                return "Click: wire (or unwire) " + SignalStart.Definition.Name + " → " + target.Definition.Name;
            return "Can't wire: " + problem;
        }

        private void CycleGate(LogicEntity gate)
        {
            var mode = gate.Mode;
            var threshold = gate.Threshold;
            // Shift+click keeps the mode and steps the threshold through GateNumbers, for example
            // 10 to 25 and 500 back to 0. A threshold not in the list gives index -1, so it jumps
            // to the first entry. A plain click steps the mode through its six values and wraps.
            if (_shiftAction.IsPressed())
            {
                var index = Array.IndexOf(GateNumbers, threshold);
                threshold = GateNumbers[(index + 1) % GateNumbers.Length];
            }
            else
            {
                mode = (LogicMode)(((int)mode + 1) % 6);
            }
            _runner.Submit(new SetLogicGateCommand(_runner.LocalPlayerId, gate.Origin, mode, threshold));
        }

        public static string GateText(LogicEntity gate)
        {
            switch (gate.Mode)
            {
                case LogicMode.And: return "AND: 1 when every input is above 0";
                case LogicMode.Or: return "OR: 1 when any input is above 0";
                case LogicMode.Not: return "NOT: 1 when its input is 0 (turns a signal around)";
                case LogicMode.Greater: return $"1 when the inputs add up to more than {gate.Threshold}";
                case LogicMode.Less: return $"1 when the inputs add up to less than {gate.Threshold}";
                default: return $"1 when the inputs add up to exactly {gate.Threshold}";
            }
        }

        public event Action HotbarChanged;

        /// <summary>The hotbar slots, loaded from the player's preferences the first time (catalogue order when none are saved).</summary>
        public IReadOnlyList<BuildingDefinition> Hotbar
        {
            get
            {
                if (_hotbar == null)
                {
                    _hotbar = new BuildingDefinition[HotbarSize];
                    // The value is stored as comma-separated definition ids, with -1 for empty
                    // slots. With nothing saved, slots fill in catalogue order. With a saved list,
                    // an unparsable, missing or unknown id leaves that slot empty.
                    var saved = PlayerPrefs.GetString(HotbarPrefsKey, null);
                    var ids = string.IsNullOrEmpty(saved) ? null : saved.Split(new[] { ',' }, StringSplitOptions.None);
                    for (var i = 0; i < HotbarSize; i++)
                    {
                        _hotbar[i] = ids == null
                            ? (i < Catalog.Count ? Catalog[i] : null)
                            : (i < ids.Length && int.TryParse(ids[i], out var id) ? FindDefinition(id) : null);
                    }
                }
                return _hotbar;
            }
        }

        public void SetHotbarSlot(int slot, BuildingDefinition definition)
        {
            // Reading Hotbar first makes sure the array is loaded. A definition already in another
            // slot is removed from there, so each type sits in at most one slot; a null definition
            // only clears the given slot. The whole bar is then saved and flushed.
            var hotbar = Hotbar;
            for (var i = 0; i < HotbarSize && definition != null; i++)
                if (hotbar[i] == definition) _hotbar[i] = null;
            _hotbar[slot] = definition;
            PlayerPrefs.SetString(HotbarPrefsKey, string.Join(",", _hotbar.Select(d => d != null ? d.Id.ToString() : "-1")));
            PlayerPrefs.Save();
            HotbarChanged?.Invoke();
        }

        private BuildingDefinition FindDefinition(int id)
        {
            // Linear search over the world's definitions; gives null when no definition has this
            // id.
            foreach (var definition in World.Definitions)
                if (definition.Id == id) return definition;
            return null;
        }

        public bool MoveMode { get; private set; }

        public void ToggleMoveMode()
        {
            // Unlike turning the other tools on, every switch here, on or off, clears the
            // selection, the hand drill and the signal tool.
            var enable = !MoveMode;
            HandDrillMode = false;
            SignalMode = false;
            if (enable && CableMode) ToggleCableMode();
            ClearSelection();
            MoveMode = enable;
            SelectionChanged?.Invoke();
        }

        private void PickUpForMove(Vector2 pointer)
        {
            var building = BuildingUnder(pointer);
            if (building == null) return;
            // Picking up copies the building's level and facing into the build state and selects
            // its definition, so the ghost matches the building as it stands. The next placement
            // of that definition then submits a move.
            BuildLevel = building.Level;
            _facing = building.Facing;
            Select(building.Definition);
            _moving = building;
        }

        private void Awake()
        {
            // Without these three references the controller cannot work, so it logs an error and
            // disables itself.
            if (_cameraRig == null || _runner == null || _worldView == null)
            {
                Debug.LogError(
                    $"{name}: references are missing. Run Tools > Setup > Create Startup Scenes.",
                    this);
                enabled = false;
            }
        }

        private void OnEnable()
        {
            // Actions are created and enabled here and disposed in OnDisable, so every enable
            // builds a fresh set bound straight to mouse and keyboard controls.
            _pointAction = CreateAction("Point", InputActionType.Value, "<Mouse>/position", "Vector2");
            _primaryAction = CreateAction("Primary", InputActionType.Button, "<Mouse>/leftButton");
            _secondaryAction = CreateAction("Secondary", InputActionType.Button, "<Mouse>/rightButton");
            _middleAction = CreateAction("Middle", InputActionType.Button, "<Mouse>/middleButton");
            _rotateAction = CreateAction("Rotate", InputActionType.Button, "<Keyboard>/r");
            _shiftAction = CreateAction("Shift", InputActionType.Button, "<Keyboard>/shift");
            _levelUpAction = CreateAction("LevelUp", InputActionType.Button, "<Keyboard>/pageUp");
            _levelDownAction = CreateAction("LevelDown", InputActionType.Button, "<Keyboard>/pageDown");
            _cableAction = CreateAction("Cable", InputActionType.Button, "<Keyboard>/c");
            _moveAction = CreateAction("Move", InputActionType.Button, "<Keyboard>/m");
            _drillAction = CreateAction("Hand drill", InputActionType.Button, "<Keyboard>/f");
            _scanAction = CreateAction("Scan", InputActionType.Button, "<Keyboard>/g");
            _signalAction = CreateAction("Signal", InputActionType.Button, "<Keyboard>/l");
            _lampAction = CreateAction("Drone lamp", InputActionType.Button, "<Keyboard>/n");
            _selectActions = new InputAction[HotbarRow];
            // Number keys bind as 1 to 9, then 0: (i + 1) % 10 gives 0 for the tenth action. With
            // Shift held, the same keys reach slots 10 to 19.
            for (var i = 0; i < _selectActions.Length; i++) _selectActions[i] = CreateAction($"Select{i + 1}", InputActionType.Button, $"<Keyboard>/{(i + 1) % HotbarRow}");
        }

        private void OnDisable()
        {
            // Any pan in progress is ended on the camera. Line ghosts and the single ghost are
            // hidden, the cable preview is destroyed, and all actions are disabled and disposed.
            if (_pointerMode == PointerMode.Panning && _cameraRig != null) _cameraRig.EndDragPan();
            _pointerMode = PointerMode.None;
            _linePath.Clear();
            _ghost?.Hide();
            HideLineGhosts(0);
            if (_cablePreview != null)
            {
                Destroy(_cablePreview);
                _cablePreview = null;
            }
            foreach (var action in _actions)
            {
                action.Disable();
                action.Dispose();
            }
            _actions.Clear();
        }

        private void LateUpdate()
        {
            // A selection can outlive its entity once the simulation removes it. Each one is
            // dropped when the world no longer returns the same object for its id; for the
            // container, the check is against its origin and level.
            if (SelectedBuilding != null && World.FindEntity(SelectedBuilding.Id) != SelectedBuilding) SelectMachine(null);
            if (SelectedProject != null && World.FindEntity(SelectedProject.Id) != SelectedProject) SelectedProject = null;
            if (SelectedTrain != null && World.FindEntity(SelectedTrain.Id) != SelectedTrain) SelectedTrain = null;
            if (OpenedContainer != null && World.EntityAt(OpenedContainer.Origin, OpenedContainer.Level) != OpenedContainer) OpenContainer(null);

            // Order matters here. The cable pick feeds StartPointerAction, the ghost step sets
            // _placement before the hover text reads it, and the cable preview and hand drill run
            // last so their text overrides the general hover text.
            HandleKeys();
            var pointer = _pointAction.ReadValue<Vector2>();
            var overUi = UiPointer.IsOverUi(_hudDocument, pointer);
            UpdateCablePick(pointer, overUi);
            UpdatePointer(pointer, overUi);
            UpdateGhosts(pointer, overUi);
            UpdateHoverInfo(pointer, overUi);
            UpdateCablePreview(pointer, overUi);
            UpdateHandDrill(pointer, overUi);

            if (_gridOverlay != null && _gridOverlay.activeSelf)
            {
                // The overlay snaps to whole units of the camera focus and sits at the height of
                // the placement level.
                var focus = _cameraRig.Focus;
                _gridOverlay.transform.position = new Vector3(Mathf.Round(focus.x), PlacementLevel * TerrainHeights.LevelHeight, Mathf.Round(focus.z));
            }
        }

        private void HandleKeys()
        {
            for (var i = 0; i < _selectActions.Length; i++)
            {
                // Hotbar keys toggle, so pressing the key of the type already in hand puts it
                // away; an empty slot does nothing.
                if (!_selectActions[i].WasPressedThisFrame()) continue;
                var slot = _shiftAction.IsPressed() ? i + HotbarRow : i;
                if (Hotbar[slot] != null) ToggleSelection(Hotbar[slot]);
            }
            if (_levelUpAction.WasPressedThisFrame()) ChangeBuildLevel(1);
            if (_levelDownAction.WasPressedThisFrame()) ChangeBuildLevel(-1);
            if (_cableAction.WasPressedThisFrame()) ToggleCableMode();
            if (_moveAction.WasPressedThisFrame()) ToggleMoveMode();
            if (_drillAction.WasPressedThisFrame()) ToggleHandDrill();
            if (_scanAction.WasPressedThisFrame()) Scan();
            if (_signalAction.WasPressedThisFrame()) ToggleSignalMode();
            if (_lampAction.WasPressedThisFrame()) ToggleDroneLamp();
            if (!_rotateAction.WasPressedThisFrame()) return;

            // R turns clockwise, Shift+R the other way. While a line is drawn, R cycles its route
            // options and rebuilds the path. While hovering with a line-drawn type, it cycles the
            // single-cell options, but only when the first scores higher than the last. Only
            // otherwise does it rotate the facing.
            var step = _shiftAction.IsPressed() ? -1 : 1;
            if (_pointerMode == PointerMode.DrawingLine && _lineOptions.Count > 0)
            {
                _optionIndex = Wrap(_optionIndex + step, _lineOptions.Count);
                _linePath.Clear();
                _linePath.AddRange(_lineOptions[_optionIndex].Steps);
                return;
            }
            if (HasSelection && BuildingStyle.IsDrawnAsLine(_selected) && _hoverOptions.Count > 1
                && _hoverOptions[0].Score > _hoverOptions[_hoverOptions.Count - 1].Score)
            {
                _hoverIndex = Wrap(_hoverIndex + step, _hoverOptions.Count);
                return;
            }
            _facing = step < 0 ? _facing.RotatedCounterClockwise() : _facing.RotatedClockwise();
        }

        /// <summary>
        /// Modulo that also handles negatives: Wrap(-1, 3) = (-1 % 3 + 3) % 3 = 2, and Wrap(4, 3) =
        /// 1. Every caller checks that count is above 0 first.
        /// </summary>
        private static int Wrap(int index, int count) => (index % count + count) % count;

        private void UpdatePointer(Vector2 pointer, bool overUi)
        {
            // Each frame advances one state. A pending state waits to see whether a press is a
            // click (released within the threshold) or a drag: a left drag becomes a pan, a right
            // drag becomes camera rotation.
            switch (_pointerMode)
            {
                case PointerMode.None:
                    if (!overUi) StartPointerAction(pointer);
                    break;
                case PointerMode.Placing:
                    if (_primaryAction.IsPressed() && HasSelection) PlaceAlongDrag(pointer);
                    else _pointerMode = PointerMode.None;
                    break;
                case PointerMode.DrawingLine:
                    // A right click during a line drops it without placing anything; releasing the
                    // left button places the whole path.
                    if (_secondaryAction.WasPressedThisFrame()) { CancelLine(); return; }
                    UpdateLine(pointer);
                    if (!_primaryAction.IsPressed()) CommitLine();
                    break;
                case PointerMode.Panning:
                    if (_panButton.IsPressed()) _cameraRig.UpdateDragPan(pointer);
                    else
                    {
                        _cameraRig.EndDragPan();
                        _pointerMode = PointerMode.None;
                    }
                    break;
                case PointerMode.Rotating:
                    if (_secondaryAction.IsPressed())
                    {
                        var delta = pointer - _lastRotatePointer;
                        _lastRotatePointer = pointer;
                        _cameraRig.Rotate(delta.x * RotateDegreesPerPixel, -delta.y * RotateDegreesPerPixel);
                    }
                    else _pointerMode = PointerMode.None;
                    break;
                case PointerMode.PrimaryPending:
                    if (!_primaryAction.IsPressed())
                    {
                        _pointerMode = PointerMode.None;
                        OnPrimaryClick(pointer);
                        return;
                    }
                    if ((pointer - _primaryPressPosition).sqrMagnitude > ClickDragThresholdPixels * ClickDragThresholdPixels)
                    {
                        // The pan begins at the original press position and is then updated to the
                        // current pointer, so the distance already moved is not lost.
                        StartPanning(_primaryAction, _primaryPressPosition);
                        _cameraRig.UpdateDragPan(pointer);
                    }
                    break;
                case PointerMode.SecondaryPending:
                    if (!_secondaryAction.IsPressed())
                    {
                        _pointerMode = PointerMode.None;
                        OnSecondaryClick(pointer);
                        return;
                    }
                    if ((pointer - _secondaryPressPosition).sqrMagnitude > ClickDragThresholdPixels * ClickDragThresholdPixels)
                    {
                        _pointerMode = PointerMode.Rotating;
                        // Starting from the press position makes the first rotation frame include
                        // the movement made before the threshold was crossed.
                        _lastRotatePointer = _secondaryPressPosition;
                    }
                    break;
            }
        }

        private void StartPointerAction(Vector2 pointer)
        {
            // Left-press priority runs: signal tool; then a hovered cable point, only with nothing
            // in hand; then the hand drill, which swallows the press; then the cable tool; then
            // picking up in move mode. With nothing in hand, the press waits to become a click or
            // a pan. A line-drawn type starts a line; any other type places at once and keeps
            // placing while dragged.
            if (_primaryAction.WasPressedThisFrame())
            {
                if (SignalMode) { OnSignalClick(pointer, false); return; }
                if (!HasSelection && _hoverPointEntity != null) { OnCablePointClick(_hoverPointEntity, _hoverPoint); return; }
                if (HandDrillMode) return;
                if (CableMode) { OnCableClick(pointer); return; }
                if (MoveMode && !HasSelection) { PickUpForMove(pointer); return; }
                if (!HasSelection)
                {
                    _pointerMode = PointerMode.PrimaryPending;
                    _primaryPressPosition = pointer;
                    return;
                }
                if (BuildingStyle.IsDrawnAsLine(_selected)) { StartLine(pointer); return; }
                _pointerMode = PointerMode.Placing;
                // Clearing this makes the first PlaceAlongDrag call place at the pointer instead
                // of interpolating from an earlier drag.
                _hasLastPlacedOrigin = false;
                PlaceAlongDrag(pointer);
                return;
            }
            if (_middleAction.WasPressedThisFrame())
            {
                StartPanning(_middleAction, pointer);
                return;
            }
            if (_secondaryAction.WasPressedThisFrame())
            {
                _pointerMode = PointerMode.SecondaryPending;
                _secondaryPressPosition = pointer;
            }
        }

        private void StartPanning(InputAction button, Vector2 pointer)
        {
            _panButton = button;
            _pointerMode = PointerMode.Panning;
            _cameraRig.BeginDragPan(pointer);
        }

        private void OnPrimaryClick(Vector2 pointer)
        {
            var building = BuildingUnder(pointer);
            // A train on the clicked cell wins over the building. A gate also steps its mode, pads
            // and freight arrays become the project, and the panel and container follow HasPanel
            // and HasContents, each cleared when it does not apply.
            SelectedTrain = _cameraRig.TryGetGroundPoint(pointer, out var ground) ? World.TrainAt(GridMath.CellAt(ground), null) : null;
            if (SelectedTrain != null) building = null;
            if (building is LogicEntity logic && logic.IsGate) CycleGate(logic);
            SelectedProject = building is DropshipPadEntity || building is FreightArrayEntity ? building : null;
            SelectMachine(HasPanel(building) ? building : null);
            OpenContainer(HasContents(building) ? building : null);
        }

        public Entity OpenedContainer { get; private set; }
        public event Action ContainerChanged;

        public void CloseContainer() => OpenContainer(null);

        public static bool HasContents(Entity entity)
            => entity is CrateEntity || entity is CrafterEntity || entity is StokerBoilerEntity
               || entity is AnalysisRigEntity || entity is DrillEntity;

        private void OpenContainer(Entity entity)
        {
            // Repeated calls with the same entity raise no ContainerChanged.
            if (OpenedContainer == entity) return;
            OpenedContainer = entity;
            ContainerChanged?.Invoke();
        }

        public void MoveItems(bool toPlayer, ItemType type, int count, ContainerSection section)
        {
            // Ignored when no container is open or the count is 0 or less; direction and section
            // go into the command unchanged.
            if (OpenedContainer != null && count > 0)
                _runner.Submit(new MoveItemsCommand(_runner.LocalPlayerId, OpenedContainer.Origin, toPlayer, type, count, section));
        }

        private void SelectMachine(Entity building)
        {
            // MachineSelectionChanged is raised only on a real change.
            if (SelectedBuilding == building) return;
            SelectedBuilding = building;
            MachineSelectionChanged?.Invoke();
        }

        private void OnSecondaryClick(Vector2 pointer)
        {
            // A right click backs out one step at a time: signal start, then the signal tool. A
            // hovered cable is disconnected when nothing is held. Then come cable start, cable
            // tool, selection, move tool and hand drill. Only when none of these applies is the
            // building under the pointer removed, or with Shift on a belt the whole connected run.
            if (SignalMode)
            {
                if (SignalStart != null) { SignalStart = null; return; }
                ToggleSignalMode();
                return;
            }
            if (!HasSelection && CableStart == null && TryGetHoveredCable(out var end, out var point))
            {
                // The command names one end and its point; for a hovered link this is end A.
                _runner.Submit(new DisconnectCableCommand(_runner.LocalPlayerId, end.Origin, point));
                return;
            }
            if (CableMode)
            {
                if (CableStart != null) { CableStart = null; return; }
                ToggleCableMode();
                return;
            }
            if (HasSelection) { ClearSelection(); return; }
            if (MoveMode) { ToggleMoveMode(); return; }
            if (HandDrillMode) { ToggleHandDrill(); return; }

            var building = BuildingUnder(pointer);
            if (building == null) return;
            var origin = building.Origin;
            if (building is ConveyorEntity belt && _shiftAction.IsPressed())
            {
                foreach (var piece in BeltRun(belt))
                    _runner.Submit(new RemoveBuildingCommand(_runner.LocalPlayerId, piece.Origin, piece.Level));
            }
            else
            {
                _runner.Submit(new RemoveBuildingCommand(_runner.LocalPlayerId, origin, building.Level));
            }
        }

        /// <summary>Every belt connected to this one, both downstream and upstream (capped at 5000).</summary>
        private List<ConveyorEntity> BeltRun(ConveyorEntity start)
        {
            // A breadth-first walk that uses the list as its queue and an id set so each belt is
            // added once. From each belt it follows the belt ahead when exit and entry levels
            // match. It also adds every belt in the four neighbouring cells, at levels 0 to 3,
            // that points into it at the matching level. Expansion stops once the list reaches
            // 5000 belts.
            var run = new List<ConveyorEntity> { start };
            var seen = new HashSet<long> { start.Id };
            for (var i = 0; i < run.Count && run.Count < 5000; i++)
            {
                var belt = run[i];
                if (World.EntityAt(belt.Origin.Step(belt.Facing), belt.ExitLevel) is ConveyorEntity next
                    && next.EntryLevel == belt.ExitLevel && seen.Add(next.Id))
                    run.Add(next);
                foreach (var direction in new[] { Direction.North, Direction.East, Direction.South, Direction.West })
                {
                    var neighbour = belt.Origin.Step(direction);
                    for (var level = 0; level <= 3; level++)
                    {
                        if (World.EntityAt(neighbour, level) is ConveyorEntity feeder
                            && feeder.Origin.Step(feeder.Facing) == belt.Origin
                            && feeder.ExitLevel == belt.EntryLevel && seen.Add(feeder.Id))
                            run.Add(feeder);
                    }
                }
            }
            return run;
        }

        private void UpdateCablePick(Vector2 pointer, bool overUi)
        {
            _hoverPointEntity = null;
            _hoverPoint = -1;
            _hoverCable = null;
            // Cables are hover-picked only with nothing in hand and the pointer idle or pending. A
            // pick attached to an entity that is no longer at its origin is ignored; a pick with
            // no entity is kept.
            var idle = _pointerMode == PointerMode.None || _pointerMode == PointerMode.PrimaryPending || _pointerMode == PointerMode.SecondaryPending;
            if (overUi || HasSelection || !idle) return;
            if (_worldView.TryPickCable(_cameraRig.ScreenRay(pointer), out var entity, out var point, out var cable)
                && (entity == null || World.EntityAt(entity.Origin) == entity))
            {
                _hoverPointEntity = entity;
                _hoverPoint = point;
                _hoverCable = cable;
            }
        }

        private bool TryGetHoveredCable(out Entity end, out int point)
        {
            // A hovered cable link always counts. A bare connection point counts only when a cable
            // is attached to it.
            if (_hoverCable.HasValue)
            {
                end = _hoverCable.Value.A;
                point = _hoverCable.Value.PointA;
                return true;
            }
            end = _hoverPointEntity;
            point = _hoverPoint;
            return end != null && World.Power.IsPointUsed(end, point);
        }

        private void OnCablePointClick(Entity entity, int point)
        {
            // A start whose entity is gone is dropped first. With no start, a free point becomes
            // the start (switching the cable tool on if needed), and a used one is ignored.
            // Clicking the start entity again clears the start if the point is the same one or
            // already used, and otherwise moves the start there. Any other entity completes the
            // cable.
            if (CableStart != null && World.EntityAt(CableStart.Origin) != CableStart) CableStart = null;
            if (CableStart == null)
            {
                if (World.Power.IsPointUsed(entity, point)) return;
                if (!CableMode) ToggleCableMode();
                CableStart = entity;
                CableStartPoint = point;
                return;
            }
            if (entity == CableStart)
            {
                var samePoint = point == CableStartPoint;
                CableStart = samePoint || World.Power.IsPointUsed(entity, point) ? null : entity;
                CableStartPoint = samePoint ? -1 : point;
                return;
            }
            ConnectTo(entity, point);
        }

        private void OnCableClick(Vector2 pointer)
        {
            // Ground-click path of the cable tool. The building's point comes from FreePoint, and
            // a negative result leaves no start. Clicking the start again cancels it.
            if (!_cameraRig.TryGetGroundPoint(pointer, out _)) return;
            var building = BuildingUnder(pointer);
            if (building == null || building.Definition.CablePoints == 0) return;
            var point = World.Power.FreePoint(building);
            if (CableStart == null || World.EntityAt(CableStart.Origin) != CableStart)
            {
                CableStart = point >= 0 ? building : null;
                CableStartPoint = point;
                return;
            }
            if (building == CableStart)
            {
                CableStart = null;
                return;
            }
            ConnectTo(building, point);
        }

        private void ConnectTo(Entity target, int point)
        {
            // Connecting does nothing when the power system reports a problem or wire is short;
            // the hover text from UpdateCablePreview gives the reason.
            if (World.Power.ConnectProblem(CableStart, CableStartPoint, target, point) != null || CableWireMissing() > 0) return;
            _runner.Submit(new ConnectCableCommand(_runner.LocalPlayerId, CableStart.Origin, CableStartPoint, target.Origin, point));
            CableStart = null;
            CableStartPoint = -1;
        }

        private void UpdateCablePreview(Vector2 pointer, bool overUi)
        {
            // The preview line is destroyed and rebuilt every frame it is needed. It ends at a
            // hovered point, at the free point of a cable-capable building under the cursor, or
            // half a unit above the ground.
            if (_cablePreview != null)
            {
                Destroy(_cablePreview);
                _cablePreview = null;
            }
            if (HasSelection || overUi) return;

            if (CableStart == null)
            {
                var text = CableHoverText();
                if (text != null)
                {
                    HoverInfo = text;
                    return;
                }
                if (CableMode)
                    HoverInfo = "Cable tool: click a connection point (or a pole or machine) to start a cable.   Right click a cable: remove it.   Right click or C: put the tool away";
                return;
            }

            var target = _hoverPointEntity;
            var point = _hoverPoint;
            Vector3 end;
            if (target != null)
            {
                end = _worldView.CablePointPosition(target, point);
            }
            else
            {
                if (!_cameraRig.TryGetGroundPoint(pointer, out var ground)) return;
                target = World.EntityAt(GridMath.CellAt(ground));
                if (target != null && target.Definition.CablePoints > 0 && target != CableStart)
                {
                    point = World.Power.FreePoint(target);
                    // Mathf.Max keeps the preview end on point 0 when no point is free; the hover
                    // text below still checks the real point.
                    end = _worldView.CablePointPosition(target, Mathf.Max(0, point));
                }
                else
                {
                    target = null;
                    end = ground + Vector3.up * 0.5f;
                }
            }

            _cablePreview = _worldView.Factory.CreateCable(_worldView.CablePointPosition(CableStart, CableStartPoint), end);
            // Points are shown counting from 1, so internal point 0 reads as point 1.
            var from = $"{CableStart.Definition.Name} (point {CableStartPoint + 1})";
            if (target == null || target == CableStart)
            {
                HoverInfo = "Cable from " + from + ": click a connection point on a pole, machine or Stoker Boiler.   Right click: let go";
                return;
            }
            var problem = World.Power.ConnectProblem(CableStart, CableStartPoint, target, point);
            var missing = CableWireMissing();
            var cost = World.BuildingCosts ? "  ·  costs 2 Copper Wire" : "";
            HoverInfo = problem != null ? "Can't: " + problem
                : missing > 0 ? $"Can't: a cable costs 2 Copper Wire, you lack {missing} (make it in a Shaper)"
                : $"Click to connect {from} – {target.Definition.Name} (point {point + 1}){cost}";
        }

        /// <summary>How many Copper Wire the player lacks for one cable (0 when building is free).</summary>
        private int CableWireMissing()
        {
            // Example: if a cable costs 2 wire and the player holds 1, this returns 1; holding 5
            // returns 0, never a negative number. A missing inventory counts as 0 wire.
            if (!World.BuildingCosts) return 0;
            var have = World.PlayerInventory(_runner.LocalPlayerId)?.CountOf(ItemType.CopperWire) ?? 0;
            return Mathf.Max(0, BuildCosts.CableCopperWire - have);
        }

        private string CableHoverText()
        {
            if (_hoverCable.HasValue)
            {
                var hovered = _hoverCable.Value;
                return "Cable " + hovered.A.Definition.Name + " – " + hovered.B.Definition.Name + ".   Right click: remove it";
            }
            // Returns null when neither a cable nor a connection point is hovered, so the caller
            // falls back to the cable tool prompt.
            if (_hoverPointEntity == null) return null;
            var name = _hoverPointEntity.Definition.Name;
            var points = _hoverPointEntity.Definition.CablePoints;
            var text = $"{name}: connection point {_hoverPoint + 1} of {points} ({World.Power.UsedPoints(_hoverPointEntity)} in use)";
            var cable = default(CableLink);
            if (!World.Power.TryGetCable(_hoverPointEntity, _hoverPoint, ref cable))
                return text + ". Free: click to start a cable here";
            return text + ". Cable to " + cable.Other(_hoverPointEntity).Definition.Name + ".   Right click: remove it";
        }

        private void PlaceAlongDrag(Vector2 pointer)
        {
            if (!_cameraRig.TryGetGroundPoint(pointer, out var ground)) return;
            // Drag placing fills gaps. When the footprint origin jumped since the last frame, each
            // origin along the way is placed by stepping the longer axis one cell at a time and
            // rounding the other. Example: from (0,0) to (3,1) takes 3 steps at t = 1/3, 2/3 and
            // 1, placing (1,0), (2,1) and (3,1).
            var origin = GridMath.FootprintOriginAt(ground, _selected.Size);
            if (!_hasLastPlacedOrigin)
            {
                SubmitPlace(origin, _facing);
            }
            else if (origin != _lastPlacedOrigin)
            {
                var delta = origin - _lastPlacedOrigin;
                var steps = Mathf.Max(Mathf.Abs(delta.X), Mathf.Abs(delta.Z));
                for (var i = 1; i <= steps; i++)
                {
                    var t = (float)i / steps;
                    SubmitPlace(new GridPos(_lastPlacedOrigin.X + Mathf.RoundToInt(delta.X * t), _lastPlacedOrigin.Z + Mathf.RoundToInt(delta.Z * t)), _facing);
                }
            }
            _lastPlacedOrigin = origin;
            _hasLastPlacedOrigin = true;
        }

        private void SubmitPlace(GridPos origin, Direction facing)
        {
            if (_selected == null) return;
            // A move is sent when the type in hand is the one being moved, using its old origin
            // and level. It ends the move: the pointer goes idle and the selection is dropped, so
            // later drag steps place no copies.
            if (_moving != null && _moving.Definition == _selected)
            {
                _runner.Submit(new MoveBuildingCommand(_runner.LocalPlayerId, _moving.Origin, _moving.Level, origin, facing));
                _moving = null;
                _pointerMode = PointerMode.None;
                Select(null);
                return;
            }
            // New buildings are only submitted when the world accepts the spot and nothing is
            // missing for the player; otherwise nothing is sent.
            if (World.CanPlace(_selected, origin, PlacementLevel) && World.MissingFor(_runner.LocalPlayerId, _selected).Count == 0)
                _runner.Submit(new PlaceBuildingCommand(_runner.LocalPlayerId, _selected.Id, origin, facing, PlacementLevel));
        }

        private void StartLine(Vector2 pointer)
        {
            if (!_cameraRig.TryGetGroundPoint(pointer, out var ground)) return;
            _lineStart = GridMath.CellAt(ground);
            _lineHorizontalFirst = null;
            _pointerMode = PointerMode.DrawingLine;
            _lineEnd = _lineStart;
            _hasLineEnd = false;
            // If the line starts on the cell whose hover option was just chosen with R, it starts
            // on that choice instead of option 0.
            _optionIndex = _hasHoverCell && _hoverCell == _lineStart ? _hoverIndex : 0;
            UpdateLine(pointer);
        }

        private void UpdateLine(Vector2 pointer)
        {
            if (!_cameraRig.TryGetGroundPoint(pointer, out var ground)) return;
            var cell = GridMath.CellAt(ground);
            var delta = cell - _lineStart;
            // Example: starting at (0,0) and moving to (3,1) fixes horizontal-first, since |3| ≥
            // |1|, and a later move to (3,8) keeps it. Returning to (0,0) clears the choice for
            // the next move.
            if (delta == new GridPos(0, 0)) _lineHorizontalFirst = null;
            else if (!_lineHorizontalFirst.HasValue) _lineHorizontalFirst = Mathf.Abs(delta.X) >= Mathf.Abs(delta.Z);
            // Moving to a different end cell resets the chosen option, because the list is rebuilt
            // for the new end; the index is then wrapped into the new list's range.
            if (_hasLineEnd && cell != _lineEnd) _optionIndex = 0;
            _lineEnd = cell;
            _hasLineEnd = true;
            _lineOptions.Clear();
            _lineOptions.AddRange(BeltAutoConnect.Options(World, _lineStart, cell, _lineHorizontalFirst.GetValueOrDefault(true), _facing, PlacementLevel));
            _optionIndex = _lineOptions.Count == 0 ? 0 : Wrap(_optionIndex, _lineOptions.Count);
            _linePath.Clear();
            if (_lineOptions.Count > 0) _linePath.AddRange(_lineOptions[_optionIndex].Steps);
        }

        private string DescribeHoverBelt()
        {
            // Returns null when there is nothing to add, including when the option's description
            // is empty; canTurn uses the same score test as the R key.
            if (!HasSelection || !BuildingStyle.IsDrawnAsLine(_selected) || _hoverOptions.Count == 0) return null;
            var option = _hoverOptions[_hoverIndex];
            if (option.Description.Length == 0) return null;
            var canTurn = _hoverOptions[0].Score > _hoverOptions[_hoverOptions.Count - 1].Score;
            return _selected.Name + " " + option.Description + (canTurn ? "   ·   R: turn it another way" : "");
        }

        private string DescribeLine()
        {
            // Shows the option's own description or, failing that, the cell count; the counter
            // appears only when R has more than one option to cycle.
            if (_lineOptions.Count == 0) return null;
            var option = _lineOptions[_optionIndex];
            var text = option.Description.Length > 0
                ? _selected.Name + " " + option.Description
                : $"{_selected.Name}: {_linePath.Count} cell(s)";
            if (_lineOptions.Count <= 1) return text;
            return $"{text}   ·   R: another way ({_optionIndex + 1}/{_lineOptions.Count})";
        }

        private void CommitLine()
        {
            // A copy is walked: a move's placement ends the move with Select(null), which clears the path.
            foreach (var step in _linePath.ToArray()) SubmitPlace(step.Cell, step.Facing);
            // The last step's facing becomes the current facing, so the next line or single piece
            // continues that way; a one-cell line leaves it unchanged.
            if (_linePath.Count > 1) _facing = _linePath[_linePath.Count - 1].Facing;
            CancelLine();
        }

        private void CancelLine()
        {
            _linePath.Clear();
            _lineOptions.Clear();
            _pointerMode = PointerMode.None;
            // Clearing _hasHoverCell makes the next hover rebuild its options from index 0.
            _hasHoverCell = false;
            HideLineGhosts(0);
        }

        private void UpdateGhosts(Vector2 pointer, bool overUi)
        {
            // While drawing, the single ghost is hidden and one ghost per path cell is shown
            // instead.
            if (_pointerMode == PointerMode.DrawingLine)
            {
                _ghost?.Hide();
                ShowLineGhosts();
                return;
            }
            if (_ghost == null) return;

            // Reset to Ok every frame, so when there is no ground point or the pointer is over the
            // HUD, no problem is reported.
            _placement = PlacementResult.Ok;
            if (overUi || _pointerMode == PointerMode.Panning || !_cameraRig.TryGetGroundPoint(pointer, out var ground))
            {
                _ghost.Hide();
                _hoverOptions.Clear();
                _areaMarker?.SetActive(false);
                return;
            }

            var origin = GridMath.FootprintOriginAt(ground, _selected.Size);
            _placement = World.CheckPlacement(_selected, origin, PlacementLevel);
            // Cost is only checked for new buildings, so a move never reports CannotAfford.
            if (_placement == PlacementResult.Ok && _moving == null && World.MissingFor(_runner.LocalPlayerId, _selected).Count > 0)
                _placement = PlacementResult.CannotAfford;

            var centre = GridMath.FootprintCenter(origin, _selected.Size);
            var facing = _facing;
            // Ghost height depends on the type. Line-drawn types, locomotives and anything above
            // level 0 sit at the cell centre height plus whole levels. Elevatable types sit half a
            // level higher. Everything else sits on the highest terrain corner of its footprint.
            // Line-drawn types also take the facing of the chosen hover option.
            if (BuildingStyle.IsDrawnAsLine(_selected))
            {
                if (!_hasHoverCell || _hoverCell != origin)
                {
                    _hoverCell = origin;
                    _hasHoverCell = true;
                    _hoverIndex = 0;
                }
                _hoverOptions.Clear();
                _hoverOptions.AddRange(BeltAutoConnect.Options(World, origin, origin, true, _facing, PlacementLevel));
                _hoverIndex = _hoverOptions.Count == 0 ? 0 : Wrap(_hoverIndex, _hoverOptions.Count);
                if (_hoverOptions.Count > 0) facing = _hoverOptions[_hoverIndex].Steps[0].Facing;
                centre.y = TerrainHeights.CellCentre(World.Map, origin) + PlacementLevel * TerrainHeights.LevelHeight;
            }
            else if (_selected.Kind == BuildingKind.Locomotive || PlacementLevel > 0)
            {
                centre.y = TerrainHeights.CellCentre(World.Map, origin) + PlacementLevel * TerrainHeights.LevelHeight;
            }
            else if (_selected.CanBeElevated)
            {
                centre.y = TerrainHeights.CellCentre(World.Map, origin) + (PlacementLevel + 0.5f) * TerrainHeights.LevelHeight;
            }
            else
            {
                centre.y = FootprintHeight(origin, _selected.Size);
            }
            _ghost.Show(centre, GridMath.Rotation(facing), _placement == PlacementResult.Ok);

            if (_selected.Kind == BuildingKind.PowerPole)
            {
                // The reach circle is rebuilt only when the selected pole's reach differs from the
                // one it was made for, with radius reach + 0.5; it sits just above the footprint's
                // highest corner.
                if (_areaMarker == null || _areaMarkerReach != _selected.PoleReach)
                {
                    if (_areaMarker != null) Destroy(_areaMarker);
                    _areaMarkerReach = _selected.PoleReach;
                    _areaMarker = _worldView.Factory.CreateReachCircle(_selected.PoleReach + 0.5f);
                }
                _areaMarker.transform.position = new Vector3(centre.x, FootprintHeight(origin, _selected.Size) + 0.06f, centre.z);
                _areaMarker.SetActive(true);
                return;
            }
            if (_areaMarker != null) _areaMarker.SetActive(false);
        }

        /// <summary>The highest terrain corner under a footprint.</summary>
        private float FootprintHeight(GridPos origin, int size)
        {
            // A footprint of size n has n + 1 corners per side, so size 2 checks 3 × 3 = 9
            // vertices. Starting from 0 means the result is never below 0.
            var height = 0f;
            for (var x = 0; x <= size; x++)
                for (var z = 0; z <= size; z++)
                    height = Mathf.Max(height, TerrainHeights.Vertex(World.Map, origin.X + x, origin.Z + z));
            return height;
        }

        private void ShowLineGhosts()
        {
            for (var i = 0; i < _linePath.Count; i++)
            {
                // The ghost pool grows one at a time as the path gets longer and is not shrunk
                // here. Ghosts past the path's end are hidden, not destroyed. Each cell is shown
                // as placeable or not by its own CanPlace check.
                if (i == _lineGhosts.Count) _lineGhosts.Add(_worldView.Factory.CreateGhost(_selected));
                var step = _linePath[i];
                var centre = GridMath.FootprintCenter(step.Cell, 1);
                centre.y = TerrainHeights.CellCentre(World.Map, step.Cell) + PlacementLevel * TerrainHeights.LevelHeight;
                _lineGhosts[i].Show(centre, GridMath.Rotation(step.Facing), World.CanPlace(_selected, step.Cell, PlacementLevel));
            }
            HideLineGhosts(_linePath.Count);
        }

        private void HideLineGhosts(int fromIndex)
        {
            for (var i = fromIndex; i < _lineGhosts.Count; i++) _lineGhosts[i].Hide();
        }

        private void DestroyGhosts()
        {
            // Runs on every selection change, since each ghost is built for one definition.
            _ghost?.DestroyView();
            _ghost = null;
            foreach (var ghost in _lineGhosts) ghost.DestroyView();
            _lineGhosts.Clear();
        }

        private void UpdateHoverInfo(Vector2 pointer, bool overUi)
        {
            // Hover text priority: move in progress, move tool, signal tool, building in hand
            // (placement problem or belt note, or the line description while drawing), then
            // whatever is under the pointer.
            if (_moving != null && HasSelection)
            {
                HoverInfo = "Moving " + _moving.Definition.Name + ": click where it goes (R turns it). What it holds and its cables come along.   Right click: put it back";
                return;
            }
            if (MoveMode && !HasSelection)
            {
                HoverInfo = "Move tool: click a building to pick it up.   M, right click or Esc: put the tool away";
                return;
            }
            if (SignalMode)
            {
                HoverInfo = DescribeSignal(pointer, overUi);
                return;
            }
            if (HasSelection)
            {
                HoverInfo = _pointerMode != PointerMode.DrawingLine
                    ? DescribeProblem(_placement) ?? DescribeHoverBelt()
                    : DescribeLine();
                return;
            }
            if (overUi || !_cameraRig.TryGetGroundPoint(pointer, out var ground))
            {
                HoverInfo = null;
                return;
            }
            var cell = GridMath.CellAt(ground);
            var building = BuildingUnder(pointer);
            if (building == null)
            {
                HoverInfo = DescribeGround(cell);
                return;
            }
            var builtBy = BuiltBy(building);
            HoverInfo = builtBy == null ? Describe(building) : Describe(building) + "\n" + builtBy;
        }

        public string BuiltBy(Entity entity)
        {
            // An OwnerId of 0 or below gives no line. Otherwise the local player reads as you, and
            // another player by name, or by number when no name is known.
            if (entity.OwnerId <= 0) return null;
            if (entity.OwnerId == _runner.LocalPlayerId) return "Built by you";
            return "Built by " + (World.PlayerName(entity.OwnerId) ?? $"player {entity.OwnerId}");
        }

        private string DescribeProblem(PlacementResult result)
        {
            // Can't-afford is handled before the switch because its text needs the list of missing
            // items.
            if (result == PlacementResult.CannotAfford && _selected != null)
                return "Can't afford: missing " + BuildingStyle.Cost(World.MissingFor(_runner.LocalPlayerId, _selected)) + "   (F: hand drill on a Depot)";
            switch (result)
            {
                case PlacementResult.Occupied: return "Can't build: something is already there";
                case PlacementResult.NotFlat: return "Can't build: needs flat ground (only belts go over hills)";
                case PlacementResult.NoDepot: return "Can't build: needs a Depot of the right kind (a Drill on ore, a Wellhead on oil, a Geothermal Plant on a vent; G scans for hidden ones)";
                case PlacementResult.DepotTaken: return "Can't build: this Depot already has a Drill (only one per Depot)";
                case PlacementResult.OutsideWorld: return "Can't build: outside the world";
                case PlacementResult.Water: return "Can't build: water (only belts cross rivers and lakes)";
                case PlacementResult.WrongLevel: return "Can't build this on this level (Foundations go on levels 1–3; Drills, pumps and Wellheads on the ground)";
                case PlacementResult.NeedsFoundation: return "Can't build: on levels 1–3 machines need a Foundation under every cell";
                case PlacementResult.Locked: return "Locked: unlock it in the Blueprint Matrix (B)";
                case PlacementResult.NeedsRail: return "Can't build: a train goes on a rail tile (with no train on it)";
                case PlacementResult.OnlyOne: return "Can't build: there is only one Orbital Freight Array";
                case PlacementResult.NeedsWater: return "Can't build: the turbine stands in a river, every cell in flowing water (not a lake or the sea)";
                // Ok and any result without a text give null, so the caller can fall back to
                // DescribeHoverBelt.
                default: return null;
            }
        }

        private string DescribeGround(GridPos cell)
        {
            var depot = World.Map.DepotAt(cell);
            // Unrevealed Depots read as plain ground. Non-flat cells say only belts fit, and flat
            // empty ground gives no text.
            if (depot != null && World.IsRevealed(depot))
            {
                var use = World.DrillOn(depot) != null ? "being extracted by a Drill" : "place a Drill on it";
                return BuildingStyle.ItemName(depot.Resource) + " Depot, " + BuildingStyle.RichnessName(depot.Richness) + " " + $"({depot.ItemsPerMinute}/min): {use}";
            }
            if (!World.Map.IsFlat(cell)) return "Hill: only belts can be built here";
            return null;
        }

        public string Describe(Entity entity)
        {
            // Each entity takes the first matching case. A splitter that is not a sorter breaks
            // out to the plain definition name at the end, as does any type without a case.
            switch (entity)
            {
                case CrateEntity crate:
                    return $"{crate.Definition.Name} ({crate.TotalCount}/{crate.Capacity}): {ListCounts(crate.CountOf)}";
                case DrillEntity drill:
                {
                    var status = drill.GetStatus(World, out var reason);
                    return "Drill: " + Lamp(status, reason, drill) + "\n"
                           + $"{BuildingStyle.ItemName(drill.Resource)}, {drill.Depot.ItemsPerMinute}/min "
                           + "(" + BuildingStyle.RichnessName(drill.Depot.Richness) + " Depot)" + PowerLine(drill);
                }
                case CrafterEntity crafter:
                {
                    var status = crafter.GetStatus(World, out var reason);
                    string recipe;
                    if (crafter.Recipe == null) recipe = "no recipe chosen";
                    else if (!crafter.IsWorking) recipe = "recipe: " + BuildingStyle.ItemName(crafter.Recipe.Output.Type);
                    else recipe = $"making {BuildingStyle.ItemName(crafter.Recipe.Output.Type)} ({100 - 100 * crafter.TicksRemaining / crafter.Recipe.Ticks}%)";
                    return crafter.Definition.Name + ": " + Lamp(status, reason, crafter) + ", " + recipe
                           + "  (click to choose recipe)\nIn: " + ListCounts(crafter.InputCount)
                           + "   Out: " + ListCounts(crafter.OutputCount) + PowerLine(crafter);
                }
                case StokerBoilerEntity boiler:
                {
                    var status = boiler.GetStatus(out var reason);
                    return boiler.Definition.Name + ": " + Lamp(status, reason, boiler) + "\n"
                           + $"Giving {boiler.OutputKw / 1000f:0.0} of {boiler.Definition.PowerOutputKw / 1000} MW   ·   {BuildingStyle.ItemName(boiler.FuelType)}: {boiler.Fuel}/10"
                           + "   ·   Water: " + (boiler.HasWater ? "yes" : "no") + PowerLine(boiler);
                }
                case WellPumpEntity pump:
                {
                    var status = pump.GetStatus(out var reason);
                    return $"Well Pump (30 L/s): {Lamp(status, reason, pump)}";
                }
                case PowerPoleEntity pole:
                    return $"{pole.Definition.Name} (cables up to {pole.Reach} cells; Cable tool: C){PowerLine(pole)}";
                case ConveyorEntity belt:
                    return $"{belt.Definition.Name}: {belt.Items.Count} items";
                case SplitterEntity splitter:
                {
                    if (!splitter.IsSorter) break;
                    var holding = splitter.Holding.HasValue ? "\nHolding " + BuildingStyle.ItemName(splitter.Holding.Value) : "";
                    return "Sorter (click to set it up): left " + FilterName(splitter, 0) + ", front " + FilterName(splitter, 1)
                           + ", right " + FilterName(splitter, 2) + holding;
                }
                case LogicEntity logic:
                    if (logic.IsGate)
                        return $"Logic Gate ({GateText(logic)}): signal {logic.Value}\nClick: next mode   Shift+click: next number   L: Signal tool";
                    return $"{logic.Definition.Name}: signal {logic.Value}   (L: Signal tool, wire it to a gate or a machine)";
                case RenewableEntity renewable:
                    return $"{renewable.Definition.Name}: giving {renewable.OutputKw / 1000f:0.0} of {renewable.AvailableKw(World) / 1000f:0.0} MW now (max {renewable.Definition.PowerOutputKw / 1000} MW){PowerLine(renewable)}";
                case BatteryEntity battery:
                {
                    // FlowKw below 0 means charging, above 0 giving, and 0 resting. ChargePermille
                    // / 10 truncates, so 734 shows as 73%.
                    var flow = battery.FlowKw < 0 ? $"charging {-battery.FlowKw / 1000f:0.0} MW"
                        : battery.FlowKw > 0 ? $"giving {battery.FlowKw / 1000f:0.0} MW"
                        : "resting";
                    return $"Lithium Battery: {battery.ChargePermille / 10}% charged, {flow}{PowerLine(battery)}";
                }
            }
            return entity.Definition.Name;
        }

        /// <summary>What one sorter output takes.</summary>
        private static string FilterName(SplitterEntity sorter, int output)
        {
            // The special filter values are checked first; any other value is read as an item
            // type.
            var filter = sorter.FilterOf(output);
            if (filter == SplitterEntity.FilterEverythingElse) return "everything else";
            if (filter == SplitterEntity.FilterOverflow) return "overflow";
            if (filter == SplitterEntity.FilterNothing) return "nothing";
            return BuildingStyle.ItemName((ItemType)filter);
        }

        private string PowerLine(Entity entity)
        {
            var grid = World.Power.GridOf(entity);
            // Entities on no grid get no power line.
            if (grid == null) return "";
            // No capacity reads as no generator. Otherwise Satisfaction is in thousandths, so 875
            // shows as a 87% brownout, and 1000 or more as enough power.
            var state = grid.CapacityKw == 0L ? "no generator"
                : grid.Satisfaction < 1000 ? $"brownout: {grid.Satisfaction / 10}%"
                : "enough power";
            return $"\nPower grid: {grid.DemandKw / 1000f:0.0} MW wanted, {grid.CapacityKw / 1000f:0.0} MW available ({state})";
        }

        private static string Lamp(MachineStatus status, StatusReason reason, Entity entity)
        {
            // Colour tags wrap the status word for rich text, and the reason text follows it.
            var why = MachineLamps.Describe(reason, entity);
            switch (status)
            {
                case MachineStatus.Working: return "<color=#1EFF3C>WORKING</color>" + why;
                case MachineStatus.Idle: return "<color=#FF7A1A>IDLE</color>" + why;
                default: return "<color=#FF2A2A>ERROR</color>" + why;
            }
        }

        private static string ListCounts(Func<ItemType, int> countOf)
        {
            var parts = new List<string>();
            // Starts at item type 1, so type 0 is never listed; when every count is 0 the result
            // is "empty".
            for (var i = 1; i < ItemTypes.Count; i++)
            {
                var count = countOf((ItemType)i);
                if (count > 0) parts.Add($"{count} {BuildingStyle.ItemName((ItemType)i)}");
            }
            return parts.Count != 0 ? string.Join(", ", parts) : "empty";
        }

        private void Select(BuildingDefinition definition)
        {
            // Does nothing when the same type is chosen again or the factory does not exist yet.
            // Changing the type ends placing or line drawing and drops the path and all ghosts. A
            // real selection also turns off the cable and signal tools and closes the machine
            // panel. The grid overlay is created on the first selection and afterwards only shown
            // or hidden.
            if (_selected == definition || _worldView.Factory == null) return;
            if (_pointerMode == PointerMode.Placing || _pointerMode == PointerMode.DrawingLine) _pointerMode = PointerMode.None;
            _linePath.Clear();
            DestroyGhosts();
            _areaMarker?.SetActive(false);
            _selected = definition;
            if (definition != null)
            {
                CableMode = false;
                SignalMode = false;
                CableStart = null;
            }
            if (definition != null)
            {
                _ghost = _worldView.Factory.CreateGhost(definition);
                SelectMachine(null);
            }
            if (_gridOverlay == null && definition != null) _gridOverlay = _worldView.Factory.CreateGridOverlay(GridPatchHalfSize);
            if (_gridOverlay != null) _gridOverlay.SetActive(definition != null);
            SelectionChanged?.Invoke();
        }

        private InputAction CreateAction(string actionName, InputActionType type, string binding, string controlType = null)
        {
            // Each action is enabled at once and tracked so OnDisable can dispose it.
            var action = new InputAction(actionName, type, binding, null, null, controlType);
            action.Enable();
            _actions.Add(action);
            return action;
        }

        private readonly List<InputAction> _actions = new List<InputAction>();
        /// <summary>
        /// Cells and facings of the line being drawn, copied from the chosen option; it drives the
        /// line ghosts and CommitLine.
        /// </summary>
        private readonly List<ConveyorPath.Step> _linePath = new List<ConveyorPath.Step>();
        private readonly List<GhostView> _lineGhosts = new List<GhostView>();
        /// <summary>
        /// Route options for the line being drawn. _hoverOptions holds the same for the single cell
        /// under the cursor while a line-drawn type is in hand.
        /// </summary>
        private readonly List<BeltAutoConnect.Option> _lineOptions = new List<BeltAutoConnect.Option>();
        private readonly List<BeltAutoConnect.Option> _hoverOptions = new List<BeltAutoConnect.Option>();
        /// <summary>
        /// Starts at -1 so the first pole selection always creates a reach circle.
        /// </summary>
        private int _areaMarkerReach = -1;
        private int _hoverPoint = -1;
        /// <summary>
        /// Set far in the past so ScanReadyIn is 0 at start.
        /// </summary>
        private float _lastScan = -1000f;

        /// <summary>The numbers Shift+click steps a gate's threshold through.</summary>
        private static readonly int[] GateNumbers = { 0, 1, 5, 10, 25, 50, 100, 200, 500 };

        /// <summary>
        /// The pending states mark a press not yet known to be a click or a drag.
        /// </summary>
        private enum PointerMode
        {
            None,
            Placing,
            DrawingLine,
            Panning,
            Rotating,
            PrimaryPending,
            SecondaryPending,
        }
    }
}
