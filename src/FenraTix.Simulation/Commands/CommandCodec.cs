/*
 * Turns simulation commands into bytes and back, so clients and the server can exchange them.
 * Write matches the command's runtime type, and Begin puts down a one-byte tag and the issuing
 * player's id. The command's fields follow in a fixed order. Read takes the tag and id, then
 * rebuilds the matching command by reading those fields in the same order. Each case in Write must
 * stay in step with its case in Read, field for field. The Read helpers check enum bytes, item
 * numbers and schedule lengths, and throw InvalidDataException on values out of range.
 */
using FenraTix.Simulation.Entities;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;

namespace FenraTix.Simulation.Commands;

/// <summary>
/// Commands on the wire: a type tag, the issuing player's id, then the command's fields. The
/// server reads a player's commands with that player's id, so nobody can act in another's name.
/// </summary>
public static class CommandCodec
{
    /// <summary>
    /// These tag values go on the wire, so client and server must agree on each one. They must also
    /// stay distinct: a repeated constant in Read's switch will not compile.
    /// </summary>
    private const byte SetPlayerNameTag = 1;
    private const byte GiveItemsTag = 2;
    private const byte SetUnlimitedMaterialsTag = 3;
    private const byte UnlockNodeTag = 4;
    private const byte PlaceBuildingTag = 5;
    private const byte RemoveBuildingTag = 6;
    private const byte MoveBuildingTag = 7;
    private const byte MoveItemsTag = 8;
    private const byte DiscardItemsTag = 9;
    private const byte SetSorterFilterTag = 10;
    private const byte ConnectCableTag = 11;
    private const byte DisconnectCableTag = 12;
    private const byte SetRecipeTag = 20;
    private const byte HandMineTag = 21;
    private const byte ScanTag = 22;
    private const byte SetLogicGateTag = 50;
    private const byte ToggleSignalCableTag = 51;
    private const byte ChooseContractTag = 40;
    private const byte ShopTag = 41;
    private const byte SetTrainScheduleTag = 30;

    /// <summary>Writes one command.</summary>
    public static void Write(BinaryWriter writer, SimCommand command)
    {
        // Type patterns never match null, so a null command falls to the default case and throws
        // as well.
        switch (command)
        {
            case SetPlayerNameCommand name:
                Begin(writer, SetPlayerNameTag, command);
                writer.Write(name.TargetPlayerId);
                // A null name goes out as an empty string, so Read gives back "" and never null.
                writer.Write(name.Name ?? "");
                break;
            case GiveItemsCommand give:
                Begin(writer, GiveItemsTag, command);
                writer.Write(give.TargetPlayerId);
                // The item type is sent as a four-byte int. ReadItem accepts it only below
                // ItemTypes.Count.
                writer.Write((int)give.Type);
                writer.Write(give.Count);
                break;
            case SetUnlimitedMaterialsCommand unlimited:
                Begin(writer, SetUnlimitedMaterialsTag, command);
                writer.Write(unlimited.TargetPlayerId);
                writer.Write(unlimited.Enabled);
                break;
            case UnlockNodeCommand unlock:
                Begin(writer, UnlockNodeTag, command);
                writer.Write(unlock.NodeId);
                break;
            case PlaceBuildingCommand place:
                Begin(writer, PlaceBuildingTag, command);
                writer.Write(place.DefinitionId);
                // The origin is two ints, X then Z, written by the GridPos overload below.
                Write(writer, place.Origin);
                // The facing takes one byte. ReadDirection accepts only 0 to 3.
                writer.Write((byte)place.Facing);
                writer.Write(place.Level);
                break;
            case RemoveBuildingCommand remove:
                Begin(writer, RemoveBuildingTag, command);
                Write(writer, remove.Origin);
                writer.Write(remove.Level);
                break;
            case MoveBuildingCommand move:
                Begin(writer, MoveBuildingTag, command);
                // The order is from cell, from level, to cell, facing. Read's MoveBuilding case
                // takes them in that same order.
                Write(writer, move.From);
                writer.Write(move.FromLevel);
                Write(writer, move.To);
                writer.Write((byte)move.Facing);
                break;
            case MoveItemsCommand items:
                Begin(writer, MoveItemsTag, command);
                Write(writer, items.Origin);
                writer.Write(items.ToPlayer);
                writer.Write((int)items.Type);
                writer.Write(items.Count);
                // The section takes one byte, and ReadSection bounds it by
                // ContainerSection.Output.
                writer.Write((byte)items.Section);
                break;
            case DiscardItemsCommand discard:
                Begin(writer, DiscardItemsTag, command);
                writer.Write((int)discard.Type);
                writer.Write(discard.Count);
                break;
            case SetSorterFilterCommand filter:
                Begin(writer, SetSorterFilterTag, command);
                Write(writer, filter.Origin);
                writer.Write(filter.Output);
                writer.Write(filter.Filter);
                break;
            case ConnectCableCommand connect:
                Begin(writer, ConnectCableTag, command);
                Write(writer, connect.A);
                writer.Write(connect.PointA);
                Write(writer, connect.B);
                writer.Write(connect.PointB);
                break;
            case DisconnectCableCommand disconnect:
                Begin(writer, DisconnectCableTag, command);
                Write(writer, disconnect.Origin);
                writer.Write(disconnect.Point);
                break;
            case SetRecipeCommand recipe:
                Begin(writer, SetRecipeTag, command);
                Write(writer, recipe.Origin);
                writer.Write(recipe.RecipeId);
                break;
            case HandMineCommand mine:
                Begin(writer, HandMineTag, command);
                Write(writer, mine.Cell);
                break;
            case ScanCommand scan:
                Begin(writer, ScanTag, command);
                Write(writer, scan.Centre);
                break;
            case SetLogicGateCommand gate:
                Begin(writer, SetLogicGateTag, command);
                Write(writer, gate.Origin);
                writer.Write((byte)gate.Mode);
                writer.Write(gate.Threshold);
                break;
            case ToggleSignalCableCommand wire:
                Begin(writer, ToggleSignalCableTag, command);
                Write(writer, wire.From);
                Write(writer, wire.To);
                break;
            case ChooseContractCommand choose:
                Begin(writer, ChooseContractTag, command);
                writer.Write(choose.Offer);
                break;
            case ShopCommand shop:
                Begin(writer, ShopTag, command);
                writer.Write(shop.ItemId);
                writer.Write(shop.Colour);
                break;
            case SetTrainScheduleCommand schedule:
                Begin(writer, SetTrainScheduleTag, command);
                writer.Write(schedule.TrainId);
                // The stop count comes first so Read can size its array. ReadStations refuses any
                // count above TrainEntity.MaxStops.
                writer.Write(schedule.StationIds.Count);
                foreach (long station in schedule.StationIds)
                {
                    writer.Write(station);
                }
                break;
            default:
                // An unknown command type fails here, before any of its bytes are written.
                throw new ArgumentException("No wire format for " + command?.GetType().Name + ".", nameof(command));
        }
    }

    /// <summary>
    /// Reads one command. A <paramref name="playerId"/> replaces the id on the wire (the server
    /// passes the sender's). Bytes that are no command throw <see cref="InvalidDataException"/>.
    /// </summary>
    public static SimCommand Read(BinaryReader reader, int? playerId = null)
    {
        // Every command starts with a five-byte header: the tag byte, then the issuer as a
        // four-byte int.
        byte tag = reader.ReadByte();
        // The wire id is read even when it is replaced, so that the reader moves past it to the
        // fields.
        int issuer = reader.ReadInt32();
        // For example, if the wire says player 7 and the server passes 3, the command is built for
        // player 3. With no id passed, as on a client, 7 is kept.
        int id = playerId ?? issuer;
        switch (tag)
        {
            case SetPlayerNameTag:
                // C# evaluates arguments left to right, so these reads consume the fields in the
                // order Write wrote them.
                return new SetPlayerNameCommand(id, reader.ReadInt32(), reader.ReadString());
            case GiveItemsTag:
                return new GiveItemsCommand(id, reader.ReadInt32(), ReadItem(reader), reader.ReadInt32());
            case SetUnlimitedMaterialsTag:
                return new SetUnlimitedMaterialsCommand(id, reader.ReadInt32(), reader.ReadBoolean());
            case UnlockNodeTag:
                return new UnlockNodeCommand(id, reader.ReadInt32());
            case PlaceBuildingTag:
                // The fields arrive as definition id, origin X and Z, facing byte, then level,
                // which matches Write's PlaceBuilding case.
                return new PlaceBuildingCommand(id, reader.ReadInt32(), ReadPos(reader), ReadDirection(reader), reader.ReadInt32());
            case RemoveBuildingTag:
                return new RemoveBuildingCommand(id, ReadPos(reader), reader.ReadInt32());
            case MoveBuildingTag:
                return new MoveBuildingCommand(id, ReadPos(reader), reader.ReadInt32(), ReadPos(reader), ReadDirection(reader));
            case MoveItemsTag:
                // The boolean is ToPlayer. After it come the checked item type, the count and the
                // checked section byte.
                return new MoveItemsCommand(id, ReadPos(reader), reader.ReadBoolean(), ReadItem(reader), reader.ReadInt32(), ReadSection(reader));
            case DiscardItemsTag:
                return new DiscardItemsCommand(id, ReadItem(reader), reader.ReadInt32());
            case SetSorterFilterTag:
                return new SetSorterFilterCommand(id, ReadPos(reader), reader.ReadInt32(), reader.ReadInt32());
            case ConnectCableTag:
                return new ConnectCableCommand(id, ReadPos(reader), reader.ReadInt32(), ReadPos(reader), reader.ReadInt32());
            case DisconnectCableTag:
                return new DisconnectCableCommand(id, ReadPos(reader), reader.ReadInt32());
            case SetRecipeTag:
                return new SetRecipeCommand(id, ReadPos(reader), reader.ReadInt32());
            case HandMineTag:
                return new HandMineCommand(id, ReadPos(reader));
            case ScanTag:
                return new ScanCommand(id, ReadPos(reader));
            case SetLogicGateTag:
                return new SetLogicGateCommand(id, ReadPos(reader), ReadMode(reader), reader.ReadInt32());
            case ToggleSignalCableTag:
                return new ToggleSignalCableCommand(id, ReadPos(reader), ReadPos(reader));
            case ChooseContractTag:
                return new ChooseContractCommand(id, reader.ReadInt32());
            case ShopTag:
                return new ShopCommand(id, reader.ReadInt32(), reader.ReadInt32());
            case SetTrainScheduleTag:
                // The train id is a long, so it is read with ReadInt64 and not ReadInt32.
                return new SetTrainScheduleCommand(id, reader.ReadInt64(), ReadStations(reader));
            default:
                // The tag is checked only after the four id bytes have been read, so at that point
                // the reader has moved five bytes on.
                throw new InvalidDataException($"Unknown command type {tag}.");
        }
    }

    /// <summary>
    /// Every command goes through this header, so the tag and id come before any field.
    /// </summary>
    private static void Begin(BinaryWriter writer, byte tag, SimCommand command)
    {
        writer.Write(tag);
        writer.Write(command.PlayerId);
    }

    private static void Write(BinaryWriter writer, GridPos cell)
    {
        // X comes before Z, which ReadPos relies on when it reads its two ints left to right.
        writer.Write(cell.X);
        writer.Write(cell.Z);
    }

    /// <summary>
    /// The first int read becomes X and the second becomes Z, because arguments are evaluated in
    /// order.
    /// </summary>
    private static GridPos ReadPos(BinaryReader reader) => new(reader.ReadInt32(), reader.ReadInt32());

    private static Direction ReadDirection(BinaryReader reader)
    {
        byte value = reader.ReadByte();
        // A byte cannot be negative, so the upper bound is the only check needed: 2 is read as a
        // direction, and 4 throws.
        return value <= 3 ? (Direction)value : throw new InvalidDataException($"Unknown direction {value}.");
    }

    private static ContainerSection ReadSection(BinaryReader reader)
    {
        byte value = reader.ReadByte();
        // This accepts every byte from 0 up to Output's numeric value, and refuses larger bytes.
        return value <= (byte)ContainerSection.Output ? (ContainerSection)value : throw new InvalidDataException($"Unknown container section {value}.");
    }

    private static LogicMode ReadMode(BinaryReader reader)
    {
        byte value = reader.ReadByte();
        // Here the bound is LogicMode.Equal's value; a larger byte throws.
        return value <= (byte)LogicMode.Equal ? (LogicMode)value : throw new InvalidDataException($"Unknown gate mode {value}.");
    }

    /// <summary>A schedule's station ids; a count no schedule can hold is refused before anything is allocated.</summary>
    private static long[] ReadStations(BinaryReader reader)
    {
        // The count comes straight off the wire as four bytes, so it can be any int, negative
        // included.
        int count = reader.ReadInt32();
        // Checking first stops a count such as -1 or two billion from reaching the array
        // allocation below. A count of 0 is accepted and gives an empty schedule.
        if (count < 0 || count > TrainEntity.MaxStops)
        {
            throw new InvalidDataException($"A schedule of {count} stops.");
        }
        var stations = new long[count];
        for (int i = 0; i < count; i++)
        {
            // Each station id is eight bytes, matching the longs Write's schedule case sends.
            stations[i] = reader.ReadInt64();
        }
        return stations;
    }

    private static ItemType ReadItem(BinaryReader reader)
    {
        int value = reader.ReadInt32();
        // Item numbers are valid from 0 up to one less than ItemTypes.Count. A count of 5 allows 0
        // to 4, so 5 or -1 throws.
        if (value < 0 || value >= ItemTypes.Count)
        {
            throw new InvalidDataException($"Unknown item type {value}.");
        }
        return (ItemType)value;
    }
}
