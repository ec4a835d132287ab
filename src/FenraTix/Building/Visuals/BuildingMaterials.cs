/*
 * Creates and owns the materials that buildings render with: fixed surfaces, glowing lamps and
 * ports, translucent tints, and per-colour and per-item surfaces made on first request. Every
 * material is copied from a template passed to the constructor and recorded, with the two
 * generated textures, in one list that Dispose destroys; the templates themselves are not
 * destroyed. Because renderers share these instances, Tick changes one material and every building
 * using it follows, with Night setting how far the glows brighten. The caches return the same
 * material for a repeated colour or item type.
 */
using System.Collections.Generic;
using FenraTix.Simulation.Entities;
using FenraTix.Simulation.Items;
using UnityEngine;

namespace FenraTix.Building.Visuals
{
    /// <summary>
    /// The machines' shared look: a handful of surfaces, shared by every building.
    /// </summary>
    public sealed class BuildingMaterials : System.IDisposable
    {
        /// <summary>
        /// Two blink cycles a second: the error lamp is lit for the first 60% of each half-second
        /// cycle, 0.3 s, and dark for the rest.
        /// </summary>
        private const float ErrorBlinkHz = 2f;

        /// <summary>How many lengths of the belt texture scroll past per second.</summary>
        private const float BeltCellsPerSecond = 1.872f;

        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");
        private static readonly int MetallicId = Shader.PropertyToID("_Metallic");
        private static readonly int SmoothnessId = Shader.PropertyToID("_Smoothness");
        private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");

        private static readonly Color FireEmission = new Color(1f, 0.42f, 0.1f) * 4f;
        private static readonly Color StatusEmission = new Color(0.3f, 1f, 0.35f) * 2.5f;
        private static readonly Color LampGreen = new Color(0f, 0.7f, 0.02f);
        private static readonly Color LampGreenEmission = new Color(0f, 1f, 0.02f) * 0.9f;
        private static readonly Color LampRed = new Color(1f, 0f, 0f);
        private static readonly Color LampRedEmission = new Color(1f, 0f, 0f) * 3f;
        private static readonly Color LampRedOff = new Color(0.12f, 0f, 0f);
        private static readonly Color InputColor = new Color(0.25f, 0.8f, 0.32f);
        private static readonly Color OutputColor = new Color(1f, 0.55f, 0.12f);

        private readonly Material _opaqueTemplate;
        private readonly Texture2D _wear;
        /// <summary>
        /// Holds every texture and material this class creates, including those made later by Item,
        /// Paint and Masonry, so Dispose can destroy them all.
        /// </summary>
        private readonly List<Object> _owned = new List<Object>();
        /// <summary>
        /// Keys match on exact colour components, so colours that differ only slightly get separate
        /// materials.
        /// </summary>
        private readonly Dictionary<Color, Material> _paints = new Dictionary<Color, Material>();
        private readonly Dictionary<Color, Material> _masonry = new Dictionary<Color, Material>();
        private readonly Dictionary<ItemType, Material> _items = new Dictionary<ItemType, Material>();

        public BuildingMaterials(Material opaqueTemplate, Material glowTemplate, Material ghostTemplate)
        {
            _opaqueTemplate = opaqueTemplate;
            // The wear texture has to exist before the first Surface call, since Surface attaches
            // it to each material it makes.
            _wear = Own(CreateWearTexture());

            DarkSteel = Surface(new Color(0.2f, 0.21f, 0.23f), 0.75f, 0.5f);
            Steel = Surface(new Color(0.66f, 0.67f, 0.7f), 0.95f, 0.72f);
            Rubber = Surface(new Color(0.06f, 0.06f, 0.07f), 0f, 0.15f);
            Concrete = Surface(new Color(0.52f, 0.52f, 0.5f), 0f, 0.05f);
            Wood = Surface(new Color(0.58f, 0.41f, 0.24f), 0f, 0.15f);
            Glass = Surface(new Color(0.1f, 0.16f, 0.22f), 0.1f, 0.92f);
            Hazard = Surface(new Color(0.95f, 0.74f, 0.1f), 0f, 0.45f);
            GridLine = Surface(new Color(0.16f, 0.22f, 0.13f), 0f, 0f);

            PortInput = Glow(glowTemplate, InputColor, InputColor * 0.6f);
            PortOutput = Glow(glowTemplate, OutputColor, OutputColor * 0.6f);
            LampWorking = Glow(glowTemplate, LampGreen, LampGreenEmission);
            LampIdle = Glow(glowTemplate, new Color(1f, 0.3f, 0f), new Color(1f, 0.22f, 0f) * 1.1f);
            LampError = Glow(glowTemplate, LampRed, LampRedEmission);
            BeaconGreen = Glow(glowTemplate, LampGreen, LampGreenEmission);
            StarGlow = Glow(glowTemplate, Color.black, Color.black);

            // Belt starts as a white surface, so the belt texture that then replaces the wear map
            // shows at its own greys.
            Belt = Surface(Color.white, 0f, 0.3f);
            Belt.SetTexture(BaseMapId, Own(CreateBeltTexture()));
            FireGlow = Glow(glowTemplate, new Color(0.35f, 0.12f, 0.03f), FireEmission);
            StatusGlow = Glow(glowTemplate, new Color(0.1f, 0.4f, 0.1f), StatusEmission);

            // The tints differ only in colour and alpha, 0.42 for the two ghosts and 0.07 for the
            // range fill; the template decides how alpha is drawn.
            GhostValid = Tint(ghostTemplate, new Color(0.35f, 0.95f, 0.55f, 0.42f));
            GhostInvalid = Tint(ghostTemplate, new Color(1f, 0.3f, 0.25f, 0.42f));
            RangeFill = Tint(ghostTemplate, new Color(0.35f, 0.95f, 0.55f, 0.07f));
        }

        public Material DarkSteel { get; }
        public Material Steel { get; }
        public Material Rubber { get; }
        public Material Concrete { get; }
        public Material Wood { get; }
        public Material Glass { get; }
        public Material Hazard { get; }
        public Material GridLine { get; }
        public Material PortInput { get; }
        public Material PortOutput { get; }
        public Material LampWorking { get; }
        public Material LampIdle { get; }
        public Material LampError { get; }
        public Material BeaconGreen { get; }
        public Material StarGlow { get; }
        public Material Belt { get; }
        public Material FireGlow { get; }
        public Material StatusGlow { get; }
        public Material GhostValid { get; }
        public Material GhostInvalid { get; }
        public Material RangeFill { get; }

        /// <summary>
        /// Any status other than Working or Idle falls back to the error lamp.
        /// </summary>
        public Material Lamp(MachineStatus status)
        {
            return status switch
            {
                MachineStatus.Working => LampWorking,
                MachineStatus.Idle => LampIdle,
                _ => LampError
            };
        }

        public Material Item(ItemType type)
        {
            // The first request for an item type builds its surface; BuildingStyle picks the
            // colour and whether it counts as metal, which sets metallic 0.8 and smoothness 0.55
            // instead of 0.1 and 0.2.
            if (!_items.TryGetValue(type, out var material))
            {
                var metal = BuildingStyle.IsMetal(type);
                material = Surface(BuildingStyle.ItemColor(type), metal ? 0.8f : 0.1f, metal ? 0.55f : 0.2f);
                _items.Add(type, material);
            }

            return material;
        }

        public Material Paint(Color color)
        {
            return GetOrCreate(_paints, color, 0.15f, 0.45f);
        }

        public Material Masonry(Color color)
        {
            return GetOrCreate(_masonry, color, 0f, 0.1f);
        }

        /// <summary>0..1, how dark it is: the glowing surfaces brighten with it so they still
        /// stand out at night.</summary>
        public float Night { get; set; }

        /// <summary>
        /// Animates the looks: the belts scroll, the flames flicker, the error lamps and the
        /// beacons blink.
        /// </summary>
        public void Tick(float time)
        {
            // Mathf.Repeat keeps the offset in 0..1 however large time grows; at 1 s the value
            // -1.872 wraps to 0.128. The wrap has no visible jump because the texture repeats and
            // its bars tile exactly over its height.
            Belt.SetTextureOffset(BaseMapId, new Vector2(0f, Mathf.Repeat(-time * BeltCellsPerSecond, 1f)));

            // day runs from 1 at Night 0 to 3.5 at Night 1 and scales the fire, port and status
            // glows.
            var day = 1f + Night * 2.5f;
            // Slow Perlin noise along time keeps the flame between about 75% and 100% of its full
            // emission.
            var flames = 0.75f + 0.25f * Mathf.PerlinNoise(time * 2.5f, 0.37f);
            FireGlow.SetColor(EmissionColorId, FireEmission * flames * day);
            PortInput.SetColor(EmissionColorId, InputColor * 0.6f * day);
            PortOutput.SetColor(EmissionColorId, OutputColor * 0.6f * day);

            // The lamps brighten less with the dark, to at most 1.4 times.
            var lamps = 1f + Night * 0.4f;
            LampWorking.SetColor(EmissionColorId, LampGreenEmission * lamps);
            LampIdle.SetColor(EmissionColorId, new Color(1f, 0.22f, 0f) * 1.1f * lamps);

            StatusGlow.SetColor(EmissionColorId, StatusEmission * day);

            // One flag drives both lamps in opposite phase: the error lamp glows red while the
            // green beacon is dark, and the other way round. At 0.2 s, Repeat gives 0.4, under
            // 0.6, so the error lamp is lit; at 0.35 s it gives 0.7 and the lamp turns dark red
            // with no emission.
            var blink = Mathf.Repeat(time * ErrorBlinkHz, 1f) < 0.6f;
            LampError.SetColor(BaseColorId, blink ? LampRed : LampRedOff);
            BeaconGreen.SetColor(EmissionColorId, blink ? Color.black : LampGreenEmission * lamps * 1.5f);
            LampError.SetColor(EmissionColorId, blink ? LampRedEmission * day : Color.black);
        }

        public void Dispose()
        {
            // The caches are cleared along with the list, so later calls build new materials
            // instead of returning destroyed ones.
            foreach (var owned in _owned)
            {
                Object.Destroy(owned);
            }

            _owned.Clear();
            _paints.Clear();
            _masonry.Clear();
            _items.Clear();
        }

        private Material GetOrCreate(Dictionary<Color, Material> cache, Color color, float metallic, float smoothness)
        {
            if (!cache.TryGetValue(color, out var material))
            {
                material = Surface(color, metallic, smoothness);
                cache.Add(color, material);
            }

            return material;
        }

        private Material Surface(Color color, float metallic, float smoothness)
        {
            // Each call makes a new copy of the opaque template, so repeated looks have to go
            // through the caches or the fixed properties.
            var material = Own(new Material(_opaqueTemplate));
            material.SetColor(BaseColorId, color);
            // One wear texture shared by every surface.
            if (_wear != null)
            {
                material.SetTexture(BaseMapId, _wear);
            }

            material.SetFloat(MetallicId, metallic);
            material.SetFloat(SmoothnessId, smoothness);
            return material;
        }

        private Material Glow(Material template, Color baseColor, Color emission)
        {
            var material = Own(new Material(template));
            material.SetColor(BaseColorId, baseColor);
            material.SetColor(EmissionColorId, emission);
            return material;
        }

        private Material Tint(Material template, Color color)
        {
            var material = Own(new Material(template));
            material.SetColor(BaseColorId, color);
            return material;
        }

        private T Own<T>(T owned) where T : Object
        {
            _owned.Add(owned);
            return owned;
        }

        /// <summary>Side of the wear texture, in pixels.</summary>
        private const int WearSize = 128;

        /// <summary>
        /// A grey wear map laid under the surfaces' colour: darker rims toward the edges, soft
        /// smudges and fine streaks over the whole face.
        /// </summary>
        private static Texture2D CreateWearTexture()
        {
            var pixels = new Color32[WearSize * WearSize];
            for (var row = 0; row < WearSize; row++)
            {
                for (var column = 0; column < WearSize; column++)
                {
                    var u = (column + 0.5f) / WearSize;
                    var v = (row + 0.5f) / WearSize;

                    // Darker toward every edge, like worn seams.
                    var edge = Mathf.Min(Mathf.Min(u, 1f - u), Mathf.Min(v, 1f - v));
                    // edge is the distance to the nearest border, 0 to 0.5. Within 0.09 of a
                    // border, about 11 pixels, SmoothStep blends from 0.74 at the rim to 1, and
                    // farther in the seam term stays 1. At column 0, edge is about 0.004 and seam
                    // about 0.74.
                    var seam = Mathf.Lerp(0.74f, 1f, Mathf.SmoothStep(0f, 1f, edge / 0.09f));
                    // Low-frequency noise dims by at most 12%, and the streak term below takes off
                    // 10% more where fine noise exceeds 0.8. The darkest pixel is 0.74 × 0.88 ×
                    // 0.9, about 0.59, or byte 149.
                    var smudge = Mathf.Lerp(0.88f, 1f, Mathf.PerlinNoise(u * 5.3f + 11.7f, v * 5.3f + 3.1f));

                    // Fine streaks over the whole face.
                    var streaks = Mathf.PerlinNoise(u * 41f + 7f, v * 41f + 19f) > 0.8f ? 0.9f : 1f;

                    // The wear changes value only, never the hue.
                    var luminance = (byte)(Mathf.Clamp01(seam * smudge * streaks) * 255f);
                    pixels[row * WearSize + column] = new Color32(luminance, luminance, luminance, 255);
                }
            }

            // Clamp wrapping keeps the dark rims from blending into the opposite edge when
            // filtered. Apply builds the mipmaps once and drops the CPU copy, so the pixels cannot
            // be read back afterwards.
            var texture = new Texture2D(WearSize, WearSize, TextureFormat.RGBA32, true)
            {
                name = "Wear (runtime)",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                anisoLevel = 4
            };
            texture.SetPixels32(pixels);
            texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            return texture;
        }

        /// <summary>
        /// The conveyor tread: lighter cross bars every 16 rows on a dark belt, shaded darker
        /// toward both sides.
        /// </summary>
        private static Texture2D CreateBeltTexture()
        {
            var pixels = new Color32[32 * 64];
            for (var row = 0; row < 64; row++)
            {
                // Rows 0–2, 16–18, 32–34 and 48–50 make the four lighter bars. Since 64 is a
                // multiple of 16, the texture tiles with no seam as it scrolls.
                var bound = (row + 0.5f) % 16f < 3f;
                for (var column = 0; column < 32; column++)
                {
                    // depth is 0 at the two side columns and 15/16 at the centre. Times 3 it
                    // reaches 1 from column 6 inward, so only the outer six columns on each side
                    // darken, down to 70% at the rim. A bar pixel gets byte 61 at the centre and
                    // 42 at the rim; a plain pixel gets 28 and 19.
                    var depth = Mathf.Min(column, 31 - column) / 16f;
                    var plateau = bound ? 0.24f : 0.11f;
                    var luminance = (byte)(plateau * Mathf.Lerp(0.7f, 1f, Mathf.Clamp01(depth * 3f)) * 255f);
                    pixels[row * 32 + column] = new Color32(luminance, luminance, luminance, 255);
                }
            }

            // Repeat wrapping lets Tick's scrolling offset run past the texture's end and start
            // over.
            var texture = new Texture2D(32, 64, TextureFormat.RGBA32, true)
            {
                name = "Belt (runtime)",
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Bilinear,
                anisoLevel = 4
            };
            texture.SetPixels32(pixels);
            texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            return texture;
        }
    }
}
