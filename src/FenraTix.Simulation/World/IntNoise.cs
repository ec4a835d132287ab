namespace FenraTix.Simulation.World;

/// <summary>
/// Pure integer hashing and lattice noise: the same numbers on every machine and in every
/// version, since boards and maps are rebuilt from them.
/// </summary>
public static class IntNoise
{
    /// <summary>
    /// A sub-seed for one purpose (the key) of a world seed, mixed SplitMix64-style so that
    /// neighbouring keys give unrelated seeds.
    /// </summary>
    public static ulong Derive(ulong seed, uint key)
    {
        ulong z = unchecked(seed + 0x9E3779B97F4A7C15UL * (key + 1UL));
        z = unchecked((z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL);
        z = unchecked((z ^ (z >> 27)) * 0x94D049BB133111EBUL);
        return z ^ (z >> 31);
    }

    /// <summary>A hash of one lattice point, 0..65535.</summary>
    public static int Hash(ulong seed, int x, int z)
    {
        ulong h = Derive(seed ^ unchecked((ulong)(uint)x * 0x27D4EB2F165667C5UL), unchecked((uint)z));
        return (int)(h >> 48);
    }

    /// <summary>
    /// Value noise 0..65535 at a point, smoothly blended between lattice points
    /// <paramref name="cell"/> apart.
    /// </summary>
    public static int Value(ulong seed, int x, int z, int cell)
    {
        int cx = FloorDiv(x, cell);
        int cz = FloorDiv(z, cell);
        long fx = Smooth((x - cx * cell) * 65536L / cell);
        long fz = Smooth((z - cz * cell) * 65536L / cell);
        long a = Hash(seed, cx, cz);
        long b = Hash(seed, cx + 1, cz);
        long c = Hash(seed, cx, cz + 1);
        long d = Hash(seed, cx + 1, cz + 1);
        long top = a + ((b - a) * fx >> 16);
        long bottom = c + ((d - c) * fx >> 16);
        return (int)(top + ((bottom - top) * fz >> 16));
    }

    /// <summary>
    /// Several octaves of <see cref="Value"/>, each half the size and half the weight of the one
    /// before; 0..65535.
    /// </summary>
    public static int Fractal(ulong seed, int x, int z, int cell, int octaves)
    {
        long sum = 0;
        long weight = 0;
        long amplitude = 1 << 16;
        for (int i = 0; i < octaves && cell > 0; i++)
        {
            sum += Value(Derive(seed, (uint)i), x, z, cell) * amplitude;
            weight += amplitude;
            amplitude >>= 1;
            cell >>= 1;
        }
        return weight == 0 ? 0 : (int)(sum / weight);
    }

    /// <summary>Rounds towards minus infinity, so negative cells line up with positive ones.</summary>
    public static int FloorDiv(int a, int b) => a >= 0 ? a / b : -((-a + b - 1) / b);

    /// <summary>The smoothstep curve 3t² − 2t³ on a 0..65536 scale.</summary>
    private static long Smooth(long t) => t * t / 65536 * (3 * 65536 - 2 * t) / 65536;
}
