/*
 * Byte-sized biome codes, Meadow at 0 through Wetland at 4.
 */
namespace FenraTix.Simulation.World;

public enum Biome : byte
{
    Meadow = 0,
    Forest = 1,
    Dry = 2,
    Highland = 3,
    Wetland = 4,
}
