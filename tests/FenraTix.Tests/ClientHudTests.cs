/*
 * Drives the game client as a player would, through a ClientHost on a fresh data folder, and
 * checks the text dumps that ShowUntil returns. StartSolo is the shared start of every test here
 * and of another test class: it opens a new solo world and returns only once that world runs. Chat
 * sends both chat and slash commands with the Enter, type, Enter sequence. Each test's steps build
 * on the state the earlier ones left, so their order matters.
 */
using System.IO;
using Xunit;

namespace FenraTix.Tests;

/// <summary>The game client's HUD in a solo world, driven through the example host as a player uses it.</summary>
public sealed class ClientHudTests : IDisposable
{
    /// <summary>
    /// xUnit makes one instance per test, so each client gets its own GUID-named temp folder with
    /// no saves, profile or options from another test.
    /// </summary>
    private readonly string _data = Path.Combine(Path.GetTempPath(), "fenratix-hud-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // An IOException, such as one from a file the client still holds, is swallowed rather than
        // failing the test.
        try { Directory.Delete(_data, true); } catch (IOException) { }
    }

    /// <summary>Opens a new solo world from the menu and waits for its status line and welcome.</summary>
    internal static ClientHost StartSolo(string data)
    {
        var client = new ClientHost(data);
        client.Send("click play-solo-button", "type solo-world-name Testland", "type solo-seed 42", "click solo-new");
        client.ShowUntil("Welcome, Player!");
        // The status label must start with the mode, the world name and a 0, and the same dump
        // must show a tick count, so callers go on only once the world runs.
        Assert.Contains("  ·  Tick ", client.ShowUntil("Label #sim-status: Solo  ·  Testland  ·  0"));
        return client;
    }

    /// <summary>Sends a chat line, as Enter, typing and Enter do.</summary>
    internal static void Chat(ClientHost client, string line) => client.Send("key enter", "wait 5", "type chat-input " + line, "key enter", "wait 20");

    [Fact]
    public void ThePauseMenuSavesByNameLoadsFromTheMenuSavesOnLeavingAndQuits()
    {
        using var client = StartSolo(_data);
        client.Send("key escape", "wait 5");
        client.ShowUntil("The game is paused while this menu is open.");
        client.Send("click pause-keys");
        client.ShowUntil("Esc: menu");
        client.Send("click keys-back", "click pause-options");
        client.ShowUntil("\"Frame cap\": 60");
        // A blank name (a single space) must still save, under the name "save".
        client.Send("click options-back", "click pause-save", "type save-name  ", "click save-confirm");
        client.ShowUntil("Saved as \"save\".");
        client.Send("type save-name Base one", "click save-confirm");
        Assert.Contains("Button: Base one   ·", client.ShowUntil("Saved as \"Base one\"."));
        client.ShowUntil("The host saved the game (Base one).");

        // Paused since the save, the world has not changed: leaving writes no autosave, so the
        // named save is the newest and the first Load.
        client.Send("click save-back", "click pause-main-menu", "wait 30", "click play-solo-button", "click Saves");
        // The dump is awaited for the blank-named save and must also list the named one.
        Assert.Contains("Label: Base one   ·", client.ShowUntil("Label: save   ·"));
        client.Send("click Load");
        client.ShowUntil("Welcome back");
        // Unlike the first leave, continuing and a wait of 120 let the world run before leaving,
        // so this leave must write an autosave, which the next Load opens.
        client.Send("key escape", "wait 5", "click pause-continue", "wait 120", "key escape", "wait 5", "click pause-main-menu", "wait 30",
            "click play-solo-button", "click Saves");
        client.ShowUntil("autosave_01   ·");
        client.Send("click Load");
        client.ShowUntil("Solo  ·  Testland");
        client.Send("key escape", "wait 5", "click pause-quit");
        // Quitting from the pause menu must end the process with code 0 within 30 seconds and
        // leave no exception text in the output.
        Assert.Equal(0, client.WaitForExit());
        Assert.DoesNotContain("Exception:", client.Output);
    }

    [Fact]
    public void ChatReachesTheServerAdminLinesAnswerAsNoticesAndTheTutorialAdvances()
    {
        using var client = StartSolo(_data);
        Chat(client, "hello there");
        client.ShowUntil("Label: Player: hello there");
        Assert.Contains("Step 1 of 13", client.ShowUntil("HALDEN · OBJECTIVE"));

        Chat(client, "/give 1 ferrite 50");
        // The admin command is echoed with a "> " prefix and answered as a notice with the player
        // number and the amount.
        Assert.Contains("Label: > /give 1 ferrite 50", client.ShowUntil("Gave player 1 50 Ferrite"));
        client.ShowUntil("Ferrite 50");
        client.ShowUntil("Step 2 of 13");

        // The spawn menu gives and turns unlimited materials on; the Drill then goes on the
        // Depot under the pointer, the tutorial's next objective.
        client.Send("key f9", "wait 5", "click Basalt Stone", "click +50", "wait 20");
        client.ShowUntil("Basalt Stone 50");
        client.Send("toggle Unlimited materials (build anything for free) on", "wait 20");
        client.ShowUntil("Unlimited materials on for player 1.");
        // Escape closes the spawn menu, and the hotbar 7 building is placed with a left press and
        // release at the pointer's current spot.
        client.Send("key escape", "wait 5", "key 7", "wait 3", "down 0", "wait 2", "up 0", "wait 30");
        client.ShowUntil("Step 3 of 13");
    }

    [Fact]
    public void TheInventoryMovesStacksToAContainerAndTheTrashAndTheMachinePanelSetsARecipeAndAFilter()
    {
        using var client = StartSolo(_data);
        Chat(client, "/unlimited 1");
        Chat(client, "/learn all");
        Chat(client, "/give 1 ferrite 50");
        Chat(client, "/give 1 cuprite 17");
        client.ShowUntil("Cuprite 17   ·   Ferrite 50");

        // A Container (hotbar 6) placed and selected opens beside the player's slots.
        client.Send("key 6", "wait 3", "mouse 960 540", "wait 3", "down 0", "wait 2", "up 0", "wait 10", "down 1", "wait 2", "up 1", "wait 5",
            "down 0", "wait 2", "up 0", "wait 10");
        // A left click places the Container, the right button puts the selection away, and a
        // second left click on the same spot opens its panel, empty at 0/5000.
        client.ShowUntil("Label #container-title: Container (0/5000)");
        client.Send("click 50", "wait 20");
        client.ShowUntil("Container (50/5000): 50 Ferrite");
        client.Send("hold leftShift", "wait 2", "click 50", "wait 2", "release leftShift", "wait 20");
        // A plain click moves the whole 50 stack in, and a Shift-click on the Container's 50 moves
        // half of it back, leaving 25 on each side.
        client.ShowUntil("Container (25/5000): 25 Ferrite");
        client.ShowUntil("Cuprite 17   ·   Ferrite 25");
        client.Send("click machine-close", "wait 5", "key i", "wait 5", "drag 17 > inventory-trash", "wait 20");
        // Dragging the Cuprite stack, labelled by its count 17, onto the trash leaves the drone
        // one Ferrite stack.
        client.ShowUntil("Drone  1/20 stacks (I)   Unlimited materials / Ferrite 25 /");

        // A Blast Kiln (hotbar 8) takes its recipe, then the Ferrite as its input.
        client.Send("key escape", "wait 5", "key 8", "wait 3", "mouse 1400 540", "wait 3", "down 0", "wait 2", "up 0", "wait 10", "down 1", "wait 2",
            "up 1", "wait 5", "down 0", "wait 2", "up 0", "wait 10");
        client.ShowUntil("Blast Kiln: choose a recipe first");
        client.Send("click Ferrite  →  Cast Iron  (2 s)", "wait 20", "click 25", "wait 20");
        // The kiln takes no input until a recipe is set, and then one click moves all 25 Ferrite
        // in.
        client.ShowUntil("recipe: Cast Iron  (click to choose recipe) / In: 25 Ferrite");

        // A Sorter (hotbar 2) sends Ferrite to its left.
        client.Send("click machine-close", "wait 5", "key 2", "wait 3", "mouse 600 540", "wait 3", "down 0", "wait 2", "up 0", "wait 10", "down 1",
            "wait 2", "up 1", "wait 5", "down 0", "wait 2", "up 0", "wait 10");
        client.ShowUntil("DropdownField \"Left\": Nothing");
        client.Send("choose Left Ferrite", "wait 20");
        client.ShowUntil("left Ferrite, front everything else, right nothing");
    }

    [Fact]
    public void TheMatrixUnlocksANodeTheShopSellsPaintForRecycledCreditsAndStatsAndHandbookShowIt()
    {
        using var client = StartSolo(_data);
        client.Send("key b", "wait 5");
        client.ShowUntil("Needs 15 more Structural Telemetry.");
        client.Send("click Learn as admin", "wait 30");
        // Learning as admin unlocks the node even with 15 Telemetry still missing.
        Assert.Contains("Label: Logistics I\nLabel: Unlocked", client.ShowUntil("Label: Unlocked"));

        // Logistics I brings the Recycler: a Container belted into one turns Cast Iron into credits.
        Chat(client, "/unlimited 1");
        Chat(client, "/give 1 castiron 180");
        client.Send("key escape", "wait 5", "key q", "wait 5", "click build-tab-Production", "click Recycler", "wait 3", "mouse 960 760", "wait 3",
            "down 0", "wait 2", "up 0", "wait 10", "down 1", "wait 2", "up 1", "wait 5", "key 6", "wait 3", "mouse 960 540", "wait 3", "down 0", "wait 2",
            "up 0", "wait 10", "down 1", "wait 2", "up 1", "wait 5", "key 1", "wait 3", "down 0", "wait 5", "mouse 960 650", "wait 5", "mouse 960 760",
            "wait 5", "up 0", "wait 20", "down 1", "wait 2", "up 1", "wait 5", "mouse 960 540", "wait 3", "down 0", "wait 2", "up 0", "wait 10",
            "click 100", "wait 60", "click 80", "wait 10", "click machine-close", "wait 5", "key k", "wait 5");
        // The send builds a Recycler, a Container and a belt (hotbar 1) dragged from the
        // Container's spot to the Recycler's. It then moves 100 and 80 Cast Iron (all 180) into
        // the Container and opens the shop. The newline means the line must end right at the
        // price.
        client.ShowUntil("Button: Blue drone paint   ·   500 credits\n", 120);
        client.Send("click Blue drone paint   ·   500 credits", "wait 20");
        client.Send("click Use Blue", "wait 20");
        client.ShowUntil("Button: Blue  (on your drone)");

        client.Send("key escape", "wait 5", "key t", "wait 5");
        client.ShowUntil("Button: Cast Iron   +0 / -");
        client.Send("key escape", "wait 5", "key h", "wait 5", "click Cast Iron", "wait 5");
        client.ShowUntil("HOW TO GET IT");
        client.Send("key escape", "wait 5");
        // Escape closes the handbook, so the objective dump must not hold its entry.
        Assert.DoesNotContain("HOW TO GET IT", client.ShowUntil("HALDEN · OBJECTIVE"));
    }
}
