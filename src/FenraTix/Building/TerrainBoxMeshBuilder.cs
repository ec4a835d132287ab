/*
 * Gathers flat-shaded quads and axis-aligned boxes into one vertex list and one normal list, with
 * a separate triangle index list for each submesh, then packs them into a Unity mesh. Each face
 * gets four vertices of its own, with that face's normal, so edges stay hard. Trees put trunks in
 * submesh 0 and foliage in 1, boulders use 2, and quads and depot cells use whatever submesh the
 * caller passes. Every Add call appends; Build reads the data without clearing it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace FenraTix.Building
{
    public sealed class TerrainBoxMeshBuilder
    {
        private readonly List<Vector3> _vertices = new List<Vector3>();
        private readonly List<Vector3> _normals = new List<Vector3>();
        /// <summary>
        /// Indexed by submesh; EnsureSubmesh must grow this list before AddFace indexes into it.
        /// </summary>
        private readonly List<List<int>> _triangles = new List<List<int>>();

        public bool IsEmpty => _vertices.Count == 0;

        public void AddQuad(Vector3 min, Vector3 max, int submesh)
        {
            EnsureSubmesh(submesh);
            // The quad is flat at min.y, and max.y is ignored. The corners run clockwise when seen
            // from above, the order Unity renders as the front face, so the quad faces up.
            AddFace(new Vector3(min.x, min.y, min.z), new Vector3(min.x, min.y, max.z), new Vector3(max.x, min.y, max.z), new Vector3(max.x, min.y, min.z), Vector3.up, submesh);
        }

        public void AddDepotCell(int x, int z, float height, int submesh, int rocks)
        {
            // A 0.06 inset on each side leaves a 0.88 square, so neighbouring depot cells show a
            // gap.
            AddQuad(new Vector3(x + 0.06f, height, z + 0.06f), new Vector3(x + 0.94f, height, z + 0.94f), submesh);
            // The hash depends only on the cell coordinates, so a given cell gets the same rocks
            // every time the mesh is rebuilt.
            var seed = (x * 73856093) ^ (z * 19349663);
            for (var i = 0; i < rocks; i++)
            {
                // Shift binds tighter than & in C#, so each expression takes one byte or nibble of
                // the seed. Byte 0 gives an offset of 0.2 and byte 255 gives 0.8, which keeps
                // rocks inside the cell.
                var rx = 0.2f + 0.6f * ((seed >> (i * 8) & 0xFF) / 255f);
                var rz = 0.2f + 0.6f * ((seed >> (i * 8 + 4) & 0xFF) / 255f);
                // A 4-bit field gives a size from 0.14 (0) to 0.26 (15).
                var size = 0.14f + 0.12f * ((seed >> (i * 5 + 16) & 0xF) / 15f);
                // The centre is raised by half the box height (0.4 of 0.8 × size), so the rock
                // sits on the surface.
                AddBox(new Vector3(x + rx, height + (size * 0.4f), z + rz), new Vector3(size, size * 0.8f, size * 0.9f), submesh);
            }
        }

        public void AddTree(Vector3 foot, float size, bool conifer)
        {
            EnsureSubmesh(1);
            // Each box centre sits half its height above the foot, so the trunk (0.7 × size tall,
            // centre at 0.35) starts at ground level.
            AddBox(foot + new Vector3(0f, 0.35f * size, 0f), new Vector3(0.16f, 0.7f, 0.16f) * size, submesh: 0);
            if (conifer)
            {
                AddBox(foot + new Vector3(0f, 1.0f * size, 0f), new Vector3(0.75f, 0.7f, 0.75f) * size, 1);
                AddBox(foot + new Vector3(0f, 1.6f * size, 0f), new Vector3(0.5f, 0.6f, 0.5f) * size, 1);
                AddBox(foot + new Vector3(0f, 2.1f * size, 0f), new Vector3(0.25f, 0.5f, 0.25f) * size, 1);
            }
            else
            {
                AddBox(foot + new Vector3(0f, 0.95f * size, 0f), new Vector3(0.9f, 0.6f, 0.9f) * size, 1);
                AddBox(foot + new Vector3(0f, 1.45f * size, 0f), new Vector3(0.55f, 0.5f, 0.55f) * size, 1);
            }
        }

        public void AddBoulder(Vector3 foot, float size)
        {
            EnsureSubmesh(2);
            AddBox(foot + new Vector3(0f, 0.3f * size, 0f), new Vector3(0.9f, 0.6f, 0.75f) * size, 2);
        }

        /// <summary>
        /// A submeshCount lower than the number of submeshes used drops the extra index lists, and
        /// a higher one adds empty submeshes. 32-bit indices allow more than 65,535 vertices.
        /// </summary>
        public Mesh Build(string meshName, int submeshCount)
        {
            var mesh = new Mesh
            {
                name = meshName,
                indexFormat = IndexFormat.UInt32,
                subMeshCount = submeshCount
            };
            mesh.SetVertices(_vertices);
            mesh.SetNormals(_normals);
            for (var i = 0; i < submeshCount; i++)
            {
                mesh.SetTriangles(i < _triangles.Count ? _triangles[i] : new List<int>(), i);
            }
            mesh.RecalculateBounds();
            return mesh;
        }

        private void EnsureSubmesh(int submesh)
        {
            while (_triangles.Count <= submesh)
            {
                _triangles.Add(new List<int>());
            }
        }

        private void AddBox(Vector3 centre, Vector3 size, int submesh)
        {
            // Each of the five faces below, the top and four sides, has its own normal. No bottom
            // face is added, since boxes rest on terrain.
            EnsureSubmesh(submesh);
            var half = size * 0.5f;
            var c = centre;
            AddFace(c + new Vector3(-half.x, half.y, -half.z), c + new Vector3(-half.x, half.y, half.z), c + new Vector3(half.x, half.y, half.z), c + new Vector3(half.x, half.y, -half.z), Vector3.up, submesh);
            AddFace(c + new Vector3(-half.x, -half.y, half.z), c + new Vector3(half.x, -half.y, half.z), c + new Vector3(half.x, half.y, half.z), c + new Vector3(-half.x, half.y, half.z), Vector3.forward, submesh);
            AddFace(c + new Vector3(half.x, -half.y, -half.z), c + new Vector3(-half.x, -half.y, -half.z), c + new Vector3(-half.x, half.y, -half.z), c + new Vector3(half.x, half.y, -half.z), Vector3.back, submesh);
            AddFace(c + new Vector3(half.x, -half.y, half.z), c + new Vector3(half.x, -half.y, -half.z), c + new Vector3(half.x, half.y, -half.z), c + new Vector3(half.x, half.y, half.z), Vector3.right, submesh);
            AddFace(c + new Vector3(-half.x, -half.y, -half.z), c + new Vector3(-half.x, -half.y, half.z), c + new Vector3(-half.x, half.y, half.z), c + new Vector3(-half.x, half.y, -half.z), Vector3.left, submesh);
        }

        private void AddFace(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 normal, int submesh)
        {
            // New indices are offset from the current vertex count, so faces added earlier keep
            // their indices.
            var start = _vertices.Count;
            _vertices.Add(a);
            _vertices.Add(b);
            _vertices.Add(c);
            _vertices.Add(d);
            for (var i = 0; i < 4; i++)
            {
                _normals.Add(normal);
            }
            var indices = _triangles[submesh];
            // The quad splits into triangles a-b-c and a-c-d, which keep the winding order of the
            // corners passed in.
            indices.Add(start);
            indices.Add(start + 1);
            indices.Add(start + 2);
            indices.Add(start);
            indices.Add(start + 2);
            indices.Add(start + 3);
        }
    }
}
