using System.ServiceProcess;

namespace FenraTix.Server;

/// <summary>
/// The server as a Windows service: it starts when Windows does, with nobody logged on, and
/// keeps the world open the way an internet game should.
///
/// A service runs on the system's own thread pool, so all the real work is left to
/// <see cref="ServerRunner"/> - the same object the window uses - and the two ways of running
/// it cannot drift apart.
/// </summary>
internal sealed class ServerService : ServiceBase
{
    /// <summary>The name the server is registered under with Windows.</summary>
    public const string Name = "WellaVelServer";

    /// <summary>
    /// Handed to each new ServerRunner as given, and made absolute there.
    /// </summary>
    private readonly string _folder;
    private ServerRunner _runner;
    private CliListener _cli;

    public ServerService(string folder)
    {
        _folder = folder;
        ServiceName = Name;

        // Allowed explicitly: a service that may not be stopped cleanly is one Windows
        // reboots underneath.
        CanStop = true;
        // Lets Windows ask for a clean stop at system shutdown, so the world is closed and saved
        // rather than cut off.
        CanShutdown = true;
    }

    protected override void OnStart(string[] args)
    {
        _runner = new ServerRunner(_folder);
        // Start returns while the server is still opening, so OnStart finishes quickly, as the
        // service manager expects.
        _runner.Start();

        // An administrator can talk to the running server from any window, the way they could
        // when it lived on a terminal - and there is no terminal any more, so this is how.
        _cli = new CliListener(_runner);
        _cli.Start();
    }

    protected override void OnStop() => StopServer();
    protected override void OnShutdown() => StopServer();

    /// <summary>
    /// The listener is stopped first, so no new commands come in while the runner is shutting down.
    /// </summary>
    private void StopServer()
    {
        _cli?.Stop();
        // Waits for the runner with the 20-second limit in ServerRunner.Stop.
        _runner?.Stop();
    }
}
