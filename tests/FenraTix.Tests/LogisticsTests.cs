/*
 * Checks building placement and its refusal reasons, build costs and refunds, belt spacing and
 * shapes, splitter and sorter routing, item transfers with the player's slots, and saving a
 * running world. Most tests place buildings in a free world from the shared Worlds helpers and
 * advance it with Run and Steps. One test instead plays a solo session, sending console lines and
 * client-submitted commands, and then compares the server world with the client's replica by
 * checksum. The constants are indices into the building definitions, so Place calls read by
 * building.
 */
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

using static FenraTix.Tests.Worlds;

namespace FenraTix.Tests;

/// <summary>Building and item logistics: placement, costs, belts, splitters, sorters and storage.</summary>
public class LogisticsTests
{
    /// <summary>
    /// These values index Definitions directly, as in Definitions[Container], so they must follow
    /// the order of the prototype set.
    /// </summary>
    private const int Beltway = 0, Crate = 1, Drill = 2, Splitter = 6, RampUp = 12, RampDown = 13, Container = 14, Foundation = 17, Sorter = 37, FreightArray = 28, Rail = 21, Locomotive = 25, HydroTurbine = 26;

    /// <summary>
    /// The range is inclusive: Belts(2, 4, 0) places east-facing belts at x 2, 3 and 4.
    /// </summary>
    private static PlaceBuildingCommand[] Belts(int fromX, int toX, int z, int level = 0)
        => Enumerable.Range(fromX, toX - fromX + 1).Select(x => Place(Beltway, x, z, Direction.East, level)).ToArray();

    /// <summary>
    /// Containers are read through this cast as well, so CrateEntity serves both storage buildings.
    /// </summary>
    private static CrateEntity StorageAt(SimWorld world, int x, int z) => (CrateEntity)world.EntityAt(new GridPos(x, z));

    [Fact]
    public void ABeltLineBuiltInASoloGameCarriesItemsSortedIntoTheEndContainersAndRemovalRefunds()
    {
        // Unlike the free world, placements here must be paid for from the player's own items.
        var world = new SimWorld(Definitions, WorldGenerator.Generate(256, 42, 7), playerOnly: true);
        using GameSession session = GameSession.StartSolo(Definitions, world, "Ada");
        int me = session.Client.PlayerId;
        foreach (string line in new[] { $"/give {me} CastIron 300", $"/give {me} IronRod 20", $"/give {me} CopperWire 10", $"/give {me} Ferrite 6", $"/give {me} Cuprite 4", "/learn 4" })
        {
            session.Host.Console.Execute(line, fromConsole: true);
        }
        // Lets the console's items reach the replica before Build checks costs against it.
        Pump(session, 10);

        SimWorld replica = session.Client.World;
        void Build(int definition, int x, int z, Direction facing, int level = 0)
        {
            BuildingDefinition building = replica.Definitions[definition];
            // The message carries the placement reason, so a failure names the building, the cell
            // and why it was refused.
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
        // The sorter faces north at (9,4): slot 0 sends Ferrite left toward the Container at
        // (6,4), slot 2 sends everything else right toward (11,4), and slot 1 takes nothing.
        session.Client.Submit(new SetSorterFilterCommand(me, sorter, 0, (int)ItemType.Ferrite));
        session.Client.Submit(new SetSorterFilterCommand(me, sorter, 1, SplitterEntity.FilterNothing));
        session.Client.Submit(new SetSorterFilterCommand(me, sorter, 2, SplitterEntity.FilterEverythingElse));
        session.Client.Submit(new MoveItemsCommand(me, new GridPos(0, 0), false, ItemType.Ferrite, 6, ContainerSection.Main));
        session.Client.Submit(new MoveItemsCommand(me, new GridPos(0, 0), false, ItemType.Cuprite, 4, ContainerSection.Main));
        // 600 pumps give all 10 items time to cross the whole line.
        Pump(session, 600);

        SimWorld server = session.Server.World;
        // The belt at (9,0) turns north while fed from the east-facing belt at (8,0), so it takes
        // a curve shape.
        Assert.Equal(ConveyorShape.CurveFromLeft, ((ConveyorEntity)server.EntityAt(new GridPos(9, 0))).Shape);
        Assert.Equal(6, StorageAt(server, 6, 4).CountOf(ItemType.Ferrite));
        Assert.Equal(4, StorageAt(server, 11, 4).CountOf(ItemType.Cuprite));
        // All 6 Ferrite and 4 Cuprite arrive, so no item is lost on ramps, the splitter or the
        // sorter.
        Assert.Equal(10, StorageAt(server, 6, 4).TotalCount + StorageAt(server, 11, 4).TotalCount);
        // 3 Containers (90), 10 Beltways (10), 2 ramps (6), Splitter and Sorter (8) of Cast Iron.
        Assert.Equal(300 - 114, server.PlayerInventory(me).CountOf(ItemType.CastIron));
        Assert.Equal(0, server.PlayerInventory(me).CountOf(ItemType.Ferrite));

        session.Client.Submit(new RemoveBuildingCommand(me, new GridPos(11, 4), 0));
        Pump(session, 5);
        // Removing the (11,4) Container refunds its 30 Cast Iron: 300 - 114 + 30 = 300 - 84.
        Assert.Equal(300 - 84, server.PlayerInventory(me).CountOf(ItemType.CastIron));
        // The removed Container's Cuprite stays at that cell rather than going back to the player.
        Assert.Equal(4, StorageAt(server, 11, 4).CountOf(ItemType.Cuprite));
        // The replica must match the server and no desync may have been flagged.
        Assert.Equal(server.ComputeChecksum(), replica.ComputeChecksum());
        Assert.Null(session.Client.DesyncTick);
    }

    [Fact]
    public void PlacementIsRefusedWithTheReasonThatApplies()
    {
        SimWorld world = FreeWorld();
        // The first cell that is neither flat nor water, found in the fixed order that Cells
        // gives.
        GridPos hill = Cells(world).First(c => !world.Map.IsFlat(c) && !world.Map.IsWater(c));
        GridPos water = Cells(world).First(world.Map.IsWater);
        PlacementResult Check(int definition, GridPos at, int level = 0) => world.CheckPlacement(Definitions[definition], at, level);

        Assert.Equal(PlacementResult.OutsideWorld, Check(Container, new GridPos(255, 0)));
        Assert.Equal(PlacementResult.Water, Check(Crate, water));
        // Belts may go on water and on slopes, where a Crate may not.
        Assert.Equal(PlacementResult.Ok, Check(Beltway, water));
        Assert.Equal(PlacementResult.NotFlat, Check(Crate, hill));
        Assert.Equal(PlacementResult.Ok, Check(Beltway, hill));
        Assert.Equal(PlacementResult.WrongLevel, Check(Foundation, new GridPos(0, 0)));
        Assert.Equal(PlacementResult.WrongLevel, Check(Drill, new GridPos(0, 0), 1));
        Assert.Equal(PlacementResult.WrongLevel, Check(RampUp, new GridPos(0, 0), 3));
        Assert.Equal(PlacementResult.NeedsFoundation, Check(Crate, new GridPos(0, 0), 1));
        Assert.Equal(PlacementResult.NoDepot, Check(Drill, new GridPos(0, 0)));
        Assert.Equal(PlacementResult.NeedsRail, Check(Locomotive, new GridPos(0, 0)));
        Assert.Equal(PlacementResult.NeedsWater, Check(HydroTurbine, new GridPos(0, 0)));
        Assert.Equal(PlacementResult.UnknownBuilding, world.CheckPlacement(new BuildingDefinition(99, "Nothing", BuildingKind.Crate, 1), new GridPos(0, 0), 0));
        var fresh = new SimWorld(Definitions, world.Map);
        // A new world on the same map does not have the free world's unlocks, so the Splitter is
        // still locked there.
        Assert.Equal(PlacementResult.Locked, fresh.CheckPlacement(Definitions[Splitter], new GridPos(0, 0), 0));

        Run(world, Place(Container, 0, 0), Place(FreightArray, 10, 10), Place(Foundation, 0, 5, level: 1), Place(RampUp, 5, 0));
        // (1,1) is taken by the Container placed at (0,0), which covers more than one cell.
        Assert.Equal(PlacementResult.Occupied, Check(Beltway, new GridPos(1, 1)));
        Assert.Equal(PlacementResult.OnlyOne, Check(FreightArray, new GridPos(20, 20)));
        Assert.Equal(PlacementResult.Ok, Check(Crate, new GridPos(0, 5), 1));
        // The ramp at (5,0) also blocks level 1 above it.
        Assert.Equal(PlacementResult.Occupied, Check(Beltway, new GridPos(5, 0), 1));
        // On a cell with a level-1 Foundation, the top entity is that Foundation.
        Assert.Same(world.EntityAt(new GridPos(0, 5), 1), world.TopEntityAt(new GridPos(0, 5)));
    }

    [Fact]
    public void BuildingPaysFromTheSlotsRemovalRefundsAndLeavesTheContentsInACrate()
    {
        var world = new SimWorld(Definitions, WorldGenerator.Generate(256, 42, 7), playerOnly: true);
        Run(world, Place(Container, 0, 0));
        // Without materials nothing is placed, and MissingFor reports the full cost of 30 Cast
        // Iron.
        Assert.Null(world.EntityAt(new GridPos(0, 0)));
        Assert.Equal(new[] { (ItemType.CastIron, 30) }, world.MissingFor(1, Definitions[Container]).Select(m => (m.Type, m.Count)));

        Run(world, new GiveItemsCommand(0, 1, ItemType.CastIron, 35), new GiveItemsCommand(0, 1, ItemType.Ferrite, 7));
        Run(world, Place(Container, 0, 0), new MoveItemsCommand(1, new GridPos(0, 0), false, ItemType.Ferrite, 7, ContainerSection.Main));
        // 35 given minus 30 paid leaves 5.
        Assert.Equal(5, world.PlayerInventory(1).CountOf(ItemType.CastIron));
        // Removing by another cell of the Container refunds the 30, and its 7 Ferrite remain in a
        // Crate left at (0,0) owned by player 1.
        Run(world, new RemoveBuildingCommand(1, new GridPos(1, 1), 0));
        Assert.Equal(35, world.PlayerInventory(1).CountOf(ItemType.CastIron));
        CrateEntity left = StorageAt(world, 0, 0);
        Assert.Equal((Crate, 7, 1), (left.Definition.Id, left.CountOf(ItemType.Ferrite), left.OwnerId));

        Run(world, new SetUnlimitedMaterialsCommand(0, 1, true));
        Assert.Empty(world.MissingFor(1, Definitions[Container]));
        Run(world, Place(Container, 3, 0));
        Run(world, new RemoveBuildingCommand(1, new GridPos(3, 0), 0));
        // With unlimited materials, placing and removing neither charges nor refunds, so the count
        // stays 35.
        Assert.Equal(35, world.PlayerInventory(1).CountOf(ItemType.CastIron));
    }

    [Fact]
    public void BeltsHandItemsOnKeepTheirDistanceQueueWhenBlockedAndCurveToTheirFeed()
    {
        SimWorld world = FreeWorld();
        var changed = new List<ConveyorEntity>();
        world.ConveyorShapeChanged += changed.Add;
        Run(world, Belts(2, 4, 0));
        Run(world, Place(Container, 0, 0), Place(Beltway, 5, 0, Direction.North), new GiveItemsCommand(0, 1, ItemType.Ferrite, 30));
        var corner = (ConveyorEntity)world.EntityAt(new GridPos(5, 0));
        Assert.Equal(ConveyorShape.CurveFromLeft, corner.Shape);
        var feeds = new List<Direction>();
        world.FeedsInto(new GridPos(5, 0), feeds, 0);
        Assert.Equal("East", string.Join(",", feeds));
        // The corner takes items only from the one side its feed comes from.
        Assert.True(world.AcceptsFrom(new GridPos(5, 0), Direction.East, 0) && !world.AcceptsFrom(new GridPos(5, 0), Direction.South, 0));

        Run(world, new MoveItemsCommand(1, new GridPos(0, 0), false, ItemType.Ferrite, 30, ContainerSection.Main));
        Steps(world, 600);
        // Nothing takes items at the corner's front: the line fills, the first waiting at the edge.
        IReadOnlyList<BeltItem> items = corner.Items;
        // The five items on the corner sit 2500 apart, the front one at 10000 waiting at the edge.
        Assert.Equal(new[] { 10000, 7500, 5000, 2500, 0 }, items.Select(i => i.Progress).ToArray());
        Assert.Equal(items.Count, items.Select(i => i.Id).Distinct().Count());
        // Four belts at x 2 to 5 hold five items each, so 20 of the 30 left the Container.
        Assert.Equal(30 - 20, StorageAt(world, 0, 0).TotalCount);

        Run(world, Place(Beltway, 5, -1, Direction.North));
        // A belt at (5,-1) gives the corner a taker in front, it turns straight, and the
        // shape-changed event reports it.
        Assert.Equal(ConveyorShape.Straight, corner.Shape);
        Assert.Contains(corner, changed);
    }

    [Fact]
    public void SplittersTakeTurnsMergersAlternateAndSortersFollowTheirFilters()
    {
        SimWorld world = FreeWorld();
        // A Splitter facing east at (4,0) with a belt on each output, fed from a Container.
        Run(world, Place(Container, 0, 0), Place(Beltway, 2, 0), Place(Beltway, 3, 0), Place(Splitter, 4, 0),
            Place(Beltway, 4, 1, Direction.North), Place(Beltway, 5, 0), Place(Beltway, 4, -1, Direction.South),
            new GiveItemsCommand(0, 1, ItemType.Ferrite, 3));
        Run(world, new MoveItemsCommand(1, new GridPos(0, 0), false, ItemType.Ferrite, 3, ContainerSection.Main));
        Steps(world, 300);
        // Three items go out one to each of the three outputs, so the splitter takes turns.
        Assert.All(new[] { new GridPos(4, 1), new GridPos(5, 0), new GridPos(4, -1) }, cell => Assert.Single(((ConveyorEntity)world.EntityAt(cell)).Items));

        // A Sorter facing east at (4,10): Ferrite left, everything else to the front, where
        // nothing takes it, so it overflows right.
        Run(world, Place(Container, 0, 10), Place(Beltway, 2, 10), Place(Beltway, 3, 10), Place(Sorter, 4, 10),
            Place(Beltway, 4, 11, Direction.North), Place(Beltway, 4, 9, Direction.South),
            new GiveItemsCommand(0, 1, ItemType.Cuprite, 2), new GiveItemsCommand(0, 1, ItemType.Ferrite, 1));
        Run(world, new SetSorterFilterCommand(1, new GridPos(4, 10), 0, (int)ItemType.Ferrite), new SetSorterFilterCommand(1, new GridPos(4, 10), 2, SplitterEntity.FilterOverflow),
            new MoveItemsCommand(1, new GridPos(0, 10), false, ItemType.Cuprite, 2, ContainerSection.Main), new MoveItemsCommand(1, new GridPos(0, 10), false, ItemType.Ferrite, 1, ContainerSection.Main));
        Steps(world, 300);
        Assert.Equal("Ferrite", string.Join(",", ((ConveyorEntity)world.EntityAt(new GridPos(4, 11))).Items.Select(i => i.Type)));
        // The front (5,10) has nothing to take items, so both Cuprite overflow to the right belt.
        Assert.Equal("Cuprite,Cuprite", string.Join(",", ((ConveyorEntity)world.EntityAt(new GridPos(4, 9))).Items.Select(i => i.Type)));

        // With no overflow output the item waits in the Sorter.
        Run(world, new SetSorterFilterCommand(1, new GridPos(4, 10), 2, SplitterEntity.FilterNothing), new GiveItemsCommand(0, 1, ItemType.Cuprite, 1));
        Run(world, new MoveItemsCommand(1, new GridPos(0, 10), false, ItemType.Cuprite, 1, ContainerSection.Main));
        Steps(world, 120);
        // With no slot taking Cuprite, the sorter keeps it.
        Assert.Equal(ItemType.Cuprite, ((SplitterEntity)world.EntityAt(new GridPos(4, 10))).Holding);
    }

    [Fact]
    public void ItemsMoveBetweenPlayerAndContainerAsFarAsTheyFitAndAMovedCrateKeepsThem()
    {
        SimWorld world = FreeWorld();
        Run(world, Place(Crate, 0, 0));
        // Fills 19 slots with 100 of each item type from 1 to 19, Cast Iron among them.
        for (int i = 1; i <= 19; i++)
        {
            Run(world, new GiveItemsCommand(0, 1, (ItemType)i, 100));
        }
        Run(world, new GiveItemsCommand(0, 1, ItemType.CastIron, 50));
        StorageAt(world, 0, 0).Contents.Add(ItemType.CastIron, 80);
        StorageAt(world, 0, 0).Contents.Add(ItemType.Iridium, 10);

        // The player's slots are full but for 50 Cast Iron of room (19 stacks and one of 50); no slot is left for Iridium.
        Run(world, new MoveItemsCommand(1, new GridPos(0, 0), true, ItemType.CastIron, 80, ContainerSection.Main),
            new MoveItemsCommand(1, new GridPos(0, 0), true, ItemType.Iridium, 10, ContainerSection.Main));
        // Holding 150 Cast Iron with room for 50 more, 80 requested moves only 50, leaving 200
        // with the player and 30 in the Crate; the Iridium stays because no slot is free.
        Assert.Equal((200, 30, 10), (world.PlayerInventory(1).CountOf(ItemType.CastIron), StorageAt(world, 0, 0).CountOf(ItemType.CastIron), StorageAt(world, 0, 0).CountOf(ItemType.Iridium)));

        // Discarding the 100 Ferrite frees a slot, so the 10 Iridium now move.
        Run(world, new DiscardItemsCommand(1, ItemType.Ferrite, 100), new MoveItemsCommand(1, new GridPos(0, 0), true, ItemType.Iridium, 10, ContainerSection.Main));
        Assert.Equal(10, world.PlayerInventory(1).CountOf(ItemType.Iridium));

        Run(world, new MoveBuildingCommand(1, new GridPos(0, 0), 0, new GridPos(3, 3), Direction.South));
        Assert.Null(world.EntityAt(new GridPos(0, 0)));
        // The moved Crate keeps its remaining 30 Cast Iron.
        Assert.Equal(30, StorageAt(world, 3, 3).CountOf(ItemType.CastIron));
    }

    [Fact]
    public void AWorldWithItemsOnItsBeltsLoadsFromItsSaveAndGoesOnWithTheSameChecksums()
    {
        SimWorld world = FreeWorld();
        Run(world, Place(Container, 0, 0), Place(Beltway, 2, 0), Place(RampUp, 3, 0), Place(RampDown, 4, 0), Place(Splitter, 5, 0), Place(Beltway, 6, 0),
            new GiveItemsCommand(0, 1, ItemType.Ferrite, 20));
        Run(world, new MoveItemsCommand(1, new GridPos(0, 0), false, ItemType.Ferrite, 20, ContainerSection.Main));
        // 45 steps put items on belts, so the save must hold items in motion.
        Steps(world, 45);
        Assert.Contains(world.Entities, e => e is ConveyorEntity belt && belt.Items.Count > 0);

        var save = new MemoryStream();
        world.Save(save, true);
        save.Position = 0;
        SimWorld loaded = SimWorld.Load(Definitions, save);
        Assert.Equal(world.ComputeChecksum(), loaded.ComputeChecksum());
        // The ramp's level-1 entity keeps its id across the load, and FindEntity resolves it to
        // the same object as the cell lookup.
        Assert.Same(loaded.FindEntity(world.EntityAt(new GridPos(3, 0), 1).Id), loaded.EntityAt(new GridPos(3, 0), 1));
        Steps(world, 200);
        Steps(loaded, 200);
        // After 200 more steps each, the saved and loaded worlds still agree.
        Assert.Equal(world.ComputeChecksum(), loaded.ComputeChecksum());
    }

    /// <summary>Cells of the map in a fixed order, from the centre outwards along the diagonal band.</summary>
    private static IEnumerable<GridPos> Cells(SimWorld world)
    {
        // Walks x upward from 0 and, for each x, z across the full range, so a search finds the
        // lowest x first, then the lowest z.
        for (int x = 0; x < world.Map.HalfSize; x++)
        {
            for (int z = -world.Map.HalfSize; z < world.Map.HalfSize; z++)
            {
                yield return new GridPos(x, z);
            }
        }
    }
}
