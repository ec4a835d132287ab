namespace FenraTix.Simulation.World;

/// <summary>
/// Creates world maps. A saved world stores its generator version, and each version keeps
/// its own rules forever, so an old seed still yields the map it was played on.
/// </summary>
public static class WorldGenerator
{
    /// <summary>The generator for new worlds.</summary>
    internal const int CurrentVersion = 7;

    /// <summary>The largest half size a server allows (a 16384×16384 world).</summary>
    internal const int MaxHalfSize = 8192;

    /// <summary>
    /// The map for (halfSize, seed, generatorVersion). Version 1 marks imported legacy saves
    /// and has no rivers; versions 2 to 6 never had rules of their own and use version 1's;
    /// 7 is current. Nothing is generated up front: the map answers each query on demand.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// A half size outside 1..8192, or a version this build does not know (a newer one could
    /// not be reproduced faithfully).
    /// </exception>
    public static WorldMap Generate(int halfSize, ulong seed, int generatorVersion)
    {
        if (halfSize < 1 || halfSize > MaxHalfSize)
        {
            throw new ArgumentOutOfRangeException(nameof(halfSize), halfSize, "The half size must be 1.." + MaxHalfSize + ".");
        }
        if (generatorVersion < 1 || generatorVersion > CurrentVersion)
        {
            throw new ArgumentOutOfRangeException(nameof(generatorVersion), generatorVersion,
                "Known generator versions are 1.." + CurrentVersion + ".");
        }
        int profile = generatorVersion >= 7 ? 7 : 1;
        return new WorldMap(halfSize, seed, generatorVersion, profile);
    }
}
