using FenraTix.Networking;
using FenraTix.Simulation;
using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Commands;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.World;

namespace FenraTix.Tests;

/// <summary>The worlds the simulation's tests build on, and stepping them.</summary>
internal static class Worlds
{
    internal static readonly IReadOnlyList<BuildingDefinition> Definitions = BuildingDefinitions.CreatePrototypeSet();

    /// <summary>A world on seed 42 where player 1 builds for free and, unless told otherwise, knows every node.</summary>
    internal static SimWorld FreeWorld(int halfSize = 256, bool allNodes = true)
    {
        var world = new SimWorld(Definitions, WorldGenerator.Generate(halfSize, 42, 7), playerOnly: true);
        Run(world, new SetUnlimitedMaterialsCommand(0, 1, true));
        for (int node = 1; node <= 19 && allNodes; node++)
        {
            Run(world, new UnlockNodeCommand(0, node));
        }
        return world;
    }

    /// <summary>Applies the commands in one step.</summary>
    internal static void Run(SimWorld world, params SimCommand[] commands)
    {
        foreach (SimCommand command in commands)
        {
            world.Schedule(world.Tick, command);
        }
        world.Step();
    }

    /// <summary>Player 1 builds a definition with its origin at (x, z).</summary>
    internal static PlaceBuildingCommand Place(int definition, int x, int z, Direction facing = Direction.East, int level = 0)
        => new(1, definition, new GridPos(x, z), facing, level);

    /// <summary>
    /// Runs a solo game until <paramref name="done"/> holds or the client has stepped
    /// <paramref name="ticks"/> more ticks; then whether it is done.
    /// </summary>
    internal static bool Pump(GameSession session, int ticks, Func<bool> done = null)
    {
        done ??= () => false;
        long until = session.Server.World.Tick + ticks;
        for (int frame = 0; frame < ticks * 4 + 100 && !done() && session.Client.World.Tick < until; frame++)
        {
            session.Update(1 / 60.0);
            while (session.Client.TryStep())
            {
            }
        }
        return done();
    }

    internal static void Steps(SimWorld world, int ticks)
    {
        for (int i = 0; i < ticks; i++)
        {
            world.Step();
        }
    }
}
