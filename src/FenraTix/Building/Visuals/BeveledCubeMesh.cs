/*
 * Builds a cube of side 1 centred on the origin, with each edge cut flat by the given bevel width,
 * as a flat-shaded mesh made at runtime. Create adds six shrunken faces, twelve edge strips and
 * eight corner triangles to one Draft through AddQuad and AddTriangle, then copies the Draft's
 * lists into a Mesh. AddTriangle sets each triangle's winding from the normal it is given, so the
 * calls above can list corners in any order. No vertex is shared between triangles, so each
 * triangle keeps its own hard normal.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FenraTix.Building.Visuals
{
    /// <summary>
    /// Geometry for the machines. A unit cube whose every edge has been clipped flat, so the
    /// device models read without sharp points.
    /// </summary>
    public static class BeveledCubeMesh
    {
        /// <summary>
        /// Four parallel lists: entry i of vertices, normals and uvs together describe one vertex,
        /// and triangles holds indices into them, three per triangle.
        /// </summary>
        private struct Draft
        {
            public List<Vector3> vertices;
            public List<Vector3> normals;
            public List<Vector2> uvs;
            public List<int> triangles;
        }

        public static Mesh Create(float bevel)
        {
            const float half = 0.5f;
            // Distance from the centre to where the flat part of a face ends; bevel 0.1 gives core
            // 0.4, so each face keeps a 0.8 by 0.8 square.
            var core = half - bevel;

            var draft = new Draft
            {
                vertices = new List<Vector3>(),
                normals = new List<Vector3>(),
                uvs = new List<Vector2>(),
                triangles = new List<int>()
            };
            var axes = new[] { Vector3.right, Vector3.up, Vector3.forward };

            // The six faces, shrunk by the bevel on every side.
            foreach (var axis in axes)
            {
                foreach (var sign in new float[] { 1f, -1f })
                {
                    var normal = axis * sign;
                    // The next two axes, taken cyclically, span the face; for the x faces u is up
                    // and v is forward.
                    var u = axes[(Array.IndexOf(axes, axis) + 1) % 3];
                    var v = axes[(Array.IndexOf(axes, axis) + 2) % 3];
                    // Since core plus bevel is always half, the divisor is 1 and uv0 equals the
                    // bevel, so each face's UVs run from 0.1 to 0.9 for bevel 0.1.
                    var uv0 = bevel / (2f * core + 2f * bevel);
                    AddQuad(
                        normal * half + (-u - v) * core,
                        normal * half + ( u - v) * core,
                        normal * half + ( u + v) * core,
                        normal * half + (-u + v) * core,
                        normal,
                        new Vector2(uv0, uv0), new Vector2(1f - uv0, uv0),
                        new Vector2(1f - uv0, 1f - uv0), new Vector2(uv0, 1f - uv0),
                        ref draft);
                }
            }

            // The bevel itself — twelve flat quads.
            for (var i = 0; i < axes.Length; i++)
            {
                var edge = axes[i];
                var u = axes[(i + 1) % axes.Length];
                var v = axes[(i + 2) % axes.Length];
                foreach (var su in new float[] { 1f, -1f })
                {
                    foreach (var sv in new float[] { 1f, -1f })
                    {
                        // The strip faces diagonally between the two faces it joins, for example
                        // (0, 0.707, 0.707) for the x edge between the top and front faces.
                        var n = (u * su + v * sv).normalized;
                        var lowU = u * su * half + v * sv * core; // the rim on one face
                        var highU = u * su * core + v * sv * half; // its neighbour on the other face
                        const float unwrapped = 0.005f; // all bevels sample a single point of the texture
                        // Each strip runs the flat length of its edge, from -core to +core, so its
                        // short ends meet the corner triangles.
                        AddQuad(
                            lowU - edge * core, lowU + edge * core, highU + edge * core, highU - edge * core,
                            n,
                            new Vector2(unwrapped, 0.5f), new Vector2(unwrapped, 0.5f),
                            new Vector2(unwrapped, 0.5f), new Vector2(unwrapped, 0.5f),
                            ref draft);
                    }
                }
            }

            // The eight corners.
            foreach (var sx in new float[] { 1f, -1f })
            {
                foreach (var sy in new float[] { 1f, -1f })
                {
                    foreach (var sz in new float[] { 1f, -1f })
                    {
                        // Where the corner's three edge bevels end: one triangle between them
                        // closes the gap they leave.
                        var alongX = new Vector3(sx * half, sy * core, sz * core);
                        var alongY = new Vector3(sx * core, sy * half, sz * core);
                        var alongZ = new Vector3(sx * core, sy * core, sz * half);
                        var unwrapped = new Vector2(0.005f, 0.5f);
                        // Each point is where one of the three strips ends at this corner. With
                        // the two later UVs null, all three vertices take the same texture point.
                        AddTriangle(
                            alongX, alongY, alongZ, new Vector3(sx, sy, sz).normalized,
                            unwrapped, null, null, ref draft);
                    }
                }
            }

            // 12 face triangles, 24 strip triangles and 8 corner triangles make 44, with three
            // vertices of their own each, so 132 vertices.
            var mesh = new Mesh { name = "Beveled cube (runtime)" };
            mesh.SetVertices(draft.vertices);
            mesh.SetNormals(draft.normals);
            mesh.SetUVs(0, draft.uvs);
            mesh.SetTriangles(draft.triangles, 0);
            mesh.RecalculateBounds();
            // Tangents are computed from the normals and UVs already set, so this has to follow
            // SetNormals and SetUVs.
            mesh.RecalculateTangents();
            return mesh;
        }

        private static void AddQuad(
            Vector3 a,
            Vector3 b,
            Vector3 c,
            Vector3 d,
            Vector3 normal,
            Vector2 ua,
            Vector2 ub,
            Vector2 uc,
            Vector2 ud,
            ref Draft draft)
        {
            // Splits the quad along its a–c diagonal, so a, b, c and d must go in order around the
            // quad.
            AddTriangle(a, b, c, normal, ua, ub, uc, ref draft);
            AddTriangle(a, c, d, normal, ua, uc, ud, ref draft);
        }

        private static void AddTriangle(
            Vector3 a,
            Vector3 b,
            Vector3 c,
            Vector3 normal,
            Vector2 ua,
            Vector2? ub,
            Vector2? uc,
            ref Draft draft)
        {
            // Both windings over the same vertices would cost every fragment twice. Go by the
            // normal the caller asked for rather than prescribing one order per call site.
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), normal) < 0f)
            {
                (b, c) = (c, b);
                (ub, uc) = (uc, ub);
            }

            // Each triangle appends its own three vertices, so its indices are always first, first
            // + 1 and first + 2.
            var first = draft.vertices.Count;
            draft.vertices.Add(a);
            draft.vertices.Add(b);
            draft.vertices.Add(c);
            draft.normals.Add(normal);
            draft.normals.Add(normal);
            draft.normals.Add(normal);
            draft.uvs.Add(ua);
            // A missing UV falls back to the first one.
            draft.uvs.Add(ub ?? ua);
            draft.uvs.Add(uc ?? ua);
            draft.triangles.Add(first);
            draft.triangles.Add(first + 1);
            draft.triangles.Add(first + 2);
        }
    }
}
