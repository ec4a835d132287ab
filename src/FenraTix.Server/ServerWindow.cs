/*
 * A Windows Forms window that starts a ServerRunner, polls it every 250 ms and renders its latest
 * snapshot into tabs for overview, players, worlds and saves, bans, settings, resources and a log
 * console. Each tick drains queued log lines, then compares the snapshot reference with the one
 * last drawn and redraws only when it differs. List views are also guarded by a text fingerprint,
 * so unchanged rows keep their selection. User actions never touch server objects directly: they
 * go to the runner as slash-command text through Command or as delegates through Post, and several
 * then ask it to refresh lists soon. The settings form is filled once per runner start, from the
 * first snapshot that is up and carries settings, so later ticks leave edits in progress alone.
 */
using System.Text;

using FenraTix.Networking;

namespace FenraTix.Server;

/// <summary>
/// The server's window. Everything shown here comes from one
/// <see cref="ServerSnapshot"/> per quarter of a second, which the server thread produces,
/// so this thread never reads a live object.
/// </summary>
sealed class ServerWindow : Form {

  /// <summary>
  /// Cap on the lines kept in _logLines; DrainLog drops the oldest beyond it, e.g. 2000 kept plus 5
  /// new lines removes the first 5.
  /// </summary>
  const int MaxLogLines = 2000;

  readonly string _folder;
  /// <summary>
  /// A Windows Forms timer raises Tick on the UI thread, so its handler may touch controls
  /// directly.
  /// </summary>
  readonly System.Windows.Forms.Timer _timer = new() { Interval = 250 };
  /// <summary>
  /// Replaced on each start or restart by StartRunner; the action lambdas use it with ! because the
  /// constructor creates it before any button can be clicked.
  /// </summary>
  ServerRunner? _runner;
  /// <summary>
  /// Set once shutdown begins, so a later closing call skips both the prompt and the second Stop.
  /// </summary>
  bool _closing = false;
  /// <summary>
  /// False until LoadSettings has copied a snapshot's settings into the form; StartRunner clears it
  /// so each new runner's settings are loaded exactly once.
  /// </summary>
  bool _settingsLoaded = false;
  /// <summary>
  /// The snapshot last rendered; ShowState compares against it by reference, and ConfirmForget,
  /// DeleteWorld and ShowSaves read profiles and the running world from it.
  /// </summary>
  ServerSnapshot? _shown;
  readonly ResourcesPage _resources;

  // Status bar and Overview
  readonly ToolStripStatusLabel _statusLabel = new() { Spring = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
  /// <summary>
  /// Value labels of the overview groups, keyed by row caption; SetOverview indexes this directly,
  /// so every key it uses must be one created in OverviewPage or the lookup throws
  /// KeyNotFoundException.
  /// </summary>
  readonly Dictionary<string, Label> _overview = [];
  /// <summary>
  /// Slot number sent by "Save to slot" as "/save N".
  /// </summary>
  readonly NumericUpDown _slot = new() { Minimum = 1, Maximum = 20, Value = 1, Width = 50 };
  readonly TextBox _broadcast = new() { Width = 420 };

  // Players
  readonly ListView _online = MakeList(("Id", 40), ("Name", 130), ("Identity", 190), ("Address", 120),
    ("Connected", 80), ("Ping", 55), ("Admin", 50), ("Buildings", 70), ("Items", 55),
    ("Commands", 75), ("Data in", 75), ("Data out", 75));
  /// <summary>
  /// Row tags here are int profile ids, which OnSelected hands to the action buttons.
  /// </summary>
  readonly ListView _profiles = MakeList(("Id", 40), ("Name", 130), ("Identity", 190), ("First seen", 115),
    ("Last seen", 115), ("Play time", 75), ("Admin", 50), ("Online", 55), ("Buildings", 70), ("Items", 55));
  /// <summary>
  /// Optional reason for Kick and Ban; ReasonOr substitutes a default when it is blank.
  /// </summary>
  readonly TextBox _reason = new() { Width = 220, Text = "" };

  // Worlds and saves
  readonly ListView _worlds = MakeList(("World", 160), ("Seed", 110), ("Last played", 120),
    ("Play time", 80), ("Running", 70));
  /// <summary>
  /// Filled by ShowSaves for one world at a time; row tags are save names.
  /// </summary>
  readonly ListView _saves = MakeList(("Save", 170), ("Saved", 130), ("Play time", 80));
  readonly TextBox _newWorldName = new() { Width = 160, Text = "New world" };
  readonly TextBox _newWorldSeed = new() { Width = 110 };
  /// <summary>
  /// Trimmed and sent as "/save name", the same command the slot button sends with a number.
  /// </summary>
  readonly TextBox _saveAs = new() { Width = 160 };

  // Bans
  readonly ListView _bans = MakeList(("Kind", 70), ("Value", 220), ("Name", 120), ("Reason", 200), ("Banned", 100));
  /// <summary>
  /// Sent with _banReason as "/banip value reason"; cleared after each ban.
  /// </summary>
  readonly TextBox _banValue = new() { Width = 220 };
  readonly TextBox _banReason = new() { Width = 200 };

  // Settings
  readonly TextBox _serverName = new() { Width = 300 };
  /// <summary>
  /// These limits are also what LoadSettings clamps a stored port into, since NumericUpDown rejects
  /// values outside them.
  /// </summary>
  readonly NumericUpDown _port = new() { Minimum = 1, Maximum = 65535, Width = 90 };
  readonly TextBox _password = new() { Width = 200, UseSystemPasswordChar = true };
  readonly TextBox _adminPassword = new() { Width = 200, UseSystemPasswordChar = true };
  /// <summary>
  /// The upper bound comes from ServerSettings, so the control and the clamp in LoadSettings agree.
  /// </summary>
  readonly NumericUpDown _maxPlayers = new() { Minimum = 1, Maximum = ServerSettings.MaxPlayerLimit, Width = 60 };
  readonly CheckBox _allowNonSteam = new() { Text = "Anyone may \"Connect without Steam\" (testing; otherwise only admins, with the admin password)", AutoSize = true };
  readonly CheckBox _pauseWhenEmpty = new() { Text = "Pause while nobody is connected", AutoSize = true };
  /// <summary>
  /// Minutes, 1 to 120; LoadSettings clamps stored values into the same range.
  /// </summary>
  readonly NumericUpDown _autosave = new() { Minimum = 1, Maximum = 120, Width = 60 };
  readonly TextBox _welcome = new() { Width = 420 };
  readonly TextBox _masterServer = new() { Width = 300 };
  readonly CheckBox _showNamesOnWeb = new() { Text = "Show the players' names on wellavel.example", AutoSize = true };

  // Log and console
  readonly TextBox _log = new() {
    Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill,
    Font = new Font(FontFamily.GenericMonospace, 9f), BackColor = System.Drawing.Color.FromArgb(24, 26, 30),
    ForeColor = System.Drawing.Color.Gainsboro };
  /// <summary>
  /// Console input; RunCommand adds a leading slash when it is missing.
  /// </summary>
  readonly TextBox _command = new() { Dock = DockStyle.Fill };
  /// <summary>
  /// Log lines in arrival order; both the full log box and the overview's tail are rebuilt from
  /// this list.
  /// </summary>
  readonly List<string> _logLines = [];
  /// <summary>
  /// Shows the last 14 entries of _logLines on the Overview tab.
  /// </summary>
  readonly TextBox _recentLog = new() {
    Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, BorderStyle = BorderStyle.None,
    Font = new Font(FontFamily.GenericMonospace, 8.5f), BackColor = System.Drawing.Color.FromArgb(24, 26, 30),
    ForeColor = System.Drawing.Color.Gainsboro };
  /// <summary>
  /// Bound to the current runner; StartRunner stops it and creates a new one with each runner.
  /// </summary>
  CliListener? _cli;

  /// <summary>
  /// Builds the tabs in display order, then starts the runner before the timer, so the first Tick
  /// already has a runner to read.
  /// </summary>
  public ServerWindow(string folder) {
    _folder = folder;

    Text = "WellaVel Server";
    Size = new Size(1000, 680);
    MinimumSize = new Size(820, 520);
    StartPosition = FormStartPosition.CenterScreen;
    Font = new Font("Segoe UI", 9f);

    var tabs = new TabControl { Dock = DockStyle.Fill };
    tabs.TabPages.Add(OverviewPage());
    tabs.TabPages.Add(PlayersPage());
    tabs.TabPages.Add(WorldsPage());
    tabs.TabPages.Add(BansPage());
    tabs.TabPages.Add(SettingsPage());
    // The delegate reads _runner when called, not now, so after RestartRunner the resources page
    // follows the new runner.
    _resources = new ResourcesPage(() => _runner?.Snapshot);
    tabs.TabPages.Add(_resources.Page);
    tabs.TabPages.Add(LogPage());
    Controls.Add(tabs);

    var status = new StatusStrip();
    status.Items.Add(_statusLabel);
    Controls.Add(status);

    // ShowState runs before _resources.Update, and ShowOverview reads CPU, memory and rates from
    // _resources, so the overview shows the values from the previous tick.
    _timer.Tick += (_, __) => { ShowState(); _resources.Update(); };
    // Must precede _timer.Start, since ShowState dereferences _runner with !.
    StartRunner();
    _timer.Start();
  }

  /// <summary>
  /// Only a runner still running needs stopping. With players online the admin may answer No, which
  /// cancels the close and leaves the timer running. Otherwise the listener stops before the
  /// runner, so no console command reaches a stopping runner; the timer stops on every path that
  /// lets the window close.
  /// </summary>
  protected override void OnFormClosing(FormClosingEventArgs e) {
    if (!_closing && _runner is not null && !_runner.HasStopped) {
      // Read from the latest snapshot, so the count can lag the live server by one snapshot.
      int online = _runner.Snapshot.Online.Count;
      if (online > 0) {
        if (MessageBox.Show(this, $"{online} player(s) are connected. Save and stop the server?",
            Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) is not DialogResult.Yes) {
          e.Cancel = true;
          return;
        }
      }
      _closing = true;
      _statusLabel.Text = "Saving and stopping...";
      UseWaitCursor = true;
      // Lets the status text and wait cursor paint before Stop, which runs on this thread and
      // saves before returning.
      Application.DoEvents();
      _cli?.Stop();
      _runner.Stop();
    }
    _timer.Stop();
    base.OnFormClosing(e);
  }

  // --- Overview ---

  TabPage OverviewPage() {
    // Holds the five overview groups, two button bars and the log tail.
    var page = new TabPage("Overview") { Padding = new Padding(10) };
    var grid = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true };
    // Each caption after the title becomes a key in _overview, and ShowOverview must set exactly
    // these names.
    grid.Controls.Add(OverviewGroup("Server", "State", "Server name", "Port", "Uptime", "UPS", "CRC32", "Steam", "Master server"));
    grid.Controls.Add(OverviewGroup("World", "World", "Seed", "Played", "Time of day", "Buildings", "Machines", "Telemetry", "Contracts", "Freight Array"));
    grid.Controls.Add(OverviewGroup("Players", "Online", "Who", "Profiles", "Admins", "Bans"));
    grid.Controls.Add(OverviewGroup("Resources", "CPU", "Memory", "Network", "Traffic"));
    grid.Controls.Add(OverviewGroup("Saves", "Worlds", "Saves of this world", "Last save", "Autosave"));

    // Pause, resume and save travel as commands; "Autosave now" posts a call into the runner
    // instead, and "Restart server" confirms inside RestartRunner.
    var buttons = Bar(
      Button("Pause", () => _runner!.Command("/pause")),
      Button("Resume", () => _runner!.Command("/resume")),
      new Label { Text = "  Manual slot:", AutoSize = true, Margin = new Padding(3, 8, 0, 0) },
      _slot,
      Button("Save to slot", () => _runner!.Command($"/save {_slot.Value}")),
      Button("Autosave now", () => _runner!.Post(h => h.Autosave())),
      Button("Open data folder", () => OpenFolder(_folder)),
      Button("Restart server", RestartRunner));
    buttons.Dock = DockStyle.Top;

    var broadcast = Bar(
      new Label { Text = "Message to all players:", AutoSize = true, Margin = new Padding(3, 8, 0, 0) },
      _broadcast,
      Button("Send", SendBroadcast));
    broadcast.Dock = DockStyle.Top;
    // Enter sends the broadcast; SuppressKeyPress keeps the key from reaching the text box.
    _broadcast.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { SendBroadcast(); e.SuppressKeyPress = true; } };

    var log = new GroupBox { Text = "Latest log lines (all of it under Log and console)", Dock = DockStyle.Fill, Padding = new Padding(6) };
    log.Controls.Add(_recentLog);

    // Docked controls are laid out from the last added to the first, so grid, buttons and
    // broadcast bar stack from the top and the Fill log box, added first, takes what is left.
    page.Controls.Add(log);
    page.Controls.Add(broadcast);
    page.Controls.Add(buttons);
    page.Controls.Add(grid);
    return page;
  }

  /// <summary>
  /// One row per key: a gray caption in column 0 and a bold value label in column 1, registered
  /// under the caption. A key repeated anywhere replaces the earlier label in _overview, so only
  /// the later one would update.
  /// </summary>
  GroupBox OverviewGroup(string title, params string[] keys) {
    var box = new GroupBox {
      Text = title, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
      Margin = new Padding(3, 3, 10, 6), MinimumSize = new Size(250, 0) };
    var table = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Location = new Point(6, 18) };
    for (int i = 0; i < keys.Length; i++) {
      table.Controls.Add(new Label {
        Text = keys[i], AutoSize = true, ForeColor = System.Drawing.Color.DimGray, Margin = new Padding(2, 3, 10, 3) }, 0, i);
      var value = new Label {
        AutoSize = true, MaximumSize = new Size(260, 0), Font = new Font(Font, FontStyle.Bold),
        Margin = new Padding(2, 3, 6, 3) };
      table.Controls.Add(value, 1, i);
      _overview[keys[i]] = value;
    }
    box.Controls.Add(table);
    return box;
  }

  /// <summary>
  /// Values that only mean something while the server is up are blank when IsUp is false; strings
  /// from the snapshot are shown as given. SetOverview rewrites only labels whose text changed.
  /// </summary>
  void ShowOverview(ServerSnapshot s) {
    bool up = s.IsUp;
    SetOverview("State", s.State);
    SetOverview("Server name", s.ServerName);
    SetOverview("Port", up ? s.Port.ToString() : "");
    // Hours are total hours rather than the day-wrapped component, e.g. 26.5 hours gives "26 h 30
    // min".
    SetOverview("Uptime", up ? $"{(int)s.Uptime.TotalHours} h {s.Uptime.Minutes:00} min" : "");
    SetOverview("UPS", up ? $"{s.Ups:0.0} (target 60)" : "");
    SetOverview("CRC32", s.Checksum);
    SetOverview("Steam", s.Steam);
    SetOverview("Master server", s.Master);
    SetOverview("World", s.World);
    SetOverview("Seed", up ? s.Seed.ToString() : "");
    SetOverview("Played", up ? $"{ServerConsole.PlayTime(s.Tick)} (tick {s.Tick})" : "");
    SetOverview("Time of day", s.TimeOfDay);
    SetOverview("Buildings", up ? s.Buildings.ToString() : "");
    SetOverview("Machines", up ? $"{s.Machines} ({s.MachinesWorking} working)" : "");
    SetOverview("Telemetry", up ? $"{s.Telemetry}   ·   licenses {s.Licenses}" : "");
    // E.g. 3 done with contract "X" gives "3 done, active: X"; an empty contract gives "3 done,
    // none active".
    SetOverview("Contracts", up ? $"{s.ContractsDone} done" + (s.Contract.Length > 0 ? ", active: " + s.Contract : ", none active") : "");
    SetOverview("Freight Array", s.FreightArray);
    SetOverview("Online", up ? $"{s.Online.Count} / {s.MaxPlayers}" : "");
    // A negative ping means none is known, so the name stands alone; the players list shows "…"
    // for the same case.
    SetOverview("Who", s.Online.Count == 0 ? "nobody" : string.Join(", ", s.Online.Select(p => p.PingMs >= 0 ? $"{p.Name} ({p.PingMs} ms)" : p.Name)));
    SetOverview("Profiles", $"{s.Profiles.Count} have played here");
    // The property pattern keeps the joined admin names when there is at least one character,
    // otherwise "none".
    SetOverview("Admins", string.Join(", ", s.Profiles.Where(p => p.IsAdmin).Select(p => p.Name)) is { Length: > 0 } admins ? admins : "none");
    SetOverview("Bans", s.Bans.Count.ToString());
    SetOverview("CPU", $"{_resources.Cpu:0}%");
    SetOverview("Memory", Bytes(_resources.MemoryBytes));
    SetOverview("Network", $"in {Bytes((long)_resources.InPerSecond)}/s, out {Bytes((long)_resources.OutPerSecond)}/s");
    SetOverview("Traffic", "received " + Bytes(s.BytesIn) + ", sent " + Bytes(s.BytesOut));
    SetOverview("Worlds", s.Worlds.Count.ToString());
    // A null world is looked up as "", and a world with no entry shows "0".
    SetOverview("Saves of this world", s.Saves.TryGetValue(s.World ?? "", out var saves) ? saves.Count.ToString() : "0");
    SetOverview("Last save", s.LastSave);
    SetOverview("Autosave", s.Settings is null ? "" : $"every {s.Settings.AutosaveMinutes} min (24 rolling slots)");

    string recent = string.Join(Environment.NewLine, _logLines.Skip(Math.Max(0, _logLines.Count - 14)));
    // Reassigning identical text every tick would reset the box, so it is written only on change.
    if (_recentLog.Text != recent) _recentLog.Text = recent;
  }

  /// <summary>
  /// Binary units, checked in order: 1536 gives "1.5 KB", 5,000,000 gives "4.8 MB", anything from
  /// 1024³ up is in GB with two decimals.
  /// </summary>
  static string Bytes(long bytes) => bytes switch {
    < 1024 => $"{bytes} B",
    < 1024 * 1024 => $"{bytes / 1024.0:0.0} KB",
    < 1024L * 1024 * 1024 => $"{bytes / 1048576.0:0.0} MB",
    _ => $"{bytes / 1073741824.0:0.00} GB" };

  /// <summary>
  /// Looks the id up in the last shown snapshot, not on the server; an id not found there does
  /// nothing. Online players are refused before the confirmation, and only a Yes sends "/forget
  /// id".
  /// </summary>
  void ConfirmForget(int id) {
    var profile = _shown?.Profiles.FirstOrDefault(p => p.Id == id);
    if (profile is null) return;
    if (profile.IsOnline) {
      MessageBox.Show(this, profile.Name + " is online. Kick them first.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
      return;
    }
    if (MessageBox.Show(this,
          $"Delete the profile of {profile.Name} (id {id})?\n\n" +
          "Their play time, admin rights and settings on this server are forgotten. " +
          "What they built stays in the world. If they join again they start as a new player.",
          Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) is DialogResult.Yes) {
      _runner!.Command($"/forget {id}");
    }
  }

  // --- Players ---

  TabPage PlayersPage() {
    // Connected players in the top panel, all profiles in the bottom one.
    var page = new TabPage("Players");
    var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
    // Set on Shown, when the split has its real height; the top gets 2/5, e.g. 500 pixels gives
    // 200, but never less than Panel1MinSize.
    Shown += (_, __) => split.SplitterDistance = Math.Max(split.Panel1MinSize, split.Height * 2 / 5);
    split.Panel1.Controls.Add(_online);
    split.Panel2.Controls.Add(_profiles);

    // The bar docks Top and is added after the list, so it is laid out first and the Fill list
    // takes the rest of the panel.
    split.Panel1.Controls.Add(Bar(
      new Label { Text = "Connected", AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(3, 8, 12, 0) },
      Button("Kick", () => OnSelected(_online, id => _runner!.Command($"/kick {id} {ReasonOr("Kicked by an admin.")}"))),
      Button("Ban", () => OnSelected(_online, id => ConfirmBan(id))),
      Button("Make admin", () => OnSelected(_online, id => _runner!.Command($"/op {id}"))),
      Button("Remove admin", () => OnSelected(_online, id => _runner!.Command($"/deop {id}"))),
      new Label { Text = "Reason:", AutoSize = true, Margin = new Padding(12, 8, 0, 0) },
      _reason));

    // Profile actions also work on players who are offline; kicking is only offered in the
    // connected list.
    split.Panel2.Controls.Add(Bar(
      new Label { Text = "Everyone who has played here (profiles)", AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(3, 8, 12, 0) },
      Button("Ban", () => OnSelected(_profiles, id => ConfirmBan(id))),
      Button("Make admin", () => OnSelected(_profiles, id => _runner!.Command($"/op {id}"))),
      Button("Remove admin", () => OnSelected(_profiles, id => _runner!.Command($"/deop {id}"))),
      Button("Delete profile", () => OnSelected(_profiles, ConfirmForget))));

    page.Controls.Add(split);
    return page;
  }

  // --- Worlds and saves ---

  TabPage WorldsPage() {
    // Worlds on the left, saves of the chosen world on the right.
    var page = new TabPage("Worlds and saves");
    var split = new SplitContainer { Dock = DockStyle.Fill };
    // The worlds side gets 11/20 of the width, e.g. 1000 pixels gives 550, but at least
    // Panel1MinSize.
    Shown += (_, __) => split.SplitterDistance = Math.Max(split.Panel1MinSize, split.Width * 11 / 20);

    // Forced, so the saves list is rebuilt on every selection change even when its text matches
    // what is shown.
    _worlds.SelectedIndexChanged += (_, __) => ShowSaves(true);
    split.Panel1.Controls.Add(_worlds);
    // Creating a world goes through CreateWorld, which validates the name and seed first.
    split.Panel1.Controls.Add(Bar(DockStyle.Bottom,
      new Label { Text = "New world:", AutoSize = true, Margin = new Padding(3, 8, 0, 0) },
      _newWorldName,
      new Label { Text = "Seed (empty = random):", AutoSize = true, Margin = new Padding(6, 8, 0, 0) },
      _newWorldSeed,
      Button("Create and run", CreateWorld)));
    // "Run" sends "/world name" only after a Yes; the world comes from the selected row's tag.
    split.Panel1.Controls.Add(Bar(
      new Label { Text = "Worlds", AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(3, 8, 12, 0) },
      Button("Run (newest save)", () => OnSelectedWorld(world =>
        Confirm($"Switch everyone to \"{world}\"? The running world is saved first.",
          () => _runner!.Command("/world " + world)))),
      Button("Delete world", DeleteWorld),
      Button("Open folder", () => OnSelectedWorld(world =>
        OpenFolder(Path.Combine(_folder, "worlds", world))))));

    split.Panel2.Controls.Add(_saves);
    split.Panel2.Controls.Add(Bar(DockStyle.Bottom,
      new Label { Text = "Save the running world as:", AutoSize = true, Margin = new Padding(3, 8, 0, 0) },
      _saveAs,
      Button("Save", () => {
        // Blank names send nothing; a list refresh is requested so the new save appears without
        // waiting.
        if (_saveAs.Text.Trim().Length > 0) { _runner!.Command("/save " + _saveAs.Text.Trim()); _runner.RefreshListsSoon(); }
      })));
    // Both buttons need a selected world and exactly one selected save.
    split.Panel2.Controls.Add(Bar(
      new Label { Text = "Saves of the selected world", AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(3, 8, 12, 0) },
      Button("Load", LoadSelectedSave),
      Button("Delete save", DeleteSave)));

    page.Controls.Add(split);
    return page;
  }

  // --- Bans ---

  TabPage BansPage() {
    // Bans are listed with one bar of actions for lifting and adding them.
    var page = new TabPage("Bans");
    page.Controls.Add(_bans);
    page.Controls.Add(Bar(
      Button("Unban selected", () => {
        // Unbans by column 1, the banned value, since that is what "/unban" receives; column 0
        // only names the kind.
        if (_bans.SelectedItems.Count == 1) _runner!.Command("/unban " + _bans.SelectedItems[0].SubItems[1].Text);
      }),
      new Label { Text = "  Ban an address or steam:id:", AutoSize = true, Margin = new Padding(3, 8, 0, 0) },
      _banValue,
      new Label { Text = "Reason:", AutoSize = true, Margin = new Padding(6, 8, 0, 0) },
      _banReason,
      Button("Ban", () => {
        if (_banValue.Text.Trim().Length > 0) {
          // TrimEnd drops the trailing space left when the reason is blank, e.g. "/banip X "
          // becomes "/banip X".
          _runner!.Command(("/banip " + _banValue.Text.Trim() + " " + _banReason.Text.Trim()).TrimEnd());
          _banValue.Text = "";
        }
      })));
    return page;
  }

  // --- Settings ---

  TabPage SettingsPage() {
    // Edits stay in the form until "Save settings" sends them; nothing is applied on change.
    var page = new TabPage("Settings") { Padding = new Padding(10) };
    var grid = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2 };
    // RowCount++ yields the old count, so each call gets the next free row index starting at 0; an
    // optional gray note sits beside the control in a non-wrapping cell.
    void Row(string label, Control control, string? note = null) {
      int r = grid.RowCount++;
      grid.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(3, 7, 12, 3) }, 0, r);
      var cell = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
      cell.Controls.Add(control);
      if (note is not null) cell.Controls.Add(new Label { Text = note, AutoSize = true, ForeColor = System.Drawing.Color.DimGray, Margin = new Padding(8, 7, 3, 3) });
      grid.Controls.Add(cell, 1, r);
    }
    Row("Server name", _serverName, null);
    Row("Port", _port, "Takes effect when the server restarts.");
    Row("Password", _password, "Empty = anyone can join.");
    Row("Admin password", _adminPassword, "Lets players log in as admin from the game (Esc → Server Admin). Empty = off.");
    Row("Max players", _maxPlayers, "1–6");
    Row("Steam", _allowNonSteam, null);
    Row("", _pauseWhenEmpty, null);
    Row("Autosave every", _autosave, "minutes (24 rolling slots per world)");
    Row("Welcome message", _welcome, "Shown to each player who joins.");
    Row("Master server", _masterServer,
      "Lists the game on wellavel.example, so players can find it and join even behind a firewall (empty = not listed). " +
      "Takes effect when the server restarts.");
    Row("Website", _showNamesOnWeb, "Off: the website shows \"Player 1\", \"Player 2\" instead of names.");

    // Undo reloads every control from the runner's latest snapshot, discarding unsaved edits.
    var buttons = Bar(Button("Save settings", ApplySettings), Button("Undo changes", () => LoadSettings(_runner!.Snapshot)));
    buttons.Dock = DockStyle.Top;
    var path = new Label {
      Dock = DockStyle.Top, AutoSize = true, ForeColor = System.Drawing.Color.DimGray, Margin = new Padding(3, 10, 3, 3),
      Text = "Stored in " + Path.Combine(_folder, "server_config.json") + ". Passwords travel unencrypted, so do not reuse an important one." };
    // Added in reverse so the grid sits at the top, the buttons below it and the path note last.
    page.Controls.Add(path);
    page.Controls.Add(buttons);
    page.Controls.Add(grid);
    return page;
  }

  // --- Log and console ---

  TabPage LogPage() {
    // The log fills the page, with the command input at the bottom and a hint at the top.
    var page = new TabPage("Log and console");
    var input = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 32, ColumnCount = 2 };
    // The percent column stretches the input, and the AutoSize column keeps the Run button at its
    // natural width.
    input.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
    input.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
    input.Controls.Add(_command, 0, 0);
    input.Controls.Add(Button("Run", RunCommand), 1, 0);
    _command.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { RunCommand(); e.SuppressKeyPress = true; } };
    // Added before the docked input and label, so the Fill log is laid out last and takes the
    // remaining space.
    page.Controls.Add(_log);
    page.Controls.Add(input);
    page.Controls.Add(new Label {
      Dock = DockStyle.Top, Height = 22, ForeColor = System.Drawing.Color.DimGray,
      Text = "  Server commands (type /help), the same as admins use in the game:" });
    return page;
  }

  // --- Actions ---

  void StartRunner() {
    // Clears _settingsLoaded so the new runner's settings fill the form once, and swaps the
    // listener to the new runner. The previous runner is not stopped here; RestartRunner does that
    // first.
    _settingsLoaded = false;
    _cli?.Stop();
    _runner = new ServerRunner(_folder);
    _runner.Start();
    _cli = new CliListener(_runner);
    _cli.Start();
  }

  /// <summary>
  /// Runs on the UI thread, so the window waits until Stop returns; the wait cursor marks that.
  /// </summary>
  void RestartRunner() {
    if (!Confirm("Restart the server? It saves first, and connected players are disconnected.")) return;
    UseWaitCursor = true;
    _runner!.Stop();
    // Drains the old runner's last log lines before _runner is replaced, since DrainLog reads from
    // _runner.
    DrainLog();
    StartRunner();
    UseWaitCursor = false;
  }

  /// <summary>
  /// Only non-blank text is sent as "/say text", and the box is cleared only when something went
  /// out.
  /// </summary>
  void SendBroadcast() {
    if (_broadcast.Text.Trim().Length > 0) {
      _runner!.Command("/say " + _broadcast.Text.Trim());
      _broadcast.Text = "";
    }
  }

  /// <summary>
  /// Adds the slash when missing, e.g. "help" becomes "/help", then asks for a list refresh since a
  /// command may change players, worlds or bans.
  /// </summary>
  void RunCommand() {
    string text = _command.Text.Trim();
    if (text.Length == 0) return;
    _runner!.Command(text.StartsWith("/") ? text : "/" + text);
    _command.Text = "";
    _runner.RefreshListsSoon();
  }

  /// <summary>
  /// The reason falls back to a default when the reason box is blank, and nothing is sent without a
  /// Yes.
  /// </summary>
  void ConfirmBan(int id) =>
    Confirm($"Ban player {id}? Steam players are banned by SteamID, players without Steam by name and address.",
      () => _runner!.Command($"/ban {id} {ReasonOr("Banned by an admin.")}"));

  /// <summary>
  /// Validates before asking: the name must be non-blank and a seed, if given, must parse as ulong,
  /// so "-1" or "12a" are refused. A blank seed leaves "/newworld name" after TrimEnd.
  /// </summary>
  void CreateWorld() {
    string name = _newWorldName.Text.Trim();
    string seed = _newWorldSeed.Text.Trim();
    if (name.Length == 0 || (seed.Length > 0 && !ulong.TryParse(seed, out _))) {
      MessageBox.Show(this, "Give the world a name, and a seed that is a whole number (or leave it empty).", Text);
      return;
    }
    Confirm($"Create \"{name}\" and move everyone to it? The running world is saved first.", () => {
      _runner!.Command(("/newworld " + name + " " + seed).TrimEnd());
      _runner.RefreshListsSoon();
    });
  }

  /// <summary>
  /// Compares with the running world of the last shown snapshot, then posts the deletion as a
  /// delegate rather than a command.
  /// </summary>
  void DeleteWorld() =>
    OnSelectedWorld(world => {
      if (world == _shown?.World) {
        MessageBox.Show(this, "The running world cannot be deleted. Run another world first.", Text);
        return;
      }
      Confirm($"Delete the world \"{world}\" and ALL its saves? This cannot be undone.", () => {
        _runner!.Post(h => h.Data.Worlds.Delete(world));
        _runner.RefreshListsSoon();
      });
    });

  /// <summary>
  /// Needs a selected world and exactly one save, whose name is the row text; the posted delegate
  /// switches first and then tells every player.
  /// </summary>
  void LoadSelectedSave() =>
    OnSelectedWorld(world => {
      if (_saves.SelectedItems.Count != 1) return;
      string save = _saves.SelectedItems[0].Text;
      Confirm($"Load \"{world}/{save}\" for everyone? The running world is saved first.", () => {
        _runner!.Post(h => {
          h.SwitchWorld(world, save);
          h.Server.Broadcast($"The server loaded {world}/{save}.");
        });
        _runner.RefreshListsSoon();
      });
    });

  /// <summary>
  /// Same selection rules as loading; the delete runs inside the runner through Post.
  /// </summary>
  void DeleteSave() =>
    OnSelectedWorld(world => {
      if (_saves.SelectedItems.Count != 1) return;
      string save = _saves.SelectedItems[0].Text;
      Confirm($"Delete the save \"{world}/{save}\"?", () => {
        _runner!.Post(h => h.Data.Worlds.Saves(world).Delete(save));
        _runner.RefreshListsSoon();
      });
    });

  /// <summary>
  /// Reads every control into locals on the UI thread, so the posted delegate touches no controls.
  /// Inside the delegate the live settings are changed, stored, and announced to players.
  /// </summary>
  void ApplySettings() {
    string name = _serverName.Text.Trim();
    int port = (int)_port.Value;
    string pass = _password.Text, admin = _adminPassword.Text;
    int maxPlayers = (int)_maxPlayers.Value;
    bool allowNonSteam = _allowNonSteam.Checked, pause = _pauseWhenEmpty.Checked;
    int autosave = (int)_autosave.Value;
    string welcome = _welcome.Text.Trim();
    string masterServer = _masterServer.Text.Trim();
    bool showNames = _showNamesOnWeb.Checked;
    _runner!.Post(h => {
      var s = h.Settings;
      // Must be computed before s.Port is overwritten, or the comparison would always be false.
      bool portChanged = s.Port != port;
      // A blank name keeps the current server name; every other field is taken as entered,
      // including blank passwords.
      s.ServerName = name.Length > 0 ? name : s.ServerName;
      s.Port = port;
      s.Password = pass;
      s.AdminPassword = admin;
      s.MaxPlayers = maxPlayers;
      s.AllowNonSteam = allowNonSteam;
      s.PauseWhenEmpty = pause;
      s.AutosaveMinutes = autosave;
      s.WelcomeMessage = welcome;
      s.MasterServer = masterServer;
      s.ShowPlayerNamesOnWeb = showNames;
      h.StoreSettings();
      h.Server.Broadcast(portChanged
        ? "Settings saved. The new port takes effect when the server restarts."
        : "The server settings were changed.");
    });
  }

  // --- Presenting the latest snapshot ---

  void ShowState() {
    // Drained every tick, before the reference check, so the log keeps moving even while the
    // snapshot is unchanged.
    DrainLog();
    var s = _runner!.Snapshot;
    // The same reference was already rendered, so nothing below runs until the runner hands out a
    // different object.
    if (ReferenceEquals(s, _shown)) return;
    _shown = s;

    _statusLabel.Text = s.IsUp
      ? $"{s.State}  ·  {s.World}  ·  {s.Online.Count}/{s.MaxPlayers} players  ·  port {s.Port}  ·  Steam {s.Steam}"
      : s.State + "  ·  " + s.DataFolder;
    Text = s.IsUp ? $"WellaVel Server – {s.ServerName} ({s.State})" : $"WellaVel Server ({s.State})";

    // Rows are tagged with the int player id that the Kick, Ban and admin buttons read.
    Fill(_online, s.Online.Select(p => Row(p.Id, p.Id.ToString(), p.Name, p.Identity, p.Address, Ago(p.ConnectedUtc),
      p.PingMs >= 0 ? $"{p.PingMs} ms" : "…", p.IsAdmin ? "yes" : "", p.Buildings.ToString(), p.Items.ToString(),
      p.Commands.ToString(), Bytes(p.BytesIn), Bytes(p.BytesOut))), force: false);
    // Play time splits seconds, e.g. 7530 gives "2 h 05 min".
    Fill(_profiles, s.Profiles.Select(p => Row(p.Id, p.Id.ToString(), p.Name, p.Identity, Local(p.FirstSeenUtc),
      Local(p.LastSeenUtc), $"{p.PlaySeconds / 3600} h {p.PlaySeconds / 60 % 60:00} min", p.IsAdmin ? "yes" : "",
      p.IsOnline ? "online" : "", p.Buildings.ToString(), p.Items.ToString())), force: false);
    ShowOverview(s);

    // World rows are tagged by name for OnSelectedWorld and ShowSaves.
    Fill(_worlds, s.Worlds.Select(w => Row(w.Name, w.Name, w.Seed.ToString(), Local(w.LastPlayedUtc),
      ServerConsole.PlayTime(w.Tick), w.IsRunning ? "running" : "")), force: false);
    // Not forced, so an unchanged saves list keeps its selection.
    ShowSaves(false);

    // Tagged by the ban value; only the date part before the first space of Local's output is
    // kept, and an unset date gives "".
    Fill(_bans, s.Bans.Select(b => Row(b.Value, b.Kind, b.Value, b.Name, b.Reason, Local(b.BannedUtc).Split(' ')[0])), force: false);

    // Fills the form only once per runner and only when the server is up, so later snapshots don't
    // overwrite edits.
    if (!_settingsLoaded && s.Settings is not null && s.IsUp) LoadSettings(s);
  }

  /// <summary>Saves shown against the world highlighted in the list, or the running world.</summary>
  void ShowSaves(bool force) {
    // Before the first snapshot there is nothing to list.
    if (_shown is null) return;
    // Uses the selected world's tag, otherwise the running world, which may be null.
    string? world = _worlds.SelectedItems.Count == 1 ? (string?)_worlds.SelectedItems[0].Tag : _shown.World;
    // A null world or one without saves gives an empty list, which clears the view.
    var saves = world is not null && _shown.Saves.TryGetValue(world, out var list) ? list : new List<ServerSnapshot.SaveRow>();
    Fill(_saves, saves.Select(v => Row(v.Name, v.Name, v.SavedAt.ToString("yyyy-MM-dd HH:mm"),
      ServerConsole.PlayTime(v.Tick))), force);
  }

  /// <summary>
  /// NumericUpDown.Value throws on values outside its range, so stored numbers are clamped first,
  /// e.g. autosave 0 becomes 1 and 500 becomes 120. A null master server shows as blank.
  /// </summary>
  void LoadSettings(ServerSnapshot snapshot) {
    var s = snapshot.Settings;
    if (s is null) return;
    _settingsLoaded = true;
    _serverName.Text = s.ServerName;
    _port.Value = Math.Max(_port.Minimum, Math.Min(_port.Maximum, s.Port));
    _password.Text = s.Password;
    _adminPassword.Text = s.AdminPassword;
    _maxPlayers.Value = Math.Max(1, Math.Min(ServerSettings.MaxPlayerLimit, s.MaxPlayers));
    _allowNonSteam.Checked = s.AllowNonSteam;
    _pauseWhenEmpty.Checked = s.PauseWhenEmpty;
    _autosave.Value = Math.Max(1, Math.Min(120, s.AutosaveMinutes));
    _welcome.Text = s.WelcomeMessage;
    _masterServer.Text = s.MasterServer ?? "";
    _showNamesOnWeb.Checked = s.ShowPlayerNamesOnWeb;
  }

  /// <summary>
  /// Takes every queued line; with none it returns early so the box isn't rebuilt. Otherwise it
  /// trims to MaxLogLines, rebuilds the whole text and scrolls to the end.
  /// </summary>
  void DrainLog() {
    bool any = false;
    while (_runner!.TryTakeLog(out string? line)) {
      _logLines.Add(line);
      any = true;
    }
    if (!any) return;
    if (_logLines.Count > MaxLogLines) _logLines.RemoveRange(0, _logLines.Count - MaxLogLines);
    var text = new StringBuilder();
    foreach (string entry in _logLines) text.AppendLine(entry);
    _log.Text = text.ToString();
    // Putting the caret at the end and scrolling to it keeps the newest line visible.
    _log.SelectionStart = _log.TextLength;
    _log.ScrollToCaret();
  }

  /// <summary>
  /// Writes only changed text, so auto-sized labels don't relayout each tick; an unknown key
  /// throws.
  /// </summary>
  void SetOverview(string key, string value) {
    if (_overview[key].Text != value) _overview[key].Text = value;
  }

  // --- Helpers ---

  static ListView MakeList(params (string, int)[] columns) {
    // Single selection matches the Count == 1 checks in the handlers, and HideSelection false
    // keeps the selected row visible while a button has focus.
    var list = new ListView {
      Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false,
      HideSelection = false, GridLines = true };
    foreach ((string text, int width) in columns) list.Columns.Add(text, width);
    return list;
  }

  /// <summary>One row; the tag is what the action buttons need (id or name).</summary>
  static ListViewItem Row(object key, params string[] cells) => new ListViewItem(cells) { Tag = key };

  /// <summary>
  /// Replaces a list's rows, but only when they changed, so nothing flickers or loses the selection.
  /// </summary>
  static void Fill(ListView list, IEnumerable<ListViewItem> rows, bool force = false) {
    // The fingerprint joins all cell text, tabs between cells and newlines between rows, and is
    // kept in the list's AccessibleDescription as the last rendered value. Tags are not part of
    // it; force skips the comparison.
    var items = rows.ToList();
    string fingerprint = string.Join("\n", items.Select(i => string.Join("\t", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(c => c.Text))));
    if (!force && list.AccessibleDescription == fingerprint) return;

    // Remembered by tag, since the rows are about to be replaced with new items.
    object? selected = list.SelectedItems.Count == 1 ? list.SelectedItems[0].Tag : null;
    list.BeginUpdate();
    list.Items.Clear();
    foreach (ListViewItem item in items) {
      list.Items.Add(item);
      // Boxed int ids and string names compare by value in Equals, so the same player or world
      // stays selected.
      if (selected is not null && selected.Equals(item.Tag)) item.Selected = true;
    }
    list.EndUpdate();
    // Stored only after the rebuild, so a skipped Fill leaves the earlier fingerprint in place.
    list.AccessibleDescription = fingerprint;
  }

  /// <summary>
  /// Bars dock to the top unless a dock side is given.
  /// </summary>
  static FlowLayoutPanel Bar(params Control[] controls) => Bar(DockStyle.Top, controls);

  static FlowLayoutPanel Bar(DockStyle dock, params Control[] controls) {
    var panel = new FlowLayoutPanel {
      Dock = dock, AutoSize = true, WrapContents = true, Padding = new Padding(3) };
    panel.Controls.AddRange(controls);
    return panel;
  }

  /// <summary>
  /// Each click calls the given action with no arguments.
  /// </summary>
  static Button Button(string text, Action action) {
    var button = new Button { Text = text, AutoSize = true, Margin = new Padding(3) };
    button.Click += (_, __) => action();
    return button;
  }

  /// <summary>
  /// Needs exactly one selected row with an int tag; anything else shows the hint instead.
  /// </summary>
  void OnSelected(ListView list, Action<int> action) {
    if (list.SelectedItems.Count == 1 && list.SelectedItems[0].Tag is int id) action(id);
    else MessageBox.Show(this, "Select a player in the list first.", Text);
  }

  /// <summary>
  /// World rows carry string tags, so the cast holds for rows filled by ShowState.
  /// </summary>
  void OnSelectedWorld(Action<string> action) {
    if (_worlds.SelectedItems.Count == 1) action((string)_worlds.SelectedItems[0].Tag);
    else MessageBox.Show(this, "Select a world in the list first.", Text);
  }

  /// <summary>
  /// Runs the action only on Yes and returns the answer, so callers may use it as a guard, as
  /// RestartRunner does, or pass the action.
  /// </summary>
  bool Confirm(string question, Action? action = null) {
    bool yes = MessageBox.Show(this, question, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
    if (yes) action?.Invoke();
    return yes;
  }

  /// <summary>The reason box, or the fallback when it is empty.</summary>
  string ReasonOr(string fallback) => _reason.Text.Trim().Length > 0 ? _reason.Text.Trim() : fallback;

  /// <summary>
  /// A default DateTime means no time was recorded and shows as blank.
  /// </summary>
  static string Local(DateTime utc) => utc == default ? "" : utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm");

  /// <summary>
  /// E.g. 95 minutes ago gives "1 h 35 min", 40 minutes gives "40 min".
  /// </summary>
  static string Ago(DateTime utc) {
    var span = DateTime.UtcNow - utc;
    return span.TotalHours >= 1 ? $"{(int)span.TotalHours} h {span.Minutes:00} min" : $"{(int)span.TotalMinutes} min";
  }

  /// <summary>
  /// Creates the folder first so Explorer opens it even when it doesn't exist yet; the quotes keep
  /// paths with spaces intact.
  /// </summary>
  static void OpenFolder(string folder) {
    Directory.CreateDirectory(folder);
    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true });
  }
}
