/*
 * Builds a short belt line in a free world, wires a belt sensor to a logic gate and the gate to a
 * splitter with signal cables, and steps the simulation to see the splitter held and released and
 * each gate mode give its output.
 */
using FenraTix.Simulation;
using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Commands;
using FenraTix.Simulation.Entities;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;
using Xunit;

using static FenraTix.Tests.Worlds;

namespace FenraTix.Tests;

/// <summary>Sensors, gates and the signal wires that stop and start what they lead to.</summary>
public class LogicTests
{
    [Fact]
    public void AGateFedByABeltSensorStopsTheSplitterItIsWiredToAndEachModeGivesItsSignal()
    {
        SimWorld world = FreeWorld();
        Run(world, new GiveItemsCommand(0, 1, ItemType.Ferrite, 20));
        // Container → belts → Splitter → one belt that ends in nothing; a Belt Sensor looks at that belt.
        Run(world, Place(14, 0, 0), Place(0, 2, 0), Place(0, 3, 0), Place(6, 4, 0), Place(0, 5, 0), Place(34, 5, 1, Direction.South), Place(36, 6, 1));
        GridPos sensor = new(5, 1), gate = new(6, 1), splitter = new(4, 0);
        // The third cable, from the sensor to the Container, is refused: only two cables exist
        // afterwards and SignalProblem gives a reason for that pair.
        Run(world, new ToggleSignalCableCommand(1, sensor, gate), new ToggleSignalCableCommand(1, gate, splitter), new ToggleSignalCableCommand(1, sensor, new GridPos(0, 0)),
            new SetLogicGateCommand(1, gate, LogicMode.Less, 3), new MoveItemsCommand(1, new GridPos(0, 0), false, ItemType.Ferrite, 20, ContainerSection.Main));
        Assert.Equal(2, world.SignalCables.Count);
        Assert.NotNull(SimWorld.SignalProblem(world.EntityAt(sensor), world.EntityAt(new GridPos(0, 0))));
        for (int i = 0; i < 600; i++)
        {
            world.Step();
        }
        var belt = (ConveyorEntity)world.EntityAt(new GridPos(5, 0));
        var logic = (LogicEntity)world.EntityAt(gate);
        // After 600 steps the watched belt holds 3 items, so Less 3 reads 0, while the splitter
        // keeps a Ferrite it has not passed on.
        Assert.Equal((3, 0), (belt.Items.Count, logic.Value));
        Assert.Equal(ItemType.Ferrite, ((SplitterEntity)world.EntityAt(splitter)).Holding);

        // Unwired, the splitter runs again and the belt fills.
        Run(world, new ToggleSignalCableCommand(1, gate, splitter));
        for (int i = 0; i < 300; i++)
        {
            world.Step();
        }
        Assert.Equal(5, belt.Items.Count);

        // The belt now holds 5 items, so Greater 5 gives 0, Greater 4 gives 1, Less 6 gives 1,
        // Equal 5 gives 1 and Equal 4 gives 0.
        var expected = new[] { (LogicMode.And, 0, 1), (LogicMode.Or, 0, 1), (LogicMode.Not, 0, 0), (LogicMode.Greater, 5, 0), (LogicMode.Greater, 4, 1), (LogicMode.Less, 6, 1), (LogicMode.Equal, 5, 1), (LogicMode.Equal, 4, 0) };
        foreach ((LogicMode mode, int threshold, int value) in expected)
        {
            Run(world, new SetLogicGateCommand(1, gate, mode, threshold));
            // One step after each change lets the gate recompute before its value is read.
            world.Step();
            Assert.True(value == logic.Value, $"{mode} {threshold} gave {logic.Value}");
        }
        Assert.Single(world.SignalCables);
    }
}
