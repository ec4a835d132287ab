using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using FenraTix.Networking;
using FenraTix.Networking.Data;
using FenraTix.Networking.Identity;
using FenraTix.Networking.Saves;
using FenraTix.Simulation;
using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Entities;
using FenraTix.Simulation.Items;

namespace FenraTix.Server;

/// <summary>
/// Runs the server and answers questions about it.
///
/// The server's own thread does all the work; this object is the only thing the dashboard ever
/// touches, through two small queues: one for commands to run, one for the log lines it writes
/// back. The dashboard reads a finished <see cref="ServerSnapshot"/> and never asks the running
/// game for anything - so a slow screen can never slow the game.
/// </summary>
internal sealed class ServerRunner : IDisposable
{
    /// <summary>How often the dashboard's picture of the server is rebuilt.</summary>
    private const double SnapshotSeconds = 0.25;

    /// <summary>What it costs to read saves from disk: done rarely, never on a frame.</summary>
    private const double SlowSnapshotSeconds = 2;

    private readonly string _folder;
    /// <summary>
    /// Work posted from any thread waits here until the server thread drains it at the top of the
    /// next loop pass, in the order it was posted.
    /// </summary>
    private readonly ConcurrentQueue<Action<ServerHost>> _actions = new();
    /// <summary>
    /// Filled from the server thread and read by the dashboard through TryTakeLog, so a line is
    /// handed out once and then gone.
    /// </summary>
    private readonly ConcurrentQueue<string> _log = new();
    private readonly object _snapshotLock = new();
    /// <summary>
    /// Replaced whole under _snapshotLock and never changed after publishing, so a reader holding
    /// an old one keeps a consistent picture.
    /// </summary>
    private ServerSnapshot _snapshot = new();

    // What RefreshSlowParts keeps between runs, so Publish can copy it in rather than reading
    // the disk every time. _worlds and _saves are touched from the server thread only
    // (RefreshSlowParts runs there), so plain fields with in-place update do the job.
    private readonly List<ServerSnapshot.WorldRow> _worlds = new();
    private readonly Dictionary<string, List<ServerSnapshot.SaveRow>> _saves = new(StringComparer.OrdinalIgnoreCase);
    private string _checksum = "";

    private Thread _thread;
    /// <summary>
    /// Volatile because Stop sets it from another thread and the loop re-reads it on every pass.
    /// </summary>
    private volatile bool _stopRequested;
    private ServerHost _host;
    private SteamServerVerifier _verifier;
    private string _logFile;

    // What a crash report contains: the last lines from the console and the trace log, so a
    // bug has something to be reported WITH instead of "it crashed".
    private readonly Queue<string> _recent = new();

    /// <summary>A restart a few seconds after the crash, no more than three times in ten minutes.</summary>
    private const int MaxCrashesIn10Minutes = 3;
    private const int RestartDelaySeconds = 5;
    private const int TraceLinesInReport = 300;

    public ServerRunner(string dataFolder)
    {
        _folder = Path.GetFullPath(dataFolder);
    }

    /// <summary>True once the server has fully stopped and closed everything.</summary>
    public bool HasStopped { get; private set; }

    /// <summary>Where the game data is kept.</summary>
    public string DataFolder => _folder;

    /// <summary>The newest picture of the server, whole and unchanging.</summary>
    public ServerSnapshot Snapshot { get { lock (_snapshotLock) { return _snapshot; } } }

    /// <summary>Starts the server. Returns once it is opening - <see cref="Snapshot"/> says how it went.</summary>
    public void Start()
    {
        // Not a background thread, so the process waits for the finally block in Run to close the
        // world before it exits.
        _thread = new Thread(Run) { Name = "WellaVel server", IsBackground = false };
        _thread.Start();
    }

    /// <summary>Runs something on the server thread, the only place the game may change.</summary>
    public void Post(Action<ServerHost> action) => _actions.Enqueue(action);

    /// <summary>Runs a command line, and writes what it printed back through the log.</summary>
    public void Command(string line) => Post(host =>
    {
        Log("> " + line);
        foreach (var output in host.Console.Execute(line, fromConsole: true)) Log(output);
    });

    /// <summary>Takes the next log line the server wrote, if one is waiting.</summary>
    public bool TryTakeLog(out string line) => _log.TryDequeue(out line);

    /// <summary>Writes something to the log from outside the server's own thread.</summary>
    public void Note(string line) => Post(_ => Log(line));

    /// <summary>Asks the server to shut down and waits up to 20 seconds for it to finish.</summary>
    public void Stop()
    {
        _stopRequested = true;
        // Waits at most 20 seconds; if it returns sooner than the thread ends, HasStopped is still
        // false.
        _thread?.Join(TimeSpan.FromSeconds(20));
    }

    public void Dispose() => Stop();

    // --- The thread it all runs on --------------------------------------------------------

    private void Run()
    {
        // A crash does not end the server: nobody chooses the hour a bug decides to happen at.
        // Every crash gets a report, and the server starts again from the newest save (the
        // same thing closing and reopening it does) - up to a few times, then it gives up,
        // because a server that cannot stay up needs a person looking at it, not a loop.
        var crashes = new List<DateTime>();
        try
        {
            while (true)
            {
                try
                {
                    if (!StartServer()) return;
                    Loop();
                    // Loop returns only when a stop was asked for, so a normal end leaves the
                    // restart loop; the finally still closes everything.
                    return;                     // the console asked it to stop
                }
                catch (Exception exception)
                {
                    var report = WriteCrashReport(exception);
                    Log($"CRASH: {exception.GetType().Name}: {exception.Message}. Report: {report}");

                    // _host is null when the crash came before ServerHost.Open finished, and there
                    // is nothing to close then.
                    if (_host != null)
                    {
                        _host.SkipSaveOnDispose = true;   // a crashed world is not written back
                        // A second failure while closing is logged and swallowed, so it cannot
                        // skip the restart bookkeeping below.
                        try { _host.Dispose(); }
                        catch (Exception closeException) { Log("Error while closing after the crash: " + closeException.Message); }
                        // Cleared so the finally block does not dispose the same host a second
                        // time.
                        _host = null;
                    }
                    _verifier?.Dispose();
                    _verifier = null;

                    crashes.Add(DateTime.UtcNow);
                    // Keeps only crashes from the last ten minutes, so with a limit of 3 the
                    // fourth crash inside that window ends the server.
                    crashes.RemoveAll(time => DateTime.UtcNow - time > TimeSpan.FromMinutes(10));
                    // A stop asked for during the crash is honoured here instead of starting the
                    // world again.
                    if (_stopRequested || crashes.Count > MaxCrashesIn10Minutes)
                    {
                        Log($"Not restarting: {crashes.Count} crashes in 10 minutes. Read the crash reports in the logs folder.");
                        return;
                    }

                    Log($"Restarting from the newest save in {RestartDelaySeconds} seconds...");
                    // Checks nothing during the wait, so a Stop that comes now is seen only after
                    // the next start.
                    Thread.Sleep(RestartDelaySeconds * 1000);
                }
            }
        }
        finally
        {
            try { _host?.Dispose(); }
            catch (Exception exception) { Log("Error while shutting down: " + exception.Message); }
            _verifier?.Dispose();
            Log("The server has stopped.");
            Publish(final: true);
            HasStopped = true;
        }
    }

    private bool StartServer()
    {
        Directory.CreateDirectory(_folder);
        // The file name carries the day the server started; a server running past midnight keeps
        // writing to that first day's file.
        _logFile = Path.Combine(_folder, "logs", $"server-{DateTime.Now:yyyy-MM-dd}.log");
        Log("WellaVel server starting. Data folder: " + _folder);

        ServerData data;
        // Only read and access errors count as a plain failure to start; anything else reaches the
        // crash handler and can be retried.
        try { data = new ServerData(_folder); }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            Log("Cannot read the data folder: " + exception.Message);
            return false;
        }
        foreach (var note in data.Notes) Log(note);

        var settings = data.Config.ToSettings();
        _verifier = new SteamServerVerifier(settings.Port, settings.ServerName, Log);

        // The catalog is the same on every run of a given build, so its ids stay valid.
        var definitions = BuildingDefinitions.CreatePrototypeSet();
        // A blank StartSave counts as no request, so the world's own newest save is opened.
        var startSave = string.IsNullOrWhiteSpace(data.Config.World.StartSave) ? null : data.Config.World.StartSave;
        try
        {
            _host = ServerHost.Open(
                definitions,
                data,
                settings,
                _verifier,
                worldName: data.Config.World.ActiveWorld,
                saveName: startSave,
                listen: true);
            _host.StartMasterLink("dedicated");
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or System.Net.Sockets.SocketException)
        {
            Log("Cannot start: " + exception.Message);
            return false;
        }

        // Hooked only after Open succeeds, so lines written while the host opens do not pass
        // through these handlers.
        _host.Log += Log;
        _host.Server.Trace += TraceLine;
        Log(_host.DiscoveryError == null
            ? "Answering the game's server list on UDP port 27020."
            : "The game's server list cannot find this server (" + _host.DiscoveryError + "); joining by address still works.");
        if (startSave != null)
        {
            // A one-off request: it applies once, then the server is back to its plain ways.
            data.Config.World.StartSave = "";
            data.SaveConfig();
        }
        Log($"\"{settings.ServerName}\" on port {_host.ListenPort}. World \"{_host.CurrentWorld.Name}\", seed {_host.World.Map.Seed}, " +
            $"tick {_host.World.Tick}. Password: {(settings.Password.Length == 0 ? "none" : "set")}. " +
            $"Admin login: {(settings.AdminPassword.Length == 0 ? "off" : "on")}. " +
            $"Without Steam: {(settings.AllowNonSteam ? "allowed" : "refused")}.");
        return true;
    }

    private void Loop()
    {
        var clock = Stopwatch.StartNew();
        // Both counters start full, so the first pass refreshes the slow parts and then publishes,
        // and the dashboard never shows empty lists at first.
        double previous = 0, sinceSnapshot = SnapshotSeconds, sinceSlow = SlowSnapshotSeconds;

        // Stops when the console asks for it, or when somebody does "quit" themselves.
        while (!_stopRequested && !_host.QuitRequested)
        {
            // Drains everything waiting before the frame, so a command runs between frames and
            // never during Update.
            while (_actions.TryDequeue(out var action))
            {
                try { action(_host); }
                catch (Exception exception) when (exception is InvalidOperationException or IOException
                                                  or InvalidDataException or UnauthorizedAccessException or ArgumentException)
                {
                    // A console mistake (a typed world name, a bad file) must not stop the server.
                    Log(exception.Message);
                }
            }

            _verifier.RunCallbacks();

            // The simulation, the sockets and the trickle of long-running saving - the same
            // call the host makes on its own frame. This is where the game runs.
            var now = clock.Elapsed.TotalSeconds;
            // Elapsed is measured as real time between passes, so a slow command or save shows up
            // as a longer step for Update.
            var elapsed = now - previous;
            previous = now;
            _host.Update(elapsed);

            sinceSnapshot += elapsed;
            sinceSlow += elapsed;
            if (sinceSlow >= SlowSnapshotSeconds)
            {
                // Reset to zero rather than reduced by the period, so any overshoot is dropped and
                // the next refresh runs a full period later.
                sinceSlow = 0;
                RefreshSlowParts();
            }
            if (sinceSnapshot >= SnapshotSeconds)
            {
                sinceSnapshot = 0;
                Publish(final: false);
            }

            // The simulation is wall-clock paced inside the library; this just stops the
            // loop from spinning a core while it waits for the next tick.
            Thread.Sleep(1);
        }
    }

    /// <summary>Things that are expensive to compute, kept for as long as they stay unchanged.</summary>
    private void RefreshSlowParts()
    {
        // The checksum walks the whole world, so it is worked out every couple of seconds
        // rather than every frame.
        _checksum = _host.World.ComputeChecksum().ToString("X8");
        // Cleared and rebuilt in place; Publish copies the rows and lists into each snapshot, and
        // both run only on this thread.
        _worlds.Clear();
        _saves.Clear();
        foreach (var world in _host.Data.Worlds.List())
        {
            _worlds.Add(new ServerSnapshot.WorldRow
            {
                Name = world.Name,
                Seed = world.Seed,
                LastPlayedUtc = world.LastPlayedUtc,
                Tick = world.Tick,
                IsRunning = world.Name == _host.CurrentWorld.Name,
            });
            var saves = new List<ServerSnapshot.SaveRow>();
            foreach (var save in _host.Data.Worlds.Saves(world.Name).List())
            {
                saves.Add(new ServerSnapshot.SaveRow { Name = save.Name, SavedAt = save.SavedAt, Tick = save.Tick });
            }
            // The key comparison ignores case, so two world names that differ only in case share
            // one entry.
            _saves[world.Name] = saves;
        }
    }

    /// <summary>
    /// Builds a fresh picture in its own record and switches to it in one step - never
    /// mutates the published one - so everything reading <see cref="Snapshot"/> sees a
    /// whole picture, from one moment, in whichever pass it does.
    /// </summary>
    private void Publish(bool final)
    {
        var snapshot = new ServerSnapshot { DataFolder = _folder };

        // Before a host exists or once stopping, only the state is shown; the last known settings
        // are kept so the dashboard can still display them.
        if (_host == null || final)
        {
            snapshot.State = final ? "Stopped" : "Starting...";
            lock (_snapshotLock) { snapshot.Settings = _snapshot.Settings; _snapshot = snapshot; }
            return;
        }

        var server = _host.Server;
        var settings = _host.Settings;

        snapshot.IsUp = true;
        snapshot.IsPaused = server.IsPaused;
        snapshot.State = server.IsRunning ? "Running" : server.IsPaused ? "Paused" : "Paused (nobody connected)";
        snapshot.ServerName = settings.ServerName;
        snapshot.Port = _host.ListenPort ?? settings.Port;
        snapshot.World = _host.CurrentWorld.Name;
        snapshot.Seed = _host.World.Map.Seed;
        snapshot.Tick = _host.World.Tick;
        snapshot.Ups = _host.Ups;
        snapshot.BytesIn = _host.Traffic?.BytesIn ?? 0;
        snapshot.BytesOut = _host.Traffic?.BytesOut ?? 0;
        snapshot.Checksum = _checksum;
        snapshot.Uptime = DateTime.UtcNow - _host.StartedUtc;
        snapshot.MaxPlayers = settings.MaxPlayers;
        snapshot.Steam = _verifier.Status;
        snapshot.Master = _host.MasterStatus ?? (string.IsNullOrWhiteSpace(settings.MasterServer) ? "Not listed (no master server set)" : "Starting…");
        snapshot.LastSave = _host.CurrentWorld.LastSave;
        // A copy, so the dashboard cannot change the host's live settings by editing the snapshot.
        snapshot.Settings = new ServerSettings
        {
            ServerName = settings.ServerName,
            Port = settings.Port,
            Password = settings.Password,
            AdminPassword = settings.AdminPassword,
            MaxPlayers = settings.MaxPlayers,
            AllowNonSteam = settings.AllowNonSteam,
            PauseWhenEmpty = settings.PauseWhenEmpty,
            WelcomeMessage = settings.WelcomeMessage,
            MasterServer = settings.MasterServer,
            ShowPlayerNamesOnWeb = settings.ShowPlayerNamesOnWeb,
            AutosaveMinutes = settings.AutosaveMinutes,
        };

        var world = _host.World;
        static int ItemsOf(Inventory inventory)
        {
            var total = 0;
            for (var slot = 0; inventory != null && slot < inventory.SlotCount; slot++) total += inventory.CountAt(slot);
            return total;
        }
        var owned = new Dictionary<int, int>();
        foreach (var building in world.Entities)
        {
            // Counts buildings per owner once, so the player and profile rows below can look up
            // their counts without walking the world again.
            owned[building.OwnerId] = owned.TryGetValue(building.OwnerId, out var count) ? count + 1 : 1;
            if (building is CrafterEntity crafter) { snapshot.Machines++; snapshot.MachinesWorking += crafter.IsWorking ? 1 : 0; }
        }
        snapshot.Buildings = world.Entities.Count;
        snapshot.Telemetry = world.Telemetry;
        snapshot.Licenses = world.Contracts.Licenses;
        snapshot.ContractsDone = world.Contracts.Completed;
        if (world.Contracts.ActiveContract is { } contract)
        {
            var wanted = 0; var delivered = 0;
            // Each type counts at most its wanted amount, so a surplus of one item cannot make up
            // for another that is short.
            for (var type = 0; type < contract.Types.Count; type++) { wanted += contract.Amounts[type]; delivered += Math.Min(contract.DeliveredOf(type), contract.Amounts[type]); }
            // Integer percent rounded down; Math.Max keeps a contract with nothing wanted from
            // dividing by zero, so it shows 0%.
            snapshot.Contract = $"{(delivered * 100 / Math.Max(1, wanted))}% delivered";
        }
        // Phase is shown counting from one, so phase 0 reads "phase 1 of N".
        snapshot.FreightArray = world.FreightArray is { } array ? (array.IsComplete ? "complete" : $"phase {array.Phase + 1} of {FreightArrayEntity.Phases.Count}") : "not built";
        // Permille of a day into minutes: 500 gives 500 × 1440 / 1000 = 720, shown as 12:00.
        var minutes = world.TimeOfDayPermille * 24 * 60 / 1000;
        snapshot.TimeOfDay = $"{minutes / 60:00}:{minutes % 60:00} ({(world.DaylightPermille > 0 ? "day" : "night")})";

        foreach (var player in server.Players)
        {
            var (bytesIn, bytesOut) = server.TrafficOf(player.Id);
            snapshot.Online.Add(new ServerSnapshot.OnlineRow
            {
                Id = player.Id,
                Name = player.Name,
                Identity = Describe(player.Identity),
                Address = server.AddressOf(player.Id) ?? "",
                ConnectedUtc = server.ConnectedSinceUtc(player.Id) ?? DateTime.UtcNow,
                IsAdmin = player.IsAdmin,
                PingMs = player.PingMs,
                Buildings = owned.TryGetValue(player.Id, out var count) ? count : 0,
                Items = ItemsOf(world.PlayerInventory(player.Id)),
                Commands = server.CommandsFrom(player.Id),
                BytesIn = bytesIn,
                BytesOut = bytesOut,
            });
        }

        foreach (var profile in server.Profiles.All)
        {
            snapshot.Profiles.Add(new ServerSnapshot.ProfileRow
            {
                Id = profile.Id,
                Name = profile.DisplayName,
                Identity = Describe(profile.Identity),
                FirstSeenUtc = profile.FirstSeenUtc,
                LastSeenUtc = profile.LastSeenUtc,
                PlaySeconds = profile.PlaySeconds,
                IsAdmin = profile.IsAdmin,
                IsOnline = server.IsOnline(profile.Id),
                Buildings = owned.TryGetValue(profile.Id, out var count) ? count : 0,
                Items = ItemsOf(world.PlayerInventory(profile.Id)),
            });
        }

        // The row objects are shared with _worlds, but RefreshSlowParts clears and makes new rows
        // each time, so published rows are never changed.
        snapshot.Worlds.AddRange(_worlds);
        foreach (var entry in _saves)
        {
            // Each list is the one RefreshSlowParts made, and RefreshSlowParts makes new lists
            // rather than changing old ones.
            snapshot.Saves[entry.Key] = entry.Value;
        }

        foreach (var ban in server.Bans.All)
        {
            snapshot.Bans.Add(new ServerSnapshot.BanRow
            {
                Kind = ban.Kind,
                Value = ban.Value,
                Name = ban.Name,
                Reason = ban.Reason,
                BannedUtc = ban.BannedUtc,
            });
        }

        // The only place the live picture is swapped; readers see either the old snapshot or the
        // new one, never a mix.
        lock (_snapshotLock) _snapshot = snapshot;
    }

    /// <summary>
    /// Asks for the lists to be re-read now - after a command changes a ban, a world or a
    /// save, rather than up to two seconds later when the bookkeeping next comes around.
    /// </summary>
    public void RefreshListsSoon() => Post(_ => RefreshSlowParts());

    private string WriteCrashReport(Exception exception)
    {
        // Named to the second, so two crashes within the same second write to the same file.
        var path = Path.Combine(_folder, "logs", $"crash-{DateTime.Now:yyyy-MM-dd-HHmmss}.log");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var report = new System.Text.StringBuilder();
            report.AppendLine($"WellaVel server crash, {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            // The host can be partly built or already gone during a crash, hence the
            // null-conditional reads.
            report.AppendLine($"World: {_host?.CurrentWorld?.Name}, tick {_host?.World?.Tick}, version {typeof(ServerRunner).Assembly.GetName().Version}");
            report.AppendLine().AppendLine(exception.ToString()).AppendLine();
            report.AppendLine($"--- The last {TraceLinesInReport} commands and log lines ---");
            // Locked because TraceLine can be called from a thread other than the server thread.
            lock (_recent)
            {
                foreach (var line in _recent) report.AppendLine(line);
            }
            File.WriteAllText(path, report.ToString());
            return path;
        }
        catch (IOException)
        {
            return "(could not be written)";
        }
    }

    /// <summary>
    /// The game server's trace lines, in a log file of their own - separately from the
    /// console log, because it is far chattier.
    /// </summary>
    private void TraceLine(string line)
    {
        var stamped = $"[{DateTime.Now:HH:mm:ss.fff}] {line}";
        Remember(stamped);
        try
        {
            File.AppendAllText(Path.Combine(_folder, "logs", $"trace-{DateTime.Now:yyyy-MM-dd}.log"), stamped + Environment.NewLine);
        }
        catch (IOException)
        {
            // The trace file going missing is not worth the server going down for.
        }
    }

    private void Remember(string line)
    {
        lock (_recent)
        {
            // Holds at most TraceLinesInReport lines, console and trace together, oldest dropped
            // first.
            _recent.Enqueue(line);
            while (_recent.Count > TraceLinesInReport) _recent.Dequeue();
        }
    }

    private void Log(string line)
    {
        // Tagged LOG so the crash report can tell console lines apart from trace lines.
        Remember($"[{DateTime.Now:HH:mm:ss}] LOG {line}");
        var stamped = $"[{DateTime.Now:HH:mm:ss}] {line}";
        _log.Enqueue(stamped);
        // Null until StartServer first sets it, so earlier lines only go to the queue and the
        // crash memory.
        if (_logFile != null)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_logFile)!);
                File.AppendAllText(_logFile, stamped + Environment.NewLine);
            }
            catch (IOException)
            {
                // The log going missing is not worth the server going down for.
            }
        }
    }

    /// <summary>
    /// An identity that does not parse is shown as the raw string.
    /// </summary>
    private static string Describe(string identity) =>
        PlayerIdentity.TryParse(identity, out var parsed) ? parsed.Describe() : identity;
}
