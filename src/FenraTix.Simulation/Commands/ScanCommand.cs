using FenraTix.Simulation.Grid;

namespace FenraTix.Simulation.Commands;

/// <summary>
/// A survey scan: reveals the hidden deposits within <see cref="World.WorldMap.ScanRadius"/>
/// cells of a centre, for the whole team.
/// </summary>
public sealed class ScanCommand : SimCommand
{
    public ScanCommand(int playerId, GridPos centre) : base(playerId)
    {
        Centre = centre;
    }

    /// <summary>The cell the scan pulses from.</summary>
    public GridPos Centre { get; }

    internal override void Apply(SimWorld world) => world.Scan(Centre);
}
