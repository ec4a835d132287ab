using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;

namespace FenraTix.Simulation.Entities;

/// <summary>
/// The Recycler: takes anything at its input, four items a second and without power, and turns
/// each into Scrap Credits for the team. It keeps nothing.
/// </summary>
public sealed class RecyclerEntity : Entity
{
    /// <summary>Four items a second.</summary>
    private const int TicksPerItem = SimConstants.TicksPerSecond / 4;

    /// <summary>Ticks until it takes the next item.</summary>
    private int _cooldown;

    internal RecyclerEntity(long id, BuildingDefinition definition, GridPos origin, Direction facing, int level, int ownerId)
        : base(id, definition, origin, facing, level, ownerId)
    {
    }

    /// <summary>
    /// Scrap Credits an item gives: raw materials (what no recipe makes) 1; fine parts (put
    /// together from several made things only) 8; every other made thing 3.
    /// </summary>
    internal static int CreditsOf(ItemType type) => type switch
    {
        ItemType.Ferrite or ItemType.Cuprite or ItemType.AnthraciteCoal or ItemType.BasaltStone or ItemType.SilicaSand
            or ItemType.CrudeHydrocarbons or ItemType.Bauxite or ItemType.LithiaBrine or ItemType.Iridium or ItemType.GeothermalVent => 1,
        ItemType.StructuralGirder or ItemType.MicroLogicBoard or ItemType.BatteryCell or ItemType.SuperconductingCore => 8,
        _ => 3,
    };

    internal override bool TryInsert(SimWorld world, BeltItem item, GridPos from, Direction travel, int level)
    {
        if (_cooldown > 0 || !AcceptsFrom(from, travel, level))
        {
            return false;
        }
        world.Credits += CreditsOf(item.Type);
        world.Stats.Consume(item.Type, 1);
        _cooldown = TicksPerItem;
        return true;
    }

    internal override void Update(SimWorld world)
    {
        if (_cooldown > 0)
        {
            _cooldown--;
        }
    }

    internal override void Save(BinaryWriter writer) => writer.Write(_cooldown);

    internal override void Load(BinaryReader reader)
    {
        _cooldown = reader.ReadInt32();
        if (_cooldown < 0 || _cooldown > TicksPerItem)
        {
            throw new InvalidDataException("The save holds a broken recycler.");
        }
    }
}
