using FenraTix.Simulation.Items;

namespace FenraTix.Simulation.Commands;

/// <summary>
/// Commands on the wire: a type tag, the issuing player's id, then the command's fields. The
/// server reads a player's commands with that player's id, so nobody can act in another's name.
/// </summary>
public static class CommandCodec
{
    private const byte SetPlayerNameTag = 1;
    private const byte GiveItemsTag = 2;
    private const byte SetUnlimitedMaterialsTag = 3;
    private const byte UnlockNodeTag = 4;

    /// <summary>Writes one command.</summary>
    public static void Write(BinaryWriter writer, SimCommand command)
    {
        switch (command)
        {
            case SetPlayerNameCommand name:
                Begin(writer, SetPlayerNameTag, command);
                writer.Write(name.TargetPlayerId);
                writer.Write(name.Name ?? "");
                break;
            case GiveItemsCommand give:
                Begin(writer, GiveItemsTag, command);
                writer.Write(give.TargetPlayerId);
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
            default:
                throw new ArgumentException("No wire format for " + command?.GetType().Name + ".", nameof(command));
        }
    }

    /// <summary>
    /// Reads one command. A <paramref name="playerId"/> replaces the id on the wire (the server
    /// passes the sender's). Bytes that are no command throw <see cref="InvalidDataException"/>.
    /// </summary>
    public static SimCommand Read(BinaryReader reader, int? playerId = null)
    {
        byte tag = reader.ReadByte();
        int issuer = reader.ReadInt32();
        int id = playerId ?? issuer;
        switch (tag)
        {
            case SetPlayerNameTag:
                return new SetPlayerNameCommand(id, reader.ReadInt32(), reader.ReadString());
            case GiveItemsTag:
                return new GiveItemsCommand(id, reader.ReadInt32(), ReadItem(reader), reader.ReadInt32());
            case SetUnlimitedMaterialsTag:
                return new SetUnlimitedMaterialsCommand(id, reader.ReadInt32(), reader.ReadBoolean());
            case UnlockNodeTag:
                return new UnlockNodeCommand(id, reader.ReadInt32());
            default:
                throw new InvalidDataException($"Unknown command type {tag}.");
        }
    }

    private static void Begin(BinaryWriter writer, byte tag, SimCommand command)
    {
        writer.Write(tag);
        writer.Write(command.PlayerId);
    }

    private static ItemType ReadItem(BinaryReader reader)
    {
        int value = reader.ReadInt32();
        if (value < 0 || value >= ItemTypes.Count)
        {
            throw new InvalidDataException($"Unknown item type {value}.");
        }
        return (ItemType)value;
    }
}
