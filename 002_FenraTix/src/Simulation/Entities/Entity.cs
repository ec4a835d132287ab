using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Grid;

namespace FenraTix.Simulation.Entities;

/// <summary>
/// A building standing in the world. Each kind of building has its own subclass, which steps
/// itself every tick and writes its own state into the save (and so into the checksum).
/// </summary>
public abstract class Entity
{
    protected Entity(long id, BuildingDefinition definition, GridPos origin, Direction facing, int level, int ownerId)
    {
        Id = id;
        Definition = definition;
        Origin = origin;
        Facing = facing;
        Level = level;
        OwnerId = ownerId;
    }

    /// <summary>Unique in its world and never reused, so views can key on it.</summary>
    public long Id { get; }

    /// <summary>What was built.</summary>
    public BuildingDefinition Definition { get; }

    /// <summary>The footprint's minimum corner.</summary>
    public GridPos Origin { get; }

    /// <summary>The front side, which places the ports.</summary>
    public Direction Facing { get; }

    /// <summary>Build level, 0 (the ground) to 3.</summary>
    public int Level { get; }

    /// <summary>Side of the square footprint in cells.</summary>
    public int Size => Definition.Size;

    /// <summary>The player who built it; 0 or less is nobody.</summary>
    public int OwnerId { get; }

    /// <summary>One tick of the building's work.</summary>
    internal virtual void Update(SimWorld world)
    {
    }

    /// <summary>Writes what the subclass keeps beyond the common fields.</summary>
    internal virtual void Save(BinaryWriter writer)
    {
    }

    /// <summary>Reads what <see cref="Save"/> wrote.</summary>
    internal virtual void Load(BinaryReader reader)
    {
    }

    /// <summary>The right subclass for a definition.</summary>
    internal static Entity Create(long id, BuildingDefinition definition, GridPos origin, Direction facing, int level, int ownerId)
    {
        switch (definition.Kind)
        {
            case BuildingKind.Smelter:
            case BuildingKind.Shaper:
            case BuildingKind.Assembler:
            case BuildingKind.Cracker:
                return new CrafterEntity(id, definition, origin, facing, level, ownerId);
            case BuildingKind.Crate:
            case BuildingKind.Container:
            case BuildingKind.LoadingStation:
            case BuildingKind.UnloadingStation:
                return new CrateEntity(id, definition, origin, facing, level, ownerId);
            case BuildingKind.FreightArray:
                return new FreightArrayEntity(id, definition, origin, facing, level, ownerId);
            default:
                throw new InvalidDataException($"The simulation has no {definition.Name} yet.");
        }
    }
}
