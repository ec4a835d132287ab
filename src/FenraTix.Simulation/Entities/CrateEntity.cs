using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Commands;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;

namespace FenraTix.Simulation.Entities;

/// <summary>
/// Storage: the Crate (10 stacks), the Container and the two train stations (50 stacks each).
/// Belts fill the ones with input ports and take items out of the ones with output ports; the
/// Crate has neither.
/// </summary>
public sealed class CrateEntity : Entity
{
    internal CrateEntity(long id, BuildingDefinition definition, GridPos origin, Direction facing, int level, int ownerId)
        : base(id, definition, origin, facing, level, ownerId)
    {
        Contents = new Inventory(definition.Kind == BuildingKind.Crate ? 10 : 50);
    }

    /// <summary>What it holds.</summary>
    public Inventory Contents { get; }

    /// <summary>Items it holds.</summary>
    public int TotalCount => Contents.Total;

    /// <summary>Items it can hold: full stacks in every slot.</summary>
    public int Capacity => Contents.SlotCount * ItemTypes.StackSize;

    /// <summary>True for the Loading and Unloading Station, which trains stop at.</summary>
    public bool IsTrainStation => Definition.Kind is BuildingKind.LoadingStation or BuildingKind.UnloadingStation;

    /// <summary>How many of one item it holds.</summary>
    public int CountOf(ItemType type) => Contents.CountOf(type);

    internal override bool TryInsert(SimWorld world, BeltItem item, GridPos from, Direction travel, int level)
        => AcceptsFrom(from, travel, level) && Contents.Add(item.Type, 1) == 1;

    internal override Inventory SectionOf(ContainerSection section) => section == ContainerSection.Main ? Contents : null;

    internal override void DropContents(List<ItemStack> into)
    {
        for (int slot = 0; slot < Contents.SlotCount; slot++)
        {
            if (Contents.CountAt(slot) > 0)
            {
                into.Add(new ItemStack(Contents.TypeAt(slot), Contents.CountAt(slot)));
            }
        }
    }

    /// <summary>Each output port puts out one item of the first stack each tick that the belt takes one.</summary>
    internal override void Update(SimWorld world)
    {
        foreach (PortDefinition port in Definition.Ports)
        {
            if (port.Flow != PortFlow.Output)
            {
                continue;
            }
            for (int slot = 0; slot < Contents.SlotCount; slot++)
            {
                ItemType type = Contents.TypeAt(slot);
                if (type != ItemType.None)
                {
                    if (Output(world, port, type))
                    {
                        Contents.Remove(type, 1);
                    }
                    break;
                }
            }
        }
    }

    internal override void Save(BinaryWriter writer) => Contents.Save(writer);

    internal override void Load(BinaryReader reader) => Contents.Load(reader);
}
