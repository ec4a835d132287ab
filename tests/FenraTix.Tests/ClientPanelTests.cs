using System.IO;
using System.Text.RegularExpressions;
using Xunit;

using static FenraTix.Tests.ClientBuildTests;
using static FenraTix.Tests.ClientHudTests;

namespace FenraTix.Tests;

/// <summary>The train and project panels of a solo game, driven through the example host as a player uses them.</summary>
public sealed class ClientPanelTests : IDisposable
{
    private readonly string _data = Path.Combine(Path.GetTempPath(), "fenratix-panels-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        try { Directory.Delete(_data, true); } catch (IOException) { }
    }

    /// <summary>Places what is selected at cell (x, z) (a cell corner for an even size), then puts it away.</summary>
    private static void Place(ClientHost client, double x, double z)
        => client.Send(Aim(x, z), "wait 3", "down 0", "wait 2", "up 0", "wait 10", "down 1", "wait 2", "up 1", "wait 5");

    /// <summary>Clicks what stands at cell (x, z), with nothing selected.</summary>
    private static void Select(ClientHost client, double x, double z) => client.Send(Aim(x, z), "wait 3", "down 0", "wait 2", "up 0", "wait 10");

    [Fact]
    public void TheTrainPanelOfALocomotiveAddsAStationToItsScheduleAndRemovesIt()
    {
        using var client = StartSolo(_data);
        Chat(client, "/unlimited 1");
        Chat(client, "/learn all");
        // A rail dragged from (-4, 2) to (4, 2), a Loading Station beside its west end and a Locomotive on it.
        client.Send("key q", "wait 5", "click build-tab-Transport", "click Rail", Aim(-4, 2), "wait 3", "down 0", "wait 3", Aim(4, 2), "wait 3", "up 0",
            "wait 10", "down 1", "wait 2", "up 1", "wait 5", "key q", "wait 5", "click Loading Station");
        Place(client, -5.5, 2.5);
        client.Send("key q", "wait 5", "click Locomotive");
        Place(client, 2, 2);
        Select(client, 2, 2);
        string dump = client.ShowUntil("Label: Train #");
        Assert.Contains("no schedule: add stations below", dump);
        string station = Regex.Match(dump, @"Button: \+ (Loading Station #\d+ at \(-6, 2\))").Groups[1].Value;

        client.Send("click + " + station, "wait 20");
        client.ShowUntil("Button: ▶ 1. " + station + "   (click to remove)");
        client.ShowUntil("at a station, loading or unloading");
        client.Send("click ▶ 1. " + station + "   (click to remove)", "wait 20");
        Assert.DoesNotContain("1. " + station, client.ShowUntil("no schedule: add stations below"));
    }

    [Fact]
    public void TheProjectPanelTakesOneOfThreeContractsAtAPadAndFollowsTheFreightArrayFromPhaseToPhase()
    {
        using var client = StartSolo(_data);
        Chat(client, "/unlimited 1");
        Chat(client, "/learn all");
        Chat(client, "/give 1 structuralgirder 200");
        Chat(client, "/give 1 industrialconcrete 400");
        client.Send("hold leftShift", "key 9", "wait 3", "release leftShift"); // Shift+9: the Cargo Dropship Pad
        Place(client, -6, 4);
        Select(client, -6, 4);
        Assert.Equal(3, Regex.Matches(client.ShowUntil("Choose a contract:"), @"Button: .*   →   \d+ licenses\n").Count);
        client.Send("click 120 Cast Iron   →   1 licenses", "wait 20");
        Assert.Contains("Cast Iron: 0 / 120", client.ShowUntil("Delivering now"));

        // The Orbital Freight Array (Shift+0), and a Container at its back whose outputs feed it.
        client.Send("hold leftShift", "key 0", "wait 3", "release leftShift");
        Place(client, 6, 4);
        client.Send("key 6", "wait 3");
        Place(client, 4.5, 0.5);
        Select(client, 6, 4);
        client.ShowUntil("Phase 1 of 4: feed the green inputs at the back. /   Structural Girder: 0 / 200 /   Industrial Concrete: 0 / 400");
        Select(client, 4.5, 0.5);
        for (int stacks = 5; stacks >= 0; stacks--)
        {
            client.Send("click 100");
            client.ShowUntil($"Drone  {stacks}/20 stacks");
            client.ShowUntil("#container-title: Container (0/5000)");
        }
        client.ShowUntil("Orbital Freight Array: phase 1 of 4 complete.");
        Select(client, 6, 4);
        client.ShowUntil("Phase 2 of 4: feed the green inputs at the back. /   Micro-Logic Board: 0 / 150");
    }
}
