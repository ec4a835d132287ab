/*
 * Drives a ServerHost's admin console the way an operator would, and checks both the text each
 * command replies and the world it leaves behind. Each test gets its own temporary data folder and
 * a host opened on world "first" without listening, and Dispose tears both down again. Execute
 * hands back its reply at once, but the world is only checked after Step has advanced the server.
 */
using System.IO;
using FenraTix.Networking;
using FenraTix.Networking.Data;
using FenraTix.Simulation;
using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Items;
using Xunit;

namespace FenraTix.Tests;

/// <summary>The admin console of a host that keeps its worlds in a real data folder.</summary>
public sealed class ServerConsoleTests : IDisposable
{
    /// <summary>
    /// A fresh folder for each test instance: the Guid's "N" form is 32 hex digits without dashes,
    /// so instances do not share a path.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "fenratix-console-" + Guid.NewGuid().ToString("N"));
    private readonly ServerHost _host;

    public ServerConsoleTests()
    {
        var data = new ServerData(_folder);
        // Half-size 128 and seed 5 apply to the worlds this host creates. The second test checks
        // that seed 5 comes back after switching to world "first" again.
        data.Config.World.NewWorldHalfSize = 128;
        data.Config.World.NewWorldSeed = 5;
        _host = ServerHost.Open(BuildingDefinitions.CreatePrototypeSet(), data, new ServerSettings(), null, "first", null, listen: false);
    }

    public void Dispose()
    {
        // The host is disposed before its folder is deleted recursively.
        _host.Dispose();
        Directory.Delete(_folder, true);
    }

    private string Run(string line) => string.Join("\n", _host.Console.Execute(line, fromConsole: true));

    /// <summary>Steps the world until the console's queued commands have run.</summary>
    private void Step()
    {
        // A command for player 1 is queued at the current tick before the single Server.Update
        // call. The assertions that follow Step rely on the console's own commands having been
        // applied by then.
        _host.World.Schedule(_host.World.Tick, new FenraTix.Simulation.Commands.SetPlayerNameCommand(0, 1, "Ada"));
        _host.Server.Update(0.1, 8);
    }

    [Fact]
    public void GiveUnlimitedAndLearnChangeTheWorldAsTheirRepliesSay()
    {
        // cast_iron is accepted and echoed as CastIron. None is refused with the usage text on the
        // next line.
        Assert.Equal("Gave player 1 250 CastIron (as far as their 20 stacks have room).", Run("/give 1 cast_iron 250"));
        Assert.StartsWith("Usage: /give", Run("/give 1 None 5"));
        Assert.Equal("Unlimited materials on for player 1.", Run("/unlimited 1"));
        Assert.Equal("Learned Steel Forming (and what it needs).", Run("/learn 8"));
        Step();
        SimWorld world = _host.World;
        Assert.Equal(250, world.PlayerInventory(1).CountOf(ItemType.CastIron));
        Assert.True(world.HasUnlimitedMaterials(1));
        // Learning node 8 also unlocked nodes 2, 3 and 7. The ids are compared in the order of
        // BlueprintMatrix.Nodes.
        Assert.Equal(new[] { 2, 3, 7, 8 }, BlueprintMatrix.Nodes.Where(n => world.IsNodeUnlocked(n.Id)).Select(n => n.Id));

        Run("/unlimited 1 off");
        Run("/learn all");
        Step();
        Assert.False(_host.World.HasUnlimitedMaterials(1));
        Assert.All(BlueprintMatrix.Nodes, n => Assert.True(_host.World.IsNodeUnlocked(n.Id)));
    }

    [Fact]
    public void SavesAndWorldsAreWrittenAndReadBack()
    {
        Run("/give 1 Ferrite 7");
        Step();
        Assert.Equal("Saved first/keep.", Run("/save keep"));
        // A bare number becomes a two-digit manual slot name, so 3 saves as manual_slot_03.
        Assert.Equal("Saved first/manual_slot_03.", Run("/save 3"));
        Assert.True(File.Exists(Path.Combine(_folder, "worlds", "first", "saves", "keep.tgsave")));
        string saves = Run("/saves");
        Assert.Contains("keep", saves);
        Assert.Contains("manual_slot_03", saves);

        Run("/give 1 Ferrite 5");
        Step();
        // Loading keep drops the 5 Ferrite given after it was saved, leaving the 7 from before.
        Assert.Equal("Loaded keep.", Run("/load keep"));
        Assert.Equal(7, _host.World.PlayerInventory(1).CountOf(ItemType.Ferrite));

        Assert.Equal("Created and running \"second\" (seed 99).", Run("/newworld second 99"));
        Assert.Equal(99UL, _host.World.Map.Seed);
        // Player 1 has no inventory at all in the new world.
        Assert.Null(_host.World.PlayerInventory(1));
        Assert.Contains("* second", Run("/worlds"));

        // Switching back with a save name also loads that save, so seed 5 from the constructor and
        // the 7 Ferrite return.
        Assert.Equal("Running \"first\".", Run("/world first keep"));
        Assert.Equal(5UL, _host.World.Map.Seed);
        Assert.Equal(7, _host.World.PlayerInventory(1).CountOf(ItemType.Ferrite));
        Assert.Equal("There is no world called \"third\". See /worlds.", Run("/world third"));
    }
}
