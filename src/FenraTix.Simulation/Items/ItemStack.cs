namespace FenraTix.Simulation.Items;

/// <summary>
/// An amount of one item: a cost line, a recipe line or a freight phase line. Immutable, and not
/// checked: callers own what the numbers mean.
/// </summary>
public readonly struct ItemStack
{
    public ItemStack(ItemType type, int count)
    {
        Type = type;
        Count = count;
    }

    /// <summary>What the stack holds.</summary>
    public ItemType Type { get; }

    /// <summary>How many of it.</summary>
    public int Count { get; }
}
