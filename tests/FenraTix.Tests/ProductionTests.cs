/*
 * Drives a SimWorld through commands and steps, then checks mining, scanning, crafting, analysis
 * and recycling by counts, statuses and stats. Powered and Supply set each machine's grid flag and
 * satisfaction before every step or status read, because the tests set machine power themselves.
 * PutIn, DrillOrigin, Depots and At build commands and find places and entities. Depots walks
 * square rings outward from 0,0, so the nearest matching deposit with flat ground under its 3×3
 * middle comes first. The last test sends every command through CommandCodec and then compares the
 * checksums of a world and its reload tick by tick.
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

/// <summary>Mining and production: drills, scans and the hand drill, crafters, the Analysis Rig and the Recycler.</summary>
public class ProductionTests
{
    /// <summary>
    /// Indices into Definitions, as Definitions[Drill] shows, also passed to Place as the building
    /// to put down.
    /// </summary>
    private const int Beltway = 0, Drill = 2, BlastKiln = 3, Shaper = 4, Container = 14, AnalysisRig = 18, Recycler = 38;

    /// <summary>
    /// Steps with the given machines (all that use power when none are given) on a grid at
    /// <paramref name="permille"/>. The power system of another branch sets these each tick; here
    /// the test sets them before every step.
    /// </summary>
    private static void Powered(SimWorld world, int ticks, int permille = 1000, params Entity[] machines)
    {
        // Supply is repeated before every Step rather than done once, so each step sees the chosen
        // permille whatever the previous step left behind.
        for (int i = 0; i < ticks; i++)
        {
            // With no machines given, the query over world.Entities runs again each tick, so every
            // entity whose PowerUseKw is above zero at that tick is supplied.
            foreach (Entity machine in machines.Length > 0 ? machines : world.Entities.Where(e => e.Definition.PowerUseKw > 0))
            {
                Supply(machine, permille);
            }
            world.Step();
        }
    }

    /// <summary>
    /// Moves items from player 1's inventory into the given section of the building at origin;
    /// false is the direction, and the tests pass true to take items back out, as with the Ferrite
    /// and the Copper Wire below.
    /// </summary>
    private static MoveItemsCommand PutIn(GridPos origin, ItemType type, int count, ContainerSection section)
        => new(1, origin, false, type, count, section);

    /// <summary>
    /// Origin that puts a Drill's middle cell on the depot centre, the same 3×3 block Depots checks
    /// for flatness: centre (10, 7) gives origin (9, 6).
    /// </summary>
    private static GridPos DrillOrigin(Depot depot) => new(depot.Centre.X - 1, depot.Centre.Z - 1);

    /// <summary>The deposits whose middle a Drill could stand over on dry flat ground, nearest the centre first.</summary>
    private static IEnumerable<Depot> Depots(SimWorld world, Func<Depot, bool> match)
        => Enumerable.Range(0, 500).SelectMany(r => Enumerable.Range(-r, 2 * r + 1).SelectMany(i => new[] { new GridPos(i, -r), new GridPos(i, r), new GridPos(-r, i), new GridPos(r, i) }))
            .Select(cell => world.Map.DepotAt(cell)).Where(depot => depot != null && match(depot)).Distinct()
            .Where(depot => Enumerable.Range(0, 9).All(i => world.Map.IsFlat(new GridPos(depot.Centre.X - 1 + i % 3, depot.Centre.Z - 1 + i / 3))));

    /// <summary>
    /// Puts a machine on a full grid. Done again right before reading a status, since the power
    /// system of another branch takes it off the grid again at the end of each step.
    /// </summary>
    private static void Supply(Entity machine, int permille = 1000)
    {
        // Permille is satisfaction out of 1000, so 500 runs a crafter at half speed, as the Cast
        // Iron timings below show.
        machine.IsOnPowerGrid = true;
        machine.PowerSatisfaction = permille;
    }

    /// <summary>
    /// Casts whatever covers the cell; a wrong entity type throws InvalidCastException, and a null
    /// from EntityAt passes through as null.
    /// </summary>
    private static T At<T>(SimWorld world, int x, int z) where T : Entity => (T)world.EntityAt(new GridPos(x, z));

    [Fact]
    public void DrillsMineAtTheirDepotsRateScaledByPowerByHandAtAQuarterAndStopWhenFull()
    {
        SimWorld world = FreeWorld(512, allNodes: false);
        // Hidden deposits are skipped because a Drill cannot be placed on one until a scan reveals
        // it, as the scan test checks with NoDepot.
        bool Ore(Depot d) => world.IsRevealed(d) && d.Resource != ItemType.CrudeHydrocarbons;
        Depot thin = Depots(world, d => Ore(d) && d.Richness == DepotRichness.Thin).First();
        Depot[] rich = Depots(world, d => Ore(d) && d.Richness == DepotRichness.Rich).Take(2).ToArray();
        Depot motherlode = Depots(world, d => Ore(d) && d.Richness == DepotRichness.Motherlode).First();
        // The two Rich depots sit at indexes 1 and 3, so a powered Rich drill and a hand-cranked
        // one share the same depot rate and differ only in power.
        Depot[] depots = { thin, rich[0], motherlode, rich[1] };
        Run(world, depots.Select(d => (SimCommand)Place(Drill, DrillOrigin(d).X, DrillOrigin(d).Z)).ToArray());
        DrillEntity[] drills = depots.Select(d => world.DrillOn(d)).ToArray();
        Assert.All(drills, Assert.NotNull);

        // The last one is left off the grid and cranked by hand.
        Powered(world, 1800, 1000, drills.Take(3).ToArray());
        // In 1800 ticks Thin, Rich and Motherlode store 15, 30 and 60, each tier doubling; the
        // unpowered Rich drill works at a quarter, 30 / 4 = 7.5, which ends up as 7.
        Assert.Equal(new[] { 15, 30, 60, 7 }, drills.Select(d => d.Stored));
        Assert.Equal(MachineStatus.Working, drills[3].GetStatus(world, out StatusReason reason));
        Assert.Equal(StatusReason.HandCranked, reason);
        // Mined ore counts as produced in Stats, so the total for the Motherlode's resource
        // matches what that drill holds.
        Assert.Equal(drills[2].Stored, world.Stats.Produced(motherlode.Resource));

        // Another 1800 ticks would add 60 to its 60, but the store stops at 100, and a full drill
        // reports Idle with OutputBlocked rather than an error.
        Powered(world, 1800, 1000, drills[2]);
        Assert.Equal(100, drills[2].Stored);
        Assert.True(drills[2].IsBlocked);
        Assert.Equal(MachineStatus.Idle, drills[2].GetStatus(world, out reason));
        Assert.Equal(StatusReason.OutputBlocked, reason);
    }

    [Fact]
    public void CraftersRunLearnedRecipesAtPowerSpeedFromBoundedInputsUntilTheirOutputIsFull()
    {
        SimWorld world = FreeWorld(512, allNodes: false);
        GridPos kiln = new(0, 0), shaper = new(0, 5);
        Run(world, Place(BlastKiln, 0, 0), Place(Shaper, 0, 5), Place(Container, -3, 0), Place(Beltway, -1, 1),
            new GiveItemsCommand(0, 1, ItemType.Ferrite, 150), new GiveItemsCommand(0, 1, ItemType.RefinedCopper, 60));
        var smelter = At<CrafterEntity>(world, 0, 0);
        var former = At<CrafterEntity>(world, 0, 5);

        // Fused Glass needs the Glassworks node; an unknown id and another machine's recipe are no better.
        Run(world, new SetRecipeCommand(1, kiln, 3), new SetRecipeCommand(1, kiln, 10), new SetRecipeCommand(1, kiln, 99));
        Assert.Null(smelter.Recipe);
        // Two puts of 80 Ferrite stop at the input bound of 100, and Refined Copper is refused
        // outright; with no supply yet the kiln reports NoPower as an error.
        Run(world, new SetRecipeCommand(1, kiln, 1), PutIn(kiln, ItemType.Ferrite, 80, ContainerSection.Input), PutIn(kiln, ItemType.Ferrite, 80, ContainerSection.Input),
            PutIn(kiln, ItemType.RefinedCopper, 5, ContainerSection.Input));
        Assert.Equal(100, smelter.InputCount(ItemType.Ferrite));
        Assert.Equal(0, smelter.InputCount(ItemType.RefinedCopper));
        Assert.Equal(MachineStatus.Error, smelter.GetStatus(world, out StatusReason reason));
        Assert.Equal(StatusReason.NoPower, reason);

        // 120 ticks a Cast Iron at full power, twice that at half.
        Powered(world, 119, 1000, smelter);
        Assert.Equal(0, smelter.OutputCount(ItemType.CastIron));
        Assert.True(smelter.IsWorking);
        Powered(world, 1, 1000, smelter);
        Assert.Equal(1, smelter.OutputCount(ItemType.CastIron));
        // At 500 permille progress halves, so the second Cast Iron takes 240 ticks: none after
        // 239, one on the next tick.
        Powered(world, 239, 500, smelter);
        Assert.Equal(1, smelter.OutputCount(ItemType.CastIron));
        Powered(world, 1, 500, smelter);
        Assert.Equal(2, smelter.OutputCount(ItemType.CastIron));
        // One Ferrite goes into each Cast Iron, and both sides are recorded in Stats.
        Assert.Equal((2L, 2L), (world.Stats.Consumed(ItemType.Ferrite), world.Stats.Produced(ItemType.CastIron)));

        // Cuprite on the belt into its input is refused and jams it once the Ferrite is taken out.
        Run(world, new MoveItemsCommand(1, kiln, true, ItemType.Ferrite, 100, ContainerSection.Input),
            new GiveItemsCommand(0, 1, ItemType.Cuprite, 1));
        Run(world, PutIn(new GridPos(-3, 0), ItemType.Cuprite, 1, ContainerSection.Main));
        Powered(world, 200, 1000, smelter);
        Assert.Equal(0, smelter.InputCount(ItemType.Cuprite));
        // Supplied again so the status is read as powered and the reason given is the material,
        // not NoPower.
        Supply(smelter);
        Assert.Equal(MachineStatus.Error, smelter.GetStatus(world, out reason));
        Assert.Equal(StatusReason.WrongMaterial, reason);

        // Two Copper Wire a Refined Copper: fifty make a full output store, and then it waits.
        Run(world, new SetRecipeCommand(1, shaper, 11), PutIn(shaper, ItemType.RefinedCopper, 60, ContainerSection.Input),
            PutIn(shaper, ItemType.RefinedCopper, 5, ContainerSection.Output));
        // 50 of the 60 Refined Copper become 100 Copper Wire, which fills the output store and
        // leaves 10 copper in the input.
        Powered(world, 3100, 1000, former);
        Assert.Equal((100, 10), (former.OutputCount(ItemType.CopperWire), former.InputCount(ItemType.RefinedCopper)));
        Supply(former);
        Assert.Equal(MachineStatus.Idle, former.GetStatus(world, out reason));
        Assert.Equal(StatusReason.OutputBlocked, reason);
        // Taking 10 wire out frees room, so one powered tick is enough for the next cycle to
        // start.
        Run(world, new MoveItemsCommand(1, shaper, true, ItemType.CopperWire, 10, ContainerSection.Output));
        Powered(world, 1, 1000, former);
        Assert.True(former.IsWorking);
    }

    [Fact]
    public void ScansRevealHiddenDepotsNearbyForDrillsAndTheHandDrill()
    {
        SimWorld world = FreeWorld(512, allNodes: false);
        // Deposits of these three resources start hidden, which the first asserts confirm.
        Depot hidden = Depots(world, d => d.Resource is ItemType.Bauxite or ItemType.LithiaBrine or ItemType.Iridium).First();
        // The scan centre is 40 cells off the hidden depot on both axes, so that depot falls
        // inside the scan while one more than 70 away does not.
        var centre = new GridPos(hidden.Centre.X + 40, hidden.Centre.Z - 40);
        Depot far = Depots(world, d => !world.IsRevealed(d) && Math.Max(Math.Abs(d.Centre.X - centre.X), Math.Abs(d.Centre.Z - centre.Z)) > 70).First();
        Depot oil = Depots(world, d => d.Resource == ItemType.CrudeHydrocarbons).First();
        Depot start = Depots(world, world.IsRevealed).First();
        BuildingDefinition drill = Definitions[Drill];

        // Hand mining yields nothing from the hidden depot or the oil and one unit from the
        // revealed start depot, hence an inventory total of 1.
        Run(world, new HandMineCommand(1, hidden.Centre), new HandMineCommand(1, oil.Centre), new HandMineCommand(1, start.Centre));
        Assert.False(world.IsRevealed(hidden));
        Assert.Equal(PlacementResult.NoDepot, world.CheckPlacement(drill, DrillOrigin(hidden), 0));
        Assert.Equal(1, world.PlayerInventory(1).Total);
        Assert.Equal(1, world.PlayerInventory(1).CountOf(start.Resource));
        // A LastScan tick of -1 means no scan has been made yet.
        Assert.Equal(-1, world.LastScan.Tick);

        long tick = world.Tick;
        Run(world, new ScanCommand(1, centre));
        // The scan records its tick and centre and bumps ScanVersion to 1.
        Assert.Equal((tick, centre, 1), (world.LastScan.Tick, world.LastScan.Centre, world.ScanVersion));
        Assert.True(world.LastScan.Found >= 1);
        Assert.True(world.IsRevealed(hidden));
        Assert.False(world.IsRevealed(far));
        Assert.Equal(PlacementResult.Ok, world.CheckPlacement(drill, DrillOrigin(hidden), 0));
        // The revealed depot can now be hand-mined; a second scan at the same centre finds 0, so
        // Found counts only newly revealed depots, while ScanVersion still rises to 2.
        Run(world, new HandMineCommand(1, hidden.Centre), new ScanCommand(1, centre));
        Assert.Equal(1, world.PlayerInventory(1).CountOf(hidden.Resource));
        Assert.Equal(1L, world.Stats.Produced(hidden.Resource));
        Assert.Equal((0, 2), (world.LastScan.Found, world.ScanVersion));
    }

    [Fact]
    public void TheRigTurnsPartsIntoTelemetryAndTheRecyclerTurnsAnythingIntoCredits()
    {
        SimWorld world = FreeWorld(512);
        GridPos rig = new(0, 0), box = new(0, 5);
        Run(world, Place(AnalysisRig, 0, 0), Place(Container, 0, 5), Place(Recycler, 2, 4),
            new GiveItemsCommand(0, 1, ItemType.MicroLogicBoard, 3), new GiveItemsCommand(0, 1, ItemType.IronRod, 150),
            new GiveItemsCommand(0, 1, ItemType.Ferrite, 10), new GiveItemsCommand(0, 1, ItemType.CastIron, 1));
        var tester = At<AnalysisRigEntity>(world, 0, 0);
        // The rig buffers at most 100 parts: the Ferrite is refused, the 2 boards go in, and only
        // 98 of the 150 rods fit.
        Run(world, PutIn(rig, ItemType.Ferrite, 5, ContainerSection.Input), PutIn(rig, ItemType.MicroLogicBoard, 2, ContainerSection.Input),
            PutIn(rig, ItemType.IronRod, 150, ContainerSection.Input));
        Assert.Equal((100, 0, 98), (tester.Buffered, tester.CountOf(ItemType.Ferrite), tester.CountOf(ItemType.IronRod)));

        Steps(world, 60);
        Assert.Equal(0, world.Telemetry);
        Assert.Equal(MachineStatus.Error, tester.GetStatus(world, out StatusReason reason));
        Assert.Equal(StatusReason.NoPower, reason);
        // One part a second: the two boards first, then the rods.
        Powered(world, 180, 1000, tester);
        Assert.Equal(21, world.Telemetry);
        Assert.Equal((2L, 97), (world.Stats.Consumed(ItemType.MicroLogicBoard), tester.CountOf(ItemType.IronRod)));

        // Four a second, without power: Ferrite 1, Cast Iron 3, a Micro-Logic Board 8.
        Run(world, PutIn(box, ItemType.Ferrite, 10, ContainerSection.Main), PutIn(box, ItemType.CastIron, 1, ContainerSection.Main),
            PutIn(box, ItemType.MicroLogicBoard, 1, ContainerSection.Main));
        Steps(world, 59);
        // After 59 ticks there are 4 credits, four Ferrite at 1 each.
        Assert.Equal(4, world.Credits);
        Steps(world, 200);
        // With all twelve items recycled the total is 10 × 1 + 3 + 8 = 21.
        Assert.Equal(21, world.Credits);
        // Consumed Ferrite is 10, not 15, because the rig refused its 5.
        Assert.Equal((0, 10L), (At<CrateEntity>(world, 0, 5).TotalCount, world.Stats.Consumed(ItemType.Ferrite)));
    }

    [Fact]
    public void AWorldWithARunningFactoryGoesOnWithTheSameChecksumsAfterSaveAndLoad()
    {
        SimWorld world = FreeWorld(512);
        // A revealed Ferrite depot takes the Drill, and a hidden depot's centre is scanned, so the
        // save holds a scan with finds.
        Depot ferrite = Depots(world, d => d.Resource == ItemType.Ferrite && world.IsRevealed(d)).First();
        int x = ferrite.Centre.X, z = ferrite.Centre.Z;
        GridPos hidden = Depots(world, d => !world.IsRevealed(d)).First().Centre;
        // Drill → belt → Blast Kiln → belt → Recycler, a scan, and a rig with parts; every
        // command crosses the wire first.
        SimCommand[] commands =
        {
            Place(Drill, x - 1, z - 1), Place(Beltway, x + 2, z), Place(BlastKiln, x + 3, z - 1), Place(Beltway, x + 5, z),
            Place(Recycler, x + 6, z - 1), Place(AnalysisRig, 0, 0), new SetRecipeCommand(1, new GridPos(x + 3, z - 1), 1),
            new GiveItemsCommand(0, 1, ItemType.CopperWire, 50), PutIn(new GridPos(0, 0), ItemType.CopperWire, 50, ContainerSection.Input),
            new ScanCommand(1, hidden),
        };
        // Each command is written by CommandCodec and read back before it runs, so the factory is
        // built only from decoded commands.
        foreach (SimCommand command in commands)
        {
            var wire = new MemoryStream();
            CommandCodec.Write(new BinaryWriter(wire), command);
            // Rewound so the reader starts at the first encoded byte.
            wire.Position = 0;
            Run(world, CommandCodec.Read(new BinaryReader(wire)));
        }
        // No machines are named, so every power user is supplied for all 700 ticks.
        Powered(world, 700);
        Assert.True(world.Credits > 0 && world.Telemetry > 0 && world.LastScan.Found > 0);
        // A Blast Kiln caught mid-cycle means the save must carry its remaining ticks for the
        // checksums to stay equal.
        Assert.True(At<CrafterEntity>(world, x + 3, z - 1).TicksRemaining > 0);

        var save = new MemoryStream();
        world.Save(save, true);
        // Rewound so Load reads the save from its start.
        save.Position = 0;
        SimWorld loaded = SimWorld.Load(Definitions, save);
        // Both worlds get the same supply every tick, and checksums are compared before each step
        // and once more after the last.
        for (int i = 0; i < 300; i++)
        {
            Assert.Equal(world.ComputeChecksum(), loaded.ComputeChecksum());
            Powered(world, 1);
            Powered(loaded, 1);
        }
        Assert.Equal(world.ComputeChecksum(), loaded.ComputeChecksum());
    }
}
