namespace FenraTix.Simulation;

/// <summary>
/// Something the Shop sells for the team's Scrap Credits: a paint for the buyer's drone. Paint 0
/// is every drone's from the start; each other paint is one item, whose <see cref="Id"/> is the
/// paint's number, so no item has the id 0 (the Shop command's "wear a paint").
/// </summary>
public sealed class ShopItem
{
    /// <summary>What one paint costs; the callers name no prices, so every paint costs the same.</summary>
    private const int PaintCost = 500;

    private ShopItem(int id, string name, int cost)
    {
        Id = id;
        Name = name;
        Cost = cost;
    }

    /// <summary>The drone paints by number, in the order the client's drone colours are listed.</summary>
    public static IReadOnlyList<string> DroneColors { get; } = new[] { "Orange", "Blue", "Red", "Green", "Graphite", "White", "Gold" };

    /// <summary>Everything for sale: every paint but the free one.</summary>
    public static IReadOnlyList<ShopItem> Catalog { get; } =
        Enumerable.Range(1, DroneColors.Count - 1).Select(paint => new ShopItem(paint, DroneColors[paint] + " drone paint", PaintCost)).ToArray();

    /// <summary>The item's number, which is also the paint it gives; never 0.</summary>
    public int Id { get; }

    /// <summary>What the Shop calls it.</summary>
    public string Name { get; }

    /// <summary>Its price in Scrap Credits.</summary>
    public int Cost { get; }
}
