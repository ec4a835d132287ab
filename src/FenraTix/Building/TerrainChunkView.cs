using System;
using System.Collections.Generic;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;
using FenraTix.Simulation.World;

namespace FenraTix.Building
{
    /// <summary>
    /// A tile of the world landscape: one mesh for the ground, one for the
    /// water, one box-per-object mesh for the vegetation, and one for the
    /// depots. Depots are the game's content; their colour tells one
    /// resource from another at a glance.
    ///
    /// The ground's corners are cell heights, so the ground meshes are shared
    /// vertices and slope continuously. Every piece of gameplay that sits on
    /// the ground reads the same values -- <see cref="TerrainHeights"/> -- so
    /// a conveyor never floats or buries itself on a mound.
    /// </summary>
    public sealed class TerrainChunkView : IDisposable
    {
        /// <summary>A tile, and the unit the surface is cut into.</summary>
        public const int Size = 64;

        /// <summary>A leaf's middle, counted from its corner.</summary>
        public const int ChunkCentreOffset = Size / 2;

        /// <summary>How far one cell's slope runs: to the next cell's corners.</summary>
        public const int MaxSlopeRun = 1;

        /// <summary>How far from its middle a leaf's edge, with its skirt, reaches.</summary>
        public const int MaxBluffReach = Size / 2;

        /// <summary>The ground's resolution: this many texels along a cell's edge.</summary>
        private const int PixelsPerCell = 2;

        private static readonly UnityEngine.Color HillTint = new UnityEngine.Color(0.8f, 0.85f, 0.8f);
        private static readonly UnityEngine.Color RiverBed = new UnityEngine.Color(0.44f, 0.4f, 0.3f);
        private static readonly UnityEngine.Color Shore = new UnityEngine.Color(0.62f, 0.58f, 0.42f);
        private static readonly UnityEngine.Color Rock = new UnityEngine.Color(0.4f, 0.38f, 0.36f);
        private static readonly UnityEngine.Color Snow = new UnityEngine.Color(0.92f, 0.94f, 0.97f);

        private const float DepotLift = 0.015f;
        /// <summary>Deep enough at the edges that a low view never shows a hole.</summary>
        private const float SkirtDepth = 3f;

        /// <summary>
        /// The width and height of the colour map a far tile's ground is baked from.
        /// </summary>
        private const int FarTexture = 64;

        /// <summary>Trees stop above this height.</summary>
        private const float TreeLine = 14f;

        private readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();

        private TerrainChunkView(UnityEngine.GameObject root)
        {
            Root = root;
        }

        public UnityEngine.GameObject Root { get; }

        /// <summary>
        /// A coarse tile over a square of the map, sampled every few cells and
        /// read from the simulation directly: ground and water only, with no
        /// vegetation and no depots. It is the backdrop of an overview.
        /// </summary>
        public static TerrainChunkView BuildFar(
            WorldMap map, TerrainSampler sampler, int x0, int z0, int size,
            UnityEngine.Transform parent, TerrainMaterials materials)
        {
            // One sample per step cells keeps a far tile near Size columns: a size of 256 gives a
            // step of 4, and any size below Size gives 1.
            var step = Math.Max(1, size / Size);
            var x1 = Math.Min(x0 + size, map.HalfSize);
            var z1 = Math.Min(z0 + size, map.HalfSize);
            x0 = Math.Max(x0, -map.HalfSize);
            z0 = Math.Max(z0, -map.HalfSize);

            var root = new UnityEngine.GameObject(
                string.Format("Terrain far {0},{1} ({2})", x0, z0, size));
            root.transform.SetParent(parent, false);

            var tile = new TerrainChunkView(root);
            // A square wholly outside the map still yields a tile with an empty root, so its
            // caller can own and dispose it like any other.
            if (x1 <= x0 || z1 <= z0) return tile;

            // Simulation heights are stored in ten-thousandths of a metre; 152000 reads as 15.2
            // metres.
            float Height(int x, int z) => sampler.Height(x, z) / 10000f;

            var mesh = tile.Own(BuildGround(Height, x0, z0, x1, z1, step));

            // Its own colour map, sampled across the whole tile.
            var colours = new UnityEngine.Color32[FarTexture * FarTexture];
            for (int pz = 0; pz < FarTexture; pz++)
            for (int px = 0; px < FarTexture; px++)
            {
                // Each texel samples the cell under its centre; with 64 texels over 256 cells,
                // texel 0 reads cell x0 + 2.
                var gx = x0 + (int)((px + 0.5f) / FarTexture * (x1 - x0));
                var gz = z0 + (int)((pz + 0.5f) / FarTexture * (z1 - z0));

                UnityEngine.Color tone;
                if (sampler.IsWater(gx, gz))
                    tone = RiverBed;
                else
                    tone = MountainTone(
                        TerrainMaterials.BiomeColour(sampler.BiomeAt(gx, gz)),
                        sampler.Height(gx, gz) / 10000f);
                // Hills are only tinted above zero, so lowland, shores and riverbeds keep their
                // full colour.
                if (sampler.Height(gx, gz) > 0) tone *= HillTint;

                // The broad noise uses the same frequency and offsets as the near tiles, so the
                // overview's mottling lines up with theirs.
                tone *= 0.92f + 0.12f * UnityEngine.Mathf.PerlinNoise(gx * 0.035f + 13.1f, gz * 0.035f + 7.7f);
                tone.a = 1f;
                colours[pz * FarTexture + px] = tone;
            }

            var texture = tile.Own(new UnityEngine.Texture2D(FarTexture, FarTexture, UnityEngine.TextureFormat.RGBA32, true)
            {
                name = "Landscape far (runtime)",
                wrapMode = UnityEngine.TextureWrapMode.Clamp,
                filterMode = UnityEngine.FilterMode.Bilinear,
            });
            texture.SetPixels32(colours);
            // Giving up the CPU copy means the pixels cannot be read or rewritten later; they must
            // all be set before this call.
            texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);

            root.AddComponent<UnityEngine.MeshFilter>().sharedMesh = mesh;
            var renderer = root.AddComponent<UnityEngine.MeshRenderer>();
            renderer.sharedMaterial = tile.Own(materials.CreateGround(texture));
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            var farBoxes = new TerrainBoxMeshBuilder();
            for (int z = z0; z < z1; z += step)
            for (int x = x0; x < x1; x += step)
            {
                // Water is judged at the middle of each block of cells, so a block shows water or
                // none as a whole.
                if (!sampler.IsWater(x + step / 2, z + step / 2)) continue;
                var surface = sampler.WaterSurface(x + step / 2, z + step / 2) / 10000f;
                farBoxes.AddQuad(
                    new UnityEngine.Vector3(x, surface, z),
                    new UnityEngine.Vector3(Math.Min(x + step, x1), surface, Math.Min(z + step, z1)),
                    0);
            }
            if (!farBoxes.IsEmpty)
                tile.AddChild("Water", tile.Own(farBoxes.Build("Water far (runtime)", 1)),
                    new [] { materials.Water }, UnityEngine.Rendering.ShadowCastingMode.Off);

            return tile;
        }

        public static TerrainChunkView Build(
            WorldMap map, int chunkX, int chunkZ,
            UnityEngine.Transform parent, TerrainMaterials materials,
            Func<Depot, bool> visible = null)
        {
            // Tiles on the map's border are trimmed to it, so a tile there can cover fewer than
            // Size cells.
            var x0 = Math.Max(chunkX * Size, -map.HalfSize);
            var z0 = Math.Max(chunkZ * Size, -map.HalfSize);
            var x1 = Math.Min(chunkX * Size + Size, map.HalfSize);
            var z1 = Math.Min(chunkZ * Size + Size, map.HalfSize);

            var root = new UnityEngine.GameObject($"Terrain {chunkX},{chunkZ}");
            root.transform.SetParent(parent, false);

            var tile = new TerrainChunkView(root);
            if (x1 <= x0 || z1 <= z0) return tile;

            var mesh = tile.Own(BuildGround(
                (x, z) => TerrainHeights.Vertex(map, x, z), x0, z0, x1, z1, step: 1));
            var texture = tile.Own(BuildTexture(map, x0, z0, x1, z1));
            var ground = tile.Own(materials.CreateGround(texture));

            root.AddComponent<UnityEngine.MeshFilter>().sharedMesh = mesh;
            var renderer = root.AddComponent<UnityEngine.MeshRenderer>();
            renderer.sharedMaterial = ground;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            // The collider shares the render mesh, so picking hits exactly the surface that is
            // drawn.
            root.AddComponent<UnityEngine.MeshCollider>().sharedMesh = mesh;

            tile.AddWater(map, x0, z0, x1, z1, materials);
            tile.AddVegetation(map, x0, z0, x1, z1, materials);
            // The ground and the water always show; the caller may hide depots.
            tile.AddDepots(map, x0, z0, x1, z1, materials, visible);
            return tile;
        }

        /// <summary>
        /// Destroy takes effect at the end of the frame, so meshes, textures and materials owned
        /// here are only gone after that.
        /// </summary>
        public void Dispose()
        {
            foreach (var owned in _owned)
                UnityEngine.Object.Destroy(owned);

            _owned.Clear();
            UnityEngine.Object.Destroy(Root);
        }

        private static UnityEngine.Mesh BuildGround(
            Func<int, int, float> height, int x0, int z0, int x1, int z1, int step)
        {
            // A ceiling division, so a remainder still gets a column: 64 cells at step 3 give 22
            // columns, the last one narrower.
            var columns = (x1 - x0 + step - 1) / step;
            var rows = (z1 - z0 + step - 1) / step;
            var stride = columns + 1;

            var vertices = new List<UnityEngine.Vector3>(stride * (rows + 1) + 4 * (columns + rows + 2));
            var normals = new List<UnityEngine.Vector3>(vertices.Capacity);
            var uvs = new List<UnityEngine.Vector2>(vertices.Capacity);
            var triangles = new List<int>(columns * rows * 6 + 24 * (columns + rows));

            for (int row = 0; row <= rows; row++)
            for (int column = 0; column <= columns; column++)
            {
                // The last vertex is clamped to the tile's edge, so a narrower last column ends
                // exactly on x1 and z1.
                var x = System.Math.Min(x0 + column * step, x1);
                var z = System.Math.Min(z0 + row * step, z1);
                vertices.Add(new UnityEngine.Vector3(x, height(x, z), z));

                // Central differences over the surface, two steps apart.
                var dx = height(x - step, z) - height(x + step, z);
                var dz = height(x, z - step) - height(x, z + step);
                // A normal proportional to (dx, 2*step, dz) comes from the cross product of the
                // two differences and needs no per-triangle pass.
                normals.Add(new UnityEngine.Vector3(dx, 2f * step, dz).normalized);

                uvs.Add(new UnityEngine.Vector2(
                    (float)(x - x0) / (x1 - x0), (float)(z - z0) / (z1 - z0)));
            }

            for (int row = 0; row < rows; row++)
            for (int column = 0; column < columns; column++)
            {
                var a = row * stride + column;
                var b = a + 1;
                var c = a + stride;
                var d = c + 1;
                // Each quad is a, c, b then c, d, b, wound so the top faces upwards.
                triangles.AddRange(new [] { a, c, b, c, d, b });
            }

            // The rim runs once round the border with no corner twice, so i + 1 modulo the count
            // closes the loop.
            var rim = new List<int>();
            for (int column = 0; column < columns; column++) rim.Add(column);
            for (int row = 0; row < rows; row++) rim.Add(row * stride + columns);
            for (int column = columns; column > 0; column--) rim.Add(rows * stride + column);
            for (int row = rows; row > 0; row--) rim.Add(row * stride);

            var below = vertices.Count;
            foreach (var top in rim)
            {
                vertices.Add(vertices[top] - new UnityEngine.Vector3(0, SkirtDepth, 0));
                normals.Add(normals[top]);
                uvs.Add(uvs[top]);
            }

            for (int i = 0; i < rim.Count; i++)
            {
                int top = rim[i], next = rim[(i + 1) % rim.Count];
                int bottom = below + i, nextBottom = below + (i + 1) % rim.Count;
                // Each skirt quad is added in both windings, so it shows from either side whatever
                // the rim's direction.
                triangles.AddRange(new [] { top, bottom, next, next, bottom, nextBottom, top, next, bottom, next, nextBottom, bottom });
            }

            var mesh = new UnityEngine.Mesh
            {
                name = "Terrain tile (runtime)",
                indexFormat = UnityEngine.Rendering.IndexFormat.UInt32,
            };
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// The colour field of the tile, as a texture of two texels per cell,
        /// interpolated between the colours of neighbouring cells and varied
        /// by noise taken in world position, so that two tiles sharing an edge
        /// show the same colours along it.
        /// </summary>
        private static UnityEngine.Texture2D BuildTexture(
            WorldMap map, int x0, int z0, int x1, int z1)
        {
            var columns = x1 - x0;
            var rows = z1 - z0;

            // One pixel either side of every cell the tile shows, so that the
            // fine texture below can interpolate across the tile's edge
            // without asking the map for a cell outside it.
            var coarse = new UnityEngine.Color[(columns + 2) * (rows + 2)];
            for (int cz = -1; cz <= rows; cz++)
            for (int cx = -1; cx <= columns; cx++)
            {
                // The coarse grid is offset by one, so cell cx = -1 sits at index 0.
                coarse[(cz + 1) * (columns + 2) + (cx + 1)] =
                    CellColour(map, new GridPos(x0 + cx, z0 + cz));
            }

            // The colour field at twice the cells' resolution.
            var width = columns * PixelsPerCell;
            var height = rows * PixelsPerCell;
            var colours = new UnityEngine.Color32[width * height];
            for (int pz = 0; pz < height; pz++)
            for (int px = 0; px < width; px++)
            {
                // The interpolation between the cell centres around this texel.
                var gx = (px + 0.5f) / PixelsPerCell - 0.5f;
                var gz = (pz + 0.5f) / PixelsPerCell - 0.5f;
                var cellX = UnityEngine.Mathf.FloorToInt(gx);
                var cellZ = UnityEngine.Mathf.FloorToInt(gz);
                var tx = gx - cellX;
                var tz = gz - cellZ;

                // The tile's first and last texels reach the padding ring, never beyond it,
                // because cellX stays between -1 and columns - 1.
                var a = coarse[(cellZ + 1) * (columns + 2) + (cellX + 1)];
                var b = coarse[(cellZ + 1) * (columns + 2) + (cellX + 2)];
                var c = coarse[(cellZ + 2) * (columns + 2) + (cellX + 1)];
                var d = coarse[(cellZ + 2) * (columns + 2) + (cellX + 2)];

                var colour = UnityEngine.Color.Lerp(
                    UnityEngine.Color.Lerp(a, b, tx), UnityEngine.Color.Lerp(c, d, tx), tz);

                // Position in the world, not the page, or neighbouring tiles
                // would show a seam.
                var worldX = x0 + (px + 0.5f) / PixelsPerCell;
                var worldZ = z0 + (pz + 0.5f) / PixelsPerCell;
                var broad = UnityEngine.Mathf.PerlinNoise(worldX * 0.035f + 13.1f, worldZ * 0.035f + 7.7f);
                var fine = UnityEngine.Mathf.PerlinNoise(worldX * 0.6f, worldZ * 0.6f);
                // The factor runs from 0.9 to 1.12, so the noise shades the colour by about a
                // tenth either way.
                colour *= 0.9f + 0.12f * broad + 0.1f * fine;

                colour.a = 1f;
                colours[pz * width + px] = colour;
            }

            var texture = new UnityEngine.Texture2D(width, height, UnityEngine.TextureFormat.RGBA32, true)
            {
                name = "Landscape chunk (runtime)",
                wrapMode = UnityEngine.TextureWrapMode.Clamp,
                filterMode = UnityEngine.FilterMode.Bilinear,
                anisoLevel = 4,
            };
            texture.SetPixels32(colours);
            texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            return texture;
        }

        private static UnityEngine.Color CellColour(WorldMap map, GridPos cell)
        {
            // Outside the world is not a cell, and the ground is being sampled
            // there only to pull interpolation over the rim; it must never
            // read as a shore or as ore.
            if (!map.IsInside(cell))
                return TerrainMaterials.BiomeColour(Biome.Meadow);

            // Water cells show the bed under the surface.
            if (map.IsWater(cell)) return RiverBed;

            var colour = TerrainMaterials.BiomeColour(map.BiomeAt(cell));
            // Flat cells keep their biome colour and skip the shore and rock tests.
            if (map.IsFlat(cell)) return colour;

            // A cell with a corner below zero, or beside water, is shore.
            var lowest = UnityEngine.Mathf.Min(
                UnityEngine.Mathf.Min(
                    TerrainHeights.Vertex(map, cell.X, cell.Z),
                    TerrainHeights.Vertex(map, cell.X + 1, cell.Z)),
                UnityEngine.Mathf.Min(
                    TerrainHeights.Vertex(map, cell.X, cell.Z + 1),
                    TerrainHeights.Vertex(map, cell.X + 1, cell.Z + 1)));
            if (lowest < 0f || map.IsWater(cell.Step(Direction.North)) || map.IsWater(cell.Step(Direction.South))
                || map.IsWater(cell.Step(Direction.East)) || map.IsWater(cell.Step(Direction.West)))
            {
                // A shore keeps 30% of the biome colour, so shores of different biomes still
                // differ.
                return UnityEngine.Color.Lerp(colour, Shore, 0.7f);
            }

            // Read off the ground's own vertices, because they are the surface
            // the player walks on, and their relief decides where rock begins.
            var v00 = TerrainHeights.Vertex(map, cell.X, cell.Z);
            var v10 = TerrainHeights.Vertex(map, cell.X + 1, cell.Z);
            var v01 = TerrainHeights.Vertex(map, cell.X, cell.Z + 1);
            var v11 = TerrainHeights.Vertex(map, cell.X + 1, cell.Z + 1);
            var average = (v00 + v10 + v01 + v11) * 0.25f;
            var relief = UnityEngine.Mathf.Max(UnityEngine.Mathf.Max(v00, v10), UnityEngine.Mathf.Max(v01, v11))
                       - UnityEngine.Mathf.Min(UnityEngine.Mathf.Min(v00, v10), UnityEngine.Mathf.Min(v01, v11));

            // Rock follows steepness: relief under 0.7 m stays ground, over 1.6 m is rock, and
            // above 40 m it fades so snow wins.
            return UnityEngine.Color.Lerp(MountainTone(colour * HillTint, average),
                Rock, UnityEngine.Mathf.SmoothStep(0f, 1f, UnityEngine.Mathf.InverseLerp(0.7f, 1.6f, relief))
                    * (1f - UnityEngine.Mathf.InverseLerp(40f, 50f, average)));
        }

        /// <summary>
        /// With height, the colour goes over to bare rock from ten metres up
        /// and then to snow from forty metres up.
        /// </summary>
        private static UnityEngine.Color MountainTone(UnityEngine.Color colour, float height)
        {
            // Rock ramps in between 10 and 22 m and snow between 40 and 50 m, each eased by
            // SmoothStep.
            var stone = UnityEngine.Mathf.SmoothStep(0f, 1f, UnityEngine.Mathf.InverseLerp(10f, 22f, height));
            var snow = UnityEngine.Mathf.SmoothStep(0f, 1f, UnityEngine.Mathf.InverseLerp(40f, 50f, height));
            return UnityEngine.Color.Lerp(UnityEngine.Color.Lerp(colour, Rock, stone), Snow, snow);
        }

        /// <summary>
        /// One flat quad per water cell at its surface height, a little larger
        /// than the cell so that neighbouring quads overlap without a seam.
        /// </summary>
        private void AddWater(WorldMap map, int x0, int z0, int x1, int z1, TerrainMaterials materials)
        {
            var boxes = new TerrainBoxMeshBuilder();
            for (int z = z0; z < z1; z++)
            for (int x = x0; x < x1; x++)
            {
                var here = new GridPos(x, z);
                if (!map.IsWater(here)) continue;
                var surface = TerrainHeights.WaterAt(map, here);
                // The 0.02 overlap on every side hides hairline gaps between neighbouring quads at
                // the same height.
                boxes.AddQuad(new UnityEngine.Vector3(x - 0.02f, surface, z - 0.02f),
                              new UnityEngine.Vector3(x + 1.02f, surface, z + 1.02f), 0);
            }

            if (!boxes.IsEmpty)
                AddChild("Water", Own(boxes.Build("Water (runtime)", 1)), new [] { materials.Water }, UnityEngine.Rendering.ShadowCastingMode.Off);
        }

        /// <summary>
        /// Vegetation stamped per cell rather than stored: each cell's draw is
        /// a hash of its position and the map's seed, so the same cell always
        /// grows the same tree. Boulders only on bedrock outcrops.
        /// </summary>
        private void AddVegetation(WorldMap map, int x0, int z0, int x1, int z1, TerrainMaterials materials)
        {
            var boxes = new TerrainBoxMeshBuilder();
            for (int z = z0; z < z1; z++)
            for (int x = x0; x < x1; x++)
            {
                var here = new GridPos(x, z);

                // Nothing grows on flat cells or in the water.
                if (map.IsFlat(here) || map.IsWater(here)) continue;

                // The draw depends only on position and seed, so rebuilding a tile puts trees back
                // exactly where they were.
                var draw = x * 92837111 ^ z * 689287499 ^ (int)map.Seed;

                // Nothing grows above the tree line.
                var altitude = TerrainHeights.CellCentre(map, here);
                if (altitude > TreeLine) continue;

                // Where they are is not the coin flip below: a coin per cell
                // strews a hillside as thickly as a forest floor. A noise keeps
                // some cells bare, and most of the map stays a meadow with
                // stands in it.
                var stand = UnityEngine.Mathf.SmoothStep(0f, 1f,
                    UnityEngine.Mathf.InverseLerp(0.36f, 0.64f,
                        UnityEngine.Mathf.PerlinNoise(x * 0.022f + 31.7f, z * 0.022f + 5.3f)));

                // Thinning out from eight metres up to the tree line.
                var thinning = 1f - UnityEngine.Mathf.SmoothStep(0f, 1f,
                    UnityEngine.Mathf.InverseLerp(8f, TreeLine, altitude));

                var variety = 0.55f + 0.9f * UnityEngine.Mathf.PerlinNoise(x * 0.17f + 2.1f, z * 0.17f + 9.4f);
                // The altitude bonus is capped at 30, reached at 5 m; the count is compared
                // against the low byte of draw, 0 to 255.
                var trees = (int)((TreeChance(map.BiomeAt(here)) + UnityEngine.Mathf.Min(30f, altitude * 6f))
                    * 1.6f * stand * variety * thinning);

                // Offsets keep trees between a quarter and three quarters of the cell, so a tree's
                // trunk never crosses into its neighbour.
                var offsetX = 0.25f + 0.5f * ((draw >> 8 & 0xFF) / 255f);
                var offsetZ = 0.25f + 0.5f * ((draw >> 16 & 0xFF) / 255f);
                var size = 0.8f + 0.8f * ((draw >> 24 & 0x7F) / 127f);

                var position = new UnityEngine.Vector3(x + offsetX, 0f, z + offsetZ);
                // Sunk 5 cm so the base does not hover where the slope falls away under a trunk.
                position.y = SampleHeight(map, position.x, position.z) - 0.05f;

                // On an outcrop, low bytes below 40 make a boulder, about one cell in six, and
                // those cells grow no tree.
                if (map.BiomeAt(here) == Biome.Highland && (draw & 0xFF) < 40)
                    boxes.AddBoulder(position, size);
                // Pine forest and rock take a one-bit coin, every other biome a three-bit one.
                else if ((draw & 0xFF) < trees)
                    boxes.AddTree(position, size, conifer: map.BiomeAt(here) is Biome.Forest or Biome.Highland ? (draw & 0x100) == 0 : (draw & 0x700) == 0);
            }

            if (!boxes.IsEmpty)
                AddChild("Forest", Own(boxes.Build("Forest (runtime)", 3)),
                    new [] { materials.Trunk, materials.Leaves, materials.Boulder }, UnityEngine.Rendering.ShadowCastingMode.On);
        }

        private static int TreeChance(Biome biome) => biome switch
        {
            Biome.Forest => 150,
            Biome.Wetland => 80,
            Biome.Meadow => 55,
            Biome.Highland => 35,
            _ => 18,
        };

        private void AddDepots(
            WorldMap map, int x0, int z0, int x1, int z1,
            TerrainMaterials materials, Func<Depot, bool> visible)
        {
            var resources = new List<ItemType>();
            var boxes = new TerrainBoxMeshBuilder();

            for (int z = z0; z < z1; z++)
            for (int x = x0; x < x1; x++)
            {
                var here = new GridPos(x, z);
                var depot = map.DepotAt(here);
                if (depot == null) continue;
                if (visible != null && !visible(depot)) continue;

                // Submesh indices are handed out in first-seen order, so the material array built
                // below lines up with them one for one.
                var index = resources.IndexOf(depot.Resource);
                if (index < 0)
                {
                    resources.Add(depot.Resource);
                    index = resources.Count - 1;
                }

                // Richness is raised by one, so the poorest depot is still given a height.
                boxes.AddDepotCell(x, z, DepotLift, index, (int)depot.Richness + 1);
            }

            // No visible depot means no child object and no mesh.
            if (resources.Count == 0) return;

            var materialsByResource = new UnityEngine.Material[resources.Count];
            for (int i = 0; i < resources.Count; i++)
                materialsByResource[i] = materials.Depot(resources[i]);

            AddChild("Depots", Own(boxes.Build("Depots (runtime)", resources.Count)), materialsByResource,
                UnityEngine.Rendering.ShadowCastingMode.On);
        }

        private void AddChild(string childName, UnityEngine.Mesh mesh,
            UnityEngine.Material[] childMaterials, UnityEngine.Rendering.ShadowCastingMode shadows)
        {
            var child = new UnityEngine.GameObject(childName);
            child.transform.SetParent(Root.transform, false);
            child.AddComponent<UnityEngine.MeshFilter>().sharedMesh = mesh;
            var renderer = child.AddComponent<UnityEngine.MeshRenderer>();
            renderer.sharedMaterials = childMaterials;
            renderer.shadowCastingMode = shadows;
        }

        /// <summary>
        /// The ground's height at a point, interpolated bilinearly between the
        /// four corners of the cell it lies in.
        /// </summary>
        private static float SampleHeight(WorldMap map, float x, float z)
        {
            // Both the mesh and this lerp split the cell into a bilinear patch, so placed objects
            // land within the triangles' small gap of it.
            var cellX = UnityEngine.Mathf.FloorToInt(x);
            var cellZ = UnityEngine.Mathf.FloorToInt(z);
            var tx = x - cellX;
            var tz = z - cellZ;

            var a = TerrainHeights.Vertex(map, cellX, cellZ);
            var b = TerrainHeights.Vertex(map, cellX + 1, cellZ);
            var c = TerrainHeights.Vertex(map, cellX, cellZ + 1);
            var d = TerrainHeights.Vertex(map, cellX + 1, cellZ + 1);
            return UnityEngine.Mathf.Lerp(UnityEngine.Mathf.Lerp(a, b, tx), UnityEngine.Mathf.Lerp(c, d, tx), tz);
        }

        /// <summary>
        /// Everything passed through here is destroyed with the tile; anything shared, like the
        /// TerrainMaterials' water, must not be.
        /// </summary>
        private T Own<T>(T owned) where T : UnityEngine.Object
        {
            _owned.Add(owned);
            return owned;
        }
    }
}
