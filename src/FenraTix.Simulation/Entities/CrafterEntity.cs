using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Commands;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;

namespace FenraTix.Simulation.Entities;

/// <summary>
/// A machine that turns inputs into an output by a recipe: Blast Kiln, Shaper, Assembler and
/// Cracker. It keeps up to 100 of each input its recipe uses (fed by belt or by hand), takes one
/// recipe's worth out when it starts, and puts the product into its output store when the
/// recipe's ticks have run, at the speed its power allows. The store keeps up to 100 of the
/// product and hands it out through the output port; with the store full it stops.
/// </summary>
public sealed class CrafterEntity : Entity
{
    /// <summary>Items of one kind the input and the output stores keep.</summary>
    internal const int Capacity = ItemTypes.StackSize;

    // One slot for every item any recipe of the machine takes or makes, so what is left from an
    // earlier recipe never crowds out the present one.
    private readonly Inventory _input;
    private readonly Inventory _output;

    /// <summary>Power per mille summed over the ticks of the cycle; every 1000 is one recipe tick.</summary>
    private int _work;

    internal CrafterEntity(long id, BuildingDefinition definition, GridPos origin, Direction facing, int level, int ownerId)
        : base(id, definition, origin, facing, level, ownerId)
    {
        _input = new Inventory(definition.Recipes.SelectMany(r => r.Inputs).Select(i => i.Type).Distinct().Count());
        _output = new Inventory(definition.Recipes.Select(r => r.Output.Type).Distinct().Count());
    }

    /// <summary>What it makes; null until a player chooses.</summary>
    public Recipe Recipe { get; private set; }

    /// <summary>True while it made progress on its last tick.</summary>
    public bool IsWorking { get; private set; }

    /// <summary>Recipe ticks left of the part in the works; 0 when none is.</summary>
    public int TicksRemaining { get; private set; }

    /// <summary>How many of an item wait in the input store.</summary>
    public int InputCount(ItemType type) => _input.CountOf(type);

    /// <summary>How many of an item wait in the output store.</summary>
    public int OutputCount(ItemType type) => _output.CountOf(type);

    /// <summary>
    /// Standby without a recipe; an error without power, or when the belt at its input holds
    /// something the recipe does not use; idle while waiting for inputs or for room for its
    /// product; otherwise working (on low power, slower).
    /// </summary>
    public MachineStatus GetStatus(SimWorld world, out StatusReason reason)
    {
        if (Recipe == null || world.IsSwitchedOff(this))
        {
            reason = StatusReason.Standby;
            return MachineStatus.Idle;
        }
        int permille = PowerPermille(world);
        if (permille == 0)
        {
            reason = StatusReason.NoPower;
            return MachineStatus.Error;
        }
        if (TicksRemaining > 0)
        {
            reason = permille < 1000 ? StatusReason.LowPower : StatusReason.None;
            return MachineStatus.Working;
        }
        if (!HasRoomForProduct)
        {
            reason = StatusReason.OutputBlocked;
            return MachineStatus.Idle;
        }
        if (Definition.Kind == BuildingKind.Cracker && !world.HasCrude(this))
        {
            reason = StatusReason.NoCrude;
            return MachineStatus.Error;
        }
        ItemType waiting = WaitingAtInput(world);
        if (waiting != ItemType.None && !Recipe.Uses(waiting))
        {
            reason = StatusReason.WrongMaterial;
            return MachineStatus.Error;
        }
        reason = StatusReason.WaitingForInput;
        return MachineStatus.Idle;
    }

    /// <summary>
    /// Chooses a recipe of this machine. A part in the works of another recipe is dropped and its
    /// inputs go back into the input store.
    /// </summary>
    internal void SetRecipe(Recipe recipe)
    {
        if (recipe == Recipe)
        {
            return;
        }
        if (TicksRemaining > 0)
        {
            foreach (ItemStack input in Recipe.Inputs)
            {
                _input.Add(input.Type, input.Count);
            }
            TicksRemaining = 0;
            _work = 0;
        }
        Recipe = recipe;
        IsWorking = false;
    }

    /// <summary>Takes one item of the recipe's inputs from the belt at its input port while there is room.</summary>
    internal override bool TryInsert(SimWorld world, BeltItem item, GridPos from, Direction travel, int level)
    {
        if (!AcceptsFrom(from, travel, level) || RoomFor(ContainerSection.Input, item.Type) <= 0)
        {
            return false;
        }
        _input.Add(item.Type, 1);
        return true;
    }

    internal override Inventory SectionOf(ContainerSection section) => section switch
    {
        ContainerSection.Input => _input,
        ContainerSection.Output => _output,
        _ => null,
    };

    /// <summary>
    /// Only the recipe's inputs go in, up to 100 of each counting those in the works; nothing is
    /// put into the output store by hand.
    /// </summary>
    internal override int RoomFor(ContainerSection section, ItemType type)
        => section == ContainerSection.Input && Recipe != null && Recipe.Uses(type) ? Capacity - InputCount(type) - InWorks(type) : 0;

    internal override void DropContents(List<ItemStack> into)
    {
        foreach (Inventory stock in new[] { _input, _output })
        {
            for (int slot = 0; slot < stock.SlotCount; slot++)
            {
                if (stock.CountAt(slot) > 0)
                {
                    into.Add(new ItemStack(stock.TypeAt(slot), stock.CountAt(slot)));
                }
            }
        }
        if (TicksRemaining > 0)
        {
            into.AddRange(Recipe.Inputs);
        }
    }

    /// <summary>Starts a part when it can, works on it as far as its power goes, and puts one product out.</summary>
    internal override void Update(SimWorld world)
    {
        // Signal wires that carry nothing above 0 stop it as surely as a dead grid.
        int permille = world.IsSwitchedOff(this) ? 0 : PowerPermille(world);
        IsWorking = false;
        if (Recipe != null && TicksRemaining == 0 && permille > 0 && HasRoomForProduct && Recipe.Inputs.All(i => InputCount(i.Type) >= i.Count)
            && (Definition.Kind != BuildingKind.Cracker || world.HasCrude(this)))
        {
            foreach (ItemStack input in Recipe.Inputs)
            {
                _input.Remove(input.Type, input.Count);
            }
            TicksRemaining = Recipe.Ticks;
        }
        if (TicksRemaining > 0 && permille > 0)
        {
            IsWorking = true;
            _work += permille;
            if (_work >= 1000)
            {
                _work -= 1000;
                TicksRemaining--;
            }
            if (TicksRemaining == 0)
            {
                Finish(world);
            }
        }
        PutOut(world);
    }

    /// <summary>The recipe's product goes into the output store; its inputs count as used only now.</summary>
    private void Finish(SimWorld world)
    {
        foreach (ItemStack input in Recipe.Inputs)
        {
            world.Stats.Consume(input.Type, input.Count);
        }
        _output.Add(Recipe.Output.Type, Recipe.Output.Count);
        world.Stats.Produce(Recipe.Output.Type, Recipe.Output.Count);
    }

    /// <summary>Each output port hands out one item of the first stock in the store, when the belt takes it.</summary>
    private void PutOut(SimWorld world)
    {
        foreach (PortDefinition port in Definition.Ports)
        {
            if (port.Flow != PortFlow.Output)
            {
                continue;
            }
            for (int slot = 0; slot < _output.SlotCount; slot++)
            {
                ItemType type = _output.TypeAt(slot);
                if (type != ItemType.None)
                {
                    if (Output(world, port, type))
                    {
                        _output.Remove(type, 1);
                    }
                    break;
                }
            }
        }
    }

    /// <summary>Whether one more product fits into the output store.</summary>
    private bool HasRoomForProduct => OutputCount(Recipe.Output.Type) + Recipe.Output.Count <= Capacity;

    /// <summary>How many of an item the part in the works used.</summary>
    private int InWorks(ItemType type) => TicksRemaining > 0 ? Recipe.Inputs.Where(i => i.Type == type).Sum(i => i.Count) : 0;

    internal override void Save(BinaryWriter writer)
    {
        writer.Write(Recipe?.Id ?? -1);
        writer.Write(TicksRemaining);
        writer.Write(_work);
        writer.Write(IsWorking);
        _input.Save(writer);
        _output.Save(writer);
    }

    internal override void Load(BinaryReader reader)
    {
        int recipeId = reader.ReadInt32();
        Recipe = recipeId < 0 ? null
            : Definition.Recipes.FirstOrDefault(r => r.Id == recipeId) ?? throw new InvalidDataException($"The save gives a {Definition.Name} recipe {recipeId}, which it has not.");
        TicksRemaining = reader.ReadInt32();
        _work = reader.ReadInt32();
        IsWorking = reader.ReadBoolean();
        if (TicksRemaining < 0 || TicksRemaining > (Recipe?.Ticks ?? 0) || _work < 0 || _work >= 1000)
        {
            throw new InvalidDataException($"The save holds a {Definition.Name} in a broken state.");
        }
        _input.Load(reader);
        _output.Load(reader);
    }
}
