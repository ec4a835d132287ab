namespace FenraTix.Simulation.World;

/// <summary>
/// The terrain of one world as pure functions of a point: nothing is stored, so any point of
/// a 16384-cell world costs the same few noise look-ups and the model can be shared between
/// threads freely.
/// </summary>
internal sealed class TerrainModel
{
    /// <summary>
    /// Heights come in whole terraces of one building level (1.25 m), so plains are exactly
    /// flat and a cell is flat when its corners sit on the same terrace.
    /// </summary>
    internal const int Terrace = 12500;

    /// <summary>Ground from this height up (14 m) is highland.</summary>
    internal const int HighlandHeight = 140000;

    /// <summary>Sea level; the client draws its sea plane at the same -0.15 m.</summary>
    internal const int SeaSurface = -1500;

    /// <summary>Lakes and rivers stand a little higher than the sea, so they read as shallow.</summary>
    internal const int InlandSurface = -1000;

    /// <summary>Within this distance of the centre the land is forced dry and flat for a start.</summary>
    internal const int DryRadius = 48;

    /// <summary>Hills fade in over this distance beyond <see cref="DryRadius"/>.</summary>
    private const int BlendWidth = 64;

    /// <summary>Distance beyond <see cref="DryRadius"/> over which the centre's land lift fades.</summary>
    private const int CoastFade = 384;

    /// <summary>Lakes and rivers keep clear of the centre, fading in up to this distance.</summary>
    private const int CalmRadius = 224;

    private const int SeaLevel = 24000;       // continent noise below this is sea
    private const int HillLevel = 30000;      // hill noise above this raises the ground
    private const int HillDivisor = 800;      // (excess)^2 / divisor = height; squared so hills steepen with height
    private const int LakeLevel = 47000;      // lake noise above this is a lake
    private const int RiverHalfWidth = 2;     // cells either side of a river's centre line, far from the centre

    private readonly ulong _continentSeed;
    private readonly ulong _hillSeed;
    private readonly ulong _lakeSeed;
    private readonly ulong _riverSeed;
    private readonly ulong _biomeSeed;
    private readonly bool _rivers;

    /// <param name="seed">The world seed.</param>
    /// <param name="profile">The generator rules: 1 (legacy, no rivers) or 7 (current).</param>
    internal TerrainModel(ulong seed, int profile)
    {
        // Separate sub-seeds per layer, so the layers do not echo each other's shapes.
        _continentSeed = IntNoise.Derive(seed, 101);
        _hillSeed = IntNoise.Derive(seed, 102);
        _lakeSeed = IntNoise.Derive(seed, 103);
        _riverSeed = IntNoise.Derive(seed, 104);
        _biomeSeed = IntNoise.Derive(seed, 105);
        _rivers = profile >= 7;
    }

    /// <summary>
    /// Whole cells from the world centre, rounded down: an integer square root by bits, so
    /// the dry start zone is a true circle without any floating point.
    /// </summary>
    internal static int CentreDistance(int x, int z)
    {
        // Saturated so that points far past any rim still get a (huge) distance, not garbage.
        uint rest = (uint)Math.Min((long)x * x + (long)z * z, uint.MaxValue);
        uint root = 0;
        for (uint bit = 1u << 30; bit != 0; bit >>= 2)
        {
            if (rest >= root + bit)
            {
                rest -= root + bit;
                root = (root >> 1) + bit;
            }
            else
            {
                root >>= 1;
            }
        }
        return (int)root;
    }

    /// <summary>Ground, water and shore of one lattice point.</summary>
    internal TerrainPoint Sample(int x, int z)
    {
        int d = CentreDistance(x, z);
        // 0 in the dry start zone, 65536 from the end of the blend on: scales the hills.
        int wild = Math.Max(0, Math.Min(65536, (d - DryRadius) * 65536 / BlendWidth));

        // The continent layer is lifted around the centre, fading out over CoastFade cells,
        // so a start lies on a mainland rather than on an island in a bay.
        int lift = Math.Max(0, CoastFade - Math.Max(0, d - DryRadius));
        int coast = IntNoise.Fractal(_continentSeed, x, z, 1024, 4) - SeaLevel + lift * 20000 / CoastFade;
        if (d < DryRadius)
        {
            // The lift makes this all but certain; the clamp makes it a promise.
            coast = Math.Max(coast, 1);
        }
        if (coast < 0)
        {
            // Sea bed falls with the distance to the coast; the first terrace is already
            // below the sea surface, so every sea point has water over it.
            int bed = IntNoise.FloorDiv(coast * 8, Terrace) * Terrace;
            return new TerrainPoint(bed, SeaSurface, WaterKind.Sea, false);
        }

        int excess = Math.Max(0, IntNoise.Fractal(_hillSeed, x, z, 384, 5) - HillLevel);
        long raw = (long)excess * excess / HillDivisor * wild >> 16;
        int ground = (int)(raw / Terrace) * Terrace;
        if (ground > 0 || d < DryRadius)
        {
            // Lakes and rivers only lie on the lowest terrace, where their surfaces line up,
            // and never in the start zone.
            return Dry(ground);
        }

        int lake = IntNoise.Fractal(_lakeSeed, x, z, 160, 2) - Calm(d);
        if (lake > LakeLevel)
        {
            // Lakes deepen towards the middle, one terrace more.
            int bed = lake > LakeLevel + 3000 ? -2 * Terrace : -Terrace;
            return new TerrainPoint(bed, InlandSurface, WaterKind.Lake, false);
        }
        bool near = coast < 1200 || lake > LakeLevel - 2500;
        if (_rivers)
        {
            // Rivers narrow to nothing towards the centre, like streams near their spring; a
            // raised noise would bend them into a ring around the start instead.
            int halfWidth = RiverHalfWidth * 4 * (65536 - Calm(d)) >> 16;
            int reach = halfWidth > 0 ? RiverReach(x, z) : 999;
            if (reach <= halfWidth)
            {
                return new TerrainPoint(-Terrace, InlandSurface, WaterKind.River, false);
            }
            near |= reach <= halfWidth + 16;
        }
        return new TerrainPoint(0, -Terrace, WaterKind.None, near);
    }

    /// <summary>Whether the cell at a point is dry with its four corners on one terrace.</summary>
    internal bool IsFlatDry(int x, int z)
    {
        TerrainPoint point = Sample(x, z);
        return !point.IsWater
            && Sample(x + 1, z).Ground == point.Ground
            && Sample(x, z + 1).Ground == point.Ground
            && Sample(x + 1, z + 1).Ground == point.Ground;
    }

    /// <summary>The biome of a point, from its height, its water and a moisture noise.</summary>
    internal Biome BiomeOf(int x, int z, TerrainPoint point)
    {
        if (point.IsWater || point.NearWater)
        {
            return Biome.Wetland;
        }
        if (point.Ground >= HighlandHeight)
        {
            return Biome.Highland;
        }
        int moisture = IntNoise.Fractal(_biomeSeed, x, z, 192, 3);
        return moisture > 39000 ? Biome.Forest : moisture < 26000 ? Biome.Dry : Biome.Meadow;
    }

    private static TerrainPoint Dry(int ground) => new(ground, ground - Terrace, WaterKind.None, false);

    /// <summary>
    /// How strongly water is held off the start: 65536 up to 64 cells from the centre, fading
    /// to 0 at <see cref="CalmRadius"/>. Lake noise is lowered by it, so lakes shrink
    /// smoothly instead of being cut off at a circle.
    /// </summary>
    private static int Calm(int distance)
        => Math.Max(0, Math.Min(65536, (CalmRadius - distance) * 65536 / (CalmRadius - 64)));

    /// <summary>
    /// Roughly how many quarter cells the point lies from the nearest river centre line,
    /// capped at 999. Rivers follow the mid-level contour of a noise field; dividing the
    /// offset from that level by the local slope gives a distance, so rivers keep one width
    /// where the noise is steep or shallow.
    /// </summary>
    private int RiverReach(int x, int z)
    {
        const int Mid = 32768;
        int here = IntNoise.Fractal(_riverSeed, x, z, 448, 2);
        int off = Math.Abs(here - Mid);
        if (off > 4000)
        {
            // Far above any slope the noise has: skip the two extra samples.
            return 999;
        }
        // Slope over 3 cells; the L1 sum overstates a diagonal slope by at most √2, which
        // only narrows diagonal stretches a little.
        int slope = Math.Abs(IntNoise.Fractal(_riverSeed, x + 3, z, 448, 2) - here)
            + Math.Abs(IntNoise.Fractal(_riverSeed, x, z + 3, 448, 2) - here);
        return slope == 0 ? 999 : Math.Min(999, off * 12 / slope);
    }
}
