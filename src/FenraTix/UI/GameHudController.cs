/*
 * Builds and drives the in-game HUD on a UI Toolkit document. OnEnable looks up every named
 * element, wires buttons and key actions, and subscribes to events of the build controller, the
 * simulation runner and the network client; OnDisable undoes those subscriptions and disposes the
 * actions. LateUpdate then polls once per frame, refreshing the inventory, machine panel, status
 * line, chat, players list, side windows and notices. Most views rebuild only when a signature
 * string or a tick changes. The build controller holds the selection, hotbar, opened container and
 * selected machine; the HUD reads that state and passes clicks and item moves to it, while
 * discards go to the runner as commands. Whenever a full-screen window or the chat is open,
 * UpdateWorldInput switches off world clicks and the camera.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using FenraTix.Building;
using FenraTix.Game;
using FenraTix.Networking;
using FenraTix.Networking.Identity;
using FenraTix.Networking.Saves;
using FenraTix.Simulation;
using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Commands;
using FenraTix.Simulation.Entities;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;
using FenraTix.Simulation.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace FenraTix.UI
{
    /// <summary>
    /// Drives the HUD from the GameHud UXML: the build toolbar, an escape menu
    /// (pause/resume, save &amp; quit, sound and camera settings, controls), and the
    /// inventory, machine, chat and admin panels. Picking is disabled over the HUD so
    /// clicks and scroll still reach the game.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    [DisallowMultipleComponent]
    public sealed class GameHudController : MonoBehaviour
    {
        /// <summary>
        /// Class names toggled on and off across the HUD. Elements are shown and hidden by adding
        /// or removing HiddenClass rather than being removed, so their callbacks and their place in
        /// the tree stay.
        /// </summary>
        private const string ButtonClass = "build-button";
        private const string SelectedClass = "build-button--selected";
        private const string HiddenClass = "hidden";

        /// <summary>
        /// Both are set in the inspector. When either is missing, OnEnable logs an error and binds
        /// nothing, and LateUpdate then does nothing because _hoverInfo stays null.
        /// </summary>
        [SerializeField] private BuildController _buildController;
        [SerializeField] private SimulationRunner _runner;

        /// <summary>
        /// Hotbar buttons that hold a building, each paired with its definition so that
        /// RefreshSelection and the periodic lock and cost checks can restyle them. Empty slots are
        /// not listed, and the list is cleared and refilled on every BuildHotbar.
        /// </summary>
        private readonly List<(BuildingDefinition Definition, VisualElement Button)> _buttons = new List<(BuildingDefinition, VisualElement)>();
        /// <summary>
        /// Icons created before Start, while their render textures may not be ready yet. Start
        /// applies them and sets _iconsReady; after that, CreateBuildButton applies icons directly.
        /// </summary>
        private readonly List<(BuildingDefinition Definition, VisualElement Icon)> _icons = new List<(BuildingDefinition, VisualElement)>();
        /// <summary>
        /// Recipe buttons of the machine panel, kept so that UpdateMachinePanel can mark the one
        /// the selected crafter uses.
        /// </summary>
        private readonly List<(Recipe Recipe, Button Button)> _recipeButtons = new List<(Recipe, Button)>();
        private Label _hoverInfo;
        private Label _status;
        private Label _buildLevel;
        private VisualElement _toolInfo;
        private Label _toolName;
        private Label _toolDescription;
        private VisualElement _pauseOverlay;
        private VisualElement _machinePanel;
        private Label _machineName;
        private Label _machineStatus;
        private VisualElement _machineRecipes;
        /// <summary>
        /// The pause overlay's sub-panels. ShowPausePanel shows the one whose element name matches
        /// and hides all the others.
        /// </summary>
        private VisualElement[] _pausePanels;
        private CameraRigController _cameraRig;
        private VisualElement _adminLogin;
        private VisualElement _adminTools;
        private ScrollView _adminPlayers;
        private ScrollView _adminOutput;
        /// <summary>
        /// Signature of the admin player list as last drawn. While the pause menu is open,
        /// LateUpdate compares it with PlayersSignature and rebuilds the list on any difference.
        /// </summary>
        private string _shownPlayers;
        private TextField _saveName;
        private ScrollView _saveList;
        private Label _saveStatus;
        private VisualElement _buildMenu;
        private VisualElement _buildMenuTabs;
        private ScrollView _buildMenuGrid;
        /// <summary>
        /// The tab shown in the build menu. It changes on a tab click, and when the menu opens
        /// while a building is held.
        /// </summary>
        private BuildCategory _menuCategory;
        private InputAction _buildMenuAction;
        private Button _cableButton;
        private Label _menuDetails;
        /// <summary>
        /// Helper panels created in OnEnable on the hud element; their Update methods are called
        /// from LateUpdate.
        /// </summary>
        private HudPanels _hudPanels;
        private TrainPanel _trainPanel;
        private ProjectPanel _projectPanel;
        private SoundEffects _sounds;
        private Button _machineInventory;
        private Label _machineRecipesHeading;

        /// <summary>True while anything of the inventory should be on screen - our own
        /// window or a machine's (which opens it by itself).</summary>
        public bool IsInventoryOpen => _playerInventoryOpen || _buildController.OpenedContainer != null;

        /// <summary>Closes the inventory window - our own and whichever machine it opens over.</summary>
        public void CloseInventory()
        {
            // The flag is cleared and the container closed before the refresh, and force bypasses
            // the cached signature, so the window is redrawn from the new state.
            _playerInventoryOpen = false;
            _buildController.CloseContainer();
            RefreshInventory(force: true);
        }

        /// <summary>True while the escape menu is open: the simulation is frozen and
        /// mouse input must not reach the world.</summary>
        public bool IsPauseMenuOpen { get; private set; }

        /// <summary>True while the build Menu covers the screen: world input and the
        /// hotkeys must not reach it.</summary>
        public bool IsBuildMenuOpen { get; private set; }

        /// <summary>Opens the escape menu (pause/resume, save&amp;quit, settings, controls).</summary>
        public void OpenPauseMenu() => ShowPause(true);

        /// <summary>Closes the escape menu.</summary>
        public void ClosePauseMenu() => ShowPause(false);

        /// <summary>Closes the build Menu if it is open.</summary>
        public void CloseBuildMenu() => ShowBuildMenu(false);

        /// <summary>
        /// Binds everything once per enable. Find throws when a named element is missing from the
        /// UXML, so a renamed element stops the binding at that point rather than leaving a null
        /// field to fail later.
        /// </summary>
        private void OnEnable()
        {
            if (_buildController == null || _runner == null)
            {
                Debug.LogError($"{name}: references are missing. Run Tools > Setup > Create Startup Scenes.", this);
                return;
            }

            var root = GetComponent<UIDocument>().rootVisualElement;

            // The HUD shows information; it must not eat the clicks and scroll
            // wheel that build and rotate the model.
            root.pickingMode = PickingMode.Ignore;

            // Looked up once here, because LateUpdate and the refresh methods write to these
            // labels every frame.
            _hoverInfo = Find<Label>(root, "hover-info");
            _status = Find<Label>(root, "sim-status");
            _buildLevel = Find<Label>(root, "build-level");
            _toolInfo = Find<VisualElement>(root, "tool-info");
            _toolName = Find<Label>(root, "tool-name");
            _toolDescription = Find<Label>(root, "tool-description");
            _machinePanel = Find<VisualElement>(root, "machine-panel");
            _machineName = Find<Label>(root, "machine-name");
            _machineStatus = Find<Label>(root, "machine-status");
            _machineRecipes = Find<VisualElement>(root, "machine-recipes");

            // HUD buttons are made unfocusable throughout, so clicking one never gives it keyboard
            // focus.
            var closeMachine = Find<Button>(root, "machine-close");
            closeMachine.focusable = false;
            closeMachine.clicked += _buildController.CloseMachine;

            _machineInventory = Find<Button>(root, "machine-inventory");
            _machineInventory.focusable = false;
            _machineInventory.clicked += _buildController.OpenSelectedInventory;
            _machineRecipesHeading = Find<Label>(root, "machine-recipes-heading");
            // Subscribed before the first direct call, so the panel starts in step with any
            // machine already selected and then follows each later change.
            _buildController.MachineSelectionChanged += RefreshMachinePanel;
            RefreshMachinePanel();

            _pauseOverlay = Find<VisualElement>(root, "pause-overlay");
            // ShowPausePanel matches these by element name, so their order here does not matter.
            // Every name must exist in the UXML or Find throws.
            _pausePanels = new[]
            {
                Find<VisualElement>(root, "pause-main"),
                Find<VisualElement>(root, "pause-save-panel"),
                Find<VisualElement>(root, "pause-options-panel"),
                Find<VisualElement>(root, "pause-keys-panel"),
                Find<VisualElement>(root, "pause-admin-panel"),
            };

            // Optional. Without a camera rig the HUD still works, but the wheel-over-UI check,
            // camera pose saving and sound positioning are all skipped.
            _cameraRig = FindAnyObjectByType<CameraRigController>();
            if (_cameraRig != null)
            {
                // Wheel over the HUD - a panel, the notices - zooms it, not the
                // camera behind it.
                var document = GetComponent<UIDocument>();
                // The rig calls this when it needs the answer, so the live mouse position is used
                // each time. With no mouse attached the result is false.
                _cameraRig.PointerOverUi = () => Mouse.current != null && UiPointer.IsOverUi(document, Mouse.current.position.ReadValue());
            }

            // Every panel and window is given the same hud element to add itself to, and the
            // runner for the data it shows.
            _hudPanels = new HudPanels(Find<VisualElement>(root, "hud"), _runner, _cameraRig);
            _trainPanel = new TrainPanel(Find<VisualElement>(root, "hud"), _runner, _buildController);
            _projectPanel = new ProjectPanel(Find<VisualElement>(root, "hud"), _runner, _buildController);
            _sounds = new SoundEffects(_runner);

            _matrix = new MatrixWindow(Find<VisualElement>(root, "hud"), _runner);
            // Key actions are created and enabled here, polled each frame by UpdateWindows, and
            // disabled and disposed in OnDisable.
            _matrixAction = new InputAction("Blueprint Matrix", InputActionType.Button, "<Keyboard>/b");
            _matrixAction.Enable();
            // The handbook reads the guide's log through a lambda because the guide is only
            // created later, in UpdateGuide, once the server's welcome has arrived. Until then the
            // lambda yields null.
            _handbook = new HandbookWindow(Find<VisualElement>(root, "hud"), _runner, () => _halden?.Log);
            _stats = new StatsWindow(Find<VisualElement>(root, "hud"), _runner);
            _spawnMenu = new SpawnMenu(Find<VisualElement>(root, "hud"), _runner);
            _shop = new ShopWindow(Find<VisualElement>(root, "hud"), _runner);
            _shopAction = new InputAction("Shop", InputActionType.Button, "<Keyboard>/k");
            _shopAction.Enable();
            _spawnAction = new InputAction("Admin give menu", InputActionType.Button, "<Keyboard>/f9");
            _spawnAction.Enable();
            _statsAction = new InputAction("Statistics", InputActionType.Button, "<Keyboard>/t");
            _statsAction.Enable();
            _hudRoot = Find<VisualElement>(root, "hud");
            _handbookAction = new InputAction("Handbook", InputActionType.Button, "<Keyboard>/h");
            _handbookAction.Enable();

            _pauseOverlay.BringToFront(); // The menu covers the build menu in the same area.

            // Runs before the pause buttons below are bound; the pause-admin button is bound
            // inside it.
            BindAdminPanel(root);
            // Every pause button goes through BindPauseButton, which also makes it unfocusable.
            // The back and options entries only change which sub-panel is visible.
            BindPauseButton(root, "pause-continue", ClosePauseMenu);
            BindPauseButton(root, "pause-save", OpenSavePanel);
            BindPauseButton(root, "pause-options", () => ShowPausePanel("pause-options-panel"));
            BindPauseButton(root, "pause-keys", () => ShowPausePanel("pause-keys-panel"));
            BindPauseButton(root, "keys-back", () => ShowPausePanel("pause-main"));
            BindPauseButton(root, "pause-main-menu", GameFlow.ReturnToMainMenu);
            BindPauseButton(root, "pause-quit", GameFlow.Quit);
            BindPauseButton(root, "save-confirm", SaveGame);
            BindPauseButton(root, "save-back", () => ShowPausePanel("pause-main"));
            BindPauseButton(root, "options-back", () => ShowPausePanel("pause-main"));
            _saveName = Find<TextField>(root, "save-name");
            _saveList = Find<ScrollView>(root, "save-list");
            _saveStatus = Find<Label>(root, "save-status");

            GameOptions.Bind(root);

            // Saving needs the host. A client cannot write the server's disk.
            var canSave = _runner.Session.Host?.Saves != null;
            // For clients the button stays visible but disabled. OpenSavePanel and SaveGame repeat
            // the same host check.
            Find<Button>(root, "pause-save").SetEnabled(canSave);
            // The note under the menu states, for each session mode, whether opening the menu
            // stops the game. The last arm covers every mode other than Solo and Host.
            Find<Label>(root, "pause-note").text = _runner.Session.Mode switch
            {
                SessionMode.Solo => "The game is paused while this menu is open.",
                SessionMode.Host => $"Hosting on port {_runner.Session.ListenPort}: the game keeps running for the others.",
                _ => "Connected to a server: the game keeps running, and the server saves it.",
            };

            // Starts closed. This also sets the runner's pause flag to false and applies world
            // input once.
            ShowPause(false);
            BindChat(root);
            // Runner notices appear in the chat area, stamped with the current unscaled time.
            _runner.Notice += AddNotice;

            // Q toggles the build menu in LateUpdate; the Q tool button on the bar does the same
            // thing.
            _buildMenuAction = new InputAction("Build menu", InputActionType.Button);
            _buildMenuAction.AddBinding("<Keyboard>/q");
            _buildMenuAction.Enable();

            // The order of these calls matters. BindInventory creates the slot tooltip and finds
            // the window that BindTrash registers on. BindDragging creates _dragLabel, which both
            // the building drag and the stack drag use. BuildHotbar ends with RefreshSelection,
            // which needs _toolInfo, found above.
            BindInventory(root);
            BindDragging(Find<VisualElement>(root, "hud"));
            BuildHotbar(Find<VisualElement>(root, "build-bar"));
            _buildController.HotbarChanged += RebuildHotbar;
            BindBuildMenu(root);
            // Called once directly so the buttons and the tool info match a selection made before
            // this subscription existed.
            _buildController.SelectionChanged += RefreshSelection;
            RefreshSelection();
        }

        private InputAction _inventoryAction;
        private VisualElement _inventoryWindow;
        private VisualElement _containerSide;
        private Label _containerTitle;
        private VisualElement _containerSlots;
        private VisualElement _playerSlots;
        private bool _playerInventoryOpen;
        /// <summary>
        /// Signature of the slots as last drawn, or null while the window is closed.
        /// RefreshInventory redraws only when the signature changes or when forced.
        /// </summary>
        private string _shownInventory;

        private void BindInventory(VisualElement root)
        {
            _inventoryAction = new InputAction("Inventory", InputActionType.Button, "<Keyboard>/i");
            _inventoryAction.Enable();

            _inventoryWindow = Find<VisualElement>(root, "inventory-window");
            _containerSide = Find<VisualElement>(root, "container-side");
            _containerTitle = Find<Label>(root, "container-title");
            _containerSlots = Find<VisualElement>(root, "container-slots");
            _playerSlots = Find<VisualElement>(root, "player-slots");

            var close = Find<Button>(root, "inventory-close");
            close.focusable = false;
            close.clicked += CloseInventory;

            _buildController.ContainerChanged += OnContainerChanged;

            // A single shared tooltip, added to the hud rather than to a slot so it can be placed
            // anywhere. Picking is off, so it never sits between the pointer and a slot.
            _slotTooltip = new Label { pickingMode = PickingMode.Ignore }.WithClass("slot-tooltip").WithClass(HiddenClass);
            Find<VisualElement>(root, "hud").Add(_slotTooltip);
            BindTrash(root);

            // Leaving the window forgets the hover, so the tooltip cannot stick around
            // once the inventory is closed.
            _inventoryWindow.RegisterCallback<PointerLeaveEvent>(_ =>
            {
                _hoveredSlot = null;
                ShowSlotTooltip();
            });

            // Sets the window's initial hidden or shown state.
            RefreshInventory(force: true);
        }

        /// <summary>
        /// Besides keying the camera pose, this key is passed without its prefix to the guide in
        /// UpdateGuide, which therefore keys its own state by the same server, world and player.
        /// </summary>
        private string CameraKey
        {
            get
            {
                // One entry per server and world, so a private world and a public one
                // do not move the same camera.
                var client = _runner.Session.Client;
                // For server Alpha, world Home and player 3 the key reads camera|Alpha|Home|3. A
                // missing welcome leaves empty fields between the bars.
                return $"camera|{client.Welcome?.ServerName}|{client.Welcome?.WorldName}|{client.PlayerId}";
            }
        }

        /// <summary>
        /// Unscaled time of the next periodic camera save. LateUpdate saves every five seconds, and
        /// OnDisable saves once more at the end.
        /// </summary>
        private float _nextCameraSave;
        /// <summary>
        /// False until Start has run; until then, new build buttons queue their icons in _icons.
        /// </summary>
        private bool _iconsReady;

        private void SaveCamera()
        {
            // Saves only after the client has been welcomed. Before that the key would lack the
            // server and world names.
            if (_cameraRig != null && _runner != null && _runner.Session?.Client?.Welcome != null)
            {
                PlayerPrefs.SetString(CameraKey, _cameraRig.PoseText);
            }
        }

        private void Start()
        {
            // After Awake of everything, so the rig exists and may be moved.
            if (_cameraRig != null && _runner != null && PlayerPrefs.HasKey(CameraKey))
            {
                _cameraRig.TryRestorePose(PlayerPrefs.GetString(CameraKey));
            }

            // The icons render one at a time, and may not be ready when the catalog is.
            foreach (var (definition, icon) in _icons)
            {
                // The icons queued by buttons built during OnEnable are applied now that every
                // Awake has run.
                ApplyIcon(definition, icon);
            }

            // From here on CreateBuildButton applies icons at once, so a hotbar rebuilt later
            // never queues again.
            _iconsReady = true;
        }

        /// <summary>
        /// Uses the render texture only when one exists; otherwise the icon keeps the flat kind
        /// colour set by the caller. Clearing that colour leaves the picture as the only
        /// background.
        /// </summary>
        private void ApplyIcon(BuildingDefinition definition, VisualElement icon)
        {
            if (_buildController.IconOf(definition) is RenderTexture texture)
            {
                icon.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(texture));
                icon.style.backgroundColor = StyleKeyword.Null;
            }
        }

        private void OnDisable()
        {
            // Unsubscribe only while the controller still exists. Application shutdown
            // destroys both objects in an order Unity does not promise.
            if (_buildController != null)
            {
                _buildController.SelectionChanged -= RefreshSelection;
                _buildController.MachineSelectionChanged -= RefreshMachinePanel;
            }

            // The session is checked because it may already be gone at shutdown. The admin output
            // handler unsubscribed here was attached in BindAdminPanel.
            if (_runner != null)
            {
                _runner.Notice -= AddNotice;
                if (_runner.Session != null)
                {
                    _runner.Session.Client.AdminOutput -= OnAdminOutput;
                }
            }

            // Each action is disabled, disposed and set to null, so the null checks in LateUpdate
            // skip it if another frame still runs.
            _buildMenuAction?.Disable();
            _buildMenuAction?.Dispose();
            _buildMenuAction = null;
            _inventoryAction?.Disable();
            _inventoryAction?.Dispose();
            _inventoryAction = null;
            UnbindChat();
            _sounds?.Dispose();
            _sounds = null;
            _handbookAction?.Disable();
            _handbookAction?.Dispose();
            _handbookAction = null;
            _statsAction?.Disable();
            _statsAction?.Dispose();
            _statsAction = null;
            _spawnAction?.Disable();
            _spawnAction?.Dispose();
            _spawnAction = null;
            _shopAction?.Disable();
            _shopAction?.Dispose();
            _shopAction = null;
            _matrixAction?.Disable();
            _matrixAction?.Dispose();
            _matrixAction = null;
            // Final save of the camera pose, written to disk at once by PlayerPrefs.Save.
            SaveCamera();
            PlayerPrefs.Save();
            if (_buildController != null) { _buildController.ContainerChanged -= OnContainerChanged; _buildController.HotbarChanged -= RebuildHotbar; }
            // The element lists are emptied, and OnEnable rebuilds them from scratch, so a
            // re-enable keeps no references to old elements.
            _recipeButtons.Clear();
            _buttons.Clear();
            _icons.Clear();
        }

        /// <summary>
        /// Tick at which the status line was last written.
        /// </summary>
        private long _statusTick = -1;

        private void LateUpdate()
        {
            if (_hoverInfo == null)
            {
                return; // Not enabled (no references) or the UXML failed to load.
            }

            // Q is ignored while the escape menu or the chat is open, so typing a q into the chat
            // does not open the menu.
            if (_buildMenuAction != null && _buildMenuAction.WasPressedThisFrame() && !IsPauseMenuOpen && !IsChatOpen)
            {
                ShowBuildMenu(!IsBuildMenuOpen);
            }

            if (_inventoryAction != null && _inventoryAction.WasPressedThisFrame() && !IsPauseMenuOpen && !IsChatOpen)
            {
                // One I-key: a machine owns its window, your own is the fallback.
                if (IsInventoryOpen)
                {
                    CloseInventory();
                }
                else
                {
                    // Asks the controller to open the selected machine's window, and marks the
                    // player's own window as open so that the window shows even when no machine is
                    // selected.
                    _buildController.OpenSelectedInventory();
                    _playerInventoryOpen = true;
                }
            }

            // Unforced, so this is cheap when nothing has changed: the signature check returns
            // before any element is rebuilt.
            RefreshInventory(force: false);
            UpdateMachinePanel();

            // The Menu covers the screen, so this panel must not show on top of it.
            var hover = IsBuildMenuOpen ? null : _buildController.HoverInfo;
            // The text is written only when it differs.
            _hoverInfo.EnableInClassList(HiddenClass, hover == null);
            if (hover != null && _hoverInfo.text != hover)
            {
                _hoverInfo.text = hover;
            }

            var tick = _runner.World.Tick;
            // The status line refreshes when the tick enters a new block of fifteen, for example
            // when it goes from 44 to 45, and on every frame while the runner is paused.
            if (tick / 15 != _statusTick / 15 || _runner.IsPaused)
            {
                _statusTick = tick;
                var client = _runner.Session.Client;
                var session = _runner.Session.Mode switch
                {
                    SessionMode.Solo => "Solo",
                    SessionMode.Host => $"Host :{_runner.Session.ListenPort}",
                    _ => client.Welcome?.ServerName ?? "Online",
                };
                // This part appears only once the client has recorded a desync tick.
                var desync = client.DesyncTick.HasValue ? $"  ·  <color=#FF2A2A>DESYNC at tick {client.DesyncTick}</color>" : string.Empty;
                // Converts permille of the day into minutes: 500 gives 500 × 1440 / 1000 = 720
                // minutes, printed as 12:00, and 250 gives 360, printed as 06:00. Integer division
                // drops any fraction of a minute.
                var timeOfDay = _runner.World.TimeOfDayPermille * 1440 / 1000;
                _status.text = $"{session}  ·  {client.Welcome?.WorldName}  ·  {timeOfDay / 60:00}:{timeOfDay % 60:00}  ·  Tick {tick}{desync}";
                _buildLevel.text = _buildController.BuildLevel == 0
                    ? "Ground level  (PgUp/PgDn)"
                    : $"<color=#F0A030>Build level {_buildController.BuildLevel}</color>  (PgUp/PgDn)";
            }

            // While the escape menu is open, the admin list is rebuilt whenever a player joins,
            // leaves, is renamed or changes admin state, or the local admin flag flips.
            if (IsPauseMenuOpen && _shownPlayers != PlayersSignature())
            {
                RefreshAdminPanel();
            }

            // Per-frame helpers. UpdateDrag and EndStrayStackDrag run every frame because a
            // release outside the HUD's elements produces no UI event to end a drag.
            UpdateChat();
            _hudPanels?.Update(Time.unscaledTime);
            _trainPanel?.Update();
            _projectPanel?.Update();
            AnnounceProgress();
            if (_cameraRig != null)
            {
                // Sounds are positioned from the camera's focus and distance, and are not updated
                // when there is no rig.
                _sounds?.Update(_cameraRig.Focus, _cameraRig.Distance);
            }
            UpdateDrag();
            EndStrayStackDrag();
            UpdateWindows();

            if (Time.unscaledTime >= _nextCameraSave)
            {
                // The next save is scheduled before saving, so saves happen at most once every
                // five seconds of unscaled time.
                _nextCameraSave = Time.unscaledTime + 5f;
                SaveCamera();
            }
        }

        private void AddNotice(string text) => _chat.AddNotice(text, Time.unscaledTime);

        /// <summary>
        /// Copies of what each slot element showed, indexed like the elements themselves, so the
        /// tooltip and drags read each slot as it was drawn.
        /// </summary>
        private readonly List<SlotView> _shownContainerSlots = new List<SlotView>();
        private readonly List<SlotView> _shownPlayerSlots = new List<SlotView>();
        /// <summary>
        /// A slot key: Container is true for the machine's side and false for the player's. The
        /// same tuple shape marks both the hovered slot and the slot a stack drag started from.
        /// </summary>
        private (bool Container, int Index)? _hoveredSlot;
        private Vector2 _slotPointer;
        private Label _slotTooltip;
        private (bool Container, int Index)? _dragSlot;

        /// <summary>
        /// Tick of the last scan announced, so each scan result is announced only once.
        /// </summary>
        private long _shownScanTick = -1;
        /// <summary>
        /// The index the hotbar row had in its parent before the build menu lifted it to the front;
        /// -1 while the row sits in its usual place.
        /// </summary>
        private int _barRowIndex = -1;

        /// <summary>
        /// Rebuilds the whole bar with fresh buttons from the controller's hotbar bindings, on
        /// enable and on every HotbarChanged. The tool buttons are recreated as well, which is why
        /// their fields are reassigned here.
        /// </summary>
        private void BuildHotbar(VisualElement buildBar)
        {
            _buildBar = buildBar;
            buildBar.Clear();
            _buttons.Clear();

            var row = new VisualElement { pickingMode = PickingMode.Ignore }.WithClass("build-group");
            row.Add(new Label("HOTBAR   (drag buildings here from Q; Shift + number for the second row)")
            {
                pickingMode = PickingMode.Ignore,
            }.WithClass("build-group__label"));

            VisualElement rowElement = null;
            var bindings = _buildController.Hotbar;
            for (var slot = 0; slot < BuildController.HotbarSize; slot++)
            {
                // A new row starts every HotbarRow slots, and every row after the first gets the
                // second-row class.
                if (slot % BuildController.HotbarRow == 0)
                {
                    rowElement = new VisualElement { pickingMode = PickingMode.Ignore }.WithClass("build-group__buttons");
                    rowElement.EnableInClassList("build-group__buttons--second", slot > 0);
                    row.Add(rowElement);
                }

                // Copied on each iteration so every callback keeps its own slot index.
                var captured = slot;
                var definition = bindings[slot];
                // Keys run 1 to 9 and then 0 across a row, as on the number keys. With a row of
                // ten, slot 0 reads 1, slot 9 reads 0, and slot 12, in the second row, reads S3.
                var number = (slot % BuildController.HotbarRow + 1) % BuildController.HotbarRow;
                var key = slot < BuildController.HotbarRow ? $"{number}" : $"S{number}";
                Button button;
                if (definition != null)
                {
                    // Clicking toggles the building, so clicking the one already held deselects
                    // it.
                    button = CreateBuildButton(definition, key);
                    button.clicked += () => _buildController.ToggleSelection(definition);
                    _buttons.Add((definition, button));
                }
                else
                {
                    // Empty slots still get a button, so they remain drop targets for a drag from
                    // the build menu.
                    button = new Button { focusable = false }.WithClass(ButtonClass).WithClass("build-button--empty");
                    button.Add(new Label(key) { pickingMode = PickingMode.Ignore }.WithClass("build-button__hotkey"));
                }

                // UpdateDrag looks for this int in userData when a building is released over the
                // bar.
                button.userData = captured;
                // A right-click clears a filled slot. TrickleDown catches the press on its way
                // down, before the button's own handling.
                button.RegisterCallback<PointerDownEvent>(e =>
                {
                    // Checks the live binding rather than the captured definition, so a press on
                    // an empty slot does nothing.
                    if (e.button == 1 && _buildController.Hotbar[captured] != null)
                    {
                        _buildController.SetHotbarSlot(captured, null);
                    }
                }, TrickleDown.TrickleDown);
                rowElement.Add(button);
            }

            buildBar.Add(row);
            buildBar.Add(new VisualElement { pickingMode = PickingMode.Ignore }.WithClass("build-group-divider"));

            var tools = new VisualElement { pickingMode = PickingMode.Ignore }.WithClass("build-group").WithClass("build-group--menu");
            tools.Add(new Label("TOOLS") { pickingMode = PickingMode.Ignore }.WithClass("build-group__label"));
            var toolRow = new VisualElement { pickingMode = PickingMode.Ignore }.WithClass("build-group__buttons");
            _moveButton = ToolButton(toolRow, "M", "Move", _buildController.ToggleMoveMode);
            _cableButton = ToolButton(toolRow, "C", "Cable", _buildController.ToggleCableMode);
            _signalButton = ToolButton(toolRow, "L", "Signal", _buildController.ToggleSignalMode);
            _drillButton = ToolButton(toolRow, "F", "Hand\ndrill", _buildController.ToggleHandDrill);
            // Scan has no selected state. Instead, UpdateGuide greys it out and counts down its
            // cooldown in the caption.
            _scanButton = ToolButton(toolRow, "G", "Scan", _buildController.Scan);
            var toolsRowTwo = new VisualElement { pickingMode = PickingMode.Ignore }
                .WithClass("build-group__buttons").WithClass("build-group__buttons--second");
            _lampButton = ToolButton(toolsRowTwo, "N", "Lamp", _buildController.ToggleDroneLamp);
            ToolButton(toolsRowTwo, "Q", "Build\nmenu", () => ShowBuildMenu(!IsBuildMenuOpen)); // Q is shared with the menu's hotkey.
            ToolButton(toolsRowTwo, "B", "Matrix", () => _matrix.IsOpen = !_matrix.IsOpen);
            ToolButton(toolsRowTwo, "T", "Stats", () => _stats.IsOpen = !_stats.IsOpen);
            ToolButton(toolsRowTwo, "H", "Hand-\nbook", () => _handbook.IsOpen = !_handbook.IsOpen);
            ToolButton(toolsRowTwo, "K", "Shop", () => _shop.IsOpen = !_shop.IsOpen);
            tools.Add(toolRow);
            tools.Add(toolsRowTwo);
            buildBar.Add(tools);

            // Styles the fresh buttons to match the current selection; this also plays the click
            // sound.
            RefreshSelection();
        }

        /// <summary>
        /// Builds a bar button with a hotkey caption and a name. Both labels ignore picking, so the
        /// click always lands on the button itself.
        /// </summary>
        private Button ToolButton(VisualElement row, string key, string name, Action action)
        {
            var button = new Button { focusable = false }.WithClass(ButtonClass);
            button.Add(new Label(key) { pickingMode = PickingMode.Ignore }.WithClass("build-button__hotkey"));
            button.Add(new Label(name) { pickingMode = PickingMode.Ignore }.WithClass("build-button__name"));
            button.clicked += action;
            row.Add(button);
            return button;
        }

        /// <summary>
        /// Handler for HotbarChanged. It rebuilds into the bar element stored by the first
        /// BuildHotbar.
        /// </summary>
        private void RebuildHotbar() => BuildHotbar(_buildBar);

        // A building dragged out of the Menu is dropped on a hotbar slot.
        private BuildingDefinition _dragDefinition;
        private Label _dragLabel;
        private VisualElement _buildBar;

        // The tools share the row with building slots; these let a keyboard
        // binding (or anything else) light theirs up without rebuilding the row.
        private Button _moveButton;
        private Button _drillButton;

        private Button _scanButton;
        private Button _signalButton;
        private Button _lampButton;
        private Vector2 _dragStart;

        /// <summary>
        /// Arms a drag from a menu tile and records the mouse's screen position to measure movement
        /// from. The label stays hidden until UpdateDrag sees real movement.
        /// </summary>
        private void BeginDrag(BuildingDefinition definition, Vector2 position)
        {
            _dragDefinition = definition;
            _dragStart = Mouse.current?.position.ReadValue() ?? Vector2.zero;
            _dragLabel.text = $"{definition.Name}: drop it on a hotbar slot";
        }

        private void BindDragging(VisualElement hud)
        {
            _dragLabel = new Label { pickingMode = PickingMode.Ignore }.WithClass("slot-tooltip").WithClass(HiddenClass);
            hud.Add(_dragLabel);
        }

        /// <summary>
        /// Runs every frame while a building is being dragged. It makes the label follow the
        /// pointer, and on release drops the building onto whichever hotbar slot is under the
        /// pointer.
        /// </summary>
        private void UpdateDrag()
        {
            var mouse = Mouse.current;
            if (_dragDefinition == null || mouse == null || _dragLabel.panel == null)
            {
                return;
            }

            // The tooltip is panel space; the y axis points the other way.
            var screenPoint = mouse.position.ReadValue();
            var panelPoint = RuntimePanelUtils.ScreenToPanel(_dragLabel.panel, new Vector2(screenPoint.x, Screen.height - screenPoint.y));

            // 36 is 6 squared: the pointer must move more than 6 pixels from the press before the
            // drag shows or can drop anything.
            var moved = (screenPoint - _dragStart).sqrMagnitude > 36f; // A still click is not a drag.
            _dragLabel.EnableInClassList(HiddenClass, !moved);
            _dragLabel.style.left = panelPoint.x + 14f;
            _dragLabel.style.top = panelPoint.y + 14f;

            // Keeps the drag alive while the button is held; it ends below on the release frame,
            // or as soon as the button is found up.
            if (!mouse.leftButton.wasReleasedThisFrame && mouse.leftButton.isPressed)
            {
                return;
            }

            // Walks up from the picked element to the first one carrying a slot index, so a drop
            // on any part of a slot button finds its slot. A drag that never moved drops nothing,
            // and the tile's click selects as usual.
            for (VisualElement element = _dragLabel.panel.Pick(panelPoint); moved && element != null; element = element.parent)
            {
                if (element.userData is int slot)
                {
                    _buildController.SetHotbarSlot(slot, _dragDefinition);
                    break;
                }
            }

            _dragDefinition = null;
            _dragLabel.AddToClassList(HiddenClass);
        }

        private void BindBuildMenu(VisualElement root)
        {
            _buildMenu = Find<VisualElement>(root, "build-menu");
            _buildMenuTabs = Find<VisualElement>(root, "build-menu-tabs");
            _buildMenuGrid = Find<ScrollView>(root, "build-menu-grid");
            _menuDetails = Find<Label>(root, "build-menu-details");

            var close = Find<Button>(root, "build-menu-close");
            close.focusable = false;
            close.clicked += CloseBuildMenu;
            // Only a press on the backdrop itself closes the menu; presses on tiles and tabs have
            // other targets.
            _buildMenu.RegisterCallback<PointerDownEvent>(e =>
            {
                if (e.target == _buildMenu)
                {
                    CloseBuildMenu();
                }
            });

            _buildMenuTabs.Clear();
            foreach (var category in BuildCatalog.Categories)
            {
                var captured = category;
                // Each tab is named after its category, so FillBuildMenu can mark the active one
                // by name.
                var tab = new Button { text = category.ToString(), focusable = false, name = $"build-tab-{category}" }.WithClass("build-menu__tab");

                // Categories that still hold nothing are kept, so the tabs never shift.
                tab.EnableInClassList("build-menu__tab--empty", !_buildController.Catalog.Any(d => BuildCatalog.CategoryOf(d.Kind) == category));
                tab.clicked += () =>
                {
                    _menuCategory = captured;
                    FillBuildMenu();
                };
                _buildMenuTabs.Add(tab);
            }

            FillBuildMenu();
            ShowBuildMenu(false);
        }

        /// <summary>
        /// Rebuilds the tiles for _menuCategory from the catalog on every tab click and every time
        /// the menu opens, so lock state, costs and the selected tile are current whenever the menu
        /// is shown.
        /// </summary>
        private void FillBuildMenu()
        {
            foreach (var child in _buildMenuTabs.Children())
            {
                child.EnableInClassList("build-menu__tab--active", child.name == $"build-tab-{_menuCategory}");
            }

            _buildMenuGrid.Clear();

            var inCategory = _buildController.Catalog.Where(d => BuildCatalog.CategoryOf(d.Kind) == _menuCategory).ToList();
            // An empty category lists what it is planned to hold, instead of showing an empty
            // grid.
            if (inCategory.Count == 0)
            {
                _buildMenuGrid.Add(new Label($"Not built yet. {_menuCategory} will hold: {BuildCatalog.PlannedContents(_menuCategory)}.").WithClass("build-menu__empty"));
                return;
            }

            foreach (var definition in inCategory)
            {
                var tile = new Button { focusable = false }.WithClass("build-tile");
                tile.EnableInClassList("build-tile--selected", definition == _buildController.SelectedType);

                var icon = new VisualElement { pickingMode = PickingMode.Ignore }.WithClass("build-tile__icon");
                // The kind colour comes first and is replaced by the rendered icon when one
                // exists.
                icon.style.backgroundColor = BuildingStyle.ColorOf(definition.Kind);
                if (_buildController.IconOf(definition) is RenderTexture image)
                {
                    icon.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(image));
                    icon.style.backgroundColor = StyleKeyword.Null;
                }

                // This is the building's catalog index; only the first HotbarRow entries get a key
                // hint on their tile.
                var hotkeyIndex = IndexOf(definition);
                tile.Add(icon);
                tile.Add(new Label(definition.Name) { pickingMode = PickingMode.Ignore }.WithClass("build-tile__name"));
                // The cost line appears only in worlds where building costs items.
                if (_runner.World.BuildingCosts)
                {
                    // In a tile, the one-line summary; the popup below has it all.
                    tile.Add(new Label(BuildingStyle.Cost(BuildCosts.Of(definition.Id))) { pickingMode = PickingMode.Ignore }.WithClass("build-tile__meta"));
                }

                // Hovering over a tile fills the details line from CostDetails.
                tile.RegisterCallback<PointerEnterEvent>(_ => _menuDetails.text = CostDetails(definition));
                tile.RegisterCallback<PointerDownEvent>(e =>
                {
                    // A press starts a drag to the hotbar; a plain click still selects.
                    if (e.button == 0)
                    {
                        BeginDrag(definition, e.position);
                    }
                }, TrickleDown.TrickleDown);

                if (!_runner.World.IsUnlocked(definition))
                {
                    // Shown, so the goal of the Blueprint Matrix reads off the menu itself.
                    tile.AddToClassList("build-tile--locked");
                    tile.Add(new Label("Locked: Blueprint Matrix (B)") { pickingMode = PickingMode.Ignore }.WithClass("build-tile__meta"));
                }

                // Shows the footprint and, for the first row of catalog entries, a number key.
                // With a row of ten, index 0 shows key 1 and index 9 shows key 0.
                tile.Add(new Label($"{definition.Size}×{definition.Size}{(hotkeyIndex >= 0 && hotkeyIndex < BuildController.HotbarRow ? $"   ·   key {(hotkeyIndex + 1) % BuildController.HotbarRow}" : string.Empty)}") { pickingMode = PickingMode.Ignore }.WithClass("build-tile__meta"));
                tile.Add(new Label(FirstSentence(BuildingStyle.Description(definition))) { pickingMode = PickingMode.Ignore }.WithClass("build-tile__description"));

                // The guard keeps a click on the building already held from toggling it off; the
                // menu closes either way.
                tile.clicked += () => { if (_buildController.SelectedType != definition) { _buildController.ToggleSelection(definition); } CloseBuildMenu(); };
                _buildMenuGrid.Add(tile);
            }
        }

        private void ShowBuildMenu(bool open)
        {
            // The escape menu takes precedence: the build menu cannot open over it.
            if (open && IsPauseMenuOpen)
            {
                return;
            }

            // One full-screen window at a time: the build menu closes the others.
            if (open)
            {
                CloseMatrix();
                CloseHandbook();
                CloseStats();
                CloseShop();
                CloseSpawnMenu();
            }

            // The click sounds only when the open state actually changes.
            if (IsBuildMenuOpen != open)
            {
                _sounds?.Click();
            }

            IsBuildMenuOpen = open;

            // The menu covers the hotbar. Lifted to the front, the bar stays visible and
            // reachable while a tile is dragged onto a slot; closing puts it back in place.
            var row = _buildBar?.parent;
            // The row's index is saved only on the first lift, so repeated opens cannot overwrite
            // it. On close, Min guards the reinsert in case the parent has fewer children by then.
            if (open && row?.parent is { } column && _barRowIndex < 0)
            {
                _barRowIndex = column.IndexOf(row);
                row.BringToFront();
                _pauseOverlay.BringToFront(); // The escape menu still covers it.
            }
            else if (!open && row?.parent is { } shelf && _barRowIndex >= 0)
            {
                shelf.Remove(row);
                shelf.Insert(Mathf.Min(_barRowIndex, shelf.childCount), row);
                _barRowIndex = -1;
            }

            // Shown or hidden after the bar has been moved, so the lifted row stays above the
            // menu.
            _buildMenu.EnableInClassList(HiddenClass, !open);
            if (open)
            {
                // Opens on the category of the building being held.
                if (_buildController.SelectedType != null)
                {
                    // Open on the category of what you are holding.
                    _menuCategory = BuildCatalog.CategoryOf(_buildController.SelectedType.Kind);
                }

                FillBuildMenu();
            }

            // Recomputes world input against the new menu state.
            UpdateWorldInput();
        }

        /// <summary>World clicks, keys, and the camera, off while any window covers the
        /// screen - pressing a key to close a window must not also reach the world behind it.</summary>
        private void UpdateWorldInput()
        {
            // Any open window, the chat included, takes input away from the world. The build
            // controller is disabled as a whole component, which stops Unity from calling its
            // update methods.
            var active = !IsPauseMenuOpen && !IsBuildMenuOpen && !IsChatOpen && !IsMatrixOpen && !IsHandbookOpen && !IsStatsOpen && !IsSpawnMenuOpen && !IsShopOpen;
            _buildController.enabled = active;
            if (_cameraRig != null)
            {
                _cameraRig.InputEnabled = active;
            }
        }

        /// <summary>
        /// A linear search by reference rather than by equality; returns -1 when the definition is
        /// not in the catalog.
        /// </summary>
        private int IndexOf(BuildingDefinition definition)
        {
            var catalog = _buildController.Catalog;
            for (var i = 0; i < catalog.Count; i++)
            {
                if (ReferenceEquals(catalog[i], definition))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>The tooltip carries the prose; the tile keeps one sentence of it.</summary>
        private static string FirstSentence(string text)
        {
            // Takes the first line, then cuts it after the first full stop that is followed by a
            // space: Moves items. Fast. becomes Moves items. A line with no such stop is returned
            // whole, and null text gives an empty string.
            var line = (text ?? string.Empty).Split('\n')[0];
            var end = line.IndexOf(". ", StringComparison.Ordinal);
            return end > 0 ? line.Substring(0, end + 1) : line;
        }

        private void OnContainerChanged() => RefreshInventory(force: true);

        /// <summary>
        /// Called unforced every frame, and forced on container changes. It builds slot lists for
        /// the open machine and for the player's 20 slots, turns them into a signature, and
        /// rebuilds both grids only when that signature has changed.
        /// </summary>
        private void RefreshInventory(bool force)
        {
            if (_inventoryWindow == null)
            {
                return;
            }

            var container = _buildController.OpenedContainer;
            var open = IsInventoryOpen;
            _inventoryWindow.EnableInClassList(HiddenClass, !open);
            if (!open)
            {
                // Closing drops the stored signature, so the next open always redraws; any tooltip
                // is hidden as well.
                if (_shownInventory != null)
                {
                    _shownInventory = null;
                    _hoveredSlot = null;
                    ShowSlotTooltip();
                }

                return;
            }

            var containerSlots = container != null ? ContainerSlots(container) : new List<SlotView>();
            var playerSlots = new List<SlotView>();
            var player = _runner.World.PlayerInventory(_runner.LocalPlayerId);
            // Twenty player slots are always shown; if the local player has no inventory they are
            // empty default entries.
            for (var slot = 0; slot < 20; slot++)
            {
                playerSlots.Add(player != null
                    ? new SlotView(player.TypeAt(slot), player.CountAt(slot), ContainerSection.Main, string.Empty)
                    : default);
            }

            // The tile view rebuilds its cells from this, so a change of any slot - or of
            // which machine is open - has to change the signature.
            var signature = new StringBuilder(container?.Id.ToString() ?? "-");
            // For example, crate 12 holding 5 of item type 3 in its first slot gives a signature
            // starting 12|3:5. A count change in any slot, or a different machine id, changes the
            // signature.
            foreach (var slot in containerSlots.Concat(playerSlots))
            {
                signature.Append('|').Append((int)slot.Type).Append(':').Append(slot.Count);
            }

            if (!force && signature.ToString() == _shownInventory)
            {
                return;
            }

            _shownInventory = signature.ToString();
            // The machine side is hidden when only the player's own window is open.
            _containerSide.EnableInClassList(HiddenClass, container == null);
            if (container != null)
            {
                // A title for each machine kind. The crafter's title says whether a recipe is set,
                // since it only accepts what its recipe uses.
                _containerTitle.text = container switch
                {
                    CrateEntity crate => $"{container.Definition.Name} ({crate.TotalCount}/{crate.Capacity})",
                    DrillEntity drill => $"{container.Definition.Name}: keeps up to {ItemTypes.StackSize} {BuildingStyle.ItemName(drill.Depot.Resource)} when nothing takes them ({drill.Stored} now)",
                    AnalysisRigEntity rig => $"{container.Definition.Name}: tests parts for Structural Telemetry ({rig.Buffered}/{ItemTypes.StackSize} waiting)",
                    CrafterEntity crafter => crafter.Recipe == null
                        ? $"{container.Definition.Name}: choose a recipe first (it only takes what its recipe uses)"
                        : $"{container.Definition.Name}: takes up to {ItemTypes.StackSize} of each input its recipe uses",
                    _ => container.Definition.Name,
                };
            }

            _containerSlots.Clear();
            _shownContainerSlots.Clear();
            for (var i = 0; i < containerSlots.Count; i++)
            {
                _shownContainerSlots.Add(containerSlots[i]);
                // Container slots pass toPlayer: true, which is also the Container flag of their
                // key, so clicking one moves its items to the player.
                _containerSlots.Add(SlotElement(containerSlots[i], toPlayer: true, i));
            }

            _playerSlots.Clear();
            _shownPlayerSlots.Clear();
            // Decides which part of the machine a player stack goes into: crafters and analysis
            // rigs take items as input, and every other machine takes them into its main store.
            // The section travels with the move.
            var section = container is CrafterEntity || container is AnalysisRigEntity ? ContainerSection.Input : ContainerSection.Main;
            for (var i = 0; i < playerSlots.Count; i++)
            {
                var slot = playerSlots[i];
                var source = new SlotView(slot.Type, slot.Count, section, string.Empty);
                _shownPlayerSlots.Add(source);
                _playerSlots.Add(SlotElement(source, toPlayer: false, i));
            }

            // The grid was rebuilt while the pointer may still rest on a slot, so the tooltip is
            // refreshed from the new copies.
            ShowSlotTooltip();
        }

        /// <summary>Shows, or hides, the tooltip for the slot under the pointer.</summary>
        private void ShowSlotTooltip()
        {
            // Reads the hovered key against the copies as shown. An index beyond the list, or an
            // empty slot, hides the tooltip; In and Out captions add (input) or (output) to the
            // text.
            if (_slotTooltip == null)
            {
                return;
            }

            string text = null;
            if (_hoveredSlot != null && IsInventoryOpen)
            {
                var slots = _hoveredSlot.Value.Container ? _shownContainerSlots : _shownPlayerSlots;
                var index = _hoveredSlot.Value.Index;
                if (index < slots.Count && slots[index].Type != ItemType.None)
                {
                    var slot = slots[index];
                    var role = slot.Label == "In" ? " (input)" : slot.Label == "Out" ? " (output)" : string.Empty;
                    text = $"{BuildingStyle.ItemName(slot.Type)}{role}: {slot.Count}";
                }
            }

            _slotTooltip.EnableInClassList(HiddenClass, text == null);
            if (text != null)
            {
                _slotTooltip.text = text;
                _slotTooltip.style.left = _slotPointer.x + 16f;
                _slotTooltip.style.top = _slotPointer.y + 18f;
            }
        }

        /// <summary>
        /// Builds the machine side of the window for each entity kind. Any other kind of entity
        /// gives an empty list, so only the title shows on that side.
        /// </summary>
        private static List<SlotView> ContainerSlots(Entity container)
        {
            var slots = new List<SlotView>();
            switch (container)
            {
                case CrateEntity crate:
                    for (var i = 0; i < crate.Contents.SlotCount; i++)
                    {
                        slots.Add(new SlotView(crate.Contents.TypeAt(i), crate.Contents.CountAt(i), ContainerSection.Main, string.Empty));
                    }

                    break;

                case CrafterEntity crafter:
                    // The set keeps each input type to a single cell, even when the recipe lists
                    // that type twice.
                    var shown = new HashSet<ItemType>();
                    if (crafter.Recipe != null)
                    {
                        foreach (var input in crafter.Recipe.Inputs)
                        {
                            if (shown.Add(input.Type))
                            {
                                slots.Add(new SlotView(input.Type, crafter.InputCount(input.Type), ContainerSection.Input, "In"));
                            }
                        }
                    }

                    // Whatever else is buffered, e.g. what a machine is left with after you
                    // have changed its recipe.
                    for (var type = 1; type < ItemTypes.Count; type++)
                    {
                        if (crafter.InputCount((ItemType)type) > 0 && shown.Add((ItemType)type))
                        {
                            slots.Add(new SlotView((ItemType)type, crafter.InputCount((ItemType)type), ContainerSection.Input, "In"));
                        }
                    }

                    // An output cell shows for anything buffered as output and, even at zero, for
                    // the recipe's own output, so the target item is visible before the first
                    // craft.
                    for (var type = 1; type < ItemTypes.Count; type++)
                    {
                        var item = (ItemType)type;
                        if (crafter.OutputCount(item) <= 0 && (crafter.Recipe == null || crafter.Recipe.Output.Type != item))
                        {
                            continue;
                        }

                        slots.Add(new SlotView(item, crafter.OutputCount(item), ContainerSection.Output, "Out"));
                    }

                    break;

                case StokerBoilerEntity boiler:
                    slots.Add(new SlotView(boiler.FuelType, boiler.Fuel, ContainerSection.Main, "Fuel"));
                    break;

                case DrillEntity drill:
                    // What it has produced and nothing has taken yet.
                    slots.Add(new SlotView(drill.Depot.Resource, drill.Stored, ContainerSection.Output, "Out"));
                    break;

                case AnalysisRigEntity rig:
                    // Every part it takes, with the telemetry each is worth.
                    foreach (var type in ((ItemType[])Enum.GetValues(typeof(ItemType))).Where(t => AnalysisRigEntity.TelemetryOf(t) > 0))
                    {
                        slots.Add(new SlotView(type, rig.CountOf(type), ContainerSection.Input, $"+{AnalysisRigEntity.TelemetryOf(type)}"));
                    }

                    break;
            }

            return slots;
        }

        /// <summary>
        /// Builds one cell and its handlers. A cell counts as filled when it holds a type with a
        /// positive count; a typed but empty cell draws its colour chip at quarter opacity. Pointer
        /// events track hover for the tooltip, and a left press followed by a release on the same
        /// filled cell moves the stack across.
        /// </summary>
        private VisualElement SlotElement(SlotView slot, bool toPlayer, int index)
        {
            var element = new VisualElement().WithClass("slot");
            var filled = slot.Count > 0 && slot.Type != ItemType.None;
            if (slot.Type != ItemType.None)
            {
                var chip = new VisualElement { pickingMode = PickingMode.Ignore }.WithClass("slot__item");
                chip.style.backgroundColor = BuildingStyle.ItemColor(slot.Type);
                chip.style.opacity = filled ? 1f : 0.25f;
                element.Add(chip);
            }

            var key = (toPlayer, index);
            element.RegisterCallback<PointerEnterEvent>(e =>
            {
                _hoveredSlot = key;
                _slotPointer = e.position;
                ShowSlotTooltip();
            });
            element.RegisterCallback<PointerMoveEvent>(e =>
            {
                _slotPointer = e.position;
                ShowSlotTooltip();
            });
            element.RegisterCallback<PointerLeaveEvent>(e =>
            {
                // Only the slot that set the hover may clear it, so a leave event from an old cell
                // cannot clear a hover that a newer cell has set.
                if (_hoveredSlot == key)
                {
                    _hoveredSlot = null;
                    ShowSlotTooltip();
                }
            });

            if (filled)
            {
                element.Add(new Label(slot.Count.ToString()) { pickingMode = PickingMode.Ignore }.WithClass("slot__count"));
            }

            if (slot.Label.Length > 0)
            {
                element.Add(new Label(slot.Label) { pickingMode = PickingMode.Ignore }.WithClass("slot__label"));
            }

            // Every press resets the drag: a left press on a filled cell starts one, and anything
            // else clears it.
            element.RegisterCallback<PointerDownEvent>(e => _dragSlot = e.button == 0 && filled ? key : null);
            element.RegisterCallback<PointerUpEvent>(e =>
            {
                // Acts only as a plain click: the same button, on the same cell, with a machine
                // open. Without an open machine there is nowhere to move the items.
                if (e.button != 0 || !filled || _dragSlot != key || _buildController.OpenedContainer == null)
                {
                    return;
                }

                // Shift moves half, rounding up: a stack of 5 moves 3, and a stack of 1 moves 1.
                var amount = e.shiftKey ? (slot.Count + 1) / 2 : slot.Count;
                // toPlayer doubles as the direction flag, and the section tells the controller
                // which part of the machine the items come from or go to.
                _buildController.MoveItems(toPlayer, slot.Type, amount, slot.Section);
                _dragSlot = null;
            });

            return element;
        }

        // The slot shown under a key, if it is still there.
        private SlotView? SlotOf((bool Container, int Index) key)
        {
            // Returns null when the grid has been rebuilt smaller since the key was taken.
            var list = key.Container ? _shownContainerSlots : _shownPlayerSlots;
            return key.Index < list.Count ? list[key.Index] : null;
        }

        /// <summary>
        /// Handles a release over a side panel. A stack dragged from the other side moves across,
        /// and a release over its own side is ignored. The slot is re-read from the shown copies,
        /// and the drag ends whether or not anything moved.
        /// </summary>
        private void DropOnSide(PointerUpEvent e, bool toContainer)
        {
            if (_dragSlot == null || _dragSlot.Value.Container == toContainer || _buildController.OpenedContainer == null)
            {
                return;
            }

            var slot = SlotOf(_dragSlot.Value);
            if (slot.HasValue && slot.Value.Count > 0 && slot.Value.Type != ItemType.None)
            {
                var amount = e.shiftKey ? (slot.Value.Count + 1) / 2 : slot.Value.Count;
                // The source's Container flag doubles as toPlayer, so a stack dragged from the
                // machine goes to the player.
                _buildController.MoveItems(_dragSlot.Value.Container, slot.Value.Type, amount, slot.Value.Section);
            }

            _dragSlot = null;
        }

        /// <summary>Abandons a drag whose button is no longer down. A drop that did not
        /// land anywhere - off the window, or on a slot of the other panel - has no
        /// release inside a drop zone to end it, and the label would stick to the cursor.</summary>
        private void EndStackDrag()
        {
            // The label is hidden only when no building drag owns it, because both kinds of drag
            // share _dragLabel.
            _dragSlot = null;
            if (_dragDefinition == null)
            {
                _dragLabel?.AddToClassList(HiddenClass);
            }
        }

        /// <summary>Checks the button itself rather than reacting to the event: a release
        /// with the pointer over the window, just outside of any slot, is not reported to
        /// it at all in the editor, and the drag would end up stuck to the cursor.</summary>
        private void EndStrayStackDrag()
        {
            var mouse = Mouse.current;
            // Acts only after the release frame, leaving that frame to the drop handlers.
            if (_dragSlot.HasValue && mouse != null && !mouse.leftButton.isPressed && !mouse.leftButton.wasReleasedThisFrame)
            {
                EndStackDrag();
            }
        }


        private void BindTrash(VisualElement root)
        {
            // Drop stacks on the trash to delete them.
            Find<VisualElement>(root, "inventory-trash").RegisterCallback<PointerUpEvent>(e =>
            {
                // Only the player's own stacks can be trashed, and the index is checked against
                // what is shown. The discard is sent to the simulation as a command for the local
                // player.
                if (_dragSlot.HasValue && !_dragSlot.Value.Container && _dragSlot.Value.Index < _shownPlayerSlots.Count)
                {
                    var slot = _shownPlayerSlots[_dragSlot.Value.Index];
                    if (slot.Type != ItemType.None && slot.Count > 0)
                    {
                        var amount = e.shiftKey ? (slot.Count + 1) / 2 : slot.Count;
                        _runner.Submit(new DiscardItemsCommand(_runner.LocalPlayerId, slot.Type, amount));
                    }
                }
            });

            // Dropping onto the other panel moves the stack there. Shift moves half of it.
            Find<VisualElement>(root, "container-side").RegisterCallback<PointerUpEvent>(e => DropOnSide(e, toContainer: true));
            // The player side is the parent of the player grid. Releases over a slot bubble up to
            // these side handlers after the slot's own handler has run.
            _playerSlots.parent.RegisterCallback<PointerUpEvent>(e => DropOnSide(e, toContainer: false));

            // While a stack is dragged, the label follows the pointer.
            _inventoryWindow.RegisterCallback<PointerMoveEvent>(e =>
            {
                // Bit 1 of pressedButtons is the left button; the label follows the pointer only
                // while that button is held.
                if (_dragSlot.HasValue && (e.pressedButtons & 1) != 0)
                {
                    var slot = SlotOf(_dragSlot.Value);
                    if (slot.HasValue && slot.Value.Count > 0)
                    {
                        _dragLabel.text = $"{BuildingStyle.ItemName(slot.Value.Type)} ×{slot.Value.Count}";
                        _dragLabel.style.left = e.position.x + 14f;
                        _dragLabel.style.top = e.position.y + 14f;
                        _dragLabel.RemoveFromClassList(HiddenClass);
                    }
                }
            });
            // A release anywhere in the window ends the stack drag as the event bubbles up to it.
            _inventoryWindow.RegisterCallback<PointerUpEvent>(_ => EndStackDrag());
        }

        /// <summary>
        /// Fills the name field with the current save name or a timestamped default, then lists the
        /// host's saves and switches to the save sub-panel. A client has no saves and returns
        /// before the listing and the switch.
        /// </summary>
        private void OpenSavePanel()
        {
            var server = _runner.Session.Host;
            _saveName.SetValueWithoutNotify(_runner.SaveName ?? $"Save {DateTime.Now:yyyy-MM-dd HH-mm}");
            _saveStatus.text = string.Empty;
            _saveList.Clear();

            if (server?.Saves == null)
            {
                return;
            }

            Find<Label>(_pauseOverlay, "save-world").text = "Saves of \"" + server.CurrentWorld.Name + "\" (click one to reuse its name)";
            foreach (var save in server.Saves.List())
            {
                var row = new Button { text = $"{save.Name}   ·   {save.SavedAt:yyyy-MM-dd HH:mm}   ·   {ServerConsole.PlayTime(save.Tick)}", focusable = false }.WithClass("pause-save-row");
                var existing = save.Name;
                // Clicking a row only copies that save's name into the field.
                row.clicked += () => _saveName.SetValueWithoutNotify(existing);
                _saveList.Add(row);
            }

            ShowPausePanel("pause-save-panel");
        }

        /// <summary>
        /// Host only. Saves under the typed name and keeps the name the host returns, tells every
        /// connected player, then redraws the list and confirms. IO, state and access errors appear
        /// in the status line; any other exception is not caught here.
        /// </summary>
        private void SaveGame()
        {
            var server = _runner.Session.Host;
            if (server?.Saves == null)
            {
                return;
            }

            try
            {
                var written = server.Save(_saveName.value);
                _runner.SaveName = written;
                server.Server.Broadcast("The host saved the game (" + written + ").");
                OpenSavePanel(); // Refresh the list, and confirm.
                _saveStatus.text = "Saved as \"" + written + "\".";
            }
            catch (Exception exception) when (exception is System.IO.IOException or InvalidOperationException or UnauthorizedAccessException)
            {
                _saveStatus.text = "Could not save: " + exception.Message;
            }
        }

        private void ShowPausePanel(string panelName)
        {
            foreach (var panel in _pausePanels)
            {
                // Every sub-panel whose name differs is hidden, so exactly the named one shows,
                // provided it exists.
                panel.EnableInClassList(HiddenClass, panel.name != panelName);
            }
        }

        /// <summary>
        /// Styles the hotbar and tool buttons to match the controller's current selection and
        /// modes, and fills the tool info box. It plays the click sound every time it runs.
        /// </summary>
        private void RefreshSelection()
        {
            _sounds?.Click();
            var selected = _buildController.SelectedType;
            foreach (var (definition, button) in _buttons)
            {
                // Compared by reference, the same way IndexOf compares.
                button.EnableInClassList(SelectedClass, ReferenceEquals(definition, selected));
            }

            _cableButton?.EnableInClassList(SelectedClass, _buildController.CableMode);
            _moveButton?.EnableInClassList(SelectedClass, _buildController.MoveMode);
            _drillButton?.EnableInClassList(SelectedClass, _buildController.HandDrillMode);
            _signalButton?.EnableInClassList(SelectedClass, _buildController.SignalMode);
            _lampButton?.EnableInClassList(SelectedClass, _buildController.DroneLamp);

            _toolInfo.EnableInClassList(HiddenClass, selected == null);
            if (selected != null)
            {
                _toolName.text = $"{selected.Name}  ({selected.Size}×{selected.Size})  ·  {BuildCatalog.CategoryOf(selected.Kind)}";
                _toolDescription.text = BuildingStyle.Description(selected) + CostLine(selected);
            }
        }

        /// <summary>
        /// Opening closes the build menu first. The menu always starts on its main sub-panel, sets
        /// the runner's pause flag, and closes the chat without sending what was typed.
        /// </summary>
        private void ShowPause(bool open)
        {
            if (open && IsBuildMenuOpen)
            {
                ShowBuildMenu(false); // The menus share the screen; one at a time.
            }

            IsPauseMenuOpen = open;
            _pauseOverlay.EnableInClassList(HiddenClass, !open);
            ShowPausePanel("pause-main");

            // The runner's pause flag follows the menu in every session mode; the mode note above
            // tells the player what that means for the game.
            _runner.IsPaused = open;
            if (open)
            {
                _chat?.Close(send: false);
            }

            UpdateWorldInput();
        }

        private void BindAdminPanel(VisualElement root)
        {
            var client = _runner.Session.Client;
            _adminLogin = Find<VisualElement>(root, "admin-login");
            _adminTools = Find<VisualElement>(root, "admin-tools");
            _adminPlayers = Find<ScrollView>(root, "admin-players");
            _adminOutput = Find<ScrollView>(root, "admin-output");
            var password = Find<TextField>(root, "admin-password");
            // The password field masks what is typed.
            password.isPasswordField = true;
            var slot = Find<TextField>(root, "admin-slot");
            var say = Find<TextField>(root, "admin-say");
            var command = Find<TextField>(root, "admin-command");
            var loadName = Find<TextField>(root, "admin-load-name");

            // Solo play has nobody else to administer.
            Find<Button>(root, "pause-admin").style.display = _runner.Session.Mode == SessionMode.Solo ? DisplayStyle.None : DisplayStyle.Flex;

            // The player list is rebuilt each time the admin panel is entered.
            BindPauseButton(root, "pause-admin", () =>
            {
                RefreshAdminPanel();
                ShowPausePanel("pause-admin-panel");
            });
            BindPauseButton(root, "admin-back", () => ShowPausePanel("pause-main"));
            BindPauseButton(root, "admin-login-button", () =>
            {
                AddAdminLine("Logging in...");
                // The password is sent and the field cleared at once; the result arrives later
                // through AdminOutput.
                client.LoginAsAdmin(password.value);
                password.SetValueWithoutNotify(string.Empty);
            });
            BindPauseButton(root, "admin-status", () => RunAdmin("/status"));
            BindPauseButton(root, "admin-pause", () => RunAdmin("/pause"));
            BindPauseButton(root, "admin-resume", () => RunAdmin("/resume"));
            // The slot text is trimmed and appended, so an empty slot sends /save followed by a
            // space.
            BindPauseButton(root, "admin-save", () => RunAdmin("/save " + slot.value.Trim()));
            BindPauseButton(root, "admin-worlds", () => RunAdmin("/worlds"));
            BindPauseButton(root, "admin-saves", () => RunAdmin("/saves"));
            BindPauseButton(root, "admin-load", () =>
            {
                if (!string.IsNullOrWhiteSpace(loadName.value))
                {
                    RunAdmin("/load " + loadName.value.Trim());
                }
            });
            BindPauseButton(root, "admin-say-button", () =>
            {
                if (!string.IsNullOrWhiteSpace(say.value))
                {
                    RunAdmin("/say " + say.value.Trim());
                    say.SetValueWithoutNotify(string.Empty);
                }
            });
            BindPauseButton(root, "admin-run", () =>
            {
                if (!string.IsNullOrWhiteSpace(command.value))
                {
                    var line = command.value.Trim();
                    // Adds the leading slash when it is missing, so typing kick 3 sends /kick 3.
                    RunAdmin(line.StartsWith("/") ? line : "/" + line);
                    command.SetValueWithoutNotify(string.Empty);
                }
            });
            // Pressing Enter in the say and command fields does the same as their buttons.
            say.RegisterCallback<KeyDownEvent>(e =>
            {
                if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
                {
                    if (!string.IsNullOrWhiteSpace(say.value)) { RunAdmin("/say " + say.value.Trim()); say.SetValueWithoutNotify(string.Empty); }
                }
            });
            command.RegisterCallback<KeyDownEvent>(e =>
            {
                if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
                {
                    if (!string.IsNullOrWhiteSpace(command.value))
                    {
                        var line = command.value.Trim();
                        RunAdmin(line.StartsWith("/") ? line : "/" + line);
                        command.SetValueWithoutNotify(string.Empty);
                    }
                }
            });

            // Subscribed once the buttons exist, and unsubscribed in OnDisable.
            client.AdminOutput += OnAdminOutput;
            RefreshAdminPanel();
        }

        /// <summary>
        /// Echoes the command into the output, then sends it; any replies come back through
        /// OnAdminOutput.
        /// </summary>
        private void RunAdmin(string commandLine)
        {
            AddAdminLine("> " + commandLine);
            _runner.Session.Client.SendAdminCommand(commandLine);
        }

        private void OnAdminOutput(System.Collections.Generic.IReadOnlyList<string> lines)
        {
            // Every reply also goes to the spawn menu.
            _spawnMenu?.ShowReply(lines);
            foreach (var line in lines)
            {
                AddAdminLine(line);

                // Commands typed into the chat answer in the chat; typed here, they
                // answer here, with the same text.
                if (_chatAwaitsAdminReply)
                {
                    _chat.AddNotice(line, Time.unscaledTime);
                }
            }

            // The flag covers a single batch of reply lines: the one that follows a command typed
            // into the chat.
            _chatAwaitsAdminReply = false;

            RefreshAdminPanel(); // A command may have changed the players.
        }

        private string CostLine(BuildingDefinition definition)
        {
            // Returns an empty string in worlds without building costs, or for a building that
            // costs nothing.
            var cost = BuildCosts.Of(definition.Id);
            if (!_runner.World.BuildingCosts || cost.Count == 0)
            {
                return string.Empty;
            }

            return $"\nCost: {BuildingStyle.Cost(cost)} (from your inventory; all back when torn down, and what it holds goes into a Crate there)";
        }

        /// <summary>The Menu's popup: the definition, its cost, and what you have against
        /// what it needs.</summary>
        private string CostDetails(BuildingDefinition definition)
        {
            // Builds the details line: the building's name, a locked marker, and for each cost
            // part the amount needed against the amount held.
            var world = _runner.World;
            var header = $"<b>{definition.Name}</b>";
            if (!world.IsUnlocked(definition))
            {
                header += "  <color=#FF5A4A>locked: Blueprint Matrix (B)</color>";
            }

            if (!world.BuildingCosts || BuildCosts.Of(definition.Id).Count == 0)
            {
                return $"{header}   ·   free to build in this world";
            }

            var inventory = world.PlayerInventory(_runner.LocalPlayerId);
            var parts = new List<string>();
            foreach (var part in BuildCosts.Of(definition.Id))
            {
                // A missing inventory counts as holding none of each item.
                var have = inventory?.CountOf(part.Type) ?? 0;
                var colour = have >= part.Count ? "#5AE66E" : "#FF5A4A";
                parts.Add($"<color={colour}>{part.Count} {BuildingStyle.ItemName(part.Type)} (you have {have})</color>");
            }

            return $"{header}   ·   {string.Join(",  ", parts)}";
        }

        /// <summary>Colours each tile by whether its cost is all in your inventory.</summary>
        private void UpdateAffordability()
        {
            var world = _runner.World;
            foreach (var (definition, button) in _buttons)
            {
                // A locked tile is whatever the matrix says it is, first; only an unlocked
                // one is coloured by what building it costs.
                var unlocked = world.BuildingCosts && world.IsUnlocked(definition);
                // In worlds without building costs, and for locked buildings, neither class is
                // set. Otherwise a building counts as affordable when MissingFor lists nothing.
                var affordable = unlocked && world.MissingFor(_runner.LocalPlayerId, definition).Count == 0;
                button.EnableInClassList("build-button--affordable", unlocked && affordable);
                button.EnableInClassList("build-button--unaffordable", unlocked && !affordable);
            }
        }

        private ChatPanel _chat;
        private MatrixWindow _matrix;
        private InputAction _matrixAction;
        /// <summary>
        /// Whether any side window was open at the last check; UpdateWindows acts only when this
        /// changes.
        /// </summary>
        private bool _anyWindowWasOpen;
        private HandbookWindow _handbook;
        private InputAction _handbookAction;
        private StatsWindow _stats;
        private InputAction _statsAction;
        private ShopWindow _shop;
        private InputAction _shopAction;
        private SpawnMenu _spawnMenu;
        private InputAction _spawnAction;

        /// <summary>The matrix overlay, held by its own class - see <see cref="MatrixWindow"/>.</summary>
        public bool IsMatrixOpen => _matrix != null && _matrix.IsOpen;
        /// <summary>
        /// Found on first use and kept; it is looked up again while it is still missing.
        /// </summary>
        private WorldView _worldView;
        /// <summary>
        /// One nameplate per other drone, keyed by player id.
        /// </summary>
        private readonly Dictionary<int, Label> _droneNames = new Dictionary<int, Label>();
        /// <summary>
        /// A reusable scratch list of ids whose drones have gone.
        /// </summary>
        private readonly List<int> _staleNames = new List<int>();

        /// <summary>
        /// Places a name label above each other player's drone every frame, and removes the labels
        /// of drones that have gone.
        /// </summary>
        private void UpdateDroneNames()
        {
            _worldView = _worldView != null ? _worldView : FindAnyObjectByType<WorldView>();
            var camera = Camera.main;
            var client = _runner.Session?.Client;
            if (_worldView == null || camera == null || client == null || _hudRoot?.panel == null)
            {
                return;
            }

            foreach (var pair in _worldView.OtherDrones)
            {
                if (!_droneNames.TryGetValue(pair.Key, out var nameplate))
                {
                    nameplate = new Label { pickingMode = PickingMode.Ignore }.WithClass("drone-name");
                    // Centred horizontally and lifted by its own height, so the label's bottom
                    // centre sits on the target point.
                    nameplate.style.translate = new Translate(Length.Percent(-50f), Length.Percent(-100f));
                    // Inserted first among the hud's children, so it is drawn beneath the HUD's
                    // panels.
                    _hudRoot.Insert(0, nameplate);
                    _droneNames[pair.Key] = nameplate;
                }

                // The anchor point sits above the drone's pivot by 0.6 of its vertical scale.
                var above = pair.Value.transform.position + Vector3.up * pair.Value.transform.lossyScale.y * 0.6f;
                // A point behind the camera has a viewport z at or below zero, so its label is
                // hidden.
                var onScreen = camera.WorldToViewportPoint(above).z > 0f;
                nameplate.EnableInClassList(HiddenClass, !onScreen);
                if (!onScreen)
                {
                    continue;
                }

                var panelPosition = RuntimePanelUtils.CameraTransformWorldToPanel(_hudRoot.panel, above, camera);
                nameplate.style.left = panelPosition.x;
                nameplate.style.top = panelPosition.y;
                // The name comes from the client's player list, with the player id as a fallback.
                var name = client.Players.FirstOrDefault(p => p.Id == pair.Key).Name ?? $"player {pair.Key}";
                if (nameplate.text != name)
                {
                    nameplate.text = name;
                }
            }

            // Gone drones are collected first and removed afterwards, because the dictionary
            // cannot change while its keys are being enumerated.
            _staleNames.Clear();
            foreach (var id in _droneNames.Keys)
            {
                if (!_worldView.OtherDrones.ContainsKey(id))
                {
                    _staleNames.Add(id);
                }
            }

            foreach (var id in _staleNames)
            {
                _droneNames[id].RemoveFromHierarchy();
                _droneNames.Remove(id);
            }
        }

        /// <summary>The shop window, held by its own class - see <see cref="ShopWindow"/>.</summary>
        public bool IsShopOpen => _shop != null && _shop.IsOpen;
        public void CloseShop() { if (_shop != null) { _shop.IsOpen = false; } }

        /// <summary>The give/summon window, held by its own class - see <see cref="SpawnMenu"/>.</summary>
        public bool IsSpawnMenuOpen => _spawnMenu != null && _spawnMenu.IsOpen;
        public void CloseSpawnMenu() { if (_spawnMenu != null) { _spawnMenu.IsOpen = false; } }

        /// <summary>The statistics window, held by its own class - see <see cref="StatsWindow"/>.</summary>
        public bool IsStatsOpen => _stats != null && _stats.IsOpen;
        public void CloseStats() { if (_stats != null) { _stats.IsOpen = false; } }
        private HaldenGuide _halden;
        private VisualElement _hudRoot;

        /// <summary>
        /// Creates the guide once the client has its welcome and the chat exists, then updates it
        /// each frame, announces new scan results, and keeps the scan button's cooldown display
        /// current.
        /// </summary>
        private void UpdateGuide()
        {
            if (_halden == null)
            {
                if (_runner.Session?.Client?.Welcome != null && _chat != null)
                {
                    // The guide gets the camera key without its prefix, which leaves server, world
                    // and player.
                    _halden = new HaldenGuide(_hudRoot, _runner, AddNotice, CameraKey.Substring("camera|".Length));
                }
            }

            _halden?.Update(Time.unscaledTime);

            // A scan's result is shown where every other urgent message goes.
            var scan = _runner.World.LastScan;
            // Ticks below zero mean no scan has happened yet.
            if (scan.Tick != _shownScanTick && scan.Tick >= 0)
            {
                _shownScanTick = scan.Tick;
                AddNotice(scan.Found > 0
                    ? $"Scan: {scan.Found} hidden Depot{(scan.Found == 1 ? string.Empty : "s")} revealed within {WorldMap.ScanRadius} m."
                    : $"Scan: nothing hidden within {WorldMap.ScanRadius} m.");
                if (scan.Found > 0)
                {
                    _sounds?.Chime();
                }
            }

            // Greyed while the cooldown runs, so its length can be judged at a glance.
            if (_scanButton != null)
            {
                var ready = _buildController.ScanReadyIn;
                _scanButton.SetEnabled(ready <= 0f);
                var caption = _scanButton.Q<Label>(null, "build-button__name");
                if (caption != null)
                {
                    // The remaining seconds round up, so 2.3 seconds shows as 3 s.
                    var text = ready > 0f ? $"Scan\n{Mathf.CeilToInt(ready)} s" : "Scan";
                    if (caption.text != text) { caption.text = text; }
                }
            }
        }

        /// <summary>The handbook, held by its own class - see <see cref="HandbookWindow"/>.</summary>
        public bool IsHandbookOpen => _handbook != null && _handbook.IsOpen;
        public void CloseHandbook() { if (_handbook != null) { _handbook.IsOpen = false; } }
        public void CloseMatrix() { if (_matrix != null) { _matrix.IsOpen = false; } }

        /// <summary>
        /// Polls the side windows' keys and updates each window. When the set of open windows
        /// changes, opening one closes the build menu and world input is recomputed.
        /// </summary>
        private void UpdateWindows()
        {
            if (_matrixAction != null && _matrixAction.WasPressedThisFrame() && !IsPauseMenuOpen && !IsChatOpen)
            {
                _matrix.IsOpen = !_matrix.IsOpen;
            }

            if (_handbookAction != null && _handbookAction.WasPressedThisFrame() && !IsPauseMenuOpen && !IsChatOpen)
            {
                _handbook.IsOpen = !_handbook.IsOpen;
            }

            if (_statsAction != null && _statsAction.WasPressedThisFrame() && !IsPauseMenuOpen && !IsChatOpen)
            {
                _stats.IsOpen = !_stats.IsOpen;
            }

            if (_spawnAction != null && _spawnAction.WasPressedThisFrame() && !IsPauseMenuOpen && !IsChatOpen)
            {
                _spawnMenu.IsOpen = !_spawnMenu.IsOpen;
            }

            // Updated every frame, whether or not it is open.
            _spawnMenu.Update();

            if (_shopAction != null && _shopAction.WasPressedThisFrame() && !IsPauseMenuOpen && !IsChatOpen)
            {
                _shop.IsOpen = !_shop.IsOpen;
            }

            _shop.Update();
            UpdateDroneNames();
            _stats.Update(Time.unscaledTime);
            UpdateGuide();
            _matrix.Update();

            var anyOpen = IsMatrixOpen || IsHandbookOpen || IsStatsOpen || IsSpawnMenuOpen || IsShopOpen;
            if (anyOpen != _anyWindowWasOpen)
            {
                _anyWindowWasOpen = anyOpen;
                if (anyOpen && IsBuildMenuOpen)
                {
                    ShowBuildMenu(false); // One full-screen window at a time.
                }

                UpdateWorldInput();
            }

            // Only on every 30th frame are the hotbar's lock and affordability classes refreshed.
            if (Time.frameCount % 30 == 0)
            {
                foreach (var (definition, button) in _buttons)
                {
                    button.EnableInClassList("build-button--locked", !_runner.World.IsUnlocked(definition));
                }

                UpdateAffordability();
            }
        }

        // What was announced last; -1 until the first frame, which announces nothing.
        private int _knownContracts = -1;
        private int _knownArrayPhase = -1;

        private void AnnounceProgress()
        {
            var world = _runner.World;
            var array = world.FreightArray;
            // With no array, the phase counts as 0.
            var phase = array?.Phase ?? 0;
            // Because both counts start at -1, the values seen on the first frame are only
            // recorded, with no notice.
            if (_knownContracts >= 0 && world.Contracts.Completed > _knownContracts)
            {
                AddNotice($"Contract complete: the dropship lifts off. Requisition Licenses: {world.Contracts.Licenses}.");
                _sounds?.Chime();
            }

            var total = FreightArrayEntity.Phases.Count;
            if (_knownArrayPhase >= 0 && phase > _knownArrayPhase)
            {
                // Reaching the total number of phases produces the completion notice; any smaller
                // rise names the phase just finished.
                var done = phase >= total;
                AddNotice(done
                    ? "The Orbital Freight Array is complete! You have finished WellaVel; the world is yours to keep building."
                    : $"Orbital Freight Array: phase {phase} of {total} complete.");
                _sounds?.Fanfare();
            }

            // Stored every frame, so each rise is announced only once.
            _knownContracts = world.Contracts.Completed;
            _knownArrayPhase = phase;
        }

        // ---------------------------------------------------------------- chat

        private InputAction _chatAction;
        /// <summary>
        /// Set when a slash command is sent from the chat, so that the reply lines also appear
        /// there as notices.
        /// </summary>
        private bool _chatAwaitsAdminReply;
        private VisualElement _playersPanel;

        public bool IsChatOpen => _chat != null && _chat.IsOpen;

        /// <summary>
        /// World input is recomputed because closing the chat may give input back to the world.
        /// </summary>
        public void CloseChat() { _chat?.Close(send: false); UpdateWorldInput(); }

        private void BindChat(VisualElement root)
        {
            // The chat panel draws into the notices area and calls SendChat with each line
            // entered.
            _chat = new ChatPanel(Find<VisualElement>(root, "notices"), Find<TextField>(root, "chat-input"), SendChat);
            _playersPanel = Find<VisualElement>(root, "players-panel");
            _chatAction = new InputAction("Chat", InputActionType.Button);
            _chatAction.AddBinding("<Keyboard>/enter");
            _chatAction.AddBinding("<Keyboard>/numpadEnter");
            _chatAction.Enable();

            _runner.Session.Client.ChatReceived += OnChat;
        }

        private void UnbindChat()
        {
            _chatAction?.Disable();
            _chatAction?.Dispose();
            _chatAction = null;
            if (_runner != null && _runner.Session != null)
            {
                _runner.Session.Client.ChatReceived -= OnChat;
            }
        }

        private void OnChat(ChatLine line) => _chat.AddChat(line.Name, line.Text, Time.unscaledTime);

        private void SendChat(string text)
        {
            var client = _runner.Session.Client;
            // Lines starting with a slash go out as admin commands, not as chat.
            if (text.StartsWith("/"))
            {
                // Same commands as the admin panel; the answer comes back as a notice.
                _chat.AddNotice("> " + text, Time.unscaledTime);
                _chatAwaitsAdminReply = true;
                client.SendAdminCommand(text);
                return;
            }

            client.SendChat(text);
        }

        private void UpdateChat()
        {
            // Enter is ignored while the escape menu is open.
            if (_chatAction != null && _chatAction.WasPressedThisFrame() && !IsPauseMenuOpen)
            {
                // Enter opens it, and also sends it while it is open: the panel is
                // that field, and leaves again after every line.
                if (IsChatOpen)
                {
                    _chat.Close(send: true);
                }
                else
                {
                    _chat.Open();
                }

                UpdateWorldInput();
            }

            _chat.Update(Time.unscaledTime);
            UpdatePlayersPanel();
        }

        private string _shownPlayersPanel;

        /// <summary>
        /// Redraws the players list only when its signature changes. The signature includes pings,
        /// so a change in ping redraws too. In solo the signature is empty and the panel is hidden.
        /// </summary>
        private void UpdatePlayersPanel()
        {
            var client = _runner.Session.Client;
            var multiplayer = _runner.Session.Mode != SessionMode.Solo;
            var signature = multiplayer ? string.Join(";", client.Players.Select(p => $"{p.Id},{p.Name},{p.IsAdmin},{p.PingMs}")) : string.Empty;
            if (signature == _shownPlayersPanel)
            {
                return;
            }

            _shownPlayersPanel = signature;
            _playersPanel.EnableInClassList(HiddenClass, !multiplayer);
            _playersPanel.Clear();
            foreach (var player in client.Players)
            {
                var row = new VisualElement { pickingMode = PickingMode.Ignore }.WithClass("players-panel__row");
                var self = player.Id == _runner.LocalPlayerId ? " (you)" : string.Empty;
                var admin = player.IsAdmin ? " ★" : string.Empty;
                // Rich text is turned off so a player's name is shown exactly as typed.
                row.Add(new Label(player.Name + self + admin) { pickingMode = PickingMode.Ignore, enableRichText = false }.WithClass("players-panel__name"));
                var ping = new Label(player.PingMs < 0 ? "…" : $"{player.PingMs} ms") { pickingMode = PickingMode.Ignore }.WithClass("players-panel__ping");
                ping.style.color = PingColor(player.PingMs);
                row.Add(ping);
                _playersPanel.Add(row);
            }
        }

        /// <summary>
        /// A negative ping means unknown and is shown as an ellipsis; the 60 ms and 150 ms limits
        /// split the rest into three colour bands.
        /// </summary>
        private static Color PingColor(int pingMs) => pingMs < 0
            ? new Color(0.6f, 0.62f, 0.66f)
            : pingMs <= 60 ? new Color(0.35f, 0.9f, 0.4f)
            : pingMs <= 150 ? new Color(1f, 0.85f, 0.25f)
            : new Color(1f, 0.35f, 0.3f);

        // ---------------------------------------------------------------- admin panel

        private void AddAdminLine(string text)
        {
            var line = new Label(text);
            line.AddToClassList("admin-output-line");
            _adminOutput.Add(line);
            // Keeps the newest 100 lines, dropping the oldest ones.
            while (_adminOutput.contentContainer.childCount > 100)
            {
                _adminOutput.RemoveAt(0);
            }

            // Scrolls to the end on a later update, once the new line has been laid out.
            _adminOutput.schedule.Execute(() => _adminOutput.scrollOffset = new Vector2(0f, float.MaxValue));
        }

        private string PlayersSignature()
        {
            var client = _runner.Session.Client;
            // Leaves out ping, unlike the players panel's signature, so the admin list does not
            // redraw whenever pings change.
            return client.IsAdmin + "|" + string.Join(";", client.Players.Select(p => $"{p.Id},{p.Name},{p.IsAdmin}"));
        }

        private void RefreshAdminPanel()
        {
            var client = _runner.Session.Client;
            // Exactly one of login and tools is shown, depending on the local admin flag.
            _adminLogin.EnableInClassList(HiddenClass, client.IsAdmin);
            _adminTools.EnableInClassList(HiddenClass, !client.IsAdmin);

            _adminPlayers.Clear();
            _shownPlayers = PlayersSignature();
            foreach (var player in client.Players)
            {
                var row = new VisualElement();
                row.AddToClassList("admin-player-row");
                // If the identity cannot be parsed, the raw identity text is shown.
                var label = PlayerIdentity.TryParse(player.Identity, out var identity) ? identity.Describe() : player.Identity;
                row.Add(new Label($"{player.Id}: {player.Name}  [{label}]{(player.IsAdmin ? "  admin" : string.Empty)}{(player.Id == client.PlayerId ? "  (you)" : string.Empty)}"));

                // No buttons against yourself.
                if (player.Id != client.PlayerId)
                {
                    var id = player.Id;
                    // Commands address players by id, so the row acts on that player even if names
                    // are repeated.
                    row.Add(AdminButton("Kick", () => RunAdmin($"/kick {id}")));
                    row.Add(AdminButton("Ban", () => RunAdmin($"/ban {id}")));
                    row.Add(player.IsAdmin
                        ? AdminButton("Deop", () => RunAdmin($"/deop {id}"))
                        : AdminButton("Op", () => RunAdmin($"/op {id}")));
                }

                _adminPlayers.Add(row);
            }
        }

        private static Button AdminButton(string text, Action action)
        {
            var button = new Button { text = text, focusable = false };
            button.AddToClassList("admin-button");
            button.clicked += action;
            return button;
        }

        private static void BindPauseButton(VisualElement root, string elementName, Action action)
        {
            // Looks up the button, makes it unfocusable and attaches the action; a missing name
            // throws through Find.
            var button = Find<Button>(root, elementName);
            button.focusable = false;
            button.clicked += action;
        }

        private List<(string Name, int Filter)> SorterChoices()
        {
            // Built on first use and then cached: the three special filters first, followed by
            // every item type from value 1 upwards except Power, ordered by displayed name.
            if (_sorterChoices == null)
            {
                // Nothing and Everything could be numbers; words are what the panel shows.
                _sorterChoices = new List<(string Name, int Filter)> { ("Nothing", SplitterEntity.FilterNothing), ("Everything else", SplitterEntity.FilterEverythingElse), ("Overflow (when the rest is full)", SplitterEntity.FilterOverflow) };
                _sorterChoices.AddRange(Enumerable.Range(1, ItemTypes.Count - 1)
                    .Select(i => (ItemType)i)
                    .Where(type => type != ItemType.Power) // Belts carry items, not the network.
                    .Select(type => (BuildingStyle.ItemName(type), (int)type))
                    .OrderBy(choice => choice.Item1));
            }

            return _sorterChoices;
        }

        /// <summary>
        /// A filter value with no matching entry yields the default tuple, whose name is null, so
        /// Nothing is shown.
        /// </summary>
        private string SorterChoiceName(int filter) => SorterChoices().FirstOrDefault(c => c.Filter == filter).Name ?? "Nothing";

        private void AddSorterFilters(SplitterEntity sorter)
        {
            // Outputs 0, 1 and 2 are labelled Left, Front and Right.
            var names = new[] { "Left", "Front", "Right" };
            var choices = SorterChoices().Select(c => c.Name).ToList();
            for (var output = 0; output < 3; output++)
            {
                var chosenOutput = output;
                var dropdown = new DropdownField(names[output], choices, SorterChoiceName(sorter.FilterOf(output))) { focusable = false };
                dropdown.AddToClassList("sorter-filter");
                dropdown.RegisterValueChangedCallback(change =>
                {
                    // Maps the chosen name back to its filter value and passes it to the
                    // controller.
                    var filter = SorterChoices().FirstOrDefault(c => c.Name == change.newValue).Filter;
                    _buildController.SetSorterFilter(sorter, chosenOutput, filter);
                });
                _machineRecipes.Add(dropdown); // The panel's box is reused, building by building.
                // Kept with their output index so that UpdateMachinePanel can follow filter
                // changes made elsewhere.
                _sorterFilters.Add((chosenOutput, dropdown));
            }
        }

        private List<(string Name, int Filter)> _sorterChoices;
        private readonly List<(int Output, DropdownField Dropdown)> _sorterFilters = new List<(int, DropdownField)>();

        /// <summary>
        /// Rebuilds the machine panel when the selection changes: the name, the inventory button,
        /// and either the sorter's filter dropdowns or the machine's learned recipes.
        /// UpdateMachinePanel then fills in the parts that change from frame to frame.
        /// </summary>
        private void RefreshMachinePanel()
        {
            var building = _buildController.SelectedBuilding;
            var machine = _buildController.SelectedMachine;
            _machinePanel.EnableInClassList(HiddenClass, building == null);
            _machineRecipes.Clear();
            _recipeButtons.Clear();

            if (building == null)
            {
                return;
            }

            _machineName.text = building.Definition.Name;

            // The inventory button is shown only for buildings that have contents.
            _machineInventory.EnableInClassList(HiddenClass, !BuildController.HasContents(building));

            _sorterFilters.Clear();
            var sorter = building as SplitterEntity;
            var isSorter = sorter != null && sorter.IsSorter;
            _machineRecipesHeading.text = isSorter ? "What each output takes:" : "Recipe (learned recipes only):";
            // The heading and its box are hidden for a building that is neither a machine nor a
            // sorter.
            _machineRecipesHeading.EnableInClassList(HiddenClass, machine == null && !isSorter);
            _machineRecipes.EnableInClassList(HiddenClass, machine == null && !isSorter);
            if (isSorter)
            {
                AddSorterFilters(sorter);
            }

            if (machine == null)
            {
                UpdateMachinePanel();
                return;
            }

            foreach (var recipe in _buildController.LearnedRecipesOf(machine))
            {
                var button = new Button { text = BuildingStyle.RecipeText(recipe), focusable = false }.WithClass("recipe-button");
                var chosen = recipe;
                button.clicked += () => _buildController.ChooseRecipe(chosen);
                _machineRecipes.Add(button);
                _recipeButtons.Add((recipe, button));
            }

            UpdateMachinePanel();
        }

        /// <summary>
        /// Runs every frame and after each rebuild. It writes text only when it differs, and syncs
        /// the dropdowns without raising their change callback, so a sync never sends a filter back
        /// to the controller.
        /// </summary>
        private void UpdateMachinePanel()
        {
            var building = _buildController.SelectedBuilding;
            if (building == null)
            {
                return;
            }

            var builder = _buildController.BuiltBy(building);
            var description = _buildController.Describe(building);
            // When Describe returns nothing beyond the building's name, the catalog description is
            // shown instead.
            if (description == building.Definition.Name)
            {
                description = BuildingStyle.Description(building.Definition);
            }

            var text = builder == null ? description : description + "\n" + builder;
            if (_machineStatus.text != text)
            {
                _machineStatus.text = text;
            }

            // Shows whether the window open right now belongs to this very building.
            var inventoryText = ReferenceEquals(_buildController.OpenedContainer, building) ? "Inventory is open" : "Inventory (I)";
            if (_machineInventory.text != inventoryText)
            {
                _machineInventory.text = inventoryText;
            }

            if (building is SplitterEntity splitter)
            {
                foreach (var (output, dropdown) in _sorterFilters)
                {
                    var filter = splitter.FilterOf(output);
                    var wanted = SorterChoiceName(filter);
                    if (dropdown.value != wanted)
                    {
                        dropdown.SetValueWithoutNotify(wanted);
                    }
                }
            }

            var crafter = building as CrafterEntity;
            foreach (var (recipe, button) in _recipeButtons)
            {
                // A recipe button counts as active only when the building is a crafter using that
                // same recipe object.
                button.EnableInClassList("recipe-button--active", crafter != null && ReferenceEquals(recipe, crafter.Recipe));
            }
        }

        private Button CreateBuildButton(BuildingDefinition definition, string hotkey)
        {
            // The full description becomes the button's tooltip; the button itself shows only
            // hotkey, icon and name.
            var button = new Button { focusable = false }.WithClass(ButtonClass);
            button.tooltip = BuildingStyle.Description(definition);

            var hotkeyLabel = new Label(hotkey) { pickingMode = PickingMode.Ignore }.WithClass("build-button__hotkey");
            var icon = new VisualElement { pickingMode = PickingMode.Ignore }.WithClass("build-button__icon");
            icon.style.backgroundColor = BuildingStyle.ColorOf(definition.Kind);
            // The shared render textures are not filled until Start, so icons made earlier are
            // queued for it.
            if (_iconsReady)
            {
                ApplyIcon(definition, icon);
            }
            else
            {
                // The shared render textures are not filled until the first Start.
                _icons.Add((definition, icon));
            }

            var name = new Label(definition.Name) { pickingMode = PickingMode.Ignore }.WithClass("build-button__name");
            button.Add(hotkeyLabel);
            button.Add(icon);
            button.Add(name);
            return button;
        }

        private static T Find<T>(VisualElement root, string elementName) where T : VisualElement
        {
            // Looks the element up by name and type, throwing instead of returning null, so a
            // mismatch with the UXML fails at bind time and names the missing element.
            T element = root.Q<T>(elementName);
            if (element == null)
            {
                throw new InvalidOperationException($"{nameof(GameHudController)}: no {typeof(T).Name} named '{elementName}' in the UXML.");
            }

            return element;
        }

        /// <summary>One inventory cell as shown: what it holds, where a move takes it from,
        /// and its small caption.</summary>
        private readonly struct SlotView
        {
            /// <summary>
            /// Label is the caption drawn on the cell; the In and Out captions also shape the
            /// tooltip text.
            /// </summary>
            public SlotView(ItemType type, int count, ContainerSection section, string label)
            {
                Type = type;
                Count = count;
                Section = section;
                Label = label;
            }

            public ItemType Type { get; }

            public int Count { get; }

            public ContainerSection Section { get; }

            public string Label { get; }
        }
    }
}
