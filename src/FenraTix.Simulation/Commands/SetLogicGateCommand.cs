using FenraTix.Simulation.Entities;
using FenraTix.Simulation.Grid;

namespace FenraTix.Simulation.Commands;

/// <summary>
/// Sets how a Logic Gate combines its inputs and the number it compares them with.
/// </summary>
public sealed class SetLogicGateCommand : SimCommand
{
    public SetLogicGateCommand(int playerId, GridPos origin, LogicMode mode, int threshold) : base(playerId)
    {
        Origin = origin;
        Mode = mode;
        Threshold = threshold;
    }

    /// <summary>The gate's cell.</summary>
    public GridPos Origin { get; }

    /// <summary>The new mode.</summary>
    public LogicMode Mode { get; }

    /// <summary>The new number, 0 or more.</summary>
    public int Threshold { get; }

    internal override void Apply(SimWorld world)
    {
        if (Mode <= LogicMode.Equal && Threshold >= 0
            && world.BuildingAt(Origin, e => e is LogicEntity { IsGate: true }) is LogicEntity gate)
        {
            gate.Mode = Mode;
            gate.Threshold = Threshold;
        }
    }
}
