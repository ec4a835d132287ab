using FenraTix.Simulation.Entities;
using FenraTix.Simulation.Items;
using FenraTix.Simulation.Grid;

namespace FenraTix.Simulation.Commands;

/// <summary>
/// Moves items between the player's slots and a section of the building whose footprint starts
/// at <see cref="Origin"/>, as many as there are and as fit.
/// </summary>
public sealed class MoveItemsCommand : SimCommand
{
    public MoveItemsCommand(int playerId, GridPos origin, bool toPlayer, ItemType type, int count, ContainerSection section) : base(playerId)
    {
        Origin = origin;
        ToPlayer = toPlayer;
        Type = type;
        Count = count;
        Section = section;
    }

    /// <summary>The building's footprint corner.</summary>
    public GridPos Origin { get; }

    /// <summary>True takes items out to the player; false puts the player's items in.</summary>
    public bool ToPlayer { get; }

    /// <summary>What is moved.</summary>
    public ItemType Type { get; }

    /// <summary>At most this many.</summary>
    public int Count { get; }

    /// <summary>Which of the building's stocks.</summary>
    public ContainerSection Section { get; }

    internal override void Apply(SimWorld world)
    {
        if (PlayerId <= 0 || Type == ItemType.None || Count <= 0)
        {
            return;
        }
        Entity building = world.BuildingAt(Origin, e => e.SectionOf(Section) != null);
        Inventory stock = building?.SectionOf(Section);
        if (stock == null)
        {
            return;
        }
        Inventory player = world.PlayerOf(PlayerId).Inventory;
        Inventory from = ToPlayer ? stock : player;
        Inventory to = ToPlayer ? player : stock;
        int count = Math.Min(Count, from.CountOf(Type));
        if (!ToPlayer)
        {
            // A machine takes only what it can use.
            count = Math.Min(count, building.RoomFor(Section, Type));
        }
        from.Remove(Type, to.Add(Type, count));
    }
}
