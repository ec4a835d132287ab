using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Entities;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;

namespace FenraTix.Simulation.Commands;

/// <summary>
/// Lays a power cable from a connection point of the building at <see cref="A"/> to one of the
/// building at <see cref="B"/>, as <see cref="Power.PowerSystem.ConnectProblem"/> allows. It costs
/// the player 2 Copper Wire where buildings cost materials.
/// </summary>
public sealed class ConnectCableCommand : SimCommand
{
    public ConnectCableCommand(int playerId, GridPos a, int pointA, GridPos b, int pointB) : base(playerId)
    {
        A = a;
        PointA = pointA;
        B = b;
        PointB = pointB;
    }

    /// <summary>The first building's footprint corner.</summary>
    public GridPos A { get; }

    /// <summary>Its connection point, from 0.</summary>
    public int PointA { get; }

    /// <summary>The second building's footprint corner.</summary>
    public GridPos B { get; }

    /// <summary>Its connection point, from 0.</summary>
    public int PointB { get; }

    internal override void Apply(SimWorld world)
    {
        Entity a = world.BuildingAt(A, e => e.Definition.CablePoints > 0);
        Entity b = world.BuildingAt(B, e => e.Definition.CablePoints > 0);
        if (a == null || b == null || world.Power.ConnectProblem(a, PointA, b, PointB) != null)
        {
            return;
        }
        if (world.BuildingCosts && !world.HasUnlimitedMaterials(PlayerId))
        {
            Inventory inventory = world.PlayerInventory(PlayerId);
            if (inventory == null || inventory.CountOf(ItemType.CopperWire) < BuildCosts.CableCopperWire)
            {
                return;
            }
            inventory.Remove(ItemType.CopperWire, BuildCosts.CableCopperWire);
        }
        world.Power.Connect(a, PointA, b, PointB);
    }
}
