using FenraTix.Simulation.Items;

namespace FenraTix.Simulation.Commands;

/// <summary>
/// Throws items from the player's slots away for good.
/// </summary>
public sealed class DiscardItemsCommand : SimCommand
{
    public DiscardItemsCommand(int playerId, ItemType type, int count) : base(playerId)
    {
        Type = type;
        Count = count;
    }

    /// <summary>What is thrown away.</summary>
    public ItemType Type { get; }

    /// <summary>At most this many.</summary>
    public int Count { get; }

    internal override void Apply(SimWorld world)
    {
        if (Count > 0)
        {
            world.PlayerInventory(PlayerId)?.Remove(Type, Count);
        }
    }
}
