/*
 * Runs the factory through a solo GameSession. Commands are submitted through its client as a
 * player would send them, and the session is pumped forward before results are read from the
 * server's world. Solo gives the player free building and every unlock through host console
 * commands. Place checks each spot on the client world before submitting. OnDepot finds where to
 * set a building over a deposit of the wanted resource. Some tests compare client and server
 * checksums to show both sides stayed in step.
 */
using FenraTix.Networking;
using FenraTix.Simulation;
using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Commands;
using FenraTix.Simulation.Entities;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;
using FenraTix.Simulation.Power;
using FenraTix.Simulation.World;
using Xunit;

using static FenraTix.Tests.Worlds;

namespace FenraTix.Tests;

/// <summary>The factory's jobs in a solo game, driven the way the client drives them.</summary>
public class ProductionJobTests
{
    /// <summary>
    /// Indices into the prototype building definitions.
    /// </summary>
    private const int Beltway = 0, Drill = 2, BlastKiln = 3, Shaper = 4, StokerBoiler = 10, WellPump = 11, Container = 14, Pipe = 15, AnalysisRig = 18,
        Wellhead = 19, Cracker = 20, RelayTower = 9, SolarArray = 30, Recycler = 38;

    private static readonly IReadOnlyList<BuildingDefinition> Definitions = BuildingDefinitions.CreatePrototypeSet();

    /// <summary>A solo game on seed 42 whose player builds for free and knows everything.</summary>
    private static GameSession Solo(out int me)
    {
        // A size-256 world on seed 42, so the deposit positions the tests search for are the same
        // on every run.
        GameSession session = GameSession.StartSolo(Definitions, new SimWorld(Definitions, WorldGenerator.Generate(256, 42, 7), playerOnly: true), "Ada");
        me = session.Client.PlayerId;
        // These run as from the console, so no admin login is needed; the session is pumped five
        // times before it is handed back.
        session.Host.Console.Execute($"/unlimited {me} on", fromConsole: true);
        session.Host.Console.Execute("/learn all", fromConsole: true);
        Pump(session, 5);
        return session;
    }

    private static void Place(GameSession session, int definition, GridPos origin, Direction facing = Direction.East)
    {
        SimWorld world = session.Client.World;
        // Checked on the client's world first, so a blocked spot fails here, naming the building
        // and the result, instead of the test failing further on.
        PlacementResult result = world.CheckPlacement(world.Definitions[definition], origin, 0);
        Assert.True(result == PlacementResult.Ok, $"{world.Definitions[definition].Name} at {origin}: {result}");
        session.Client.Submit(new PlaceBuildingCommand(session.Client.PlayerId, definition, origin, facing, 0));
        Pump(session, 1);
    }

    private static void Cable(GameSession session, GridPos a, int pointA, GridPos b, int pointB)
        => session.Client.Submit(new ConnectCableCommand(session.Client.PlayerId, a, pointA, b, pointB));

    private static GridPos Plus(GridPos cell, int x, int z) => new(cell.X + x, cell.Z + z);

    /// <summary>The origin that puts a 3x3 footprint's middle on a deposit's centre.</summary>
    private static GridPos OnDepot(SimWorld world, ItemType resource)
    {
        // Scans an 81 × 81 square around (0, 0) and takes the first cell over the resource. A
        // deposit centred at (10, 5) gives origin (9, 4), which puts the 3x3 footprint's middle
        // cell on (10, 5).
        for (int x = -40; x <= 40; x++)
        {
            for (int z = -40; z <= 40; z++)
            {
                Depot depot = world.Map.DepotAt(new GridPos(x, z));
                if (depot?.Resource == resource)
                {
                    return Plus(depot.Centre, -1, -1);
                }
            }
        }
        // Thrown when no such deposit lies within 40 cells of (0, 0) on either axis.
        throw new InvalidOperationException("No " + resource + " near the start.");
    }

    [Fact]
    public void APoweredLineTurnsOreIntoIronRodsAndBrownsOutWithoutCoal()
    {
        using GameSession session = Solo(out int me);
        SimWorld world = session.Client.World;
        // Ferrite drill → Blast Kiln → Shaper → Container, in a row going east.
        GridPos ore = OnDepot(world, ItemType.Ferrite), kiln = Plus(ore, 5, 0), shaper = Plus(ore, 9, 0), store = Plus(ore, 13, 0);
        Place(session, Drill, ore);
        Place(session, BlastKiln, kiln);
        Place(session, Shaper, shaper);
        Place(session, Container, store);
        // Belt pairs at x + 3..4, 7..8 and 11..12, on row z + 1, fill those gaps.
        foreach (int x in new[] { 3, 4, 7, 8, 11, 12 })
        {
            Place(session, Beltway, Plus(ore, x, 1));
        }
        session.Client.Submit(new SetRecipeCommand(me, kiln, 1));
        session.Client.Submit(new SetRecipeCommand(me, shaper, 10));
        // Coal drill → Stoker Boiler, watered by a Well Pump through a pipe; a Relay Tower between.
        GridPos coal = OnDepot(world, ItemType.AnthraciteCoal), boiler = Plus(coal, 5, 0), tower = new(0, 4);
        Place(session, Drill, coal);
        Place(session, StokerBoiler, boiler);
        Place(session, Beltway, Plus(coal, 3, 1));
        Place(session, Beltway, Plus(coal, 4, 1));
        Place(session, Pipe, Plus(boiler, 3, 0));
        Place(session, WellPump, Plus(boiler, 4, 0));
        Place(session, RelayTower, tower);
        // Five cables use tower points 0 to 4, one to each powered building, putting them all on
        // one grid with the boiler.
        Cable(session, tower, 0, boiler, 0);
        Cable(session, tower, 1, ore, 0);
        Cable(session, tower, 2, kiln, 0);
        Cable(session, tower, 3, shaper, 0);
        Cable(session, tower, 4, coal, 0);
        // 10800 pumped steps before results are read from the server's world.
        Pump(session, 3 * 3600);

        SimWorld server = session.Server.World;
        var rods = (CrateEntity)server.EntityAt(store);
        Assert.True(rods.CountOf(ItemType.IronRod) > 20, $"{rods.CountOf(ItemType.IronRod)} rods");
        Assert.True(server.Stats.Produced(ItemType.CastIron) > 0 && server.Stats.Consumed(ItemType.CastIron) > 0 && server.Stats.Consumed(ItemType.AnthraciteCoal) > 0);
        PowerGrid grid = server.Power.GridOf(server.EntityAt(kiln));
        // The boiler's 25000 kW covers the line's 17000 kW demand in full, at 1000 permille.
        Assert.Equal((25000L, 17000L, 1000), (grid.CapacityKw, grid.DemandKw, grid.Satisfaction));

        // Removing the second coal belt cuts the coal drill off from the boiler, so once its fuel
        // runs down the grid browns out.
        session.Client.Submit(new RemoveBuildingCommand(me, Plus(coal, 4, 1), 0));
        Pump(session, 2 * 3600);
        Assert.True(grid.Satisfaction < 1000 && server.EntityAt(kiln).PowerSatisfaction < 1000);
        // After all of this, the client and server worlds still have the same checksum.
        Assert.Equal(server.ComputeChecksum(), world.ComputeChecksum());
    }

    [Fact]
    public void AScanRevealsHiddenDepotsAndTheHandDrillDigsThem()
    {
        using GameSession session = Solo(out int me);
        SimWorld world = session.Client.World;
        GridPos hidden = default;
        // Looks for the first cell, from x 0 onward, that holds a Bauxite, Lithia Brine or Iridium
        // deposit; the outer loop stops once hidden is set.
        for (int x = 0; x < 256 && hidden == default; x++)
        {
            for (int z = -255; z < 256; z++)
            {
                if (world.Map.DepotAt(new GridPos(x, z))?.Resource is ItemType.Bauxite or ItemType.LithiaBrine or ItemType.Iridium)
                {
                    hidden = new GridPos(x, z);
                    break;
                }
            }
        }
        Depot depot = world.Map.DepotAt(hidden);
        // Mining before any scan yields nothing and leaves the deposit hidden.
        session.Client.Submit(new HandMineCommand(me, hidden));
        Pump(session, 2);
        Assert.False(world.IsRevealed(depot));
        Assert.Equal(0, world.PlayerInventory(me).CountOf(depot.Resource));

        // The scan is submitted before the mine, so the mine pumped with it finds the deposit
        // revealed and yields one item.
        session.Client.Submit(new ScanCommand(me, hidden));
        session.Client.Submit(new HandMineCommand(me, hidden));
        Pump(session, 2);
        Assert.True(world.IsRevealed(depot) && world.LastScan.Found > 0 && world.ScanVersion == 1);
        Assert.Equal(1, world.PlayerInventory(me).CountOf(depot.Resource));
    }

    [Fact]
    public void TheAnalysisRigTurnsPartsIntoTelemetryAndTheRecyclerItemsIntoCredits()
    {
        using GameSession session = Solo(out int me);
        session.Host.Console.Execute($"/give {me} IronRod 10", fromConsole: true);
        session.Host.Console.Execute($"/give {me} Ferrite 8", fromConsole: true);
        // Container → belt → Analysis Rig powered by a Solar Array (it is morning); Container → belt → Recycler.
        Place(session, Container, new GridPos(0, 0));
        Place(session, Beltway, new GridPos(2, 1));
        Place(session, AnalysisRig, new GridPos(3, 0));
        Place(session, SolarArray, new GridPos(3, 3));
        Place(session, Container, new GridPos(0, -6));
        Place(session, Beltway, new GridPos(2, -5));
        Place(session, Recycler, new GridPos(3, -6));
        // Only the Analysis Rig is cabled to the Solar Array; the Recycler gets no cable.
        Cable(session, new GridPos(3, 3), 0, new GridPos(3, 0), 0);
        // Ten Iron Rods go to the container feeding the Analysis Rig and eight Ferrite to the one
        // feeding the Recycler.
        session.Client.Submit(new MoveItemsCommand(me, new GridPos(0, 0), false, ItemType.IronRod, 10, ContainerSection.Main));
        session.Client.Submit(new MoveItemsCommand(me, new GridPos(0, -6), false, ItemType.Ferrite, 8, ContainerSection.Main));
        Pump(session, 1200);

        SimWorld world = session.Server.World;
        // After 1200 steps, each rod has become one Telemetry and each Ferrite one Credit.
        Assert.Equal((10L, 8L), (world.Telemetry, world.Credits));
        Assert.Equal(10, world.Stats.Consumed(ItemType.IronRod));
    }

    [Fact]
    public void AWellheadOnOilFeedsACrackerThatMakesSyntheticPolymer()
    {
        using GameSession session = Solo(out int me);
        SimWorld world = session.Client.World;
        // The first oil deposit where a Wellhead, a Cracker beside it and a Solar Array above it all fit.
        GridPos well = default;
        // Scans from x = -250 for the first origin whose (1, 1) cell lies over Crude Hydrocarbons.
        // At that origin the Wellhead, the Cracker two cells on in x and the Solar Array two cells
        // on in z must all fit.
        for (int x = -250; x < 250 && well == default; x++)
        {
            for (int z = -250; z < 250; z++)
            {
                var origin = new GridPos(x, z);
                if (world.Map.DepotAt(Plus(origin, 1, 1))?.Resource == ItemType.CrudeHydrocarbons
                    && world.CanPlace(Definitions[Wellhead], origin, 0) && world.CanPlace(Definitions[Cracker], Plus(origin, 2, 0), 0)
                    && world.CanPlace(Definitions[SolarArray], Plus(origin, 0, 2), 0))
                {
                    well = origin;
                    break;
                }
            }
        }
        Place(session, Wellhead, well);
        Place(session, Cracker, Plus(well, 2, 0));
        Place(session, SolarArray, Plus(well, 0, 2));
        // The Solar Array is cabled to the Wellhead, and the Wellhead's point 1 runs on to the
        // Cracker, so all three share one grid.
        Cable(session, Plus(well, 0, 2), 0, well, 0);
        Cable(session, well, 1, Plus(well, 2, 0), 0);
        session.Client.Submit(new SetRecipeCommand(me, Plus(well, 2, 0), 30));
        Pump(session, 600);

        var cracker = (CrafterEntity)session.Server.World.EntityAt(Plus(well, 2, 0));
        // The failure message gives the Cracker's status and reason.
        Assert.True(cracker.OutputCount(ItemType.SyntheticPolymer) > 0, cracker.GetStatus(session.Server.World, out StatusReason reason) + " " + reason);
    }
}
