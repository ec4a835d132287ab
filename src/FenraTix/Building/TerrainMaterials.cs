/*
 * Creates and holds the landscape's materials for TerrainChunkView. The constructor builds four
 * fixed materials once. CreateGround makes a fresh ground material for each tile, and Depot makes
 * one material per resource on first request and shares it after that. Every material made through
 * Tint is recorded so that Dispose destroys it. Ground materials are not recorded;
 * TerrainChunkView takes them into its own list and destroys them with the tile.
 */
using System;
using System.Collections.Generic;
using FenraTix.Building;
using FenraTix.Simulation.Items;
using FenraTix.Simulation.World;

namespace FenraTix.Building
{
    /// <summary>
    /// The landscape's own materials: water, trunks, leaves and boulders, a
    /// ground material per tile, and one depot material per resource, shared
    /// by every cell that shows that resource.
    ///
    /// Depot colours are the items' own colours, so the player learns "same
    /// colour, same thing" without a word.
    /// </summary>
    public sealed class TerrainMaterials : IDisposable
    {
        private static readonly UnityEngine.Color WaterColour = new UnityEngine.Color(0.16f, 0.4f, 0.55f);
        private static readonly UnityEngine.Color TrunkColour = new UnityEngine.Color(0.32f, 0.22f, 0.15f);
        private static readonly UnityEngine.Color LeafColour = new UnityEngine.Color(0.2f, 0.42f, 0.22f);
        private static readonly UnityEngine.Color BoulderColour = new UnityEngine.Color(0.46f, 0.45f, 0.43f);

        /// <summary>
        /// CreateGround copies the ground template once per tile, and Tint copies the surface
        /// template for every flat-coloured material.
        /// </summary>
        private readonly UnityEngine.Material _groundTemplate;
        private readonly UnityEngine.Material _surfaceTemplate;
        private readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();
        /// <summary>
        /// Keyed by resource so that every depot cell of one resource, in every tile, draws with
        /// one material; each value is also in _owned.
        /// </summary>
        private readonly Dictionary<ItemType, UnityEngine.Material> _depots = new Dictionary<ItemType, UnityEngine.Material>();

        public TerrainMaterials(UnityEngine.Material groundTemplate, UnityEngine.Material surfaceTemplate)
        {
            _groundTemplate = groundTemplate;
            _surfaceTemplate = surfaceTemplate;

            Water = Tint(WaterColour, smoothness: 0.88f);
            Trunk = Tint(TrunkColour, smoothness: 0.1f);
            Leaves = Tint(LeafColour, smoothness: 0.15f);
            Boulder = Tint(BoulderColour, smoothness: 0.1f);
        }

        public UnityEngine.Material Water { get; }
        public UnityEngine.Material Trunk { get; }
        public UnityEngine.Material Leaves { get; }
        public UnityEngine.Material Boulder { get; }

        /// <summary>A biome's base ground colour.</summary>
        public static UnityEngine.Color BiomeColour(Biome biome) => biome switch
        {
            Biome.Forest => new UnityEngine.Color(0.24f, 0.39f, 0.18f),
            Biome.Dry => new UnityEngine.Color(0.58f, 0.55f, 0.33f),
            Biome.Highland => new UnityEngine.Color(0.47f, 0.46f, 0.38f),
            Biome.Wetland => new UnityEngine.Color(0.28f, 0.46f, 0.32f),
            _ => new UnityEngine.Color(0.36f, 0.49f, 0.23f),
        };

        /// <summary>A tile's ground material, textured with that tile's colours.</summary>
        public UnityEngine.Material CreateGround(UnityEngine.Texture2D landscape)
        {
            // A new copy on each call, because each tile sets its own texture on it; the caller
            // owns it and must destroy it, as TerrainChunkView does through Own.
            var material = new UnityEngine.Material(_groundTemplate);
            material.SetTexture("_BaseMap", landscape);
            material.SetTextureScale("_BaseMap", UnityEngine.Vector2.one);
            material.SetTextureOffset("_BaseMap", UnityEngine.Vector2.zero);
            // A white base colour leaves the texture's colours unscaled, and unit scale with zero
            // offset lets the tile mesh's 0-to-1 UVs span the texture exactly once.
            material.SetColor("_BaseColor", UnityEngine.Color.white);
            return material;
        }

        public UnityEngine.Material Depot(ItemType resource)
        {
            // The first request for a resource tints a material with the item's colour; later
            // requests from any tile return that same instance.
            if (!_depots.TryGetValue(resource, out var material))
            {
                material = Tint(BuildingStyle.ItemColor(resource), smoothness: 0.2f);
                _depots.Add(resource, material);
            }

            return material;
        }

        public void Dispose()
        {
            foreach (var owned in _owned)
                UnityEngine.Object.Destroy(owned);

            _owned.Clear();
            // Once the cache is cleared, a Depot call after Dispose builds a new material instead
            // of returning a destroyed one.
            _depots.Clear();
        }

        private UnityEngine.Material Tint(UnityEngine.Color color, float smoothness)
        {
            var material = new UnityEngine.Material(_surfaceTemplate);
            material.SetColor("_BaseColor", color);
            material.SetFloat("_Smoothness", smoothness);
            material.SetFloat("_Metallic", 0f);
            // Recorded here so that Dispose destroys it along with the others.
            _owned.Add(material);
            return material;
        }
    }
}
