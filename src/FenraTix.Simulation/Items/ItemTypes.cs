namespace FenraTix.Simulation.Items;

/// <summary>
/// Facts about <see cref="ItemType"/> as a whole.
/// </summary>
public static class ItemTypes
{
    /// <summary>
    /// The highest ItemType value plus one, so arrays indexed by (int)ItemType fit every item. A
    /// const, since field initialisers size arrays with it.
    /// </summary>
    public const int Count = (int)ItemType.SuperconductingCore + 1;

    /// <summary>Items a slot holds at most.</summary>
    public const int StackSize = 100;
}
