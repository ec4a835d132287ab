using FenraTix.Simulation.Grid;

namespace FenraTix.Simulation.World;

/// <summary>
/// What the latest survey scan found: when it ran, where, and how many hidden deposits it
/// revealed that nobody had seen before.
/// </summary>
public readonly struct ScanResult
{
    internal ScanResult(long tick, int found, GridPos centre)
    {
        Tick = tick;
        Found = found;
        Centre = centre;
    }

    /// <summary>No scan yet: the tick is -1.</summary>
    internal static ScanResult None => new(-1, 0, default);

    /// <summary>The tick the scan ran at; -1 while nobody has scanned.</summary>
    public long Tick { get; }

    /// <summary>Hidden deposits this scan revealed.</summary>
    public int Found { get; }

    /// <summary>The cell the scan pulsed from.</summary>
    public GridPos Centre { get; }
}
