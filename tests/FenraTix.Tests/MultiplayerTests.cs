/*
 * Drives real games over loopback. Each test builds a listening ServerHost on a port picked for
 * that test and joins GameSessions to it. Loopback.Play advances both sides until a condition
 * holds, and the test then checks client, server and log state. Everything created goes onto
 * _owned and is disposed in reverse when the test ends. The master-server tests launch a separate
 * MasterServer.exe under mono with its own data folder. The LAN test finds the host through the
 * discovery protocol and ServerBrowser instead of by address.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using FenraTix.Networking;
using FenraTix.Networking.Discovery;
using FenraTix.Networking.Identity;
using FenraTix.Networking.Master;
using FenraTix.Simulation;
using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Commands;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.World;
using Xunit;

namespace FenraTix.Tests;

/// <summary>Players joining a listening host over loopback: by address, through the master server's relay and by LAN discovery.</summary>
public sealed class MultiplayerTests : IDisposable
{
    private static readonly IReadOnlyList<BuildingDefinition> Definitions = BuildingDefinitions.CreatePrototypeSet();
    /// <summary>
    /// Holds hosts, sessions, browsers and master processes in the order they were made; Dispose
    /// walks the list backwards.
    /// </summary>
    private readonly List<IDisposable> _owned = new();
    private readonly List<string> _log = new();
    /// <summary>
    /// xUnit makes a new instance for each test, so each test picks its own game port; FreePort
    /// also checks that port + 2 is free.
    /// </summary>
    private readonly int _port = Loopback.FreePort();

    public void Dispose()
    {
        // Reverse order closes sessions and browsers before the host they talk to. In the master
        // tests it also closes the host before the master process that was started ahead of it.
        for (int i = _owned.Count - 1; i >= 0; i--)
        {
            _owned[i].Dispose();
        }
    }

    private ServerHost Host(ServerSettings settings)
    {
        // The port overwrites whatever the caller set, so every host in a test listens on _port.
        settings.Port = _port;
        settings.PauseWhenEmpty = false;
        // A size-128 world on seed 9; the master test later reads this seed back as "9".
        var world = new SimWorld(Definitions, WorldGenerator.Generate(128, 9, 7), playerOnly: true);
        ServerHost host = ServerHost.InMemory(Definitions, world, settings, null, listen: true);
        // Log lines are added under the same lock the chat test takes to read them.
        host.Log += line => { lock (_log) _log.Add(line); };
        _owned.Add(host);
        return host;
    }

    private T Own<T>(T thing) where T : IDisposable
    {
        _owned.Add(thing);
        return thing;
    }

    /// <summary>
    /// Joins by address under the given name; the session is owned, so it is closed even when an
    /// assertion fails.
    /// </summary>
    private GameSession Join(string name, string password = "") => Own(GameSession.Join(Definitions, "127.0.0.1", _port, name, password));

    [Fact]
    public void APlayerJoinsByAddressPlaysInLockstepAndChats()
    {
        ServerHost host = Host(new ServerSettings { ServerName = "Loopback" });
        GameSession ada = Join("Ada"), bob = Join("Bob");
        var heard = new List<string>();
        bob.Client.ChatReceived += line => heard.Add(line.Name + ": " + line.Text);
        // Plays both players until Ada has 300 verified ticks and Bob has finished connecting, so
        // the chat below reaches a connected listener.
        Loopback.Play(host, new[] { ada, bob }, () => ada.Client.LastVerifiedTick >= 300 && bob.Client.State == ClientState.Connected);

        Assert.Null(ada.Client.DesyncTick);
        Assert.Equal("Loopback", ada.Client.Welcome.ServerName);
        Assert.Equal("Ada", ada.Client.World.PlayerName(ada.Client.PlayerId));
        ada.Client.SendChat("hello");
        // ChatReceived fills heard on Bob's side; the host also logs the line with a "[chat]"
        // prefix.
        Loopback.Play(host, new[] { ada, bob }, () => heard.Contains("Ada: hello"));
        lock (_log) Assert.Contains("[chat] Ada: hello", _log);

        // A join given up while it still connects leaves no socket open: the other end reads to its close.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The join is disposed at once, before the listener has accepted it; the pending
        // connection is accepted only afterwards.
        GameSession.Join(Definitions, "127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, "Cy", "").Dispose();
        using TcpClient accepted = listener.AcceptTcpClient();
        listener.Stop();
        // With a five-second timeout, a socket left open makes Read throw and fails the test; a
        // closed one reads 0 and ends the loop.
        accepted.ReceiveTimeout = 5000;
        while (accepted.GetStream().Read(new byte[256], 0, 256) > 0)
        {
        }
    }

    [Fact]
    public void AnAdminRunsStatusAndTheServerKicksAndBansPlayers()
    {
        ServerHost host = Host(new ServerSettings { AdminPassword = "root" });
        GameSession ada = Join("Ada");
        var replies = new List<string>();
        ada.Client.AdminOutput += lines => replies.AddRange(lines);
        Loopback.Play(host, new[] { ada }, () => ada.Client.State == ClientState.Connected);
        ada.Client.LoginAsAdmin("root");
        // Admin commands are sent only once the login has come back as IsAdmin.
        Loopback.Play(host, new[] { ada }, () => ada.Client.IsAdmin);
        ada.Client.SendAdminCommand("/status");
        Loopback.Play(host, new[] { ada }, () => replies.Any(r => r.StartsWith("World \"world\"")));

        // The kick runs as from the console and must answer with exactly one line.
        Assert.Equal($"Kicked player {ada.Client.PlayerId}.", host.Console.Execute($"/kick {ada.Client.PlayerId}", true).Single());
        Loopback.Play(host, new[] { ada }, () => ada.Client.State == ClientState.Rejected);
        Assert.Equal("Kicked by an admin.", ada.Client.StatusMessage);

        // A kicked name can join again; the ban that follows passes a reason, which the client
        // then shows as its status message.
        GameSession again = Join("Ada");
        Loopback.Play(host, new[] { again }, () => again.Client.State == ClientState.Connected);
        host.Console.Execute($"/ban {again.Client.PlayerId} griefing", true);
        Loopback.Play(host, new[] { again }, () => again.Client.State == ClientState.Rejected);
        Assert.Equal("griefing", again.Client.StatusMessage);
        Assert.Empty(host.Server.Players);
    }

    [Fact]
    public void TheMasterServerListsTheGameAndKeepsItsReportAndMaps()
    {
        string folder = StartMasterServer(out int masterPort);
        ServerHost host = Host(new ServerSettings { ServerName = "Listed", MasterServer = "127.0.0.1:" + masterPort });
        // A Shaper cabled to a Solar Array: a grid whose demand is the Shaper's 3000 kW.
        Worlds.Run(host.World, Enumerable.Range(1, 19).Select(node => (SimCommand)new UnlockNodeCommand(0, node))
            .Prepend(new SetUnlimitedMaterialsCommand(0, 1, true)).Concat(new[] { Worlds.Place(30, 0, 0), Worlds.Place(4, 3, 0) }).ToArray());
        // Cabling the Solar Array at (0, 0) to the Shaper at (3, 0) leaves a total demand of 3000
        // kW across all grids.
        Worlds.Run(host.World, new ConnectCableCommand(1, new GridPos(0, 0), 0, new GridPos(3, 0), 0));
        Assert.Equal(3000, host.World.Power.Grids.Sum(grid => grid.DemandKw));
        // The kind passed here, "dedicated", is what the listing reports back as Kind.
        host.StartMasterLink("dedicated");
        Loopback.Play(host, new GameSession[0], () => host.MasterStatus?.StartsWith("Listed") == true);

        var browser = Own(new MasterBrowser());
        browser.Refresh("127.0.0.1:" + masterPort);
        // Poll is driven by hand with a 0.01 step until the browser reports Done.
        Loopback.WaitFor(() => { browser.Poll(0.01); return browser.Done; });
        MasterProtocol.GameInfo game = Assert.Single(browser.Games);
        // The listing shows zero players, since no session joined, along with the host's game
        // port.
        Assert.Equal(("Listed", "world", 0, _port, "dedicated"), (game.Name, game.World, game.Players, game.Port, game.Kind));

        // The master keeps each game's files in a folder named by its GameId, inside the folder it
        // was started with.
        string games = Path.Combine(folder, game.GameId.ToString());
        // The maps and details file can appear after the listing, so the host keeps playing for up
        // to 40 seconds until both files exist.
        Loopback.Play(host, new GameSession[0], () => File.Exists(Path.Combine(games, "world.png")) && File.Exists(Path.Combine(games, "details.json")), 40);
        using JsonDocument details = JsonDocument.Parse(File.ReadAllText(Path.Combine(games, "details.json")));
        Assert.Equal("9", details.RootElement.GetProperty("world").GetProperty("seed").GetString());
        // The world generated with size 128 is reported as 256 studs.
        Assert.Equal(256, details.RootElement.GetProperty("world").GetProperty("sizeStuds").GetInt32());
        Assert.Equal(3000, details.RootElement.GetProperty("power").GetProperty("demandKw").GetDouble());
        foreach (string map in new[] { "area.png", "world.png" })
        {
            // Each map file must begin with the same four fixed header bytes.
            Assert.Equal(new byte[] { 137, 80, 78, 71 }, File.ReadAllBytes(Path.Combine(games, map)).Take(4));
        }
    }

    [Fact]
    public void APlayerJoinsThroughTheMasterServersRelay()
    {
        StartMasterServer(out int masterPort);
        ServerHost host = Host(new ServerSettings { MasterServer = "127.0.0.1:" + masterPort });
        host.StartMasterLink("dedicated");
        // The same registration wait as the listing test; the browser then supplies the GameId the
        // relay join needs.
        Loopback.Play(host, new GameSession[0], () => host.MasterStatus?.StartsWith("Listed") == true);
        var browser = Own(new MasterBrowser());
        browser.Refresh("127.0.0.1:" + masterPort);
        Loopback.WaitFor(() => { browser.Poll(0.01); return browser.Done; });

        var login = new ClientLogin(PlayerIdentity.Unverified("relayed"), "relayed");
        // The player never dials _port: it reaches the game through the master's address and the
        // game's id.
        GameSession player = Own(GameSession.JoinThroughMaster(Definitions, "127.0.0.1:" + masterPort, browser.Games.Single().GameId, login));
        // Reaching 300 verified ticks with no desync shows that lockstep holds through the relay
        // as it does on a direct join.
        Loopback.Play(host, new[] { player }, () => player.Client.LastVerifiedTick >= 300);
        Assert.Null(player.Client.DesyncTick);
        Assert.Equal("relayed", host.Server.Players.Single().Name);
    }

    [Fact]
    public void LanDiscoveryFindsTheServerOnThisMachine()
    {
        ServerHost host = Host(new ServerSettings { ServerName = "On the LAN" });
        Assert.Null(host.DiscoveryError);
        // A query cut short after its header is not answered, and the server goes on answering.
        using (var stray = new UdpClient())
        {
            // Seven bytes go straight to the discovery port. The Refresh below must still find the
            // server, which shows the short query did not stop it.
            stray.Send(new byte[] { (byte)'T', (byte)'G', (byte)'L', (byte)'N', 1, 1, 7 }, 7, new IPEndPoint(IPAddress.Loopback, DiscoveryProtocol.Port));
        }
        // A reply whose name has a length prefix that never ends is not one.
        byte[] reply = DiscoveryProtocol.Reply(1, new ServerAnnouncement { Name = "x" }).Take(6 + 8 + 8 + 4).Concat(Enumerable.Repeat((byte)0xFF, 5)).ToArray();
        Assert.False(DiscoveryProtocol.TryReadReply(reply, out _, out _));
        var browser = Own(new ServerBrowser());
        // An empty address list, so only LAN replies can fill LocalServers.
        browser.Refresh(new (string, int)[0]);
        Loopback.Play(host, new GameSession[0], () =>
        {
            browser.Poll();
            // Matches on the game port, so another server answering on this machine does not
            // count; the wait is capped at 10 seconds.
            return browser.LocalServers.Any(s => s.GamePort == _port);
        }, 10);
        Assert.Equal("On the LAN", browser.LocalServers.First(s => s.GamePort == _port).Name);
    }

    /// <summary>Starts the master server stand-in on a free loopback port; returns its data folder.</summary>
    private string StartMasterServer(out int port)
    {
        port = Loopback.FreePort();
        // A fresh folder under the temp path for every start, so runs never share master data.
        string folder = Path.Combine(Path.GetTempPath(), "fenratix-master-" + Guid.NewGuid().ToString("N"));
        // mono runs the master with the port and the folder as its two arguments; standard output
        // is redirected so its first line can be read.
        var start = new ProcessStartInfo("mono", $"\"{Path.Combine(AppContext.BaseDirectory, "MasterServer.exe")}\" {port} \"{folder}\"")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        };
        Process master = Process.Start(start);
        // Registered before the assert, so a master that fails to start is still killed and its
        // folder removed.
        _owned.Add(new Stop(master, folder));
        // ReadLine blocks until the master prints its first line, so the host connects only after
        // the master reports listening.
        Assert.Contains("listening", master.StandardOutput.ReadLine());
        return folder;
    }

    /// <summary>Ends the master server and removes its folder when the test is done.</summary>
    private sealed class Stop : IDisposable
    {
        private readonly Process _process;
        private readonly string _folder;

        public Stop(Process process, string folder)
        {
            _process = process;
            _folder = folder;
        }

        public void Dispose()
        {
            // Only a running process is killed; WaitForExit makes sure it has ended before its
            // folder is deleted.
            if (!_process.HasExited)
            {
                _process.Kill();
                _process.WaitForExit();
            }
            _process.Dispose();
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }
    }
}
