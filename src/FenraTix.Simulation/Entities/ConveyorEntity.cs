using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;

namespace FenraTix.Simulation.Entities;

/// <summary>
/// A belt cell: the Beltway and the two ramps. Items ride from the back edge (or the side a curve
/// comes from) to the front edge and are handed to whatever stands in front, keeping their
/// distance; the first one waits at the edge while nothing takes it, and those behind close up.
/// </summary>
public sealed class ConveyorEntity : Entity
{
    /// <summary>1.872 cells a second, the speed the belt's texture scrolls at.</summary>
    internal const int ProgressPerTick = 312;

    /// <summary>Items keep a quarter of a cell apart.</summary>
    internal const int Spacing = 2500;

    /// <summary>Front first.</summary>
    private readonly List<BeltItem> _items = new();

    internal ConveyorEntity(long id, BuildingDefinition definition, GridPos origin, Direction facing, int level, int ownerId)
        : base(id, definition, origin, facing, level, ownerId)
    {
    }

    /// <summary>Straight, or the side a curve comes in from.</summary>
    public ConveyorShape Shape { get; private set; }

    /// <summary>What rides the belt, the front one first.</summary>
    public IReadOnlyList<BeltItem> Items => _items;

    /// <summary>The level items come in on: a ramp down takes them one level above its own.</summary>
    public int EntryLevel => Definition.Rise < 0 ? Level + 1 : Level;

    /// <summary>The level items leave on: a ramp up hands them on one level above its own.</summary>
    public int ExitLevel => Definition.Rise > 0 ? Level + 1 : Level;

    /// <summary>A flat belt takes items from behind and from both sides; a ramp only from behind.</summary>
    internal override bool AcceptsFrom(GridPos from, Direction travel, int level)
        => level == EntryLevel && from.Step(travel) == Origin
           && (travel == Facing || (!Definition.IsRamp && travel != Facing.Opposite()));

    internal override bool FeedsInto(GridPos cell, Direction travel, int level)
        => level == ExitLevel && travel == Facing && Origin.Step(Facing) == cell;

    internal override bool TryInsert(SimWorld world, BeltItem item, GridPos from, Direction travel, int level)
    {
        if (!AcceptsFrom(from, travel, level) || (_items.Count > 0 && _items[_items.Count - 1].Progress < Spacing))
        {
            return false;
        }
        _items.Add(new BeltItem(item.Id, item.Type, 0));
        return true;
    }

    internal override void DropContents(List<ItemStack> into)
    {
        foreach (BeltItem item in _items)
        {
            into.Add(new ItemStack(item.Type, 1));
        }
    }

    internal override void Update(SimWorld world)
    {
        for (int i = 0; i < _items.Count; i++)
        {
            BeltItem item = _items[i];
            int limit = i == 0 ? (int)SimConstants.SubunitsPerTile : _items[i - 1].Progress - Spacing;
            int progress = Math.Max(item.Progress, Math.Min(item.Progress + ProgressPerTick, limit));
            if (i == 0 && progress == SimConstants.SubunitsPerTile && world.Deliver(Origin, Facing, ExitLevel, item))
            {
                _items.RemoveAt(0);
                i--;
                continue;
            }
            _items[i] = new BeltItem(item.Id, item.Type, progress);
        }
    }

    /// <summary>
    /// Works the shape out from the belts and buildings feeding this cell: a curve when the only
    /// feed comes from one side, straight otherwise. True when it changed.
    /// </summary>
    internal bool UpdateShape(SimWorld world)
    {
        var feeds = new List<Direction>();
        world.FeedsInto(Origin, feeds, EntryLevel);
        bool fromLeft = feeds.Contains(Facing.RotatedClockwise());
        bool fromRight = feeds.Contains(Facing.RotatedCounterClockwise());
        ConveyorShape shape = Definition.IsRamp || feeds.Contains(Facing) || fromLeft == fromRight ? ConveyorShape.Straight
            : fromLeft ? ConveyorShape.CurveFromLeft : ConveyorShape.CurveFromRight;
        if (shape == Shape)
        {
            return false;
        }
        Shape = shape;
        return true;
    }

    internal override void Save(BinaryWriter writer)
    {
        writer.Write((byte)Shape);
        writer.Write(_items.Count);
        foreach (BeltItem item in _items)
        {
            item.Save(writer);
        }
    }

    internal override void Load(BinaryReader reader)
    {
        Shape = (ConveyorShape)(reader.ReadByte() % 3);
        int count = reader.ReadInt32();
        if (count < 0 || count > SimConstants.SubunitsPerTile / Spacing + 1)
        {
            throw new InvalidDataException("The save holds a belt with too many items.");
        }
        for (int i = 0; i < count; i++)
        {
            _items.Add(BeltItem.Load(reader));
        }
    }
}
