/*
 * Builds three flat belt meshes once: straight, curve from left and curve from right. Each is made
 * by sweeping ConveyorGeometry points across the belt width, and Dispose destroys all three
 * together.
 */
using System;
using UnityEngine;
using FenraTix.Simulation.Entities;

namespace FenraTix.Building.Visuals
{
    /// <summary>
    /// One reusable surface per conveyor shape.
    /// </summary>
    public sealed class ConveyorMeshes : IDisposable
    {
        /// <summary>
        /// Half-width used for curves. For CurveFromLeft, the edges sit at radii 0.105 and 0.895
        /// around the corner.
        /// </summary>
        private const float HalfWidth = 0.395f;
        /// <summary>
        /// A straight belt needs only one quad, while each curve is split into 16 segments.
        /// </summary>
        private const int CurveSteps = 16;
        private readonly Mesh _curveFromLeft;
        private readonly Mesh _curveFromRight;
        public Mesh Straight { get; }
        public ConveyorMeshes()
        {
            Straight = CreateSurface(ConveyorShape.Straight, 1);
            _curveFromLeft = CreateSurface(ConveyorShape.CurveFromLeft, CurveSteps);
            _curveFromRight = CreateSurface(ConveyorShape.CurveFromRight, CurveSteps);
        }

        /// <summary>
        /// Any shape other than CurveFromLeft returns the right-hand curve, so callers use Straight
        /// directly for straight belts.
        /// </summary>
        public Mesh SurfaceFor(ConveyorShape shape)
            => shape == ConveyorShape.CurveFromLeft ? _curveFromLeft : _curveFromRight;

        public void Dispose()
        {
            // Unity defers Destroy, so the meshes stay usable until the end of the current frame.
            UnityEngine.Object.Destroy(Straight);
            UnityEngine.Object.Destroy(_curveFromLeft);
            UnityEngine.Object.Destroy(_curveFromRight);
        }

        private static Mesh CreateSurface(ConveyorShape shape, int steps)
        {
            // Straight belts span the full tile width of ±0.5.
            float width = shape == ConveyorShape.Straight ? 0.5f : HalfWidth;
            float length = ConveyorGeometry.Length(shape);
            // There are two vertices per step, one on each edge: even indices take lateral +width
            // and odd ones take -width.
            var vertices = new Vector3[(steps + 1) * 2];
            var uv = new Vector2[vertices.Length];
            for (int i = 0; i <= steps; i++)
            {
                float t = i / (float)steps;
                Vector2 left = ConveyorGeometry.Point(shape, t, width);
                Vector2 right = ConveyorGeometry.Point(shape, t, -width);
                vertices[i * 2] = new Vector3(left.x, 0f, left.y);
                vertices[i * 2 + 1] = new Vector3(right.x, 0f, right.y);
                // V grows with centreline distance, from 0 to 1 on a straight and from 0 to about
                // 0.785 on a curve, so a texture keeps the same scale on both.
                uv[i * 2] = new Vector2(0f, t * length);
                uv[i * 2 + 1] = new Vector2(1f, t * length);
            }
            var triangles = new int[steps * 6];
            for (int i = 0; i < steps; i++)
            {
                // Each step joins the edge pairs (a, b) and (c, d) into a quad made of two
                // triangles.
                int a = i * 2, b = i * 2 + 1, c = i * 2 + 2, d = i * 2 + 3;
                triangles[i * 6] = a;
                triangles[i * 6 + 1] = c;
                triangles[i * 6 + 2] = b;
                triangles[i * 6 + 3] = c;
                triangles[i * 6 + 4] = d;
                triangles[i * 6 + 5] = b;
            }
            var mesh = new Mesh { name = $"Belt Surface {shape} (runtime)", vertices = vertices, uv = uv, triangles = triangles };
            // Lighting and tangent data are computed from the generated triangles rather than set
            // by hand.
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
