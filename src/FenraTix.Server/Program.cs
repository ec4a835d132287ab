using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Text;

namespace FenraTix.Server;

/// <summary>
/// Startup. The ways to run the same server:
///
/// * GUI window (the default, used from a double-click on the exe) — a window with Start/Stop,
///   live player and resource charts.
/// * -nogui — headless console, as before.
/// * -cli — talks to the running server over its localhost command port instead of opening
///   another one that would fight over the port and the database. With a command on the
///   same line it runs a single command and exits (so scripts and cron can use it);
///   without one it opens an interactive prompt.
/// * -install-service / -uninstall-service — registers/removes it as a Windows service.
///
/// A named mutex keeps a second instance from starting against the same data folder.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Passed to AttachConsole to mean the console of the process that started this one.
    /// </summary>
    private const int AttachParentProcess = -1;

    [DllImport("kernel32.dll")] private static extern bool AllocConsole();

    [DllImport("kernel32.dll")] private static extern bool AttachConsole(int processId);

    [STAThread]
    private static int Main(string[] args)
    {
        // Worked out before any mode is picked, since the service install and the mutex both
        // depend on it.
        var folder = DataFolder(args);
        var headless = HasFlag(args, "nogui");

        // Checked before the mutex, because the CLI must run while the server holds it.
        if (HasFlag(args, "cli"))
        {
            AttachOrAllocConsole();
            return WellaVelCli.Run(args);
        }

        if (HasFlag(args, "install-service") || HasFlag(args, "uninstall-service"))
        {
            AttachOrAllocConsole();
            return InstallService(HasFlag(args, "install-service"), folder);
        }

        // Checked before the mutex, so the service host never takes it.
        if (HasFlag(args, "service"))
        {
            // The SCM service host runs headless: no window, no console.
            Directory.SetCurrentDirectory(folder);
            ServiceBase.Run(new ServerService(folder));
            return 0;
        }

        // The mutex is held for the whole run by the using; it is released only when Main returns.
        using var mutex = new Mutex(true, MutexName(folder), out var createdNew);
        if (!createdNew)
        {
            if (headless)
            {
                // A headless second instance has no console yet, so one is opened to show the
                // message.
                AllocConsole();
                Console.WriteLine("A WellaVel server is already running with this data folder.");
            }
            else
            {
                MessageBox.Show("A WellaVel server is already running with this data folder.",
                    "WellaVel Server", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            return 1;
        }

        return headless ? RunInConsole(folder) : RunWindow(folder);
    }

    private static int RunWindow(string folder)
    {
        ApplicationConfiguration.Initialize();
        System.Windows.Forms.Application.Run(new ServerWindow(folder));
        return 0;
    }

    /// <summary>
    /// Matches with any number of leading dashes and any case, and anywhere in args, so a command
    /// word like "cli" would also match.
    /// </summary>
    private static bool HasFlag(string[] args, string name) =>
        args.Any(a => a.TrimStart('-').Equals(name, StringComparison.OrdinalIgnoreCase));

    private static void AttachOrAllocConsole()
    {
        // Double-clicked, there is no console to attach to; run from cmd.exe, there is.
        if (!AttachConsole(AttachParentProcess))
        {
            AllocConsole();
        }
    }

    /// <summary>
    /// Registers the server as a Windows service (runs with no user logged on) by calling
    /// sc.exe. It has to run elevated; when it isn't, sc.exe fails and that is reported.
    /// </summary>
    private static int InstallService(bool install, string folder)
    {
        // The -data path is baked into the service command line so the service uses the same
        // folder it was installed from.
        var exe = System.Reflection.Assembly.GetEntryAssembly()?.Location ?? Path.Combine(AppContext.BaseDirectory, "Server.exe");
        var arguments = install
            ? $"create WellaVelServer binPath= \"\\\"{exe}\\\" -service -data \\\"{folder.TrimEnd('\\')}\\\"\" start= auto DisplayName= \"WellaVel Server\""
            : "delete WellaVelServer";
        var psi = new System.Diagnostics.ProcessStartInfo("sc.exe", arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        };
        using (var process = System.Diagnostics.Process.Start(psi)!)
        {
            // Output is read to the end before WaitForExit so a full pipe can't block sc.exe.
            Console.WriteLine(process.StandardOutput.ReadToEnd().Trim());
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                Console.WriteLine("sc.exe failed. Run this from a command prompt opened as administrator.");
                return process.ExitCode;
            }
        }
        Console.WriteLine(install
            ? $"Installed. Start it with: sc start WellaVelServer   (data folder: {folder})"
            : "Removed. (Stop it first with: sc stop WellaVelServer)");
        return 0;
    }

    private static int RunInConsole(string folder)
    {
        AttachOrAllocConsole();

        var runner = new ServerRunner(folder);
        var cli = new CliListener(runner);

        Console.CancelKeyPress += (_, e) =>
        {
            // Cancels the process kill; the server is asked to quit and the loop below exits once
            // it has stopped.
            e.Cancel = true; // saving on the way out shouldn't be cut off
            runner.Command("/quit");
        };

        // Console.ReadLine blocks, so commands are read on a background thread.
        var inputThread = new Thread(() =>
        {
            while (Console.ReadLine() is { } line)
            {
                if (line.Trim().Length > 0)
                {
                    // Lines typed without a leading slash are treated as commands by adding one.
                    runner.Command(line.Trim().StartsWith("/") ? line.Trim() : "/" + line.Trim());
                }
            }
        }) { IsBackground = true };

        runner.Start();
        cli.Start();
        inputThread.Start();

        // Log entries are printed here on the main thread, polled every 50 ms, so console output
        // comes from one place.
        while (!runner.HasStopped)
        {
            while (runner.TryTakeLog(out var entry))
            {
                Console.WriteLine(entry);
            }
            Thread.Sleep(50);
        }
        // Drains what was logged between the last poll and the stop, e.g. save messages.
        while (runner.TryTakeLog(out var entry))
        {
            Console.WriteLine(entry);
        }
        return 0;
    }

    private static string DataFolder(string[] args)
    {
        // Stops one short of the end so a trailing -data or -config with no value is ignored; the
        // first match wins.
        for (var i = 0; i < args.Length - 1; i++)
        {
            var flag = args[i].TrimStart('-').ToLowerInvariant();
            if (flag == "data")
            {
                return Path.GetFullPath(args[i + 1]);
            }

            if (flag == "config")
            {
                // -config names a file, and its directory becomes the data folder.
                return Path.GetDirectoryName(Path.GetFullPath(args[i + 1]))!;
            }
        }

        return AppContext.BaseDirectory;
    }

    /// <summary>
    /// Path case and a trailing backslash are normalised, so "C:\Srv\" and "c:\srv" map to the same
    /// mutex.
    /// </summary>
    private static string MutexName(string folder)
    {
        using var sha = SHA256.Create();
        var idHash = sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(folder).TrimEnd('\\').ToLowerInvariant()));
        // The first 8 bytes of the hash give 16 hex characters, keeping the name short and free of
        // path characters.
        return "WellaVel.Server." + BitConverter.ToString(idHash, 0, 8).Replace("-", "");
    }
}
