/*
 * Checks that the simulation stays deterministic enough for lockstep play. A solo session verifies
 * past tick 600 with no desync, two worlds fed the same commands end with the same checksum, and a
 * world loaded from its save keeps matching. It also covers the save header reader, the binary
 * command codec and which commands a player may issue. SomeCommands feeds both the checksum test
 * and the codec test.
 */
using System.IO;
using System.Text;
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

/// <summary>The world steps, saves and loads the same way on every peer.</summary>
public class WorldLockstepTests
{
    private static readonly IReadOnlyList<BuildingDefinition> Definitions = BuildingDefinitions.CreatePrototypeSet();

    /// <summary>
    /// Every world here has half-size 256 on the given seed, and the last argument to Generate
    /// stays 7.
    /// </summary>
    private static SimWorld NewWorld(ulong seed = 42) => new(Definitions, WorldGenerator.Generate(256, seed, 7), playerOnly: true);

    /// <summary>
    /// Commands whose first argument is 0 are issued by the server. The last test shows the same
    /// kinds from player 3 being ignored.
    /// </summary>
    private static readonly SimCommand[] SomeCommands =
    {
        new SetPlayerNameCommand(0, 1, "Ada"),
        new GiveItemsCommand(0, 1, ItemType.CastIron, 150),
        new SetUnlimitedMaterialsCommand(0, 1, true),
        new UnlockNodeCommand(0, 7),
        new PlaceBuildingCommand(1, 14, new GridPos(2, 3), Direction.West, 0),
        new MoveItemsCommand(1, new GridPos(2, 3), false, ItemType.CastIron, 10, ContainerSection.Main),
        new MoveBuildingCommand(1, new GridPos(2, 3), 0, new GridPos(-4, 3), Direction.South),
        new SetSorterFilterCommand(1, new GridPos(1, 1), 2, -2),
        new RemoveBuildingCommand(1, new GridPos(-4, 3), 0),
        new DiscardItemsCommand(1, ItemType.CastIron, 5),
        new SetLogicGateCommand(1, new GridPos(0, 0), LogicMode.Greater, 5),
        new ToggleSignalCableCommand(1, new GridPos(0, 0), new GridPos(1, 0)),
        new ChooseContractCommand(1, 2),
        new ShopCommand(1, 3, 4),
    };

    [Fact]
    public void ASoloGameRunsPastTick600WithoutADesync()
    {
        using GameSession session = GameSession.StartSolo(Definitions, NewWorld(), "Ada");
        // At most 2000 frames of 1/60 s each. TryStep is drained every frame so the client catches
        // up before the verified tick is checked again.
        for (int frame = 0; frame < 2000 && session.Client.LastVerifiedTick < 600; frame++)
        {
            session.Update(1 / 60.0);
            while (session.Client.TryStep())
            {
            }
        }
        Assert.Equal(ClientState.Connected, session.Client.State);
        Assert.True(session.Client.LastVerifiedTick >= 600, $"verified up to {session.Client.LastVerifiedTick}");
        Assert.Null(session.Client.DesyncTick);
        Assert.Equal("Ada", session.Client.World.PlayerName(session.Client.PlayerId));
    }

    [Fact]
    public void WorldsFedTheSameCommandsAndAWorldLoadedFromItsSaveKeepEqualChecksums()
    {
        SimWorld a = NewWorld(), b = NewWorld();
        Assert.Equal(a.ComputeChecksum(), b.ComputeChecksum());
        // A different seed gives a different checksum straight away.
        Assert.NotEqual(a.ComputeChecksum(), NewWorld(43).ComputeChecksum());
        for (int i = 0; i < 300; i++)
        {
            // One command per tick for the first ticks, scheduled at the current tick and given in
            // the same order to both worlds.
            if (i < SomeCommands.Length)
            {
                a.Schedule(a.Tick, SomeCommands[i]);
                b.Schedule(b.Tick, SomeCommands[i]);
            }
            a.Step();
            b.Step();
        }
        Assert.Equal(a.ComputeChecksum(), b.ComputeChecksum());

        var save = new MemoryStream();
        a.Save(save, true);
        save.Position = 0;
        SimWorld loaded = SimWorld.Load(Definitions, save);
        Assert.Equal(a.ComputeChecksum(), loaded.ComputeChecksum());
        // 150 given, 10 moved into the placed building and 5 discarded leave 135 CastIron with
        // player 1.
        Assert.Equal(150 - 10 - 5, loaded.PlayerInventory(1).CountOf(ItemType.CastIron));
        Assert.True(loaded.HasUnlimitedMaterials(1) && loaded.IsNodeUnlocked(2) && loaded.IsNodeUnlocked(3));
        // Both worlds step 300 more times. The loaded world resumed at tick 300, so it ends at
        // 600.
        for (int i = 0; i < 300; i++)
        {
            a.Step();
            loaded.Step();
        }
        Assert.Equal(a.ComputeChecksum(), loaded.ComputeChecksum());
        Assert.Equal(600, loaded.Tick);
    }

    [Fact]
    public void ReadSaveHeaderRefusesWhatIsNotASave()
    {
        var save = new MemoryStream();
        NewWorld(7).Save(save, true);
        save.Position = 0;
        SimWorld.ReadSaveHeader(save, out int halfSize, out ulong seed, out long tick);
        // A fresh world on seed 7 saves its half-size of 256, its seed and tick 0.
        Assert.Equal((256, 7UL, 0L), (halfSize, seed, tick));

        Assert.Throws<InvalidDataException>(() => SimWorld.ReadSaveHeader(new MemoryStream(Encoding.UTF8.GetBytes("not a saved world at all")), out _, out _, out _));
        // Ten bytes of a real save run out mid-header. ThrowsAny also accepts IOException subtypes
        // such as EndOfStreamException.
        Assert.ThrowsAny<IOException>(() => SimWorld.ReadSaveHeader(new MemoryStream(save.ToArray(), 0, 10), out _, out _, out _));
    }

    [Fact]
    public void CommandsRoundTripAndTheServersReadTakesTheSendersId()
    {
        foreach (SimCommand command in SomeCommands)
        {
            var stream = new MemoryStream();
            CommandCodec.Write(new BinaryWriter(stream), command);
            stream.Position = 0;
            SimCommand copy = CommandCodec.Read(new BinaryReader(stream));
            Assert.Equal(Describe(command), Describe(copy));
            stream.Position = 0;
            // Reading with a sender id overrides the id written in the stream.
            Assert.Equal(5, CommandCodec.Read(new BinaryReader(stream), 5).PlayerId);
        }
        // Malformed bytes are refused with InvalidDataException instead of producing a command.
        Assert.Throws<InvalidDataException>(() => CommandCodec.Read(new BinaryReader(new MemoryStream(new byte[] { 99, 0, 0, 0, 0 }))));
        var badItem = new MemoryStream(new byte[] { 2, 0, 0, 0, 0, 1, 0, 0, 0, 200, 0, 0, 0, 1, 0, 0, 0 });
        Assert.Throws<InvalidDataException>(() => CommandCodec.Read(new BinaryReader(badItem)));
    }

    [Fact]
    public void ServerCommandsFromAPlayerAreIgnoredAndPlayersPayForNodes()
    {
        SimWorld world = NewWorld();
        // Player 3 issues server-only commands, so nothing is given and nothing is unlocked.
        world.Schedule(0, new GiveItemsCommand(3, 3, ItemType.CastIron, 10));
        world.Schedule(0, new UnlockNodeCommand(3, 1));
        world.Step();
        Assert.Null(world.PlayerInventory(3));
        Assert.False(world.IsNodeUnlocked(1));

        // With 20 telemetry, node 4 is refused while node 1 costs 15, leaving 5.
        world.Telemetry = 20;
        world.Schedule(1, new UnlockNodeCommand(3, 4));
        world.Schedule(1, new UnlockNodeCommand(3, 1));
        world.Step();
        Assert.False(world.IsNodeUnlocked(4));
        Assert.True(world.IsNodeUnlocked(1));
        Assert.Equal(5, world.Telemetry);
    }

    /// <summary>
    /// Compares commands by type name plus every public property value, so a round trip must
    /// restore each property.
    /// </summary>
    private static string Describe(SimCommand command) =>
        command.GetType().Name + string.Join(",", command.GetType().GetProperties().Select(p => p.GetValue(command)));
}
