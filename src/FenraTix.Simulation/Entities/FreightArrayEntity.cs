using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;

namespace FenraTix.Simulation.Entities;

/// <summary>
/// The Orbital Freight Array, one a world: fed phase by phase through its back inputs, it takes
/// only what the current phase still needs; finishing the last phase ends the game, which the
/// game learns from <see cref="IsComplete"/>. What goes in is used up.
/// </summary>
public sealed class FreightArrayEntity : Entity
{
    /// <summary>The most lines a phase has.</summary>
    private const int MaxLines = 3;

    /// <summary>How many of each line of the current phase are in.</summary>
    private readonly int[] _delivered = new int[MaxLines];

    internal FreightArrayEntity(long id, BuildingDefinition definition, GridPos origin, Direction facing, int level, int ownerId)
        : base(id, definition, origin, facing, level, ownerId)
    {
    }

    /// <summary>What each of the four phases asks for, at most three lines a phase.</summary>
    public static IReadOnlyList<IReadOnlyList<ItemStack>> Phases { get; } = new IReadOnlyList<ItemStack>[]
    {
        new[] { new ItemStack(ItemType.StructuralGirder, 200), new ItemStack(ItemType.IndustrialConcrete, 400) },
        new[] { new ItemStack(ItemType.MicroLogicBoard, 150), new ItemStack(ItemType.RolledSteelPlate, 300), new ItemStack(ItemType.CopperWire, 600) },
        new[] { new ItemStack(ItemType.BatteryCell, 100), new ItemStack(ItemType.SyntheticPolymer, 300), new ItemStack(ItemType.PressurizedFuel, 300) },
        new[] { new ItemStack(ItemType.SuperconductingCore, 50), new ItemStack(ItemType.Duralumin, 200), new ItemStack(ItemType.MicroLogicBoard, 200) },
    };

    /// <summary>The phase being built, from 0; equals the number of phases once complete.</summary>
    public int Phase { get; private set; }

    /// <summary>True once every phase is delivered.</summary>
    public bool IsComplete => Phase >= Phases.Count;

    /// <summary>How many of a line of the current phase are in; 0 for a line the phase does not have, and once complete.</summary>
    public int DeliveredOf(int line) => line >= 0 && line < MaxLines ? _delivered[line] : 0;

    /// <summary>Takes an item the current phase still needs; the last one of a phase starts the next.</summary>
    internal override bool TryInsert(SimWorld world, BeltItem item, GridPos from, Direction travel, int level)
    {
        if (IsComplete || !AcceptsFrom(from, travel, level))
        {
            return false;
        }
        IReadOnlyList<ItemStack> phase = Phases[Phase];
        for (int line = 0; line < phase.Count; line++)
        {
            if (phase[line].Type == item.Type && _delivered[line] < phase[line].Count)
            {
                _delivered[line]++;
                world.Stats.Consume(item.Type, 1);
                if (Enumerable.Range(0, phase.Count).All(i => _delivered[i] >= phase[i].Count))
                {
                    Phase++;
                    Array.Clear(_delivered, 0, MaxLines);
                }
                return true;
            }
        }
        return false;
    }

    internal override void Save(BinaryWriter writer)
    {
        writer.Write(Phase);
        foreach (int count in _delivered)
        {
            writer.Write(count);
        }
    }

    internal override void Load(BinaryReader reader)
    {
        Phase = reader.ReadInt32();
        if (Phase < 0 || Phase > Phases.Count)
        {
            throw new InvalidDataException("The freight array in the save is in no phase.");
        }
        for (int line = 0; line < MaxLines; line++)
        {
            _delivered[line] = reader.ReadInt32();
        }
    }
}
