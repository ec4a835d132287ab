/*
 * Fixed simulation numbers; a checksum every 300 ticks is one every five seconds.
 */
namespace FenraTix.Simulation;

public static class SimConstants
{
    public const int TicksPerSecond = 60;
    public const long SubunitsPerTile = 10000L;
    public const int ChecksumIntervalTicks = 300;
}
