using FenraTix.Simulation.Items;

namespace FenraTix.Simulation.Commands;

/// <summary>
/// An admin's gift: items into a player's 20 slots, as far as there is room; the rest is dropped.
/// </summary>
public sealed class GiveItemsCommand : SimCommand
{
    public GiveItemsCommand(int playerId, int targetPlayerId, ItemType type, int count) : base(playerId)
    {
        TargetPlayerId = targetPlayerId;
        Type = type;
        Count = count;
    }

    /// <summary>Who receives the items.</summary>
    public int TargetPlayerId { get; }

    /// <summary>What is given.</summary>
    public ItemType Type { get; }

    /// <summary>How many are given.</summary>
    public int Count { get; }

    internal override void Apply(SimWorld world)
    {
        // Only the server gives; a player cannot hand themselves items.
        if (PlayerId == 0 && TargetPlayerId > 0 && Type != ItemType.None && Count > 0)
        {
            world.PlayerOf(TargetPlayerId).Inventory.Add(Type, Count);
        }
    }
}
