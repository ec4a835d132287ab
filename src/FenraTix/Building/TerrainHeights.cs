using FenraTix.Simulation.Entities;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.World;

namespace FenraTix.Building
{
    /// <summary>
    /// The world's floor, in metres, as the ground mesh and everything placed
    /// on it read it.
    /// </summary>
    public static class TerrainHeights
    {
        /// <summary>
        /// In metres, like every height this class returns.
        /// </summary>
        public const float WaterSurface = -0.15f;
        /// <summary>The height of one belt level above the ground.</summary>
        public const float LevelHeight = 1.25f;

        /// <summary>A corner's ground: the terrain or, where it is higher, the water surface.</summary>
        public static float Ground(WorldMap map, int x, int z)
            => UnityEngine.Mathf.Max(Vertex(map, x, z), WaterAt(map, new GridPos(x, z)));
        public static float Vertex(WorldMap map, int x, int z)
        {
            // past the rim the corners clamp to the map's edge
            x = UnityEngine.Mathf.Clamp(x, -map.HalfSize, map.HalfSize);
            z = UnityEngine.Mathf.Clamp(z, -map.HalfSize, map.HalfSize);
            // Map heights are ten-thousandths of a metre.
            return map.VertexHeight(x, z) / 10000f;
        }

        public static float WaterAt(WorldMap map, GridPos cell)
            => map.WaterSurfaceAt(cell) / 10000f;

        /// <summary>The middle of a cell's top face: the average of its four corners' ground.</summary>
        public static float CellCentre(WorldMap map, GridPos cell)
            => (Ground(map, cell.X, cell.Z) + Ground(map, cell.X + 1, cell.Z)
                + Ground(map, cell.X, cell.Z + 1) + Ground(map, cell.X + 1, cell.Z + 1)) * 0.25f;

        /// <param name="entry">The ground's height at the middle of the edge the belt takes items in from.</param>
        /// <param name="exit">The ground's height at the middle of the edge the belt faces.</param>
        public static void ConveyorEnds(
            WorldMap map, GridPos cell, Direction facing, ConveyorShape shape,
            out float entry, out float exit)
        {
            var side = shape switch
            {
                ConveyorShape.CurveFromRight => facing.RotatedClockwise(),
                ConveyorShape.CurveFromLeft => facing.RotatedCounterClockwise(),
                _ => facing.Opposite(),
            };

            entry = EdgeMiddle(map, cell, side);
            exit = EdgeMiddle(map, cell, facing);
        }

        /// <summary>
        /// The belt's two ends (see <see cref="ConveyorEnds"/>), each raised by
        /// the belt's level at that end.
        /// </summary>
        public static void BeltEnds(WorldMap map, ConveyorEntity belt, out float entry, out float exit)
        {
            ConveyorEnds(map, belt.Origin, belt.Facing, belt.Shape, out entry, out exit);

            // Each level raises that end by 1.25 m, so a ramp going from level 0 to level 1 climbs
            // 1.25 m over the cell.
            entry += belt.EntryLevel * TerrainHeights.LevelHeight;
            exit += belt.ExitLevel * TerrainHeights.LevelHeight;
        }

        public static float EdgeMiddle(WorldMap map, GridPos cell, Direction side)
        {
            switch (side)
            {
                // An edge's height is the average of its two corners, so two
                // cells that share an edge agree on its height.
                case Direction.North: return (Ground(map, cell.X, cell.Z + 1) + Ground(map, cell.X + 1, cell.Z + 1)) * 0.5f;
                case Direction.South: return (Ground(map, cell.X, cell.Z) + Ground(map, cell.X + 1, cell.Z)) * 0.5f;
                case Direction.East: return (Ground(map, cell.X + 1, cell.Z) + Ground(map, cell.X + 1, cell.Z + 1)) * 0.5f;
                default: return (Ground(map, cell.X, cell.Z) + Ground(map, cell.X, cell.Z + 1)) * 0.5f;
            }
        }
    }
}
