/*
 * Converts between world positions and grid cells for placing buildings: it finds cells and
 * footprint origins from a world point, the world centre of a footprint, and the yaw rotation for
 * a facing.
 */
using UnityEngine;
using FenraTix.Simulation.Grid;

namespace FenraTix.Building
{
    public static class GridMath
    {
        public static GridPos CellAt(Vector3 worldPoint)
        {
            return new GridPos(Mathf.FloorToInt(worldPoint.x), Mathf.FloorToInt(worldPoint.z));
        }

        public static GridPos FootprintOriginAt(Vector3 worldPoint, int size)
        {
            // Shifts by half the footprint before flooring so that the footprint lands centred on
            // the point. Example: size 2 at x 3.7 gives floor(3.2) = 3, covering cells 3 and 4
            // with centre 4.0; size 1 reduces to plain flooring, as in CellAt.
            return new GridPos(
                Mathf.FloorToInt(worldPoint.x + 0.5f - (size * 0.5f)),
                Mathf.FloorToInt(worldPoint.z + 0.5f - (size * 0.5f)));
        }

        public static Vector3 FootprintCenter(GridPos origin, int size)
        {
            return new Vector3(origin.X + (size * 0.5f), 0f, origin.Z + (size * 0.5f));
        }

        public static Quaternion Rotation(Direction facing)
        {
            // Each step of the facing's integer value turns a quarter turn about the vertical
            // axis.
            return Quaternion.Euler(0f, (int)facing * 90f, 0f);
        }
    }
}
