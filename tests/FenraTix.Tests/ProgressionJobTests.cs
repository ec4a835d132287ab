/*
 * Plays a solo game session as a new player would, with windows-style commands submitted through
 * the client and admin help run on the host's server console. Each test calls Start first, which
 * sets _session and _me for every other helper. Both Admin and Send then pump the session a few
 * ticks so results reach the client's replica. Checks read the server world, the replica or both,
 * and most tests end with AssertInStep to show both worlds still agree.
 */
using FenraTix.Networking;
using FenraTix.Networking.Master;
using FenraTix.Simulation;
using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Commands;
using FenraTix.Simulation.Entities;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;
using FenraTix.Simulation.World;
using Xunit;

namespace FenraTix.Tests;

/// <summary>
/// The jobs of issue 10 as a new player does them in a solo game: commands sent by the client as
/// its windows send them, admin help through the server console, results read from both worlds.
/// </summary>
public sealed class ProgressionJobTests : IDisposable
{
    /// <summary>
    /// Indices into Definitions, used both to look definitions up and as the definition ids that
    /// Place sends.
    /// </summary>
    private const int Beltway = 0, Drill = 2, Boiler = 10, WellPump = 11, Container = 14, AnalysisRig = 18, Rail = 21, Signal = 22,
        Loading = 23, Unloading = 24, Locomotive = 25, DropshipPad = 27, FreightArray = 28, BeltSensor = 34, LogicGate = 36, Recycler = 38;

    /// <summary>
    /// Built once and shared by every test; the same list goes into both the generated world and
    /// the session.
    /// </summary>
    private static readonly IReadOnlyList<BuildingDefinition> Definitions = BuildingDefinitions.CreatePrototypeSet();

    /// <summary>
    /// Stays null until Start runs, which is why Dispose uses the null-conditional.
    /// </summary>
    private GameSession _session;
    /// <summary>
    /// The client's player id: it is the issuer of every command and replaces "{0}" in admin lines.
    /// </summary>
    private int _me;

    private SimWorld Server => _session.Server.World;

    /// <summary>
    /// The client's copy of the world; asserting on it shows that a result was replicated, not just
    /// applied on the server.
    /// </summary>
    private SimWorld Replica => _session.Client.World;

    public void Dispose() => _session?.Dispose();

    /// <summary>Starts Ada's solo game and runs the admin lines ("{0}" is her id) on the server console.</summary>
    private void Start(params string[] adminLines)
    {
        _session = GameSession.StartSolo(Definitions, new SimWorld(Definitions, WorldGenerator.Generate(256, 42, 7), playerOnly: true), "Ada");
        _me = _session.Client.PlayerId;
        foreach (string line in adminLines)
        {
            Admin(line);
        }
    }

    private void Admin(string line)
    {
        // string.Format fills "{0}" with the player id, so callers building a line with
        // interpolation write "{{0}}" to leave a literal "{0}" for this step. The two pumped ticks
        // let the console's effect reach the replica before the next command.
        _session.Host.Console.Execute(string.Format(line, _me), fromConsole: true);
        Pump(2);
    }

    private void Send(params SimCommand[] commands)
    {
        foreach (SimCommand command in commands)
        {
            // All commands are submitted before any pumping, so tests send linking commands
            // (cables, schedules) in a later Send than the buildings they refer to.
            _session.Client.Submit(command);
        }
        Pump(5);
    }

    private PlaceBuildingCommand Place(int definition, int x, int z, Direction facing = Direction.East) => new(_me, definition, new GridPos(x, z), facing, 0);

    /// <summary>
    /// Moves items into the storage at that cell; tests first grant the items with an admin
    /// "/give".
    /// </summary>
    private MoveItemsCommand Fill(GridPos storage, ItemType type, int count) => new(_me, storage, false, type, count, ContainerSection.Main);

    /// <summary>
    /// Runs frames until done holds or the client has stepped that many ticks past the server's
    /// current tick, then returns whether done held.
    /// </summary>
    private bool PumpUntil(Func<bool> done, int ticks) => Worlds.Pump(_session, ticks, done);

    private void Pump(int ticks) => Worlds.Pump(_session, ticks);

    private void AssertInStep()
    {
        // One more tick, then checksum equality and a null DesyncTick together show the replica
        // never diverged.
        Pump(1);
        Assert.Equal(Server.ComputeChecksum(), Replica.ComputeChecksum());
        Assert.Null(_session.Client.DesyncTick);
    }

    [Fact]
    public void TwoTrainsCarryCargoFromTheLoadingToTheUnloadingStationRoundAfterRoundAndOneWaitsAtASignal()
    {
        Start("/learn all", "/unlimited {0} on", "/give {0} Ferrite 1000");
        // A loop round (0,0)-(12,5) with signals at x 4 and 8 on both long sides: the west end
        // block holds the Loading Station, the east one the Unloading Station. Each train keeps to
        // its long side, turning at the stations, and waits between the signals while the other
        // holds the end block ahead.
        SimCommand Track(int x, int z) => Place(x is 4 or 8 && z is 0 or 5 ? Signal : Rail, x, z);
        // Thirteen cells on each long side (z 0 and 5) plus z 1..4 on columns 0 and 12 close the
        // loop; the stations stand off its west and east ends and a locomotive sits at x 3 on each
        // long side.
        Send(Enumerable.Range(0, 13).SelectMany(x => new[] { Track(x, 0), Track(x, 5) })
            .Concat(Enumerable.Range(1, 4).SelectMany(z => new[] { Track(0, z), Track(12, z) }))
            .Concat(new[] { Place(Loading, -2, 2), Place(Unloading, 13, 2), Place(Locomotive, 3, 0), Place(Locomotive, 3, 5) }).ToArray());
        // These are live server entities, so Watch reads their current position and state on every
        // pumped tick.
        var trains = new[] { Server.TrainAt(new GridPos(3, 0), null), Server.TrainAt(new GridPos(3, 5), null) };
        long from = Server.EntityAt(new GridPos(-2, 2)).Id;
        var to = (CrateEntity)Server.EntityAt(new GridPos(13, 2));
        // Both trains get the same two-stop schedule, and the Loading Station is filled in the
        // same batch.
        Send(trains.Select(train => (SimCommand)new SetTrainScheduleCommand(_me, train.Id, new[] { from, to.Id })).Append(Fill(new GridPos(-2, 2), ItemType.Ferrite, 1000)).ToArray());

        int[] unloads = new int[2];
        bool[] atUnloading = new bool[2];
        bool waitedAtSignal = false;
        bool Watch(int delivered)
        {
            for (int i = 0; i < 2; i++)
            {
                // A station stop with the head in column 12 is the Unloading end. Counting only
                // the change from false to true scores a stop that lasts many ticks once.
                bool now = trains[i].IsAtStation && trains[i].Trail[0].X == 12;
                unloads[i] += now && !atUnloading[i] ? 1 : 0;
                atUnloading[i] = now;
                // Latches true once a waiting train has a signal rail on the cell straight ahead
                // of its head.
                waitedAtSignal |= trains[i].IsWaiting && Server.EntityAt(trains[i].Trail[0].Step(trains[i].Heading)) is RailEntity { IsSignal: true };
            }
            return to.TotalCount == delivered;
        }
        Assert.True(PumpUntil(() => Watch(1000), 3000), $"Round 1: {to.TotalCount} unloaded");
        Admin("/give {0} Ferrite 1000");
        Send(Fill(new GridPos(-2, 2), ItemType.Ferrite, 1000));
        // The second round needs 2000 delivered in total and at least two unloading stops by each
        // train, so both trains must have carried cargo.
        Assert.True(PumpUntil(() => Watch(2000) && unloads.All(n => n >= 2), 4000), $"Round 2: {to.TotalCount} unloaded, {string.Join("/", unloads)} stops");
        Assert.True(waitedAtSignal);
        // After everything is delivered, no cargo may be left riding in either train.
        Assert.Equal(0, trains[0].Cargo.Total + trains[1].Cargo.Total);
        AssertInStep();
    }

    [Fact]
    public void ADrillWiredThroughGatesStopsWhileItsBeltIsFullAndStartsAgainWhenTheBeltIsGone()
    {
        Start("/learn all", "/unlimited {0} on");
        // The nearest revealed ore where a hand-cranked Drill, its one belt, a Belt Sensor beside
        // that belt and two gates fit. A belt cell holds at most 5 items, so a Greater gate sees
        // it full above 4 (above 5 it never fires); a wired Drill runs only on a signal above 0,
        // so a NOT gate after it gives the 0 that stops the drill.
        Func<GridPos, GridPos[]> cells = o => new[] { new GridPos(o.X + 3, o.Z + 1), new GridPos(o.X + 3, o.Z + 2), new GridPos(o.X + 4, o.Z + 2), new GridPos(o.X + 5, o.Z + 2) };
        // Scans origins in the square -40..40 ordered by Manhattan distance, so the nearest fit
        // wins. For origin (0,0) the cells are belt (3,1), sensor (3,2) and gates (4,2) and (5,2).
        GridPos drill = Enumerable.Range(-40, 81).SelectMany(x => Enumerable.Range(-40, 81).Select(z => new GridPos(x, z))).OrderBy(c => Math.Abs(c.X) + Math.Abs(c.Z))
            .First(o => Replica.CanPlace(Definitions[Drill], o, 0) && cells(o).All(c => Replica.CanPlace(Definitions[Beltway], c, 0)));
        GridPos[] at = cells(drill);
        Send(Place(Drill, drill.X, drill.Z), Place(Beltway, at[0].X, at[0].Z), Place(BeltSensor, at[1].X, at[1].Z, Direction.South),
            Place(LogicGate, at[2].X, at[2].Z), Place(LogicGate, at[3].X, at[3].Z));
        // Signal chain: sensor to Greater gate (above 4) to NOT gate to drill.
        Send(new ToggleSignalCableCommand(_me, at[1], at[2]), new ToggleSignalCableCommand(_me, at[2], at[3]), new ToggleSignalCableCommand(_me, at[3], drill),
            new SetLogicGateCommand(_me, at[2], LogicMode.Greater, 4), new SetLogicGateCommand(_me, at[3], LogicMode.Not, 0));
        var miner = (DrillEntity)Server.EntityAt(drill);
        var belt = (ConveyorEntity)Server.EntityAt(at[0]);

        Assert.True(PumpUntil(() => belt.Items.Count == 5, 3000));
        // A few extra ticks let the full-belt signal pass through both gates before the production
        // count is snapshotted.
        Pump(10);
        long mined = Server.Stats.Produced(miner.Resource);
        Pump(600);
        Assert.Equal(mined, Server.Stats.Produced(miner.Resource));
        Assert.Equal((MachineStatus.Idle, StatusReason.Standby), (miner.GetStatus(Server, out StatusReason reason), reason));

        // With the belt gone, the Greater gate outputs 0 and the NOT gate turns the drill back on.
        Send(new RemoveBuildingCommand(_me, at[0], 0));
        Assert.True(PumpUntil(() => Server.Stats.Produced(miner.Resource) > mined, 600));
        Assert.Equal((MachineStatus.Working, StatusReason.HandCranked), (miner.GetStatus(Server, out reason), reason));
        AssertInStep();
    }

    [Fact]
    public void TelemetryFromTheAnalysisRigUnlocksANodeAndAContractDeliveredByBeltPaysItsLicenses()
    {
        // No "/learn", so every node starts locked and telemetry has to pay for one.
        Start("/unlimited {0} on", "/give {0} MicroLogicBoard 2", "/give {0} AnthraciteCoal 10");
        // Container → belt → Analysis Rig, powered by a Stoker Boiler with its Well Pump.
        Send(Place(Container, 0, 0), Place(Beltway, 2, 1), Place(AnalysisRig, 3, 0), Place(Boiler, 6, 0), Place(WellPump, 7, 3));
        Send(new ConnectCableCommand(_me, new GridPos(6, 0), 0, new GridPos(3, 0), 0), Fill(new GridPos(6, 0), ItemType.AnthraciteCoal, 10),
            new UnlockNodeCommand(_me, 4), new UnlockNodeCommand(_me, 1));
        // Both unlocks are refused here: node 4 needs node 1 first, and node 1 lacks telemetry.
        Assert.False(Replica.IsNodeUnlocked(1) || Replica.IsNodeUnlocked(4));
        Assert.Equal("Needs Logistics I first.", Replica.UnlockProblem(BlueprintMatrix.Find(4)));
        Assert.Equal("Needs 15 more Structural Telemetry.", Replica.UnlockProblem(BlueprintMatrix.Find(1)));

        Send(Fill(new GridPos(0, 0), ItemType.MicroLogicBoard, 2));
        Assert.True(PumpUntil(() => Replica.Telemetry == 20, 600));
        // The unlock spends 15 of the 20 telemetry the two boards brought, leaving the 5 asserted
        // below.
        Send(new UnlockNodeCommand(_me, 1));
        Assert.True(Replica.IsNodeUnlocked(1) && Replica.IsUnlocked(Definitions[Recycler]));
        Assert.Equal(5, Replica.Telemetry);

        // The smallest offer, its items by belt from a Container into the Dropship Pad.
        IReadOnlyList<ColonyContracts.Contract> offers = Replica.Contracts.Offers;
        // OrderBy is stable, so among offers with equal totals the lowest index is chosen.
        int chosen = Enumerable.Range(0, offers.Count).OrderBy(i => offers[i].Amounts.Sum()).First();
        ColonyContracts.Contract offer = offers[chosen];
        Send(Place(Container, 0, 10), Place(Beltway, 2, 10), Place(Beltway, 3, 10), Place(Beltway, 2, 11), Place(Beltway, 3, 11), Place(DropshipPad, 4, 9));
        for (int line = 0; line < offer.Types.Count; line++)
        {
            Admin($"/give {{0}} {offer.Types[line]} {offer.Amounts[line]}");
            Send(Fill(new GridPos(0, 10), offer.Types[line], offer.Amounts[line]));
        }
        // The contract is chosen only after its goods are in the Container, and the belts feed
        // them into the pad.
        Send(new ChooseContractCommand(_me, chosen));
        Assert.True(PumpUntil(() => Replica.Contracts.Completed == 1, 6000));
        Assert.Equal(offer.Licenses, Replica.Contracts.Licenses);
        AssertInStep();
    }

    [Fact]
    public void TheFreightArrayTakesItsFourPhasesByBeltAndTheGameReportsItComplete()
    {
        Start("/learn all", "/unlimited {0} on");
        // Three Containers stacked north, their five outputs one belt each into the Array's back.
        var layout = new List<SimCommand> { Place(FreightArray, 3, 0) };
        layout.AddRange(Enumerable.Range(0, 3).Select(k => Place(Container, 0, 2 * k)));
        layout.AddRange(Enumerable.Range(0, 5).Select(z => Place(Beltway, 2, z)));
        Send(layout.ToArray());
        // Before anything is delivered, the report already names the first phase.
        Assert.Contains("\"freightArray\":\"phase 1 of 4\"", new GameReport().Details(_session.Host, false));

        for (int phase = 0; phase < FreightArrayEntity.Phases.Count; phase++)
        {
            foreach (ItemStack line in FreightArrayEntity.Phases[phase])
            {
                Admin($"/give {{0}} {line.Type} {line.Count}");
                // Two fifths to each of the two-belt Containers, the rest to the one-belt one.
                int share = line.Count * 2 / 5;
                // For a line count of 7, share is 2, so the Containers get 2, 2 and 3.
                Send(Fill(new GridPos(0, 0), line.Type, share), Fill(new GridPos(0, 2), line.Type, share), Fill(new GridPos(0, 4), line.Type, line.Count - 2 * share));
            }
            // Each phase must advance on its own before the next phase's items are given.
            Assert.True(PumpUntil(() => Replica.FreightArray.Phase > phase, 3000), $"Phase {phase + 1}");
        }
        Assert.True(Replica.FreightArray.IsComplete);
        Assert.Contains("\"freightArray\":\"complete\"", new GameReport().Details(_session.Host, false));
        AssertInStep();
    }

    [Fact]
    public void TheShopSellsPaintForCreditsFromARecyclerAndRefusesWhatIsOwnedOrTooDear()
    {
        Start("/learn 1", "/unlimited {0} on", "/give {0} MicroLogicBoard 126");
        ShopItem blue = ShopItem.Catalog.Single(item => item.Id == 1), red = ShopItem.Catalog.Single(item => item.Id == 2), green = ShopItem.Catalog.Single(item => item.Id == 3);
        // Container → belt → Recycler: 126 fine parts at 8 credits each.
        Send(Place(Container, 0, 0), Place(Beltway, 2, 1), Place(Recycler, 3, 0));
        // Sent before any credits exist: the buy and the equip are both refused, as the next two
        // asserts show.
        Send(new ShopCommand(_me, blue.Id, 0), new ShopCommand(_me, 0, blue.Id), Fill(new GridPos(0, 0), ItemType.MicroLogicBoard, 126));
        Assert.False(Replica.OwnsColor(_me, blue.Id));
        Assert.Equal(0, Replica.DroneColorOf(_me));

        // 126 boards at 8 credits each give 1008.
        Assert.True(PumpUntil(() => Replica.Credits == 1008, 2400));
        // Buying blue a second time changes nothing, equipping blue works, red is bought, and
        // green costs more than is left.
        Send(new ShopCommand(_me, blue.Id, 0), new ShopCommand(_me, blue.Id, 0), new ShopCommand(_me, 0, blue.Id), new ShopCommand(_me, red.Id, 0), new ShopCommand(_me, green.Id, 0));
        Assert.Equal(1008 - blue.Cost - red.Cost, Replica.Credits);
        Assert.Equal(blue.Id, Replica.DroneColorOf(_me));
        Assert.True(Replica.OwnsColor(_me, red.Id));
        Assert.False(Replica.OwnsColor(_me, green.Id));
        Assert.Equal("Already yours.", Replica.BuyProblem(_me, blue));
        Assert.Equal($"Needs {green.Cost - Replica.Credits} more Scrap Credits.", Replica.BuyProblem(_me, green));
        AssertInStep();
    }
}
