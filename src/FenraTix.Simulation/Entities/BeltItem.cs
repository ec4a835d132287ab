using FenraTix.Simulation.Items;

namespace FenraTix.Simulation.Entities;

/// <summary>
/// One item riding a belt. The id stays with the item from belt to belt, so a view can follow it.
/// </summary>
public readonly struct BeltItem
{
    internal BeltItem(long id, ItemType type, int progress)
    {
        Id = id;
        Type = type;
        Progress = progress;
    }

    /// <summary>Unique in its world while the item is on the belts.</summary>
    public long Id { get; }

    /// <summary>What the item is.</summary>
    public ItemType Type { get; }

    /// <summary>How far along its belt, 0 (the back edge) to 10,000 (the front edge).</summary>
    public int Progress { get; }

    internal void Save(BinaryWriter writer)
    {
        writer.Write(Id);
        writer.Write((int)Type);
        writer.Write(Progress);
    }

    internal static BeltItem Load(BinaryReader reader)
    {
        long id = reader.ReadInt64();
        int type = reader.ReadInt32();
        int progress = reader.ReadInt32();
        if (type <= 0 || type >= ItemTypes.Count || progress < 0 || progress > SimConstants.SubunitsPerTile)
        {
            throw new InvalidDataException("The save holds a broken belt item.");
        }
        return new BeltItem(id, (ItemType)type, progress);
    }
}
