using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;

namespace FenraTix.Simulation.Entities;

/// <summary>
/// The Orbital Freight Array, one a world: fed phase by phase through its back inputs; finishing
/// the last phase ends the game.
/// </summary>
public sealed class FreightArrayEntity : Entity
{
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

    internal override void Save(BinaryWriter writer) => writer.Write(Phase);

    internal override void Load(BinaryReader reader)
    {
        Phase = reader.ReadInt32();
        if (Phase < 0 || Phase > Phases.Count)
        {
            throw new InvalidDataException("The freight array in the save is in no phase.");
        }
    }
}
