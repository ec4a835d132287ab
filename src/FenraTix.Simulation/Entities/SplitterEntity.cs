using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;

namespace FenraTix.Simulation.Entities;

/// <summary>
/// A one-cell belt junction holding one item at a time. The Splitter takes items from behind and
/// shares them in turn to the left, front and right; the Merger takes them from the left, back and
/// right in turn and sends them out at the front; the Sorter takes them from behind and sends each
/// to the output whose filter takes it.
/// </summary>
public sealed class SplitterEntity : Entity
{
    /// <summary>A filter that takes nothing.</summary>
    public const int FilterNothing = 0;

    /// <summary>A filter that takes what no output names.</summary>
    public const int FilterEverythingElse = -1;

    /// <summary>A filter that takes what cannot go its own way.</summary>
    public const int FilterOverflow = -2;

    /// <summary>A new Sorter lets everything through to the front.</summary>
    private readonly int[] _filters = { FilterNothing, FilterEverythingElse, FilterNothing };

    private BeltItem? _held;

    /// <summary>The output (Splitter) or input (Merger) whose turn it is: 0 left, 1 back or front, 2 right.</summary>
    private int _turn;

    internal SplitterEntity(long id, BuildingDefinition definition, GridPos origin, Direction facing, int level, int ownerId)
        : base(id, definition, origin, facing, level, ownerId)
    {
    }

    /// <summary>True for the Sorter.</summary>
    public bool IsSorter => Definition.Kind == BuildingKind.Sorter;

    /// <summary>The item waiting to go on, if any.</summary>
    public ItemType? Holding => _held?.Type;

    private bool IsMerger => Definition.Kind == BuildingKind.Merger;

    /// <summary>
    /// What a Sorter output takes: 0 nothing, -1 everything else, -2 overflow, otherwise the
    /// <see cref="ItemType"/> of that number. Outputs are 0 left, 1 front, 2 right.
    /// </summary>
    public int FilterOf(int output) => _filters[output];

    /// <summary>Whether a filter value is one of those <see cref="FilterOf"/> describes.</summary>
    internal static bool IsFilter(int filter) => filter >= FilterOverflow && filter < ItemTypes.Count;

    internal void SetFilter(int output, int filter) => _filters[output] = filter;

    internal override bool AcceptsFrom(GridPos from, Direction travel, int level)
        => level == Level && from.Step(travel) == Origin && (IsMerger ? travel != Facing.Opposite() : travel == Facing);

    internal override bool FeedsInto(GridPos cell, Direction travel, int level)
        => level == Level && Origin.Step(travel) == cell && (IsMerger ? travel == Facing : travel != Facing.Opposite());

    internal override bool TryInsert(SimWorld world, BeltItem item, GridPos from, Direction travel, int level)
    {
        if (_held != null || !AcceptsFrom(from, travel, level))
        {
            return false;
        }
        if (IsMerger)
        {
            // The side whose turn it is goes first while something waits there.
            int side = Side(travel);
            if (side != _turn && IsWaiting(world, _turn))
            {
                return false;
            }
            _turn = (side + 1) % 3;
        }
        _held = item;
        return true;
    }

    internal override void DropContents(List<ItemStack> into)
    {
        if (_held != null)
        {
            into.Add(new ItemStack(_held.Value.Type, 1));
        }
    }

    internal override void Update(SimWorld world)
    {
        if (_held == null || world.IsSwitchedOff(this))
        {
            return;
        }
        if (IsMerger)
        {
            Send(world, 1);
        }
        else if (IsSorter)
        {
            Sort(world, _held.Value.Type);
        }
        else
        {
            for (int i = 0; i < 3; i++)
            {
                int output = (_turn + i) % 3;
                if (Send(world, output))
                {
                    _turn = (output + 1) % 3;
                    break;
                }
            }
        }
    }

    /// <summary>
    /// The outputs that name the item, else those taking everything else; when none of them takes
    /// it (full, or there are none), the overflow outputs. Otherwise it waits.
    /// </summary>
    private void Sort(SimWorld world, ItemType type)
    {
        int wanted = Array.IndexOf(_filters, (int)type) >= 0 ? (int)type : FilterEverythingElse;
        foreach (int filter in new[] { wanted, FilterOverflow })
        {
            for (int output = 0; output < 3; output++)
            {
                if (_filters[output] == filter && Send(world, output))
                {
                    return;
                }
            }
        }
    }

    /// <summary>Hands the held item on through an output: 0 left, 1 front, 2 right.</summary>
    private bool Send(SimWorld world, int output)
    {
        if (!world.Deliver(Origin, Way(output), Level, _held.Value))
        {
            return false;
        }
        _held = null;
        return true;
    }

    /// <summary>The direction of output or input side 0 (left), 1 (front or back) or 2 (right), as items travel.</summary>
    private Direction Way(int side) => (Direction)(((int)Facing + side + 3) & 3);

    /// <summary>The Merger's input side an item travelling this way comes from.</summary>
    private int Side(Direction travel) => (5 - (((int)travel - (int)Facing) & 3)) & 3;

    /// <summary>Whether the belt on a Merger input side has an item waiting at its front edge.</summary>
    private bool IsWaiting(SimWorld world, int side)
    {
        Direction travel = (Direction)(((int)Facing + 1 - side) & 3);
        return world.EntityAt(Origin.Step(travel.Opposite()), Level) is ConveyorEntity belt
               && belt.FeedsInto(Origin, travel, Level)
               && belt.Items.Count > 0 && belt.Items[0].Progress == SimConstants.SubunitsPerTile;
    }

    internal override void Save(BinaryWriter writer)
    {
        writer.Write(_held != null);
        _held?.Save(writer);
        writer.Write(_turn);
        foreach (int filter in _filters)
        {
            writer.Write(filter);
        }
    }

    internal override void Load(BinaryReader reader)
    {
        _held = reader.ReadBoolean() ? BeltItem.Load(reader) : null;
        _turn = reader.ReadInt32();
        if (_turn < 0 || _turn > 2)
        {
            throw new InvalidDataException("The save holds a splitter with a broken turn.");
        }
        for (int i = 0; i < _filters.Length; i++)
        {
            _filters[i] = reader.ReadInt32();
            if (!IsFilter(_filters[i]))
            {
                throw new InvalidDataException("The save holds a sorter with a broken filter.");
            }
        }
    }
}
