/*
 * Drives a solo game through the example host with scripted input lines (keys, held keys, mouse
 * moves, button down and up by number, scroll notches, waits and clicks on named controls), then
 * checks the dump that ShowUntil returns and the PlayerPrefs file left in a per-test temp folder.
 * Aim turns a ground cell into the screen position of its centre for the camera's start pose. Any
 * test that uses it must first keep the camera at that pose or bring it back, as the zoom checks
 * do after scrolling out. Hover picks the hover line out of a dump.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

using static FenraTix.Tests.ClientHudTests;

namespace FenraTix.Tests;

/// <summary>The camera, building and tools of a solo game, driven through the example host as a player uses them.</summary>
public sealed class ClientBuildTests : IDisposable
{
    /// <summary>
    /// A fresh folder for each test instance, so one test's PlayerPrefs and saves never reach
    /// another; the camera test reuses it with a second host to read back the saved pose.
    /// </summary>
    private readonly string _data = Path.Combine(Path.GetTempPath(), "fenratix-build-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // An IOException while deleting, such as a file still held open, is swallowed so cleanup
        // cannot fail a test that passed; the folder may then stay behind.
        try { Directory.Delete(_data, true); } catch (IOException) { }
    }

    /// <summary>"mouse" at the centre of ground cell (x, z), seen from the rig's start pose (focus 0,0, distance 30, yaw 0, pitch 55, 60° view, 1920×1080).</summary>
    internal static string Aim(double x, double z)
    {
        // half is tan 30°, about 0.577, the tangent of half the 60° vertical view; the camera sits
        // distance back from the focus at 0,0, tilted down by pitch.
        double pitch = 55 * Math.PI / 180, distance = 30, half = Math.Tan(Math.PI / 6);
        // Camera position with yaw 0: about 24.57 up and 17.21 south of the focus, so it looks
        // north along +z.
        double camY = distance * Math.Sin(pitch), camZ = -distance * Math.Cos(pitch);
        // Vector from the camera to the cell centre (x+0.5, 0, z+0.5); its x part is just x+0.5
        // because the camera's x is 0.
        double dy = -camY, dz = z + 0.5 - camZ;
        // depth is that vector along the view direction and up is its part along the camera's up
        // axis; for cell (0,0), dz ≈ 17.71, so depth ≈ 30.29 and up ≈ 0.41.
        double depth = -dy * Math.Sin(pitch) + dz * Math.Cos(pitch), up = dy * Math.Cos(pitch) + dz * Math.Sin(pitch);
        // Perspective divide, with the horizontal spread widened by the 1920/1080 aspect: for cell
        // (0,0), sx ≈ 960 + 0.5/31.09·960 ≈ 975.4 and sy ≈ 540 + 0.41/17.48·540 ≈ 552.7. A cell
        // just north of the focus therefore lands above the centre, and screen y grows upward.
        double sx = 960 + (x + 0.5) / (depth * half * 1920 / 1080) * 960, sy = 540 + up / (depth * half) * 540;
        // Invariant culture keeps locale marks out of the numbers, and 0:0 rounds to whole pixels,
        // so cell (0,0) gives mouse 975 553.
        return string.Format(CultureInfo.InvariantCulture, "mouse {0:0} {1:0}", sx, sy);
    }

    /// <summary>
    /// Takes the text after #hover-info: up to the line end; a dump without that line also gives
    /// "", so Assert.Equal("", ...) passes for both an empty and a missing hover line.
    /// </summary>
    private static string Hover(string dump) => Regex.Match(dump, "#hover-info: (.*)").Groups[1].Value;

    [Fact]
    public void TheCameraPansZoomsWithinItsLimitsGrabsAndOrbitsAndKeepsItsPoseForTheWorldAndTheDroneLampIsPutOut()
    {
        using (var client = StartSolo(_data))
        {
            // Holding D pans the focus along x; pose[0] below checks the distance covered.
            client.Send("hold d", "wait 30", "release d");
            // Twenty zoom-in notches try to go past the nearest distance, and the saved 6 below
            // shows that the zoom is clamped there.
            for (int i = 0; i < 20; i++) client.Send("scroll 1", "wait 1");
            // The middle button (2) is dragged from y 540 to 340 to grab the ground and move the
            // focus; then the right button (1) is dragged from 960,340 to 1040,260, +80 in x and
            // −80 in y, to orbit the camera.
            client.Send("wait 60", "mouse 960 540", "down 2", "wait 2", "mouse 960 340", "wait 2", "up 2", "wait 2",
                "down 1", "wait 2", "mouse 1000 300", "wait 2", "mouse 1040 260", "wait 2", "up 1", "wait 2");
            // Waits for the 20° that the 80-pixel horizontal drag gives the yaw.
            Assert.Contains("Label: 20°", client.ShowUntil("20°"));
            // Going back to the main menu and then quitting with exit code 0 leaves the lamp
            // setting and the camera pose in PlayerPrefs, which are read below.
            client.Send("key n", "wait 2", "key escape", "wait 5", "click pause-main-menu", "wait 30"); // N puts the drone's lamp out
            client.ShowUntil("play-solo-button");
            client.Send("quit");
            Assert.Equal(0, client.WaitForExit());
        }

        string prefs = File.ReadAllText(Path.Combine(_data, "FenraTix", "WellaVel", "PlayerPrefs.txt"));
        Assert.Matches(@"WellaVel\.DroneLamp\t0", prefs);
        // The pose is stored under a camera| key ending in |Testland|1; its value has five
        // ';'-separated fields, which the asserts read as focus x, focus z, distance, yaw and
        // pitch.
        string[] pose = Regex.Match(prefs, @"camera\|[^\t]*\|Testland\|1\t([^\r\n]*)").Groups[1].Value.Split(';');
        Assert.True(pose.Length == 5 && float.Parse(pose[0], CultureInfo.InvariantCulture) is > 11f and < 13f, string.Join(";", pose)); // 0.5 s of D at 0.8 × 30 units a second
        Assert.True(float.Parse(pose[1], CultureInfo.InvariantCulture) > 0f, "the middle-button grab moved the focus north");
        Assert.Equal("6", pose[2]); // twenty notches in stop at the nearest distance
        Assert.Equal(new[] { "20", "75" }, new[] { pose[3], pose[4] }); // 80 and 80 pixels at 0.25° a pixel

        // A second host on the same folder, started without StartSolo, loads the world again; 20°
        // on the welcome screen shows that the saved yaw came back.
        using var again = new ClientHost(_data);
        again.Send("click play-solo-button", "click Play");
        Assert.Contains("Label: 20°", again.ShowUntil("Welcome back"));
    }

    [Fact]
    public void BuildingsArePlacedRefusedWithAReasonOnLevelsDrawnAsBeltLinesAndRemoved()
    {
        using var client = StartSolo(_data);
        // Aim(0,0) and then key 6 pick the Container tool at the focus with no Cast Iron in stock,
        // so the hover shows the 30 that it costs.
        client.Send(Aim(0, 0), "key 6", "wait 3");
        Assert.Contains("Can't afford: missing 30 Cast Iron", Hover(client.ShowUntil("#tool-name: Container")));
        for (int i = 0; i < 11; i++) client.Send("scroll -1", "wait 1"); // out to 30 × 1.15^11, where a lake and hills are in view
        // At that zoom Aim no longer applies, so the lake and hill points are fixed screen
        // positions.
        client.Send("wait 120", "mouse 490 865", "wait 3");
        client.ShowUntil("Can't build: water (only belts cross rivers and lakes)");
        client.Send("mouse 1810 595", "wait 3");
        client.ShowUntil("Can't build: needs flat ground (only belts go over hills)");
        // Eleven notches back in return to distance 30, the pose that Aim assumes, before cells
        // are aimed at again.
        for (int i = 0; i < 11; i++) client.Send("scroll 1", "wait 1");
        client.Send("wait 120");
        // F9 opens a stock panel where Cast Iron is raised by 1000; a second F9 closes it.
        client.Send("key f9", "wait 2", "click Cast Iron", "click +1000", "key f9", "wait 2");
        client.ShowUntil("Cast Iron 1000");
        // PageUp moves building up one level, where the hover refuses to build without
        // Foundations; PageDown returns to the ground.
        client.Send("key pageUp", "wait 3");
        Assert.Contains("need a Foundation under every cell", Hover(client.ShowUntil("Build level 1")));
        client.Send("key pageDown", "wait 3");
        client.ShowUntil("Ground level");

        // A left click places the Container and key 6 puts the tool away, so the hover then
        // describes the building: 1000 − 30 = 970.
        client.Send("down 0", "wait 2", "up 0", "wait 10", "key 6", "wait 5");
        Assert.Contains("Container (0/5000): empty", client.ShowUntil("Cast Iron 970"));
        client.Send("key 6", "wait 3");
        Assert.Contains("Can't build: something is already there", Hover(client.ShowUntil("#tool-name: Container")));
        // Key 6 puts the tool away again, and a right click on the building removes it, giving
        // back all 30 Cast Iron.
        client.Send("key 6", "wait 3", "down 1", "wait 2", "up 1", "wait 10");
        client.ShowUntil("Cast Iron 1000");

        // Belt tool (key 1): pressing at cell −6 and dragging to −2 along row −4 shows a 5-cell
        // line before anything is placed.
        client.Send("key 1", Aim(-6, -4), "wait 3", "down 0", "wait 3", Aim(-2, -4), "wait 3");
        Assert.Equal("Beltway: 5 cell(s)", Hover(client.ShowUntil("Beltway: 5 cell(s)")));
        client.Send("up 0", "wait 10", "key 1", "wait 3", Aim(-4, -4), "wait 3");
        // Releasing places the line at 1 Cast Iron a cell: 1000 − 5 = 995.
        client.ShowUntil("Cast Iron 995");
        Assert.StartsWith("Beltway: 0 items", Hover(client.ShowUntil("Beltway: 0 items")));
        // Shift with a right click on cell −4 removes the whole line: all 5 Cast Iron come back,
        // and cell −2 at the line's end is empty afterwards.
        client.Send("hold leftShift", "down 1", "wait 2", "up 1", "wait 2", "release leftShift", "wait 10");
        client.ShowUntil("Cast Iron 1000");
        client.Send(Aim(-2, -4), "wait 3");
        Assert.Equal("", Hover(client.ShowUntil("Cast Iron 1000")));
    }

    [Fact]
    public void RAndShiftRTurnWhatIsPlacedAndTheHotbarTakesABuildingDraggedFromTheMenuTillARightClick()
    {
        using var client = StartSolo(_data);
        // R, R, Shift+R: the Container faces east, taking in on its west side and giving out on its east side.
        client.Send("key f9", "wait 2", "click Cast Iron", "click +100", "key f9", "wait 2", "key 6", "wait 2", "key r", "wait 2", "key r", "wait 2",
            "hold leftShift", "key r", "wait 2", "release leftShift", Aim(0.5, 0.5), "wait 2", "down 0", "wait 2", "up 0", "wait 10", "key 1", Aim(-1, 0), "wait 3");
        // Aim(0.5, 0.5) points at the corner shared by cells 0 and 1 on both axes; the belt at
        // cell −1 feeds into the Container, and the belt at cell 2 takes from it.
        Assert.Equal("Beltway into Container   ·   R: turn it another way", Hover(client.ShowUntil("Beltway into Container")));
        client.Send(Aim(2, 0), "wait 3");
        client.ShowUntil("#hover-info: Beltway from Container");

        // Reads the 16th comma-separated value of the saved hotbar (index 15), which the asserts
        // tie to slot S6.
        string Slot16() => Regex.Match(File.ReadAllText(Path.Combine(_data, "FenraTix", "WellaVel", "PlayerPrefs.txt")), @"WellaVel\.Hotbar\t([^\r\n]*)").Groups[1].Value.Split(',')[15];
        // Key 1 puts the belt tool away, Q opens the build menu, and Rail is dragged from the
        // Transport tab onto slot S6, which Shift+6 then selects.
        client.Send("key 1", "wait 2", "key q", "wait 2", "click build-tab-Transport", "drag Rail > S6", "wait 5", "click build-menu-close", "hold leftShift", "key 6", "wait 3", "release leftShift");
        Assert.Contains("Label: S6\nLabel: Rail\n", client.ShowUntil("#tool-name: Rail"));
        // The drag is saved at once: the 16th slot holds 21.
        Assert.Equal("21", Slot16());
        // Right-clicking the slot clears it: Rail is gone from its label, and the saved value
        // drops to −1.
        client.Send("rclick S6", "wait 5");
        client.ShowUntil("Label: S6\nLabel: S7\n");
        Assert.Equal("-1", Slot16());
    }

    [Fact]
    public void TheMoveSignalHandDrillAndScanToolsDoWhatTheySay()
    {
        using var client = StartSolo(_data);
        // Places a Container at cell (0,0) using the 100 Cast Iron just added, then puts the tool
        // away.
        client.Send("key f9", "wait 2", "click Cast Iron", "click +100", "key f9", "wait 2", Aim(0, 0), "key 6", "wait 2", "down 0", "wait 2", "up 0", "wait 2", "key 6", "wait 5");
        client.ShowUntil("Container (0/5000)");
        client.Send("key m", "wait 3");
        client.ShowUntil("Move tool: click a building to pick it up");
        client.Send("down 0", "wait 2", "up 0", "wait 3");
        client.ShowUntil("Moving Container");
        // The second click drops the Container at cell (4,0); hovering there finds it, and cell
        // (0,0) is empty afterwards.
        client.Send(Aim(4, 0), "wait 3", "down 0", "wait 2", "up 0", "wait 10", "key m", "wait 3", Aim(4, 0), "wait 3");
        Assert.StartsWith("Container (0/5000)", Hover(client.ShowUntil("Container (0/5000)")));
        client.Send(Aim(0, 0), "wait 3");
        Assert.Equal("", Hover(client.ShowUntil("#sim-status")));
        // A belt is moved with one click, as a line of one cell.
        client.Send("key 1", Aim(-4, 2), "wait 3", "down 0", "wait 3", "up 0", "wait 10", "key 1", "wait 3", "key m", "wait 3", "down 0", "wait 2", "up 0", "wait 3");
        client.ShowUntil("Moving Beltway");
        // Dropped at cell (−7, 2); key m after each move puts the tool away before hovering.
        client.Send(Aim(-7, 2), "wait 3", "down 0", "wait 2", "up 0", "wait 10", "key m", "wait 3", Aim(-7, 2), "wait 3");
        Assert.StartsWith("Beltway: 0 items", Hover(client.ShowUntil("Beltway: 0 items")));
        // Also checks the client's full output, beyond the dumps, for any logged exception.
        Assert.DoesNotContain("Exception", client.Output);

        client.Send("key l", "wait 3");
        client.ShowUntil("Signal tool: click a sensor or a Logic Gate to start a wire");
        // The second L puts the signal tool away; F starts the hand drill aimed at cell (−22,
        // −14).
        client.Send("key l", "wait 3", "key f", Aim(-22, -14), "wait 3");
        client.ShowUntil("Hand drill: hold the left button to dig Ferrite");
        // Holding the left button for 260 waits digs there; Ferrite 2 is the amount mined in that
        // time.
        client.Send("down 0", "wait 260", "up 0");
        client.ShowUntil("Ferrite 2");
        // F puts the drill away and G opens the scan tool.
        client.Send("key f", "wait 3", "key g", "wait 3");
        client.ShowUntil("Scan / 1");
    }

    [Fact]
    public void APylonFromTheBuildMenuIsCabledToAKilnAndCutAndAGateIsSetAndWiredToAnotherWithTheSignalTool()
    {
        using var client = StartSolo(_data);
        client.Send("key f9", "wait 2");
        // Adds 100 of each listed item through the F9 panel.
        foreach (string item in new[] { "Cast Iron", "Refined Copper", "Copper Wire", "Basalt Stone", "Ferrite", "Iron Rod" })
            client.Send("click " + item, "click +100");
        client.Send("key f9", "wait 5", "key q", "wait 2", "click build-tab-Power", "wait 2", "click Pylon", "wait 3");
        client.ShowUntil("#tool-name: Pylon");
        // A Pylon goes at cell (0,0), then a Blast Kiln (key 8) at (5,0); the last key 8 puts that
        // tool away so the hover reads the kiln.
        client.Send(Aim(0, 0), "wait 2", "down 0", "wait 2", "up 0", "wait 2", "key 8", Aim(5, 0), "wait 2", "down 0", "wait 2", "up 0", "wait 2", "key 8", "wait 5");
        Assert.StartsWith("Blast Kiln: ", Hover(client.ShowUntil("Blast Kiln: ")));

        // Cable tool (C): click the pylon, then hover over the kiln to see the link and its cost.
        client.Send("key c", "wait 2", Aim(0, 0), "wait 2", "down 0", "wait 2", "up 0", "wait 2", Aim(5, 0), "wait 3");
        client.ShowUntil("Click to connect Pylon (point 1) – Blast Kiln (point 1)  ·  costs 2 Copper Wire");
        client.Send("down 0", "wait 2", "up 0", "wait 10", "key c", "wait 3");
        // Connecting spends 2 Copper Wire (100 → 98), and the kiln joins a grid that wants 6.0 MW.
        Assert.Contains("Power grid: 6.0 MW wanted", Hover(client.ShowUntil("Copper Wire 98")));
        client.Send("mouse 1053 608", "wait 3"); // the cable's middle, hung above the ground between the two
        client.ShowUntil("Cable Pylon – Blast Kiln.   Right click: remove it");
        // A right click on the cable removes it; the kiln's hover then shows no power grid.
        client.Send("down 1", "wait 2", "up 1", "wait 10", Aim(5, 0), "wait 3");
        Assert.DoesNotContain("Power grid", Hover(client.ShowUntil("Blast Kiln: ")));

        // Learning everything unlocks the Logic Gate; two are placed at cells −6 and −3, and
        // Escape drops the tool with the mouse still on the gate at −3.
        client.Send("key b", "wait 2", "click Learn everything (admin)", "wait 10", "key b", "wait 2", "key q", "wait 2", "click build-tab-Production", "wait 2", "click Logic Gate", "wait 2", Aim(-6, 0), "wait 2", "down 0", "wait 2", "up 0", "wait 2", Aim(-3, 0), "wait 2", "down 0", "wait 2", "up 0", "wait 5", "key escape", "wait 3");
        client.ShowUntil("Logic Gate (AND: 1 when every input is above 0): signal 0");
        // Each left click moves the gate to its next mode: AND first, then OR.
        client.Send("down 0", "wait 2", "up 0", "wait 10");
        client.ShowUntil("Logic Gate (OR: 1 when any input is above 0)");
        // Two more clicks reach the sum rule with threshold 0.
        client.Send("down 0", "wait 2", "up 0", "wait 10", "down 0", "wait 2", "up 0", "wait 10");
        client.ShowUntil("Logic Gate (1 when the inputs add up to more than 0): signal 0");
        // Shift with a click raises the threshold from 0 to 1.
        client.Send("hold leftShift", "down 0", "wait 2", "up 0", "wait 2", "release leftShift", "wait 10");
        client.ShowUntil("Logic Gate (1 when the inputs add up to more than 1): signal 0");
        // The next click turns the comparison into less-than; with no inputs the sum is 0, which
        // is below 1, so the gate now outputs 1.
        client.Send("down 0", "wait 2", "up 0", "wait 10");
        client.ShowUntil("Logic Gate (1 when the inputs add up to less than 1): signal 1");

        // Wired into the AND gate beside it, the gate's 1 turns that one on.
        client.Send("key l", "wait 2");
        client.ShowUntil("Signal tool: click to start a wire from this Logic Gate (signal 1)");
        client.Send("down 0", "wait 2", "up 0", "wait 2", Aim(-6, 0), "wait 3");
        client.ShowUntil("Click: wire (or unwire) Logic Gate → Logic Gate");
        // Clicking the AND gate at −6 completes the wire; its one input is 1, which is above 0, so
        // it reads signal 1.
        client.Send("down 0", "wait 2", "up 0", "wait 10", "key l", "wait 3");
        client.ShowUntil("Logic Gate (AND: 1 when every input is above 0): signal 1");
    }
}
