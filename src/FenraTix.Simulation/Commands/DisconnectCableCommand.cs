using FenraTix.Simulation.Entities;
using FenraTix.Simulation.Grid;

namespace FenraTix.Simulation.Commands;

/// <summary>
/// Takes out the cable plugged into a connection point of the building at <see cref="Origin"/>;
/// its grid splits where the cable was.
/// </summary>
public sealed class DisconnectCableCommand : SimCommand
{
    public DisconnectCableCommand(int playerId, GridPos origin, int point) : base(playerId)
    {
        Origin = origin;
        Point = point;
    }

    /// <summary>The building's footprint corner.</summary>
    public GridPos Origin { get; }

    /// <summary>The connection point, from 0.</summary>
    public int Point { get; }

    internal override void Apply(SimWorld world)
    {
        Entity entity = world.BuildingAt(Origin, e => world.Power.IsPointUsed(e, Point));
        if (entity != null)
        {
            world.Power.Disconnect(entity, Point);
        }
    }
}
