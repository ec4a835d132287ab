/*
 * Checks power and fluid rules directly on a FreeWorld, with no network. Build places one building
 * as player 1 and returns the typed entity. Cable commands pass through CommandCodec first, so the
 * world receives decoded commands. Tests then step the world and read grids, satisfaction
 * (permille of full) and building status. The last test saves and loads a world, then runs both
 * copies side by side.
 */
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

/// <summary>Power and fluids: cables and grids, boilers and their water, renewables and batteries.</summary>
public class PowerTests
{
    /// <summary>
    /// Indices into the building definitions, passed as the definition of place commands.
    /// </summary>
    private const int Assembler = 5, Pylon = 8, Boiler = 10, Pump = 11, Pipe = 15, Riser = 16, Solar = 30, Battery = 31, Shaper = 4;

    /// <summary>Builds one building as player 1 and hands it back.</summary>
    private static T Build<T>(SimWorld world, int definition, int x, int z, int level = 0) where T : Entity
    {
        Run(world, new PlaceBuildingCommand(1, definition, new GridPos(x, z), Direction.East, level));
        // IsType fails the test if nothing was built there or the entity is of another kind.
        return Assert.IsType<T>(world.EntityAt(new GridPos(x, z), level));
    }

    /// <summary>A cable command as it comes off the wire.</summary>
    private static SimCommand Cable(Entity a, int pointA, Entity b, int pointB, int player = 1)
        => Wired(new ConnectCableCommand(player, a.Origin, pointA, b.Origin, pointB));

    /// <summary>
    /// Writes the command with CommandCodec and reads it back, so tests run what decoding produces
    /// rather than the object they built.
    /// </summary>
    private static SimCommand Wired(SimCommand command)
    {
        var stream = new MemoryStream();
        CommandCodec.Write(new BinaryWriter(stream), command);
        // Rewound so the reader starts at the first written byte.
        stream.Position = 0;
        return CommandCodec.Read(new BinaryReader(stream));
    }

    [Fact]
    public void CablesKeepToReachPointsAndWireAndGridsSplitWhenABuildingGoes()
    {
        SimWorld world = FreeWorld();
        var a = Build<PowerPoleEntity>(world, Pylon, 0, 0);
        var b = Build<PowerPoleEntity>(world, Pylon, 10, 0);
        var c = Build<PowerPoleEntity>(world, Pylon, 20, 0);
        var d = Build<PowerPoleEntity>(world, Pylon, 28, 0);
        var far = Build<PowerPoleEntity>(world, Pylon, 33, 0);

        // Poles 10 apart can be cabled, but far at x 33 is 13 from c at x 20 and is refused as too
        // far.
        Assert.Contains("too far", world.Power.ConnectProblem(c, 1, far, 0));
        Run(world, Cable(a, 0, b, 0));
        Assert.Contains("already holds a cable", world.Power.ConnectProblem(a, 0, c, 0));
        // Point 0 of a now holds the a–b cable, so point 1 is the one left free.
        Assert.Equal(1, world.Power.FreePoint(a));

        // Player 2 pays for cables: one Copper Wire short, the cable is not laid.
        Run(world, new GiveItemsCommand(0, 2, ItemType.CopperWire, 1));
        Run(world, Cable(b, 1, c, 0, 2));
        Assert.Single(world.Power.Links);
        Run(world, new GiveItemsCommand(0, 2, ItemType.CopperWire, 1));
        Run(world, Cable(b, 1, c, 0, 2));
        Assert.Equal(0, world.PlayerInventory(2).CountOf(ItemType.CopperWire));
        Assert.Same(world.Power.GridOf(a), world.Power.GridOf(c));
        Assert.True(c.IsOnPowerGrid);

        // Unplugging c's point 0 drops the b–c link and takes c off the grid, leaving only a–b.
        Run(world, Wired(new DisconnectCableCommand(1, c.Origin, 0)));
        Assert.Single(world.Power.Links);
        Assert.False(c.IsOnPowerGrid);
        Run(world, Cable(b, 1, c, 0), Cable(c, 1, d, 0));

        int version = world.Power.Version;
        // Removing b takes both its cables with it. c–d is the one link left and forms the only
        // grid, while a, with no cable, has no grid, and Version has moved on.
        Run(world, new RemoveBuildingCommand(1, b.Origin, 0));
        Assert.Single(world.Power.Links);
        Assert.Single(world.Power.Grids);
        Assert.Null(world.Power.GridOf(a));
        Assert.False(a.IsOnPowerGrid);
        Assert.Same(world.Power.GridOf(c), world.Power.GridOf(d));
        Assert.True(world.Power.Version > version);
    }

    [Fact]
    public void ABoilerBurnsWhatItsGridUsesBrownsOutWhenShortAndStopsWhenItsCoalRunsOut()
    {
        SimWorld world = FreeWorld();
        var boiler = Build<StokerBoilerEntity>(world, Boiler, 0, 0);
        Build<WellPumpEntity>(world, Pump, 1, 3);
        var machines = Enumerable.Range(0, 4).Select(i => Build<CrafterEntity>(world, Assembler, 4 + 4 * i, 0)).ToArray();
        Run(world, new GiveItemsCommand(0, 1, ItemType.AnthraciteCoal, 10),
            new MoveItemsCommand(1, boiler.Origin, false, ItemType.AnthraciteCoal, 10, ContainerSection.Main),
            Cable(boiler, 0, machines[0], 0));

        // One Assembler (8 MW of 25) burns a coal in 750 ticks, not 240.
        Steps(world, 300);
        // Output follows demand: 8000 kW for one Assembler, below the boiler's 25000 kW. In 300
        // ticks only one coal of the ten has been taken.
        Assert.Equal(8000, boiler.OutputKw);
        Assert.Equal(9, boiler.Fuel);
        Assert.Equal(1000, machines[0].PowerSatisfaction);

        // Chaining the other three makes demand 4 × 8000 = 32000 kW against 25000 kW, so every
        // machine gets 25000 × 1000 / 32000 = 781 permille.
        Run(world, Cable(machines[0], 1, machines[1], 0), Cable(machines[1], 1, machines[2], 0), Cable(machines[2], 1, machines[3], 0));
        Assert.Equal(25000 * 1000 / 32000, world.Power.GridOf(boiler).Satisfaction);
        Assert.Equal(25000 * 1000 / 32000, machines[3].PowerSatisfaction);
        Assert.Equal(MachineStatus.Working, boiler.GetStatus(out _));

        // 2400 ticks is ten coals at 240 ticks each, the full-load rate, so the fuel is gone by
        // the end.
        Steps(world, 10 * 240);
        Assert.Equal(MachineStatus.Error, boiler.GetStatus(out StatusReason reason));
        Assert.Equal(StatusReason.NoFuel, reason);
        // With no fuel the boiler adds no capacity, and every machine on the grid drops to 0.
        Assert.Equal(0, world.Power.GridOf(boiler).CapacityKw);
        Assert.All(machines, machine => Assert.Equal(0, machine.PowerSatisfaction));
    }

    [Fact]
    public void APumpWatersOneBoilerThroughPipesAndRisers()
    {
        SimWorld world = FreeWorld();
        var first = Build<StokerBoilerEntity>(world, Boiler, 0, 0);
        var second = Build<StokerBoilerEntity>(world, Boiler, 0, 6);
        // Ground pipes, up a riser, along level 1, down a riser beside the second boiler and the pump.
        Build<PipeEntity>(world, Pipe, 3, 1);
        Build<PipeEntity>(world, Pipe, 3, 2);
        // The risers at (3, 3) and (3, 6) stand on level 0 and join the ground pipes to the
        // level-1 pipes between them.
        Build<PipeEntity>(world, Riser, 3, 3);
        Build<PipeEntity>(world, Pipe, 3, 4, 1);
        Build<PipeEntity>(world, Pipe, 3, 5, 1);
        Build<PipeEntity>(world, Riser, 3, 6);
        var pump = Build<WellPumpEntity>(world, Pump, 3, 7);
        // A pump with no pipe, there to check the NotConnected reason.
        var spare = Build<WellPumpEntity>(world, Pump, 10, 10);

        // The pump waters only one boiler: with both on the same pipe run, only the first has
        // water.
        Assert.True(first.HasWater);
        Assert.False(second.HasWater);
        Assert.Equal(MachineStatus.Error, second.GetStatus(out StatusReason reason));
        Assert.Equal(StatusReason.NoWater, reason);
        Assert.Equal(MachineStatus.Working, pump.GetStatus(out _));
        spare.GetStatus(out reason);
        Assert.Equal(StatusReason.NotConnected, reason);

        // Removing the level-1 pipe at (3, 4) cuts the first boiler's pipes off from the pump;
        // after one more Run, the water goes to the second boiler.
        Run(world, new RemoveBuildingCommand(1, new GridPos(3, 4), 1));
        Run(world);
        Assert.False(first.HasWater);
        Assert.True(second.HasWater);
    }

    [Fact]
    public void SolarChargesTheBatteryByDayAndTheBatteryCarriesTheGridAtNight()
    {
        SimWorld world = FreeWorld();
        var solar = Build<RenewableEntity>(world, Solar, 0, 0);
        var battery = Build<BatteryEntity>(world, Battery, 3, 0);
        var shaper = Build<CrafterEntity>(world, Shaper, 5, 0);
        Run(world, Cable(solar, 0, battery, 0), Cable(battery, 1, shaper, 0));

        Assert.True(world.DaylightPermille > 0);
        // Negative flow is charging: the battery draws 20000 kW and the Shaper uses 3000 kW, so
        // solar puts out 23000 kW.
        Assert.Equal(-20000, battery.FlowKw);
        Assert.Equal(3000 + 20000, solar.OutputKw);
        Assert.Equal(1000, shaper.PowerSatisfaction);

        // Steps until daylight reaches 0; the extra Step runs the grid once in the dark before it
        // is read.
        while (world.DaylightPermille > 0)
        {
            world.Step();
        }
        world.Step();
        int charge = battery.ChargePermille;
        Assert.True(charge > 990, $"charged {charge}");
        Assert.Equal(0, solar.AvailableKw(world));
        Assert.Equal(0, solar.OutputKw);
        // At night the battery alone carries the Shaper's 3000 kW and keeps it at full
        // satisfaction.
        Assert.Equal(3000, battery.FlowKw);
        Assert.Equal(1000, shaper.PowerSatisfaction);
        Steps(world, 3600);
        // 3600 ticks of that draw take more than 25 permille off the charge.
        Assert.True(battery.ChargePermille < charge - 25);
    }

    [Fact]
    public void AWorldLoadedFromItsSaveRunsItsGridOnWithTheSameChecksums()
    {
        SimWorld world = FreeWorld();
        // Two grids: a boiler burning for an Assembler, and solar power charging a battery.
        var boiler = Build<StokerBoilerEntity>(world, Boiler, 0, 0);
        Build<WellPumpEntity>(world, Pump, 1, 3);
        var machine = Build<CrafterEntity>(world, Assembler, 4, 0);
        var solar = Build<RenewableEntity>(world, Solar, 10, 0);
        var battery = Build<BatteryEntity>(world, Battery, 13, 0);
        // The pole cabled to the battery joins the solar grid, which stays apart from the boiler's
        // grid.
        var pole = Build<PowerPoleEntity>(world, Pylon, 15, 0);
        Run(world, new GiveItemsCommand(0, 1, ItemType.AnthraciteCoal, 10),
            new MoveItemsCommand(1, boiler.Origin, false, ItemType.AnthraciteCoal, 10, ContainerSection.Main),
            Cable(boiler, 0, machine, 0), Cable(solar, 0, battery, 0), Cable(battery, 1, pole, 0));
        Steps(world, 500);

        var saved = new MemoryStream();
        world.Save(saved, true);
        saved.Position = 0;
        SimWorld loaded = SimWorld.Load(Definitions, saved);
        var again = new MemoryStream();
        loaded.Save(again, true);
        // Saving the loaded world must give the same bytes as the save it came from.
        Assert.Equal(saved.ToArray(), again.ToArray());
        // Entity ids carry across the save, so the Assembler is found by its id in the loaded
        // world.
        Assert.Equal(machine.PowerSatisfaction, loaded.FindEntity(machine.Id).PowerSatisfaction);

        // Six rounds of 500 ticks, comparing checksums after each round, so any drift shows up
        // near where it starts.
        for (int i = 0; i < 6; i++)
        {
            Steps(world, 500);
            Steps(loaded, 500);
            Assert.Equal(world.ComputeChecksum(), loaded.ComputeChecksum());
        }
        Assert.Equal(2, world.Power.Grids.Count);
        // Confirms both grids did work: coal was burned and the battery holds charge.
        Assert.True(boiler.Fuel < 10 && battery.ChargePermille > 0);
    }
}
