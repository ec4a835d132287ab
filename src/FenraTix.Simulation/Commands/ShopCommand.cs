namespace FenraTix.Simulation.Commands;

/// <summary>
/// The Shop: with <see cref="ItemId"/> 0 the player's drone puts on paint <see cref="Colour"/>,
/// which they must own; otherwise the player buys that catalogue item with the team's Scrap
/// Credits, unless <see cref="SimWorld.BuyProblem"/> names a reason not to.
/// </summary>
public sealed class ShopCommand : SimCommand
{
    public ShopCommand(int playerId, int itemId, int colour) : base(playerId)
    {
        ItemId = itemId;
        Colour = colour;
    }

    /// <summary>The catalogue item to buy; 0 to wear a paint instead.</summary>
    public int ItemId { get; }

    /// <summary>The paint to wear when <see cref="ItemId"/> is 0.</summary>
    public int Colour { get; }

    internal override void Apply(SimWorld world)
    {
        // The server has no drone to paint.
        if (PlayerId <= 0)
        {
            return;
        }
        if (ItemId == 0)
        {
            if (world.OwnsColor(PlayerId, Colour))
            {
                world.PlayerOf(PlayerId).DroneColor = Colour;
            }
            return;
        }
        ShopItem item = ShopItem.Catalog.FirstOrDefault(i => i.Id == ItemId);
        if (item != null && world.BuyProblem(PlayerId, item) == null)
        {
            world.Credits -= item.Cost;
            // An item's id is the paint it gives.
            world.PlayerOf(PlayerId).BoughtColors |= 1 << item.Id;
        }
    }
}
