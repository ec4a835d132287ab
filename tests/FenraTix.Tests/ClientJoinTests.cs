/*
 * Runs several client processes against each other over loopback: Host() starts a client that
 * hosts a password-protected world, and a second client joins it by address or finds it through
 * the LAN and favourites tabs. One test instead runs a server and a master server with the client
 * inside private namespaces, so a fixed name can point at this machine. Each test instance has its
 * own temp folder, with a sub-folder for each process, and a port from Loopback chosen when the
 * instance is made.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace FenraTix.Tests;

/// <summary>Hosting from the menu and joining from a second client, through the example host as players do.</summary>
public sealed class ClientJoinTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "fenratix-join-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Host() hosts on this port and the player types it in, so both sides of a test agree on it.
    /// </summary>
    private readonly int _port = Loopback.FreePort();

    public void Dispose()
    {
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }

    [Fact]
    public void AHostedWorldLetsInTheRightPasswordAndRefusesAWrongOne()
    {
        using ClientHost host = Host();
        using var player = new ClientHost(Path.Combine(_folder, "player"));
        player.Send("click join-server-button", "toggle join-without-steam on", "type join-address 127.0.0.1", "type join-port " + _port,
            "type join-password wrong", "type join-test-name Bea", "click join-connect");
        player.ShowUntil("Label #join-status: Wrong password.");
        player.Send("type join-password secret", "click join-connect");
        player.ShowUntil("Welcome to WellaVel server, Bea!", 90);
        player.ShowUntil("Label #sim-status: WellaVel server  ·  Alpha");
        Assert.DoesNotContain("not found:", player.Output);
    }

    [Fact]
    public void TheLanTabListsTheHostAndFavouriteAndForgetAddAndRemoveIt()
    {
        using ClientHost host = Host();
        using var player = new ClientHost(Path.Combine(_folder, "player"));
        player.Send("click join-server-button", "click servers-lan");
        player.ShowUntil("WellaVel server   ·   Alpha   ·   1/6");
        player.Send("click Favourite", "click servers-favourites");
        // A favourite is stored and shown by its address and the test's port.
        Assert.Contains("127.0.0.1:" + _port, player.ShowUntil("Button: Forget"));
        player.Send("click Forget");
        player.ShowUntil("No favourites yet.");
        Assert.DoesNotContain("not found:", player.Output);
    }

    [Fact]
    public void TheInternetTabListsAServerOfTheMasterServerAndJoinsIt()
    {
        // master.example, the name the client asks, is this machine only inside the namespaces of
        // the script, where the master server stand-in and Server.exe run beside the client.
        string server = Path.Combine(_folder, "server");
        Directory.CreateDirectory(server);
        File.WriteAllText(Path.Combine(server, "server_config.json"),
            "{\"schemaVersion\":5,\"network\":{\"serverName\":\"Listed\",\"port\":27015,\"password\":\"\",\"adminPassword\":\"\",\"maxPlayers\":6," +
            "\"allowNonSteam\":true,\"pauseWhenEmpty\":true,\"welcomeMessage\":\"\",\"masterServer\":\"127.0.0.1:27050\",\"showPlayerNamesOnWeb\":true}," +
            "\"world\":{\"activeWorld\":\"world\",\"startSave\":\"\",\"newWorldSeed\":3,\"newWorldHalfSize\":128,\"autosaveMinutes\":5}}");
        File.WriteAllText(Path.Combine(_folder, "hosts"), "127.0.0.1 localhost master.example\n");
        string script = Path.Combine(_folder, "namespace.sh");
        // Inside the namespaces, the script brings loopback up and bind-mounts the hosts file over
        // /etc/hosts, exiting 1 if either fails. It starts the master server on 27050 and the
        // server in the background with their output discarded, then execs the client.
        File.WriteAllText(script, $"""
            ip link set lo up && mount --bind "{_folder}/hosts" /etc/hosts || exit 1
            mono "{Path.Combine(AppContext.BaseDirectory, "MasterServer.exe")}" 27050 "{_folder}/master" >/dev/null 2>&1 &
            mono "{Path.Combine(AppContext.BaseDirectory, "Server.exe")}" -nogui -data "{server}" </dev/null >/dev/null 2>&1 &
            exec "$@"

            """);

        // unshare's --kill-child makes the server and master server end along with the client.
        using var player = new ClientHost(Path.Combine(_folder, "player"), script);
        // The client lists the server only after the server has registered, so this waits up to 90
        // seconds for that line in its log.
        Loopback.WaitFor(() => ServerLog(server).Contains("Master server: Listed on"), 90);
        player.Send("click join-server-button");
        // The row holds the name, world, 0 of 6 players and the port from the written config.
        player.ShowUntil("Listed   ·   world   ·   0/6   ·   127.0.0.1:27015");
        player.Send("click Join");
        player.ShowUntil("Welcome to Listed, Player!", 90);
        player.ShowUntil("Label #sim-status: Listed  ·  world");
        Assert.DoesNotContain("not found:", player.Output);
    }

    [Fact]
    public void AnAddressWhereNothingAnswersEndsTheJoin()
    {
        // The listener takes the connection (the system does) and never says a word.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        try
        {
            using var player = new ClientHost(Path.Combine(_folder, "player"));
            player.Send("click join-server-button", "type join-port " + ((IPEndPoint)silent.LocalEndpoint).Port, "click join-connect");
            player.ShowUntil("Label #join-status: The server did not answer.", 45);
        }
        finally
        {
            // The listener stops even when the wait above fails.
            silent.Stop();
        }
    }

    /// <summary>A client that hosts "Alpha" on the test's port with the password "secret", in play.</summary>
    private ClientHost Host()
    {
        var host = new ClientHost(Path.Combine(_folder, "host"));
        try
        {
            host.Send("click host-game-button", "type host-world-name Alpha", "type host-port " + _port, "type host-password secret", "click host-new");
            // The host counts as ready only once its status line shows the port and the world.
            host.ShowUntil("Label #sim-status: Host :" + _port + "  ·  Alpha", 90);
            return host;
        }
        catch
        {
            // If the host never reaches play, its process is killed before the failure is
            // rethrown.
            host.Dispose();
            throw;
        }
    }

    internal static string ServerLog(string server)
    {
        string logs = Path.Combine(server, "logs");
        // Returns all server-*.log texts joined by newlines, or "" before the logs folder exists,
        // so WaitFor keeps polling.
        return Directory.Exists(logs) ? string.Join("\n", Directory.GetFiles(logs, "server-*.log").Select(File.ReadAllText)) : "";
    }
}
