/*
 * Runs the dedicated server executable headless against a fresh temporary data folder with its own
 * config and port, then drives one or two game clients through scripted input to check what
 * players see. The constructor writes the config and starts the process, and Dispose kills it if
 * it is still running and deletes the folder, so each test gets its own server. Join waits for the
 * server log to report that clients can connect, fills in the join screen, and returns a client
 * only once its status bar shows a tick count. Results are read back from client screens, from the
 * server log and from save files under the data folder.
 */
using System.Diagnostics;
using System.IO;
using FenraTix.Networking.Saves;
using FenraTix.Simulation.Entities;
using FenraTix.Simulation.Grid;
using Xunit;

namespace FenraTix.Tests;

/// <summary>The game client joined to a running dedicated server (Server.exe -nogui), driven through the example host as players do.</summary>
public sealed class ClientServerTests : IDisposable
{
    /// <summary>
    /// A new GUID per instance keeps repeated or parallel runs from sharing a data folder or log.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "fenratix-dedicated-" + Guid.NewGuid().ToString("N"));
    private readonly int _port = Loopback.FreePort();
    private readonly Process _server;

    public ClientServerTests()
    {
        Directory.CreateDirectory(Data);
        // The string written here is also what the admin test logs in with after its wrong
        // attempt.
        ServerProgramTests.WriteConfig(Data, _port, "secret");
        _server = ServerProgramTests.StartServerExe(Path.Combine(_folder, "sc.log"), "-nogui", "-data", Data);
        // Starts draining the process's redirected output so an unread pipe cannot stall the
        // server.
        _server.BeginOutputReadLine();
    }

    private string Data => Path.Combine(_folder, "server");

    public void Dispose()
    {
        // Skipped when the quit test has already made the server exit.
        if (!_server.HasExited)
        {
            _server.Kill();
        }
        _server.Dispose();
        // Files can still be held open at this point; the error is ignored so cleanup never fails
        // a test.
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }

    [Fact]
    public void TwoPlayersSeeEachOtherInThePlayersPanelAndChatReachesTheOtherAndTheServerLog()
    {
        using ClientHost ada = Join("Ada");
        using ClientHost bob = Join("Bob");
        // The first player's panel must mark them as "you" and list the second player right after
        // a line ending in " ms".
        Assert.Contains("Label: Ada (you)", ada.ShowUntil(" ms\nLabel: Bob\n"));
        bob.ShowUntil("Label: Bob (you)");
        ClientHudTests.Chat(ada, "hello bob");
        bob.ShowUntil("Label: Ada: hello bob");
        // Chat must reach the server log as well as the other client; WaitFor polls the log until
        // the line appears.
        Loopback.WaitFor(() => ClientJoinTests.ServerLog(Data).Contains("[chat] Ada: hello bob"));
        ClientHudTests.Chat(ada, "/status");
        // Without an admin login, /status gets this refusal rather than the server status.
        ada.ShowUntil("Label: You are not logged in as admin.");
    }

    [Fact]
    public void TheAdminPanelRunsTheServerAndActsOnAPlayerWhoseBuildingTheOthersAndTheServerSee()
    {
        using ClientHost ada = Join("Ada");
        using ClientHost bob = Join("Bob");
        // Escape opens the pause menu; a wrong password is tried first to see the refusal.
        ada.Send("key escape", "wait 5", "click pause-admin", "type admin-password wrong", "click admin-login-button");
        ada.ShowUntil("Label: Wrong admin password.");
        ada.Send("type admin-password secret", "click admin-login-button");
        // The login reply lists the players, where the second player has id 2 and no Steam
        // identity.
        Assert.Contains("Label: 2: Bob  [no Steam (bob)]", ada.ShowUntil("Label: Logged in as admin. Type /help for commands."));
        ada.Send("click admin-status", "click admin-pause");
        bob.ShowUntil("Label: An admin paused the game.");
        // Resumes, saves to slot 3, lists worlds and saves, broadcasts, runs "players" and ops the
        // second player; the loop below checks that each reply reached the panel.
        ada.Send("click admin-resume", "type admin-slot 3", "click admin-save", "click admin-worlds", "click admin-saves", "type admin-say Hi all",
            "click admin-say-button", "type admin-command players", "click admin-run", "click Op");
        string panel = ada.ShowUntil("Label: Bob is now an admin.");
        foreach (string reply in new[] { "World \"world\" (seed 3), tick ", "Label: Paused.", "Label: Running.", "Label: Saved world/manual_slot_03.",
            "Label: * world ", "Label: manual_slot_03 ", "Label: Said: Hi all", "Label: 2: Bob  [no Steam (bob)]\nLabel: Bob is now an admin.", "Button: Deop" })
        {
            Assert.Contains(reply, panel);
        }
        bob.ShowUntil("Label: [Ada] Hi all");

        // Bob, an admin now, builds a Container for free where Ada's pointer rests.
        ClientHudTests.Chat(bob, "/unlimited 2");
        // The HUD line proves the /unlimited command took effect, which needs the admin rights
        // just granted.
        bob.ShowUntil("Drone  0/20 stacks (I)   Unlimited materials");
        // Both clients point at the same screen centre, so the hover check on the other client
        // lands on this building.
        bob.Send("key 6", "wait 3", "mouse 960 540", "wait 3", "down 0", "wait 2", "up 0", "wait 30", "down 1", "wait 2", "up 1");
        ada.Send("click admin-back", "click pause-continue", "wait 5", "mouse 960 540");
        ada.ShowUntil("#hover-info: Container (0/5000): empty / Built by Bob");
        ClientHudTests.Chat(ada, "/save built");
        ada.ShowUntil("Label: Saved world/built.");
        Entity built = new SaveStore(Path.Combine(Data, "worlds", "world", "saves")).Load(Worlds.Definitions, "built").EntityAt(new GridPos(-1, -1));
        // Owner 2 is the second player's id from the panel; the null-conditionals turn a missing
        // entity into a failed comparison instead of an exception.
        Assert.Equal(("Container", 2), (built?.Definition.Name, built?.OwnerId ?? 0));

        // Loading the save from before the Container rebuilds the game scene, whose panel still answers.
        ada.Send("key escape", "wait 5", "click pause-admin", "type admin-load-name manual_slot_03", "click admin-load");
        ada.ShowUntil("Label: Now playing the world \"world\".");
        ada.Send("wait 10");
        // manual_slot_03 was saved before the Container existed, so after the load the hover text
        // no longer names its builder.
        Assert.DoesNotContain("Built by Bob", ada.ShowUntil("Label #sim-status: "));
        ada.Send("key escape", "wait 5", "click pause-admin", "click Kick");
        ada.ShowUntil("Label: Kicked player 2.");
        bob.ShowUntil("Label #notice: Kicked by an admin.");
    }

    [Fact]
    public void APlayerLeavesByThePauseMenuIsWelcomedBackAndReturnsToTheMenuWhenTheServerStops()
    {
        using ClientHost ada = Join("Ada");
        ada.Send("key escape", "wait 5");
        // While connected to a server the pause menu disables Save.
        Assert.Contains("Button #pause-save: Save (disabled)", ada.ShowUntil("Connected to a server: the game keeps running, and the server saves it."));
        ada.Send("click pause-main-menu");
        ada.ShowUntil("Button #join-server-button");
        // The server must record the leave before the rejoin, which is then greeted as a return.
        Loopback.WaitFor(() => ClientJoinTests.ServerLog(Data).Contains("Ada left."));
        ada.Send("click join-server-button", "click join-connect");
        ada.ShowUntil("Welcome back to WellaVel server, Ada! You were last here ", 90);

        // "quit" on standard input stops the server; the client must be told before the process
        // exits within 30000 ms.
        _server.StandardInput.WriteLine("quit");
        _server.StandardInput.Flush();
        ada.ShowUntil("Label #notice: The server is shutting down.");
        Assert.True(_server.WaitForExit(30000));
    }

    /// <summary>A client that joins the server directly, without Steam, as <paramref name="name"/>, in play.</summary>
    private ClientHost Join(string name)
    {
        var player = new ClientHost(Path.Combine(_folder, name));
        try
        {
            Loopback.WaitFor(() => ClientJoinTests.ServerLog(Data).Contains("WellaVelCLI can connect"), 90);
            player.Send("click join-server-button", "toggle join-without-steam on", "type join-address 127.0.0.1", "type join-port " + _port,
                "type join-test-name " + name, "click join-connect");
            player.ShowUntil($"Welcome to WellaVel server, {name}!", 90);
            Assert.Contains("  ·  Tick ", player.ShowUntil("Label #sim-status: WellaVel server  ·  world  ·  "));
            return player;
        }
        catch
        {
            // Closes the client's process when joining fails, then rethrows the original error.
            player.Dispose();
            throw;
        }
    }
}
