/*
 * Checks unlocking Blueprint Matrix nodes, contracts delivered through a Dropship Pad, Freight
 * Array phases and Shop purchases by running commands on a SimWorld and reading its problem
 * strings, counters and stats. ContainerBeltsAndPad and FillContainer build a Container at 0,0
 * belted into a pad and stock it for player 1, while Feed pushes single items into the Freight
 * Array as though off a belt from the west. Refusals are checked both by the problem text and by
 * state left unchanged after the matching commands. The last test saves and reloads a world
 * mid-contract and compares checksums.
 */
using System.IO;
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

/// <summary>Progression: the Blueprint Matrix, contracts at the Dropship Pad, the Freight Array and the Shop.</summary>
public class ProgressionTests
{
    /// <summary>
    /// Indices into Definitions, used as Place's building argument; Definitions[Splitter] reads one
    /// back.
    /// </summary>
    private const int Beltway = 0, Splitter = 6, Container = 14, DropshipPad = 27, FreightArray = 28;

    /// <summary>
    /// Builds its world straight from WorldGenerator; the unlock and shop tests then set Telemetry
    /// and Credits on it themselves.
    /// </summary>
    private static SimWorld NewWorld() => new(Definitions, WorldGenerator.Generate(256, 42, 7), playerOnly: true);

    /// <summary>A Container at 0,0 whose two outputs run two belts each into a Dropship Pad's back at 4,0 and 4,1.</summary>
    private static SimCommand[] ContainerBeltsAndPad() => new SimCommand[]
    {
        Place(Container, 0, 0), Place(Beltway, 2, 0), Place(Beltway, 3, 0), Place(Beltway, 2, 1), Place(Beltway, 3, 1), Place(DropshipPad, 4, -1),
    };

    /// <summary>Gives player 1 the items and moves them into the Container at 0,0.</summary>
    private static SimCommand[] FillContainer(ItemType type, int count) => new SimCommand[]
    {
        new GiveItemsCommand(0, 1, type, count), new MoveItemsCommand(1, new GridPos(0, 0), false, type, count, ContainerSection.Main),
    };

    /// <summary>
    /// Offers the array one item as if it came from the cell west of its origin heading east; the
    /// result says whether it was taken.
    /// </summary>
    private static bool Feed(SimWorld world, FreightArrayEntity array, ItemType type)
        => array.TryInsert(world, new BeltItem(0, type, 0), array.Origin.Step(Direction.West), Direction.East, 0);

    [Fact]
    public void APlayersUnlockIsRefusedWithItsReasonUntilPrerequisitesTelemetryAndLicensesAreThereThenPaid()
    {
        SimWorld world = NewWorld();
        MatrixNode logistics = BlueprintMatrix.Find(1), solar = BlueprintMatrix.Find(16);
        // 10 Telemetry leaves Logistics I 5 short, so that node costs 15; node 4 is refused first
        // for its missing prerequisite.
        world.Telemetry = 10;
        Assert.Equal("Needs Logistics I first.", world.UnlockProblem(BlueprintMatrix.Find(4)));
        Assert.Equal("Needs 5 more Structural Telemetry.", world.UnlockProblem(logistics));
        // Both refused commands leave the nodes locked and the Telemetry untouched.
        Run(world, new UnlockNodeCommand(1, 4), new UnlockNodeCommand(1, 1));
        Assert.False(world.IsNodeUnlocked(1) || world.IsNodeUnlocked(4));
        Assert.Equal(10, world.Telemetry);
        Assert.False(world.IsUnlocked(Definitions[Splitter]));

        world.Telemetry = 1000;
        Run(world, new UnlockNodeCommand(1, 1), new UnlockNodeCommand(0, 6), new UnlockNodeCommand(0, 15), new UnlockNodeCommand(1, 16));
        Assert.True(world.IsUnlocked(Definitions[Splitter]));
        Assert.Equal("Already unlocked.", world.UnlockProblem(logistics));
        Assert.Equal("Needs 1 more Requisition Licenses.", world.UnlockProblem(solar));
        Assert.False(world.IsNodeUnlocked(16));
        Assert.Equal(1000 - logistics.Cost, world.Telemetry);

        // Choosing and delivering straight through the contracts object, one item per call for
        // each line's amount, completes the contract and grants its licenses.
        world.Contracts.Choose(0);
        ColonyContracts.Contract contract = world.Contracts.ActiveContract;
        for (int line = 0; line < contract.Types.Count; line++)
        {
            Enumerable.Range(0, contract.Amounts[line]).ToList().ForEach(_ => world.Contracts.TryDeliver(contract.Types[line], world.Tick));
        }
        // With the licenses there, node 16 is paid in both Telemetry and licenses.
        Run(world, new UnlockNodeCommand(1, 16));
        Assert.True(world.IsNodeUnlocked(16));
        Assert.Equal(1000 - logistics.Cost - solar.Cost, world.Telemetry);
        Assert.Equal(contract.Licenses - solar.Licenses, world.Contracts.Licenses);
    }

    [Fact]
    public void ThePadTakesByBeltOnlyWhatTheChosenContractWantsAndTheLiftOffPaysItsLicenses()
    {
        SimWorld world = FreeWorld();
        IReadOnlyList<ColonyContracts.Contract> offers = world.Contracts.Offers;
        // Picks the offer with the fewest items in total, to keep the belt run short.
        int chosen = Enumerable.Range(0, offers.Count).OrderBy(i => offers[i].Amounts.Sum()).First();
        ColonyContracts.Contract offer = offers[chosen];
        Run(world, ContainerBeltsAndPad());
        // The pad placed at 4,-1 covers 5,0.
        Assert.IsType<DropshipPadEntity>(world.EntityAt(new GridPos(5, 0)));
        for (int line = 0; line < offer.Types.Count; line++)
        {
            Run(world, FillContainer(offer.Types[line], offer.Amounts[line]));
        }
        Steps(world, 120);
        // With no contract open the pad wants nothing: the items wait at the end of the belts.
        Assert.Equal(0, world.Stats.Consumed(offer.Types[0]));
        Assert.NotEmpty(((ConveyorEntity)world.EntityAt(new GridPos(3, 0))).Items);

        Run(world, new ChooseContractCommand(1, chosen));
        // Steps until the first lift-off, capped at 10000 ticks.
        for (int tick = 0; tick < 10000 && world.Contracts.Completed == 0; tick++)
        {
            world.Step();
        }
        Assert.Equal(1, world.Contracts.Completed);
        Assert.Equal(offer.Licenses, world.Contracts.Licenses);
        // The loop stops right after the step in which the pad lifted off, and that step ran at
        // tick Tick - 1.
        Assert.Equal(world.Tick - 1, world.Contracts.LastLiftOffTick);
        // The pad took exactly the contract's amounts and nothing beyond them.
        Assert.Equal(offer.Amounts.Sum(), offer.Types.Sum(type => world.Stats.Consumed(type)));
    }

    [Fact]
    public void TheFreightArrayTakesOnlyWhatItsPhaseStillNeedsAndIsCompleteAfterTheFourth()
    {
        SimWorld world = FreeWorld();
        Run(world, Place(FreightArray, 4, -2));
        FreightArrayEntity array = world.FreightArray;
        // Copper Wire is not wanted in phase 0, so it is refused before anything is delivered.
        Assert.False(Feed(world, array, ItemType.CopperWire));
        for (int phase = 0; phase < FreightArrayEntity.Phases.Count; phase++)
        {
            Assert.Equal(phase, array.Phase);
            IReadOnlyList<ItemStack> lines = FreightArrayEntity.Phases[phase];
            for (int line = 0; line < lines.Count; line++)
            {
                for (int i = 0; i < lines[line].Count; i++)
                {
                    Assert.True(Feed(world, array, lines[line].Type));
                }
                if (line == 0)
                {
                    // Once a line has its full count, one more of that type is refused.
                    Assert.False(Feed(world, array, lines[0].Type));
                    Assert.Equal(lines[0].Count, array.DeliveredOf(0));
                }
            }
        }
        Assert.True(world.FreightArray.IsComplete);
        Assert.Equal(FreightArrayEntity.Phases.Count, array.Phase);
        // After the last phase nothing more is taken, and 350 boards were consumed across all
        // phases.
        Assert.False(Feed(world, array, ItemType.MicroLogicBoard));
        Assert.Equal(350, world.Stats.Consumed(ItemType.MicroLogicBoard));
    }

    [Fact]
    public void TheShopRefusesWhatCannotBeAffordedOrIsAlreadyOwnedAndSellsPaint()
    {
        SimWorld world = NewWorld();
        ShopItem blue = ShopItem.Catalog.Single(item => item.Id == 1);
        world.Credits = blue.Cost - 1;
        // Blue costs exactly one more than the balance.
        Assert.Equal("Needs 1 more Scrap Credits.", world.BuyProblem(1, blue));
        // The refused buy leaves blue unowned, so the paint command fails too and nothing is
        // charged.
        Run(world, new ShopCommand(1, blue.Id, 0), new ShopCommand(1, 0, blue.Id));
        Assert.False(world.OwnsColor(1, blue.Id));
        Assert.Equal(0, world.DroneColorOf(1));
        Assert.Equal(blue.Cost - 1, world.Credits);

        world.Credits = blue.Cost + 10;
        // The second buy is refused as already owned, so only one cost is taken: cost + 10 − cost
        // = 10.
        Run(world, new ShopCommand(1, blue.Id, 0), new ShopCommand(1, blue.Id, 0), new ShopCommand(1, 0, blue.Id));
        Assert.Equal(10, world.Credits);
        Assert.Equal("Already yours.", world.BuyProblem(1, blue));
        Assert.Equal(blue.Id, world.DroneColorOf(1));
        // Ownership is per player: player 2 does not get blue.
        Assert.False(world.OwnsColor(2, blue.Id));
    }

    [Fact]
    public void ContractArrayAndShopStateComeBackFromTheSaveAndGoOnWithTheSameChecksums()
    {
        SimWorld world = FreeWorld();
        world.Credits = 600;
        ItemType wanted = world.Contracts.Offers[0].Types[0];
        // Builds the pad line stocked with 50 of offer 0's first type, a Freight Array, the chosen
        // contract and a purchase of colour 3, all in one run.
        Run(world, ContainerBeltsAndPad().Concat(FillContainer(wanted, 50)).Concat(new SimCommand[]
        {
            Place(FreightArray, 10, -2), new ChooseContractCommand(1, 0), new ShopCommand(1, 3, 0),
        }).ToArray());
        // Applied in its own run, after the purchase has gone through.
        Run(world, new ShopCommand(1, 0, 3));
        // One Structural Girder counts against phase 0's first line, as DeliveredOf(0) is 1 after
        // the load.
        Feed(world, world.FreightArray, ItemType.StructuralGirder);
        Steps(world, 60);

        var save = new MemoryStream();
        world.Save(save, true);
        save.Position = 0;
        SimWorld loaded = SimWorld.Load(Definitions, save);
        // Drone colour, Freight Array delivery and checksum must all come back from the save.
        Assert.Equal(3, loaded.DroneColorOf(1));
        Assert.Equal(1, loaded.FreightArray.DeliveredOf(0));
        Assert.Equal(world.ComputeChecksum(), loaded.ComputeChecksum());
        Steps(world, 120);
        Steps(loaded, 120);
        // By now the pad has taken some of the wanted items, so the contract's progress is part of
        // what both worlds must agree on.
        Assert.True(world.Contracts.ActiveContract.DeliveredOf(0) > 0);
        Assert.Equal(world.ComputeChecksum(), loaded.ComputeChecksum());
    }
}
