using System.IO;
using FenraTix.Simulation;
using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Commands;
using FenraTix.Simulation.Entities;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;
using Xunit;

using static FenraTix.Tests.Worlds;

namespace FenraTix.Tests;

/// <summary>Rails and trains: the way to the next station, block signals, loading and unloading, saves.</summary>
public class RailTests
{
    private const int Rail = 21, Signal = 22, Loading = 23, Unloading = 24, Locomotive = 25;

    [Fact]
    public void ATrainTakesTheShorterWayRoundALoopWaitsWhereNoWayLeadsAndLeavesTheRailsUnderIt()
    {
        SimWorld world = FreeWorld();
        // A loop round (0,0)-(12,4), a station west of it beside (0,2) and (0,3), and a train on the
        // south side: 5 cells west and north, 26 the other way. A second train stands on two rail
        // tiles of their own.
        var layout = new List<SimCommand>();
        for (int x = 0; x <= 12; x++)
        {
            layout.Add(Place(Rail, x, 0));
            layout.Add(Place(Rail, x, 4));
        }
        for (int z = 1; z <= 3; z++)
        {
            layout.Add(Place(Rail, 0, z));
            layout.Add(Place(Rail, 12, z));
        }
        layout.AddRange(new[] { Place(Loading, -2, 2), Place(Rail, 20, 0), Place(Rail, 21, 0), Place(Locomotive, 3, 0), Place(Locomotive, 20, 0) });
        Run(world, layout.ToArray());
        TrainEntity train = TrainOn(world, 3, 0), lost = TrainOn(world, 20, 0);
        long station = world.EntityAt(new GridPos(-2, 2)).Id;

        Run(world, Schedule(train, station), Schedule(lost, station));
        Assert.Equal(Direction.West, train.Heading);
        Steps(world, 110);

        Assert.True(train.IsAtStation);
        Assert.Equal(new GridPos(0, 2), train.Trail[0]);
        Assert.True(lost.IsWaiting);
        Assert.Equal(new[] { new GridPos(20, 0) }, lost.Trail);

        // Trains leave the rails under them in place: a car's cell still holds its rail and takes
        // no second train, and removing on a train's cell takes the train, not the rail.
        Assert.IsType<RailEntity>(world.EntityAt(train.Trail[1]));
        Assert.Equal(PlacementResult.NeedsRail, world.CheckPlacement(Definitions[Locomotive], train.Trail[1], 0));
        Run(world, new RemoveBuildingCommand(1, new GridPos(20, 0), 0));
        Assert.Null(world.FindEntity(lost.Id));
        Assert.IsType<RailEntity>(world.EntityAt(new GridPos(20, 0)));
    }

    [Fact]
    public void ASecondTrainWaitsAtASignalWhileTheBlockBeyondIsTakenAndGoesOnceItIsFree()
    {
        SimWorld world = FreeWorld();
        // A line x 0..20 with signals at 10 and 16: the block 11..15 lies between them. Train A
        // starts in it bound east for E; train B comes from the west for M, beside 12 and 13.
        (TrainEntity a, TrainEntity b) = SignalledLine(world);

        Steps(world, 89);
        Assert.True(b.IsWaiting);
        Assert.Equal(new GridPos(9, 0), b.Trail[0]);
        Assert.Contains(new GridPos(16, 0), a.Trail);

        Steps(world, 150);
        Assert.True(a.IsAtStation);
        Assert.True(b.IsAtStation);
        Assert.Equal(new GridPos(12, 0), b.Trail[0]);
    }

    [Fact]
    public void ATrainLoadsAtTheLoadingStationAndUnloadsAtTheOtherRoundAfterRound()
    {
        SimWorld world = FreeWorld();
        (TrainEntity train, CrateEntity from, CrateEntity to) = StationLine(world, 5000, command => command);

        // The cars hold 4000, so the first round leaves 1000 behind for the second.
        Assert.True(StepUntil(world, () => to.TotalCount == 4000 && !train.IsAtStation, 1500));
        Assert.Equal(1000, from.TotalCount);
        Assert.Equal(0, train.Cargo.Total);
        Assert.True(StepUntil(world, () => to.TotalCount == 5000 && !train.IsAtStation, 1500));
        Assert.Equal(0, from.TotalCount);
    }

    [Fact]
    public void AWorldLoadedFromItsSaveWithTrainsRunningKeepsTheSameChecksums()
    {
        SimWorld world = FreeWorld();
        // The schedule goes over the wire as a client sends it.
        StationLine(world, 300, command =>
        {
            var stream = new MemoryStream();
            CommandCodec.Write(new BinaryWriter(stream), command);
            stream.Position = 0;
            return CommandCodec.Read(new BinaryReader(stream));
        });
        SignalledLine(world, 10);
        Steps(world, 150);

        var save = new MemoryStream();
        world.Save(save, true);
        save.Position = 0;
        SimWorld loaded = SimWorld.Load(Definitions, save);
        for (int i = 0; i < 6; i++)
        {
            Steps(world, 100);
            Steps(loaded, 100);
            Assert.Equal(world.ComputeChecksum(), loaded.ComputeChecksum());
        }
    }

    /// <summary>
    /// A line x 0..20 on row <paramref name="z"/> with signals at 10 and 16, station E beside 19
    /// and 20, station M beside 12 and 13; train A at 13 bound for E, train B at 5 bound for M.
    /// </summary>
    private static (TrainEntity A, TrainEntity B) SignalledLine(SimWorld world, int z = 0)
    {
        var layout = Enumerable.Range(0, 21).Select(x => Place(x is 10 or 16 ? Signal : Rail, x, z)).ToList();
        layout.AddRange(new[] { Place(Unloading, 19, z + 1), Place(Unloading, 12, z + 1), Place(Locomotive, 13, z), Place(Locomotive, 5, z) });
        Run(world, layout.ToArray());
        TrainEntity a = TrainOn(world, 13, z), b = TrainOn(world, 5, z);
        Run(world, Schedule(a, world.EntityAt(new GridPos(19, z + 1)).Id), Schedule(b, world.EntityAt(new GridPos(12, z + 1)).Id));
        return (a, b);
    }

    /// <summary>
    /// A line x 0..12 with a Loading Station holding <paramref name="items"/> Ferrite beside 0 and
    /// 1, an Unloading Station beside 11 and 12 and a train at 6 running between them; the
    /// schedule command goes through <paramref name="send"/>.
    /// </summary>
    private static (TrainEntity Train, CrateEntity From, CrateEntity To) StationLine(SimWorld world, int items, Func<SimCommand, SimCommand> send)
    {
        var layout = Enumerable.Range(0, 13).Select(x => Place(Rail, x, 0)).ToList();
        layout.AddRange(new[] { Place(Loading, 0, 1), Place(Unloading, 11, 1), Place(Locomotive, 6, 0) });
        Run(world, layout.ToArray());
        var from = (CrateEntity)world.EntityAt(new GridPos(0, 1));
        var to = (CrateEntity)world.EntityAt(new GridPos(11, 1));
        for (int left = items; left > 0; left -= 2000)
        {
            Run(world, new GiveItemsCommand(0, 1, ItemType.Ferrite, Math.Min(left, 2000)),
                new MoveItemsCommand(1, from.Origin, false, ItemType.Ferrite, 2000, ContainerSection.Main));
        }
        TrainEntity train = TrainOn(world, 6, 0);
        Run(world, send(new SetTrainScheduleCommand(1, train.Id, new[] { from.Id, to.Id })));
        return (train, from, to);
    }

    private static SetTrainScheduleCommand Schedule(TrainEntity train, params long[] stations) => new(1, train.Id, stations);

    private static TrainEntity TrainOn(SimWorld world, int x, int z) => world.TrainAt(new GridPos(x, z), null) ?? throw new InvalidOperationException($"No train at {x},{z}.");

    private static bool StepUntil(SimWorld world, Func<bool> done, int ticks)
    {
        for (int i = 0; i < ticks && !done(); i++)
        {
            world.Step();
        }
        return done();
    }
}
