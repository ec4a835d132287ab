using System.IO;
using FenraTix.Networking;
using FenraTix.Simulation;
using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Commands;
using FenraTix.Simulation.Entities;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;
using FenraTix.Simulation.World;
using Xunit;

namespace FenraTix.Tests;

/// <summary>Building and item logistics: placement, costs, belts, splitters, sorters and storage.</summary>
public class LogisticsTests
{
    private const int Beltway = 0, Crate = 1, Drill = 2, Splitter = 6, Merger = 7, RampUp = 12, RampDown = 13, Container = 14, Foundation = 17, Sorter = 37, FreightArray = 28, Rail = 21, Locomotive = 25, HydroTurbine = 26;

    private static readonly IReadOnlyList<BuildingDefinition> Definitions = BuildingDefinitions.CreatePrototypeSet();

    /// <summary>A world where player 1 builds for free and knows every node.</summary>
    private static SimWorld FreeWorld()
    {
        var world = new SimWorld(Definitions, WorldGenerator.Generate(256, 42, 7), playerOnly: true);
        Run(world, new SetUnlimitedMaterialsCommand(0, 1, true));
        for (int node = 1; node <= 19; node++)
        {
            Run(world, new UnlockNodeCommand(0, node));
        }
        return world;
    }

    /// <summary>Applies the commands in one step.</summary>
    private static void Run(SimWorld world, params SimCommand[] commands)
    {
        foreach (SimCommand command in commands)
        {
            world.Schedule(world.Tick, command);
        }
        world.Step();
    }

    private static void Steps(SimWorld world, int ticks)
    {
        for (int i = 0; i < ticks; i++)
        {
            world.Step();
        }
    }

    private static PlaceBuildingCommand Place(int definition, int x, int z, Direction facing = Direction.East, int level = 0)
        => new(1, definition, new GridPos(x, z), facing, level);

    private static PlaceBuildingCommand[] Belts(int fromX, int toX, int z, int level = 0)
        => Enumerable.Range(fromX, toX - fromX + 1).Select(x => Place(Beltway, x, z, Direction.East, level)).ToArray();

    private static CrateEntity StorageAt(SimWorld world, int x, int z) => (CrateEntity)world.EntityAt(new GridPos(x, z));

    [Fact]
    public void ABeltLineBuiltInASoloGameCarriesItemsSortedIntoTheEndContainersAndRemovalRefunds()
    {
        var world = new SimWorld(Definitions, WorldGenerator.Generate(256, 42, 7), playerOnly: true);
        using GameSession session = GameSession.StartSolo(Definitions, world, "Ada");
        int me = session.Client.PlayerId;
        foreach (string line in new[] { $"/give {me} CastIron 300", $"/give {me} IronRod 20", $"/give {me} CopperWire 10", $"/give {me} Ferrite 6", $"/give {me} Cuprite 4", "/learn 4" })
        {
            session.Host.Console.Execute(line, fromConsole: true);
        }
        Pump(session, 10);

        SimWorld replica = session.Client.World;
        void Build(int definition, int x, int z, Direction facing, int level = 0)
        {
            BuildingDefinition building = replica.Definitions[definition];
            Assert.True(replica.CanPlace(building, new GridPos(x, z), level), $"{building.Name} at {x},{z}: {replica.CheckPlacement(building, new GridPos(x, z), level)}");
            Assert.Empty(replica.MissingFor(me, building));
            session.Client.Submit(new PlaceBuildingCommand(me, definition, new GridPos(x, z), facing, level));
        }
        // Container → belts → ramp up → a belt on level 1 → ramp down → belts → a curve north →
        // Splitter → Sorter: Ferrite to the left container, everything else to the right one.
        Build(Container, 0, 0, Direction.East);
        Build(Beltway, 2, 0, Direction.East);
        Build(Beltway, 3, 0, Direction.East);
        Build(RampUp, 4, 0, Direction.East);
        Build(Beltway, 5, 0, Direction.East, 1);
        Build(RampDown, 6, 0, Direction.East);
        Build(Beltway, 7, 0, Direction.East);
        Build(Beltway, 8, 0, Direction.East);
        Build(Beltway, 9, 0, Direction.North);
        Build(Beltway, 9, 1, Direction.North);
        Build(Splitter, 9, 2, Direction.North);
        Build(Beltway, 9, 3, Direction.North);
        Build(Sorter, 9, 4, Direction.North);
        Build(Beltway, 8, 4, Direction.West);
        Build(Container, 6, 4, Direction.West);
        Build(Beltway, 10, 4, Direction.East);
        Build(Container, 11, 4, Direction.East);
        Pump(session, 5);
        GridPos sorter = new(9, 4);
        session.Client.Submit(new SetSorterFilterCommand(me, sorter, 0, (int)ItemType.Ferrite));
        session.Client.Submit(new SetSorterFilterCommand(me, sorter, 1, SplitterEntity.FilterNothing));
        session.Client.Submit(new SetSorterFilterCommand(me, sorter, 2, SplitterEntity.FilterEverythingElse));
        session.Client.Submit(new MoveItemsCommand(me, new GridPos(0, 0), false, ItemType.Ferrite, 6, ContainerSection.Main));
        session.Client.Submit(new MoveItemsCommand(me, new GridPos(0, 0), false, ItemType.Cuprite, 4, ContainerSection.Main));
        Pump(session, 600);

        SimWorld server = session.Server.World;
        Assert.Equal(ConveyorShape.CurveFromLeft, ((ConveyorEntity)server.EntityAt(new GridPos(9, 0))).Shape);
        Assert.Equal(6, StorageAt(server, 6, 4).CountOf(ItemType.Ferrite));
        Assert.Equal(4, StorageAt(server, 11, 4).CountOf(ItemType.Cuprite));
        Assert.Equal(10, StorageAt(server, 6, 4).TotalCount + StorageAt(server, 11, 4).TotalCount);
        // 3 Containers (90), 10 Beltways (10), 2 ramps (6), Splitter and Sorter (8) of Cast Iron.
        Assert.Equal(300 - 114, server.PlayerInventory(me).CountOf(ItemType.CastIron));
        Assert.Equal(0, server.PlayerInventory(me).CountOf(ItemType.Ferrite));

        session.Client.Submit(new RemoveBuildingCommand(me, new GridPos(11, 4), 0));
        Pump(session, 5);
        Assert.Equal(300 - 84, server.PlayerInventory(me).CountOf(ItemType.CastIron));
        Assert.Equal(4, StorageAt(server, 11, 4).CountOf(ItemType.Cuprite));
        Assert.Equal(server.ComputeChecksum(), replica.ComputeChecksum());
        Assert.Null(session.Client.DesyncTick);
    }

    private static void Pump(GameSession session, int ticks)
    {
        long until = session.Server.World.Tick + ticks;
        for (int frame = 0; frame < ticks * 4 + 100 && session.Client.World.Tick < until; frame++)
        {
            session.Update(1 / 60.0);
            while (session.Client.TryStep())
            {
            }
        }
    }
}
