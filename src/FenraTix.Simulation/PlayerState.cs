using FenraTix.Simulation.Items;

namespace FenraTix.Simulation;

/// <summary>
/// What the world keeps of one player: the name it shows, the 20 slots they carry, whether
/// they build for free and their drone's paints.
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

    /// <summary>The paint the drone wears, by its number in <see cref="ShopItem.DroneColors"/>.</summary>
    public int DroneColor { get; set; }

    /// <summary>Paints bought in the Shop: bit n set for paint n.</summary>
    public int BoughtColors { get; set; }
}
