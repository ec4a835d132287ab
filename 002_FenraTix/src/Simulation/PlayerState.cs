using FenraTix.Simulation.Items;

namespace FenraTix.Simulation;

/// <summary>
/// What the world keeps of one player: the name it shows, the 20 slots they carry and whether
/// they build for free.
/// </summary>
internal sealed class PlayerState
{
    /// <summary>Slots a player carries.</summary>
    public const int InventorySlots = 20;

    /// <summary>Null until the server names the player.</summary>
    public string Name { get; set; }

    public Inventory Inventory { get; } = new(InventorySlots);

    /// <summary>True when building costs are not charged to this player.</summary>
    public bool UnlimitedMaterials { get; set; }
}
