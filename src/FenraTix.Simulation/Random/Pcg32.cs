namespace FenraTix.Simulation.Random;

/// <summary>
/// PCG32 (XSH-RR): a small generator that gives the same numbers on every machine. Boards and
/// maps are rebuilt from it after a load, so the algorithm must never change.
/// </summary>
public struct Pcg32
{
    private const ulong Multiplier = 6364136223846793005UL;
    private ulong _state;
    private readonly ulong _increment;

    /// <summary>Starts the stream <paramref name="stream"/> at <paramref name="state"/>.</summary>
    public Pcg32(ulong state, ulong stream)
    {
        _state = 0;
        _increment = (stream << 1) | 1UL;
        Next();
        _state += state;
        Next();
    }

    /// <summary>The next 32 random bits.</summary>
    public uint Next()
    {
        ulong old = _state;
        _state = unchecked(old * Multiplier + _increment);
        uint xorShifted = (uint)(((old >> 18) ^ old) >> 27);
        int rotation = (int)(old >> 59);
        return (xorShifted >> rotation) | (xorShifted << ((-rotation) & 31));
    }

    /// <summary>
    /// A number in [minInclusive, maxExclusive), without modulo bias. An empty range gives
    /// minInclusive.
    /// </summary>
    public int Range(int minInclusive, int maxExclusive)
    {
        if (maxExclusive <= minInclusive)
        {
            return minInclusive;
        }
        uint bound = (uint)(maxExclusive - minInclusive);
        // Draws below the threshold would make the low values more likely, so they are redrawn.
        uint threshold = unchecked(0u - bound) % bound;
        while (true)
        {
            uint r = Next();
            if (r >= threshold)
            {
                return (int)(minInclusive + r % bound);
            }
        }
    }
}
