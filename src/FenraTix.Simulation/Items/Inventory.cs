namespace FenraTix.Simulation.Items;

/// <summary>
/// A fixed number of slots, each holding one item type and a count (None and 0 when empty). Only
/// the simulation changes it, so every peer sees the same slots in the same order.
/// </summary>
public sealed class Inventory
{
    private readonly ItemType[] _types;
    private readonly int[] _counts;

    /// <summary>The one item the slots take; None takes any.</summary>
    private readonly ItemType _only;

    /// <summary>Most items a slot holds: a stack, unless the holder keeps fewer.</summary>
    private readonly int _slotLimit = ItemTypes.StackSize;

    public Inventory(int slotCount)
    {
        _types = new ItemType[slotCount];
        _counts = new int[slotCount];
    }

    /// <summary>
    /// Slots that take only <paramref name="only"/>, at most <paramref name="slotLimit"/> each:
    /// a boiler's fuel store, which belts and hands fill alike.
    /// </summary>
    internal Inventory(int slotCount, ItemType only, int slotLimit) : this(slotCount)
    {
        _only = only;
        _slotLimit = slotLimit;
    }

    /// <summary>How many slots there are.</summary>
    public int SlotCount => _types.Length;

    /// <summary>The item in a slot, None when it is empty.</summary>
    public ItemType TypeAt(int slot) => _types[slot];

    /// <summary>How many items a slot holds.</summary>
    public int CountAt(int slot) => _counts[slot];

    /// <summary>How many of one item all slots hold together.</summary>
    public int CountOf(ItemType type)
    {
        int total = 0;
        for (int i = 0; i < _types.Length; i++)
        {
            if (_types[i] == type && type != ItemType.None)
            {
                total += _counts[i];
            }
        }
        return total;
    }

    /// <summary>Every item held, of any type.</summary>
    public int Total
    {
        get
        {
            int total = 0;
            foreach (int count in _counts)
            {
                total += count;
            }
            return total;
        }
    }

    /// <summary>
    /// Adds as many as there is room for: first onto stacks of the same type, then into empty
    /// slots. Returns how many went in; the rest is the caller's to keep or drop.
    /// </summary>
    internal int Add(ItemType type, int count)
    {
        if (type == ItemType.None || count <= 0 || (_only != ItemType.None && type != _only))
        {
            return 0;
        }
        int left = count;
        // Topping up existing stacks first keeps one type from spreading over many slots.
        for (int pass = 0; pass < 2 && left > 0; pass++)
        {
            for (int i = 0; i < _types.Length && left > 0; i++)
            {
                bool fits = pass == 0 ? _types[i] == type : _types[i] == ItemType.None;
                if (!fits)
                {
                    continue;
                }
                int moved = Math.Min(left, _slotLimit - _counts[i]);
                if (moved > 0)
                {
                    _types[i] = type;
                    _counts[i] += moved;
                    left -= moved;
                }
            }
        }
        return count - left;
    }

    /// <summary>
    /// Takes up to <paramref name="count"/> of one item, from the last slots first. Returns how
    /// many were taken.
    /// </summary>
    internal int Remove(ItemType type, int count)
    {
        int left = count;
        for (int i = _types.Length - 1; i >= 0 && left > 0; i--)
        {
            if (_types[i] != type || type == ItemType.None)
            {
                continue;
            }
            int moved = Math.Min(left, _counts[i]);
            _counts[i] -= moved;
            left -= moved;
            if (_counts[i] == 0)
            {
                _types[i] = ItemType.None;
            }
        }
        return count - left;
    }

    /// <summary>Writes every slot, in order.</summary>
    internal void Save(BinaryWriter writer)
    {
        writer.Write(_types.Length);
        for (int i = 0; i < _types.Length; i++)
        {
            writer.Write((int)_types[i]);
            writer.Write(_counts[i]);
        }
    }

    /// <summary>
    /// Reads what <see cref="Save"/> wrote. A different slot count or an unknown item is not a
    /// save of this inventory.
    /// </summary>
    internal void Load(BinaryReader reader)
    {
        if (reader.ReadInt32() != _types.Length)
        {
            throw new InvalidDataException("The inventory in the save has another number of slots.");
        }
        for (int i = 0; i < _types.Length; i++)
        {
            int type = reader.ReadInt32();
            int count = reader.ReadInt32();
            if (type < 0 || type >= ItemTypes.Count || count < 0 || count > _slotLimit || (type == 0) != (count == 0)
                || (_only != ItemType.None && type != 0 && type != (int)_only))
            {
                throw new InvalidDataException("The save holds a broken inventory slot.");
            }
            _types[i] = (ItemType)type;
            _counts[i] = count;
        }
    }
}
