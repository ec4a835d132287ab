/*
 * Streams ground tiles as a quadtree around the camera rig's focus: each frame Stream walks fixed
 * root squares, splits those near the focus down to leaf chunks, builds the nearest missing tiles
 * within a small budget, and drops tiles whose area is fully covered by built replacements. Built
 * tiles live in a dictionary keyed by a packed position-and-level key. When the simulation's scan
 * version changes, the leaf tiles near the latest scan are rebuilt with the reveal state. A single
 * grass-tinted quad, owned by this component's own renderer, follows the focus underneath
 * everything.
 */
using System.Collections.Generic;
using FenraTix.Game;
using FenraTix.Simulation;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.World;
using UnityEngine;
using UnityEngine.Rendering;

namespace FenraTix.Building
{
    /// <summary>
    /// Level-of-detail renderer for the landscape. Ground far from the camera's focus is
    /// drawn as large flat chunks, which split into 64-unit leaf pieces as the camera
    /// comes closer. A flat plane below the streamed tiles follows the camera and fills
    /// the distance.
    /// </summary>
    [RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
    [DisallowMultipleComponent]
    public sealed class TerrainView : MonoBehaviour
    {
        private const int LeafSize = 64;
        private const int RootSize = 1024;
        /// <summary>
        /// A square keeps splitting while the focus is nearer than this many times its edge; a 1024
        /// root splits while the focus is within 2252.8 units of it.
        /// </summary>
        private const float SplitFactor = 2.2f;
        /// <summary>
        /// The per-frame build budget after the first frame; Start passes no effective limit so the
        /// initial view appears complete.
        /// </summary>
        private const int TilesPerFrame = 3;
        /// <summary>Farthest the camera rig may move away from its focus.</summary>
        private const float MaxCameraDistance = 1500f;
        /// <summary>Edge length of the flat ground plane drawn under the streamed tiles.</summary>
        private const float FarPlaneSize = 40000f;
        private const float FarPlaneDepth = -1.2f;

        [SerializeField] private SimulationRunner _runner;
        [Tooltip("Ground material; each tile gets a copy with its own generated landscape texture.")]
        [SerializeField] private Material _groundMaterial;
        [Tooltip("Opaque URP Lit material; water, trees and Depots are tinted copies of it.")]
        [SerializeField] private Material _surfaceTemplate;

        private TerrainMaterials _materials;
        private TerrainSampler _sampler;
        private WorldMap _map;
        private CameraRigController _cameraRig;
        private Mesh _farMesh;
        private Material _farMaterial;
        /// <summary>
        /// Last scan version seen, so RevealScanned only rebuilds when the world reports a new
        /// scan.
        /// </summary>
        private int _scanVersion;
        /// <summary>
        /// Owns every live tile view; entries are disposed when they are removed and in OnDestroy.
        /// </summary>
        private readonly Dictionary<long, Tile> _built = new();
        private readonly List<Tile> _wanted = new();
        private readonly HashSet<long> _wantedKeys = new();
        /// <summary>
        /// Keys are gathered here first because _built cannot be modified while it is being
        /// enumerated.
        /// </summary>
        private readonly List<long> _toRemove = new();

        private void Start()
        {
            // Without these references nothing can be built, so the component disables itself and
            // LateUpdate never runs.
            if (_runner == null || _groundMaterial == null || _surfaceTemplate == null)
            {
                Debug.LogError(name + ": references are missing. Run Tools > Setup > Create Startup Scenes.", this);
                enabled = false;
                return;
            }
            _map = _runner.World.Map;
            _scanVersion = _runner.World.ScanVersion;
            _sampler = _map.CreateSampler();
            _materials = new TerrainMaterials(_groundMaterial, _surfaceTemplate);
            _cameraRig = FindAnyObjectByType<CameraRigController>();
            if (_cameraRig != null)
            {
                _cameraRig.SetPanLimit(_map.HalfSize);
                _cameraRig.SetMaxDistance(MaxCameraDistance);
            }
            // Tiles are built in world space. The transform is pinned so the far plane
            // below can trust transform.position as the world position of its geometry.
            transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            transform.localScale = Vector3.one;
            CreateFarPlane();
            RenderSettings.fog = false;
            // The first pass builds every wanted tile at once instead of three per frame.
            Stream(int.MaxValue);
        }

        private void LateUpdate()
        {
            // Reveal whatever the scan uncovered before anything is streamed this frame.
            RevealScanned();
            Stream(TilesPerFrame);
            Vector3 focus = Focus();
            // Tiles are parented to transform.parent rather than this transform, so moving it
            // shifts only the far plane; its y of -1.2 keeps the plane below the tiles.
            transform.position = new Vector3(Mathf.Round(focus.x), FarPlaneDepth, Mathf.Round(focus.z));
        }

        private void OnDestroy()
        {
            foreach (Tile tile in _built.Values)
            {
                tile.View.Dispose();
            }
            _built.Clear();
            // Null-conditional because Start may have returned before the materials were created.
            _materials?.Dispose();
            if (_farMesh != null)
            {
                Destroy(_farMesh);
            }
            if (_farMaterial != null)
            {
                Destroy(_farMaterial);
            }
        }

        /// <summary>
        /// Rebuilds whichever leaf tiles a new survey scan reached, so explored terrain
        /// reads as explored.
        /// </summary>
        private void RevealScanned()
        {
            SimWorld world = _runner.World;
            if (world.ScanVersion == _scanVersion)
            {
                return;
            }
            _scanVersion = world.ScanVersion;
            GridPos centre = world.LastScan.Centre;
            // The scan radius is widened by the two chunk constants. The test compares each tile's
            // centre, per axis, against a square of this half-width around the scan centre.
            const int radius = WorldMap.ScanRadius + TerrainChunkView.MaxSlopeRun + TerrainChunkView.MaxBluffReach;
            foreach (Tile tile in _built.Values)
            {
                // Only leaf tiles take the reveal state; far chunks are built without it and are
                // left alone.
                if (tile.Size == LeafSize
                    && Mathf.Abs(tile.X + TerrainChunkView.ChunkCentreOffset - centre.X) <= radius
                    && Mathf.Abs(tile.Z + TerrainChunkView.ChunkCentreOffset - centre.Z) <= radius)
                {
                    tile.View.Dispose();
                    tile.View = TerrainChunkView.Build(_map, tile.X / LeafSize, tile.Z / LeafSize,
                        transform.parent, _materials, world.IsRevealed);
                }
            }
        }

        private Vector3 Focus()
        {
            return _cameraRig != null ? _cameraRig.Focus : Vector3.zero;
        }

        /// <summary>The distance out to which tiles are streamed around the focus; it grows
        /// with the camera's distance from the focus, within fixed bounds.</summary>
        private float ViewRange()
        {
            Camera camera = Camera.main;
            // Falls back to a zoom of 60 when there is no main camera, giving a range of 740.
            float zoom = camera != null ? Vector3.Distance(camera.transform.position, Focus()) : 60f;
            // For example, a zoom of 25 gives 600 after clamping, and a zoom of 1500 gives 6500.
            return Mathf.Clamp(500f + zoom * 4f, 600f, 7000f);
        }

        private void Stream(int budget)
        {
            Vector3 focus = Focus();
            float range = ViewRange();
            _wanted.Clear();
            _wantedKeys.Clear();
            // The root edge is the smallest power of two spanning the whole map, capped at 1024. A
            // HalfSize of 200 gives 512, and a HalfSize of 300 gives 1024.
            int rootSize = Mathf.Min(RootSize, Mathf.NextPowerOfTwo(_map.HalfSize * 2));
            // The corners snap down to multiples of rootSize so the root grid stays fixed as the
            // focus moves, and tile keys stay stable between frames.
            int x0 = Mathf.FloorToInt((focus.x - range) / rootSize) * rootSize;
            int x1 = Mathf.FloorToInt((focus.x + range) / rootSize) * rootSize;
            int z0 = Mathf.FloorToInt((focus.z - range) / rootSize) * rootSize;
            int z1 = Mathf.FloorToInt((focus.z + range) / rootSize) * rootSize;
            for (int z = z0; z <= z1; z += rootSize)
            {
                for (int x = x0; x <= x1; x += rootSize)
                {
                    Visit(x, z, rootSize, focus, range);
                }
            }
            // Sorting nearest first makes the limited budget go to the tiles closest to the focus.
            _wanted.Sort((a, b) => a.Distance.CompareTo(b.Distance));
            int built = 0;
            foreach (Tile tile in _wanted)
            {
                if (built >= budget)
                {
                    break;
                }
                // Tiles that already exist are skipped and do not count against the budget.
                if (_built.ContainsKey(tile.Key))
                {
                    continue;
                }
                // Roots are aligned to rootSize and halving preserves alignment, so leaf corners
                // are multiples of 64. That keeps the chunk index exact for negative coordinates
                // too.
                tile.View = tile.Size == LeafSize
                    ? TerrainChunkView.Build(_map, tile.X / LeafSize, tile.Z / LeafSize, transform.parent,
                        _materials, _runner.World.IsRevealed)
                    : TerrainChunkView.BuildFar(_map, _sampler, tile.X, tile.Z, tile.Size,
                        transform.parent, _materials);
                _built.Add(tile.Key, tile);
                built++;
            }
            // Runs even when the budget stopped the loop early; the overlap rule there keeps old
            // tiles until their replacements are built.
            RemoveReplaced();
        }

        /// <summary>Recursively splits the square at (x0, z0) while it is larger than a leaf
        /// and the focus is close to it; otherwise requests it whole.</summary>
        private void Visit(int x0, int z0, int size, Vector3 focus, float range)
        {
            int half = _map.HalfSize;
            // Squares entirely outside the map's half-open extent of -HalfSize to HalfSize are
            // ignored.
            if (x0 >= half || z0 >= half || x0 + size <= -half || z0 + size <= -half)
            {
                return;
            }
            // Per-axis gap from the focus to the square, zero when the focus lies within its span;
            // the resulting distance is to the nearest point of the square.
            float dx = Mathf.Max(0f, Mathf.Max(x0 - focus.x, focus.x - (x0 + size)));
            float dz = Mathf.Max(0f, Mathf.Max(z0 - focus.z, focus.z - (z0 + size)));
            float distance = Mathf.Sqrt(dx * dx + dz * dz);
            if (distance > range)
            {
                return;
            }
            // A square containing the focus has a distance of 0, so it splits all the way down to
            // 64-unit leaves.
            if (size > LeafSize && distance < size * SplitFactor)
            {
                int childSize = size / 2;
                Visit(x0, z0, childSize, focus, range);
                Visit(x0 + childSize, z0, childSize, focus, range);
                Visit(x0, z0 + childSize, childSize, focus, range);
                Visit(x0 + childSize, z0 + childSize, childSize, focus, range);
                return;
            }
            var tile = new Tile(x0, z0, size, distance);
            _wanted.Add(tile);
            _wantedKeys.Add(tile.Key);
        }

        /// <summary>Drops streamed tiles the camera has left, once their replacements exist.</summary>
        private void RemoveReplaced()
        {
            _toRemove.Clear();
            foreach (KeyValuePair<long, Tile> pair in _built)
            {
                // Tiles still wanted this frame are kept unconditionally.
                if (_wantedKeys.Contains(pair.Key))
                {
                    continue;
                }
                Tile outgoing = pair.Value;
                bool replaced = true;
                // The old tile stays while any wanted tile overlapping it is not built yet.
                foreach (Tile incoming in _wanted)
                {
                    // A built tile with no overlapping wanted tile, for instance one now out of
                    // range, counts as replaced and is dropped at once. This check costs built
                    // tiles times wanted tiles.
                    if (incoming.Overlaps(outgoing) && !_built.ContainsKey(incoming.Key))
                    {
                        replaced = false;
                        break;
                    }
                }
                if (replaced)
                {
                    _toRemove.Add(pair.Key);
                }
            }
            foreach (long key in _toRemove)
            {
                _built[key].View.Dispose();
                _built.Remove(key);
            }
        }

        /// <summary>Builds the flat, unshadowed ground plane under the streamed tiles, tinted
        /// like grass; LateUpdate keeps it below the camera's focus at whole-number
        /// positions.</summary>
        private void CreateFarPlane()
        {
            float extent = FarPlaneSize / 2f;
            _farMesh = new Mesh();
            _farMesh.name = "Far ground (runtime)";
            // The corner order with triangles 0,1,2 and 0,2,3 winds clockwise when seen from
            // above, so the quad faces up, matching its normals.
            _farMesh.vertices = new[]
            {
                new Vector3(-extent, 0f, -extent), new Vector3(-extent, 0f, extent),
                new Vector3(extent, 0f, extent), new Vector3(extent, 0f, -extent)
            };
            _farMesh.normals = new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up };
            _farMesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            _farMesh.RecalculateBounds();
            GetComponent<MeshFilter>().sharedMesh = _farMesh;
            _farMaterial = new Material(_surfaceTemplate);
            _farMaterial.SetColor("_BaseColor", TerrainMaterials.BiomeColour(Biome.Meadow) * 0.85f);
            _farMaterial.SetFloat("_Smoothness", 0f);
            _farMaterial.SetFloat("_Metallic", 0f);
            MeshRenderer renderer = GetComponent<MeshRenderer>();
            renderer.sharedMaterial = _farMaterial;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // Any collider on this object is removed, so the moving plane has no collision.
            if (TryGetComponent(out Collider collider))
            {
                Destroy(collider);
            }
        }

        private sealed class Tile
        {
            /// <summary>
            /// A tile is a square with its minimum corner at (x, z), plus its distance from the
            /// focus at the time it was visited.
            /// </summary>
            public Tile(int x, int z, int size, float distance)
            {
                X = x;
                Z = z;
                Size = size;
                Distance = distance;
                int level = 0;
                // The level is the smallest power-of-two exponent covering size; for example, a
                // size of 64 gives level 6.
                while ((1 << level) < size)
                {
                    level++;
                }
                // The key packs the offset x above bit 36, the offset z from bit 8, and the level
                // in the low byte. Keys stay distinct while x and z are above -65536 and z + 65536
                // fits in 28 bits.
                Key = ((long)(x + 65536) << 36) | ((long)(z + 65536) << 8) | (uint)level;
            }
            public int X { get; }
            public int Z { get; }
            public int Size { get; }
            public float Distance { get; }
            public long Key { get; }
            public TerrainChunkView View { get; set; }

            /// <summary>
            /// Overlap uses half-open intervals, so tiles that only share an edge do not overlap.
            /// </summary>
            public bool Overlaps(Tile other)
            {
                return X < other.X + other.Size && other.X < X + Size
                    && Z < other.Z + other.Size && other.Z < Z + Size;
            }
        }
    }
}
