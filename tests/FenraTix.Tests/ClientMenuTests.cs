/*
 * Drives the client's main menu in a temp data folder. One test runs two clients in turn on the
 * same folder to show that options survive a restart. The other creates a solo world, leaves it,
 * lists and loads its save, then deletes it.
 */
using System.IO;
using Xunit;

namespace FenraTix.Tests;

/// <summary>The game client's main menu, driven through the example host as a player uses it.</summary>
public sealed class ClientMenuTests : IDisposable
{
    private readonly string _data = Path.Combine(Path.GetTempPath(), "fenratix-client-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        try { Directory.Delete(_data, true); } catch (IOException) { }
    }

    [Fact]
    public void TheMenuStartsOfflineKeepsItsOptionsAcrossARestartAndQuits()
    {
        // The first client is disposed before the profile is read and the second one starts, so
        // they never run at the same time.
        using (var client = new ClientHost(_data))
        {
            string menu = client.ShowUntil("play-solo-button");
            Assert.Contains("Label #version-label: v1.0.0", menu);
            Assert.Contains("Steam is not running", menu);
            client.Send("click options-button", "type opt-display-name Ada", "toggle opt-fullscreen off", "choose opt-quality Low (laptops)",
                "toggle opt-vsync off", "choose opt-fps 30", "choose opt-volume 0.5", "click options-back", "click host-game-button");
            client.ShowUntil("You host as \"Ada\"");
            client.Send("quit");
            Assert.Equal(0, client.WaitForExit());
        }
        // The display name must be written under the offline user's profile in the data folder.
        Assert.Contains("\"Ada\"", File.ReadAllText(Path.Combine(_data, "FenraTix", "WellaVel", "Users", "local_offline", "profile.json")));

        using (var client = new ClientHost(_data))
        {
            client.Send("click options-button");
            string options = client.ShowUntil("opt-fps");
            Assert.Contains("\"Display name\": Ada", options);
            Assert.Contains("\"Fullscreen\": off", options);
            Assert.Contains("\"Quality\": Low (laptops)", options);
            Assert.Contains("\"VSync\": off", options);
            Assert.Contains("\"Frame cap\": 30", options);
            Assert.Contains("\"Volume\": 0.5", options);
            client.Send("click options-back", "click quit-button");
            Assert.Equal(0, client.WaitForExit());
        }
    }

    [Fact]
    public void ASoloWorldOpensTicksIsListedWithItsSavesAndLoadsAndDeletesFromTheMenu()
    {
        using var client = new ClientHost(_data);
        client.Send("click play-solo-button", "type solo-seed abc", "click solo-new");
        // A seed that is not a whole number is refused, and the same menu is opened again to
        // retry.
        client.ShowUntil("The seed must be a whole number");
        client.Send("click play-solo-button", "type solo-world-name Testland", "type solo-seed 42", "click solo-new");
        client.ShowUntil("Solo  ·  Testland  ·  08:0");
        // Letting the world run before leaving is what produces the autosave_01 listed below.
        client.Send("wait 60", "key escape", "wait 5", "click pause-main-menu", "wait 30", "click play-solo-button", "click Saves");
        client.ShowUntil("Testland   ·   seed 42");
        client.ShowUntil("autosave_01");
        client.Send("click Load");
        Assert.Contains("Welcome back", client.ShowUntil("Solo  ·  Testland"));

        client.Send("key escape", "wait 5", "click pause-main-menu", "wait 30", "click play-solo-button", "click Delete", "click Sure?");
        client.ShowUntil("No worlds yet");
        // A blank world name falls back to "New world".
        client.Send("type solo-world-name  ", "click solo-new");
        client.ShowUntil("Solo  ·  New world");
    }
}
