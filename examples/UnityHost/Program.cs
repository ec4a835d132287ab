// The engine's part for the game client, on the UnityEngine stand-in: it registers the two scenes
// with their objects and [SerializeField] wiring, loads the main menu, runs frames at 60 a second,
// and takes lines on its standard input for the player's hands and eyes:
//   click <name or button text>     rclick <name or button text>     drag <from> > <to>     type <field> <text>     toggle <name> on|off     choose <field> <value>
//   key <key>  (press, released next frame)     hold <key>     release <key>
//   mouse <x> <y>     down <button>     up <button>  (0 left, 1 right, 2 middle)     scroll <steps>
//   wait <frames>     show  (the visible UI text)     quit
// Keys are named as the Input System names them: w, escape, enter, leftShift, pageUp, f9, 1...
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using FenraTix;
using FenraTix.Building;
using FenraTix.Game;
using FenraTix.UI;
using UnityEngine;
using UnityEngine.UIElements;

internal static class Program
{
    private static readonly string Views = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UI");

    private static int Main()
    {
        StandIn.RegisterScene(GameScenes.MainMenuPath, () =>
        {
            var menu = new GameObject("Main Menu");
            StandIn.UseUxml(menu.AddComponent<UIDocument>(), Path.Combine(Views, "MainMenu.uxml"));
            menu.AddComponent<MainMenuController>();
        });
        StandIn.RegisterScene(GameScenes.GamePath, BuildGameScene);
        StandIn.LoadFirstScene();

        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                lines.Add(line);
            }
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();

        var clock = Stopwatch.StartNew();
        long frame = 0, waitUntil = 0;
        var released = new System.Collections.Generic.List<string>();
        while (!StandIn.HasQuit)
        {
            while (frame >= waitUntil && lines.TryTake(out string line))
            {
                waitUntil = frame + Act(line.Trim(), released);
            }
            if (frame >= waitUntil && lines.IsCompleted)
            {
                Application.Quit();
            }
            StandIn.RunFrame();
            frame++;
            foreach (string key in released)
            {
                StandIn.KeyUp(key);
            }
            released.Clear();
            // Frames keep to 60 a second of real time, so the network and the server's clock agree.
            long ahead = frame * 1000 / 60 - clock.ElapsedMilliseconds;
            if (ahead > 0)
            {
                Thread.Sleep((int)ahead);
            }
        }
        return 0;
    }

    /// <summary>Does what one input line says; returns how many frames to let pass before the next.</summary>
    private static long Act(string line, System.Collections.Generic.List<string> released)
    {
        string[] words = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
        string verb = words.Length > 0 ? words[0] : "";
        string first = words.Length > 1 ? words[1] : "";
        string rest = words.Length > 2 ? words[2] : "";
        bool found = true;
        switch (verb)
        {
            case "": return 0;
            case "click": found = StandIn.Click(line.Substring(6).Trim()); break;
            case "rclick": found = StandIn.Click(line.Substring(7).Trim(), 1); break;
            case "drag": found = line.IndexOf(" > ") > 4 && StandIn.Drag(line.Substring(5, line.IndexOf(" > ") - 5).Trim(), line.Substring(line.IndexOf(" > ") + 3).Trim()); break;
            case "type": found = StandIn.TypeText(first, rest); break;
            // The last word is on or off; before it, a name or a label (which may hold spaces).
            case "toggle": found = StandIn.SetToggle(line.Substring(6, Math.Max(6, line.LastIndexOf(' ')) - 6).Trim(), line.EndsWith(" on")); break;
            case "choose": found = StandIn.Choose(first, rest); break;
            case "key": StandIn.KeyDown(first); released.Add(first); break;
            case "hold": StandIn.KeyDown(first); break;
            case "release": StandIn.KeyUp(first); break;
            case "mouse": StandIn.MouseMove(float.Parse(first), float.Parse(rest)); break;
            case "down": StandIn.MouseButton(int.Parse(first), true); break;
            case "up": StandIn.MouseButton(int.Parse(first), false); break;
            case "scroll": StandIn.Scroll(float.Parse(first)); break;
            case "wait": return long.Parse(first);
            case "show": Console.WriteLine(StandIn.DumpUi()); Console.WriteLine("--"); break;
            case "quit": Application.Quit(); break;
            default: Console.WriteLine("? " + line); break;
        }
        if (!found)
        {
            Console.WriteLine("not found: " + line);
        }
        return 0;
    }

    /// <summary>The game scene's objects, wired as the scene file would wire them.</summary>
    private static void BuildGameScene()
    {
        var camera = new GameObject("Main Camera").AddComponent<Camera>();
        StandIn.SetMainCamera(camera);
        var rig = camera.gameObject.AddComponent<CameraRigController>();
        var sun = new GameObject("Sun").AddComponent<Light>();
        sun.type = LightType.Directional;

        var game = new GameObject("Game");
        var runner = game.AddComponent<SimulationRunner>();
        var world = new GameObject("World").AddComponent<WorldView>();
        Wire(world, "_runner", runner);
        Wire(world, "_buildingMaterial", StandIn.CreateMaterial("Building"));
        Wire(world, "_glowMaterial", StandIn.CreateMaterial("Glow"));
        Wire(world, "_ghostMaterial", StandIn.CreateMaterial("Ghost"));
        var terrain = new GameObject("Terrain");
        terrain.transform.SetParent(world.transform, false);
        var terrainView = terrain.AddComponent<TerrainView>();
        Wire(terrainView, "_runner", runner);
        Wire(terrainView, "_groundMaterial", StandIn.CreateMaterial("Ground"));
        Wire(terrainView, "_surfaceTemplate", StandIn.CreateMaterial("Water"));

        var hud = new GameObject("HUD");
        var hudDocument = hud.AddComponent<UIDocument>();
        StandIn.UseUxml(hudDocument, Path.Combine(Views, "GameHud.uxml"));
        var build = game.AddComponent<BuildController>();
        Wire(build, "_cameraRig", rig);
        Wire(build, "_runner", runner);
        Wire(build, "_worldView", world);
        Wire(build, "_hudDocument", hudDocument);
        var hudController = hud.AddComponent<GameHudController>();
        Wire(hudController, "_buildController", build);
        Wire(hudController, "_runner", runner);
        var scene = game.AddComponent<GameSceneController>();
        Wire(scene, "_buildController", build);
        Wire(scene, "_hud", hudController);
    }

    /// <summary>Sets a [SerializeField] field, as the scene file does.</summary>
    private static void Wire(object target, string field, object value)
        => target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
}
