/*
 * Runs the dedicated server program end to end on a temporary data folder: the ServerRunner
 * directly, the CLI against a running runner, an unreadable config, the window driven by its
 * buttons, and Server.exe installing and removing the service. Each test writes server_config.json
 * through WriteConfig, then judges the outcome from the log files, the data folder and the CLI's
 * replies. Loopback.WaitFor polls these conditions, and Pump does the same while running the
 * window's messages. The assembly attribute below runs the tests one at a time.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using FenraTix.Server;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenraTix.Tests;

/// <summary>The dedicated server program on a temporary data folder and free loopback ports.</summary>
public sealed class ServerProgramTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "fenratix-server-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The game port. The CLI listener answers on this port plus 2, as the last check in the CLI
    /// test shows.
    /// </summary>
    private readonly int _port = Loopback.FreePort();

    public ServerProgramTests()
    {
        Directory.CreateDirectory(_folder);
        // No admin password by default. The CLI test rewrites the config with one before it builds
        // its runner.
        WriteConfig(_folder, _port, "");
    }

    public void Dispose()
    {
        // A failed delete raises IOException, which is ignored so that cleanup cannot fail a test
        // that passed.
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }

    [Fact]
    public void TheRunnerRunsCommandsAndQuitSavesAndStops()
    {
        var runner = new ServerRunner(_folder);
        runner.Start();
        // Commands are sent only once the runner reports itself up.
        Loopback.WaitFor(() => runner.Snapshot?.IsUp == true);
        runner.Command("/save first");
        // The active world is called "world" in the config, so /save first replies "Saved
        // world/first.". The test waits past tick 120 before sending /quit.
        Loopback.WaitFor(() => runner.Snapshot.Tick > 120);
        runner.Command("/quit");
        // Quitting also leaves autosave_01 in the world's saves folder and server.db in the data
        // folder, as checked below.
        Loopback.WaitFor(() => runner.HasStopped);

        string log = Log();
        Assert.Contains("Saved world/first.", log);
        Assert.Contains("Shutting down.", log);
        Assert.True(File.Exists(Path.Combine(_folder, "worlds", "world", "saves", "autosave_01.tgsave")), log);
        Assert.True(File.Exists(Path.Combine(_folder, "server.db")));
    }

    [Fact]
    public void TheCliRunsACommandOnTheRunningServerAndChecksTheAdminPassword()
    {
        WriteConfig(_folder, _port, "secret");
        var runner = new ServerRunner(_folder);
        var cli = new CliListener(runner);
        runner.Start();
        cli.Start();
        try
        {
            Loopback.WaitFor(() => Log().Contains("WellaVelCLI can connect"));
            // A wrong password still exits with 0; only the reply text differs.
            Assert.Equal((0, "World \"world\""), Cli("-password", "secret", "status"));
            Assert.Equal((0, "Wrong admin password."), Cli("-password", "guess", "status"));
        }
        finally
        {
            cli.Stop();
            runner.Stop();
        }
        // With both stopped, nothing answers on _port + 2 and the CLI exits with 1.
        Assert.Equal((1, "No WellaVel server answered on 127.0.0.1:" + (_port + 2)), Cli("status"));
    }

    [Fact]
    public void AFolderThatCannotBeReadStopsTheStart()
    {
        // Replacing the config file with a directory of the same name makes it unreadable, and the
        // runner stops by itself after logging why.
        File.Delete(Path.Combine(_folder, "server_config.json"));
        Directory.CreateDirectory(Path.Combine(_folder, "server_config.json"));
        var runner = new ServerRunner(_folder);
        runner.Start();
        Loopback.WaitFor(() => runner.HasStopped);
        Assert.Contains("Cannot read the data folder", Log());
    }

    [Fact]
    public void TheWindowsButtonsDriveTheServerAndClosingSaves()
    {
        Exception failure = null;
        // Windows Forms controls need an STA thread that runs its own messages. Any exception is
        // caught and checked with Assert.Null after Join, so it fails the test instead of escaping
        // the thread.
        var thread = new Thread(() =>
        {
            try
            {
                using var window = new ServerWindow(_folder);
                window.Show();
                Pump(() => Log().Contains("WellaVelCLI can connect"));
                Click(window, "Save to slot");
                Pump(() => Log().Contains("Saved world/manual_slot_01."));
                var ticking = Stopwatch.StartNew();
                // A second of pumping lets the server run before Pause is clicked.
                Pump(() => ticking.Elapsed.TotalSeconds > 1);
                Click(window, "Pause");
                var tabs = Find<TabControl>(window, _ => true);
                tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().First(page => page.Text == "Settings");
                // The settings box is found by the server name WriteConfig gave it. The test pumps
                // until that text box exists, then renames the server and saves.
                Pump(() => Find<TextBox>(window, t => t.Text == "WellaVel server") != null);
                Find<TextBox>(window, t => t.Text == "WellaVel server").Text = "Window test";
                Click(window, "Save settings");
                tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().First(page => page.Text == "Bans");
                // The first text box on the Bans page takes the id to ban.
                Find<TextBox>(tabs.SelectedTab, _ => true).Text = "steam:123";
                Click(tabs.SelectedTab, "Ban");
                // Waits for the new name to reach server_config.json before closing the window.
                Pump(() => File.ReadAllText(Path.Combine(_folder, "server_config.json")).Contains("Window test"));
                window.Close();
                // Closing the window stops the server; the checks below expect autosave_01 in the
                // log.
                Pump(() => Log().Contains("The server has stopped."));
            }
            catch (Exception e)
            {
                failure = e;
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        Assert.Null(failure);
        string log = Log();
        Assert.Contains("An admin paused the game.", log);
        Assert.Contains("Saved world/manual_slot_01.", log);
        Assert.Contains("Banned steam:123.", log);
        Assert.Contains("Saved world/autosave_01.", log);
    }

    [Fact]
    public void InstallingAndRemovingTheServiceHandScTheirCommandLines()
    {
        string scLog = Path.Combine(_folder, "sc.log");
        Assert.Equal(0, RunServerExe(scLog, out string installed, "-install-service", "-data", _folder));
        Assert.Contains("[SC] CreateService SUCCESS", installed);
        Assert.Contains("Installed. Start it with: sc start WellaVelServer", installed);
        Assert.Equal(0, RunServerExe(scLog, out string removed, "-uninstall-service"));
        Assert.Contains("Removed.", removed);
        Assert.NotEqual(0, RunServerExe(scLog, out string again, "-uninstall-service"));
        Assert.Contains("sc.exe failed.", again);

        string[] calls = File.ReadAllLines(scLog);
        // The exact create line. binPath's inner quotes around the exe and the data folder are
        // escaped with backslashes, and the service starts automatically.
        Assert.Equal($"create WellaVelServer binPath= \"\\\"{ServerExe}\\\" -service -data \\\"{_folder}\\\"\" start= auto DisplayName= \"WellaVel Server\"", calls[0]);
        Assert.Equal("delete WellaVelServer", calls[1]);
    }

    /// <summary>A config for the data folder: the test's port, the admin password given, players without Steam let in, no master server.</summary>
    internal static void WriteConfig(string folder, int port, string adminPassword) => File.WriteAllText(Path.Combine(folder, "server_config.json"),
        "{\"schemaVersion\":5,\"network\":{\"serverName\":\"WellaVel server\",\"port\":" + port + ",\"password\":\"\",\"adminPassword\":\"" + adminPassword +
        "\",\"maxPlayers\":6,\"allowNonSteam\":true,\"pauseWhenEmpty\":false,\"welcomeMessage\":\"\",\"masterServer\":\"\",\"showPlayerNamesOnWeb\":true}," +
        "\"world\":{\"activeWorld\":\"world\",\"startSave\":\"\",\"newWorldSeed\":3,\"newWorldHalfSize\":128,\"autosaveMinutes\":5}}");

    private string Log()
    {
        // Returning an empty string while the logs folder is missing lets WaitFor conditions be
        // polled before the server has written anything. Once it exists, every server-*.log file
        // is read and joined.
        string folder = Path.Combine(_folder, "logs");
        return Directory.Exists(folder)
            ? string.Join("\n", Directory.GetFiles(folder, "server-*.log").Select(f => File.ReadAllText(f)))
            : "";
    }

    /// <summary>Runs the CLI as the program does and returns its exit code and first line.</summary>
    private (int, string) Cli(params string[] words)
    {
        var output = new StringWriter();
        TextWriter console = Console.Out;
        // WellaVelCli.Run writes to Console.Out, so its output is captured here. The previous
        // writer is restored in finally even if Run throws.
        Console.SetOut(output);
        try
        {
            // The test's -cli and -port arguments go first, and the caller's words follow.
            int code = WellaVelCli.Run(new[] { "-cli", "-port", _port.ToString() }.Concat(words).ToArray());
            string first = output.ToString().Split('\n')[0].Trim();
            // A reply starting with World is cut to its first 13 characters, exactly World
            // "world". Any other reply is cut before its first '('.
            return (code, first.StartsWith("World") ? first.Substring(0, 13) : first.Split('(')[0].Trim());
        }
        finally
        {
            Console.SetOut(console);
        }
    }

    /// <summary>The built Server.exe beside the tests (the loaded assembly may be a shadow copy without its neighbours).</summary>
    private static string ServerExe => Path.Combine(AppContext.BaseDirectory, "Server.exe");

    /// <summary>Runs the built Server.exe to its end and returns its exit code and output.</summary>
    private static int RunServerExe(string scLog, out string output, params string[] args)
    {
        using Process process = StartServerExe(scLog, args);
        // Standard output is read to its end before WaitForExit, so a child that fills the
        // redirected pipe is not left waiting for a reader.
        output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return process.ExitCode;
    }

    /// <summary>Starts the built Server.exe under Mono with the sc.exe stand-in first on the PATH.</summary>
    internal static Process StartServerExe(string scLog, params string[] args)
    {
        string root = AppContext.BaseDirectory;
        // Climbs from the test's output folder to the folder holding FenraTix.sln, which contains
        // the stubs folder.
        while (!File.Exists(Path.Combine(root, "FenraTix.sln")))
        {
            root = Path.GetDirectoryName(root);
        }
        // Each argument is wrapped in double quotes, so a data folder path with spaces stays one
        // argument.
        var start = new ProcessStartInfo("mono", "\"" + ServerExe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
        {
            // Redirection and changes to EnvironmentVariables both need UseShellExecute off.
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        // The stubs/sc folder goes ahead of the inherited PATH, so an sc started by the program is
        // looked up there first. SC_STUB_LOG names the file whose lines the service test reads
        // back.
        start.EnvironmentVariables["PATH"] = Path.Combine(root, "stubs", "sc") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        start.EnvironmentVariables["SC_STUB_LOG"] = scLog;
        return Process.Start(start);
    }

    /// <summary>Runs the window's message loop until the condition holds.</summary>
    private static void Pump(Func<bool> condition) => Loopback.WaitFor(() =>
    {
        // DoEvents runs the messages queued for this thread before each check, so the window keeps
        // handling input while the test waits.
        Application.DoEvents();
        return condition();
    });

    private static void Click(Control root, string text) => Find<Button>(root, b => b.Text == text).PerformClick();

    private static T Find<T>(Control root, Func<T, bool> match) where T : Control
    {
        // Depth-first search: each child is tested before its own children, and the first match in
        // control order wins. Null means nothing under root matched.
        foreach (Control child in root.Controls)
        {
            if (child is T found && match(found))
            {
                return found;
            }
            T inner = Find(child, match);
            if (inner != null)
            {
                return inner;
            }
        }
        return null;
    }
}
