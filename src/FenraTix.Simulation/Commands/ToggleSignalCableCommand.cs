using FenraTix.Simulation.Entities;
using FenraTix.Simulation.Grid;

namespace FenraTix.Simulation.Commands;

/// <summary>
/// Lays a signal wire from a sensor or gate to what it controls, or takes it away when there is
/// one already.
/// </summary>
public sealed class ToggleSignalCableCommand : SimCommand
{
    public ToggleSignalCableCommand(int playerId, GridPos from, GridPos to) : base(playerId)
    {
        From = from;
        To = to;
    }

    /// <summary>The sensor's or gate's cell.</summary>
    public GridPos From { get; }

    /// <summary>The cell of the building the signal goes to.</summary>
    public GridPos To { get; }

    internal override void Apply(SimWorld world)
    {
        Entity from = world.BuildingAt(From, e => e is LogicEntity);
        Entity to = from == null ? null : world.BuildingAt(To, e => SimWorld.SignalProblem(from, e) == null);
        if (to != null)
        {
            world.ToggleSignalCable(from, to);
        }
    }
}
