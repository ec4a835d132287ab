/*
 * Maps a normalized position along a conveyor tile, plus a sideways offset, to a 2D point in a
 * unit tile centred on the origin, and gives each shape's centreline length.
 */
using UnityEngine;
using FenraTix.Simulation.Entities;

namespace FenraTix.Building.Visuals
{
    public static class ConveyorGeometry
    {
        private const float HalfPi = Mathf.PI * 0.5f;
        /// <summary>
        /// t runs from 0 to 1, entry to exit. Curves sweep a quarter circle about a tile corner:
        /// CurveFromLeft with lateral 0 runs from (-0.5, 0) to (0, 0.5).
        /// </summary>
        public static Vector2 Point(ConveyorShape shape, float t, float lateral = 0f)
        {
            float angle = t * HalfPi;
            switch (shape)
            {
                case ConveyorShape.CurveFromLeft:
                {
                    float radius = 0.5f - lateral;
                    return new Vector2(-0.5f + radius * Mathf.Sin(angle), 0.5f - radius * Mathf.Cos(angle));
                }
                case ConveyorShape.CurveFromRight:
                {
                    float radius = 0.5f + lateral;
                    return new Vector2(0.5f - radius * Mathf.Sin(angle), 0.5f - radius * Mathf.Cos(angle));
                }
                default: return new Vector2(-lateral, t - 0.5f);
            }
        }
        /// <summary>
        /// A curve's centreline is a quarter circle of radius 0.5, so its length is π/4, about
        /// 0.785.
        /// </summary>
        public static float Length(ConveyorShape shape) => shape == ConveyorShape.Straight ? 1f : HalfPi * 0.5f;
    }
}
