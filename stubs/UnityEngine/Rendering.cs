// Stand-in for Unity's rendering and audio (Material, Shader, Mesh, MeshFilter/Renderer, textures,
// Light, ReflectionProbe, RenderSettings, Resources, the URP Volume stack and camera data, audio):
// they keep the values they are given and draw or play nothing. Renderer.bounds is real, from the
// mesh's bounds and the transform, since pick boxes are sized from it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>Material property ids by name.</summary>
    public static class Shader
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();

        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
            return id;
        }
    }

    /// <summary>Shader properties by id; kept, never drawn.</summary>
    public class Material : Object
    {
        private readonly Dictionary<int, object> _values = new Dictionary<int, object>();
        private readonly Dictionary<int, Vector2> _scales = new Dictionary<int, Vector2>();
        private readonly Dictionary<int, Vector2> _offsets = new Dictionary<int, Vector2>();

        /// <summary>A blank material (made by StandIn.CreateMaterial, as a scene's materials are).</summary>
        internal Material(string name) => this.name = name;

        /// <summary>A copy of <paramref name="source"/> with its properties.</summary>
        public Material(Material source)
        {
            name = source.name;
            _values = new Dictionary<int, object>(source._values);
            _scales = new Dictionary<int, Vector2>(source._scales);
            _offsets = new Dictionary<int, Vector2>(source._offsets);
        }

        public void SetColor(int nameID, Color value) => _values[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => _values[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => _values[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTextureScale(string name, Vector2 value) => _scales[Shader.PropertyToID(name)] = value;
        public void SetTextureOffset(int nameID, Vector2 value) => _offsets[nameID] = value;
        public void SetTextureOffset(string name, Vector2 value) => SetTextureOffset(Shader.PropertyToID(name), value);
    }

    /// <summary>Vertex and triangle arrays, kept as given; bounds are computed.</summary>
    public sealed class Mesh : Object
    {
        private readonly List<int[]> _submeshes = new List<int[]> { new int[0] };

        public IndexFormat indexFormat { get; set; }
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Bounds bounds { get; set; }

        public int subMeshCount
        {
            get => _submeshes.Count;
            set
            {
                while (_submeshes.Count < value) _submeshes.Add(new int[0]);
                if (value >= 1 && value < _submeshes.Count) _submeshes.RemoveRange(value, _submeshes.Count - value);
            }
        }

        /// <summary>The triangles of every submesh, one after another; setting makes one submesh.</summary>
        public int[] triangles
        {
            get => _submeshes.SelectMany(s => s).ToArray();
            set
            {
                _submeshes.Clear();
                _submeshes.Add(value ?? new int[0]);
            }
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            // Only UV channel 0 is stored; any other channel is dropped here, while Unity keeps
            // uv2 and the further channels.
            if (channel == 0) uv = uvs.ToArray();
        }

        public void SetTriangles(List<int> inTriangles, int submesh)
        {
            subMeshCount = Math.Max(subMeshCount, submesh + 1);
            _submeshes[submesh] = inTriangles.ToArray();
        }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0)
            {
                bounds = default;
                return;
            }
            Vector3 low = vertices[0], high = vertices[0];
            foreach (Vector3 v in vertices)
            {
                low = Vector3.Min(low, v);
                high = Vector3.Max(high, v);
            }
            bounds = new Bounds((low + high) * 0.5f, high - low);
        }

        /// <summary>Nothing is lit here, so normals stay as set.</summary>
        public void RecalculateNormals() { }

        /// <summary>
        /// Empty in this stub, while Unity computes tangents from the vertices, normals, UVs and
        /// triangles.
        /// </summary>
        public void RecalculateTangents() { }
    }

    /// <summary>Holds the mesh a renderer would draw.</summary>
    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>Draws nothing; keeps its materials and shadow settings.</summary>
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }

        /// <summary>The world-space box around the mesh of this object's MeshFilter.</summary>
        public Bounds bounds
        {
            get
            {
                Transform t = transform;
                Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) return new Bounds(t.position, Vector3.zero);
                Bounds local = mesh.bounds;
                Bounds world = default;
                for (int i = 0; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f);
                    // Each corner is scaled by lossyScale and then rotated. Unity's bounds use the
                    // full local-to-world matrix, so the box can differ under a rotated parent
                    // with non-uniform scale, where that matrix has shear.
                    Vector3 point = t.position + t.rotation * Vector3.Scale(t.lossyScale, local.center + Vector3.Scale(local.extents, corner));
                    if (i == 0) world = new Bounds(point, Vector3.zero);
                    else world.Encapsulate(new Bounds(point, Vector3.zero));
                }
                return world;
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public enum TextureFormat
    {
        RGBA32 = 4,
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2,
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
    }

    /// <summary>An image; keeps its size and sampling settings.</summary>
    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    /// <summary>A texture whose pixels are kept.</summary>
    public sealed class Texture2D : Texture
    {
        private Color32[] _pixels;

        /// <summary>
        /// The texture format and the mipChain flag are ignored here. Only the size is kept, with a
        /// pixel array of width × height.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color32[width * height];
        }

        /// <summary>
        /// The array is copied at any length, with no check against width × height, which Unity
        /// requires.
        /// </summary>
        public void SetPixels32(Color32[] colors) => _pixels = (Color32[])colors.Clone();

        /// <summary>
        /// Empty here, while Unity uploads the pixels to the GPU and can rebuild mipmaps or drop
        /// the CPU copy.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    /// <summary>A render target; never created on a GPU here, so IsCreated stays false.</summary>
    public sealed class RenderTexture : Texture
    {
        /// <summary>
        /// Depth and format are ignored in this stub. Only the size is kept.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }

        public int antiAliasing { get; set; } = 1;
        public bool IsCreated() => false;
        public void Release() { }
    }

    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2,
    }

    public enum LightShadows
    {
        None = 0,
        Hard = 1,
        Soft = 2,
    }

    /// <summary>A light; its settings read back, nothing is lit.</summary>
    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
    }

    /// <summary>A reflection probe; keeps its settings, renders nothing.</summary>
    public sealed class ReflectionProbe : Behaviour
    {
        private static int _renders;

        public ReflectionProbeMode mode { get; set; }
        public ReflectionProbeRefreshMode refreshMode { get; set; }
        public ReflectionProbeTimeSlicingMode timeSlicingMode { get; set; }
        public int resolution { get; set; } = 128;
        public Vector3 size { get; set; } = new Vector3(10f, 10f, 10f);
        public int importance { get; set; } = 1;
        public bool hdr { get; set; } = true;

        /// <summary>Returns a render id, as Unity does; nothing is rendered.</summary>
        public int RenderProbe() => ++_renders;
    }

    /// <summary>The scene's fog, sky and ambient light; kept only.</summary>
    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static Material skybox { get; set; }
        public static AmbientMode ambientMode { get; set; }
        public static Color ambientSkyColor { get; set; }
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
    }

    /// <summary>Global illumination; nothing to update.</summary>
    public static class DynamicGI
    {
        public static void UpdateEnvironment() { }
    }

    /// <summary>Assets by path. There are no asset files here: Load finds nothing; the built-in cylinder is a mesh with its bounds.</summary>
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object => null;

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (typeof(T) != typeof(Mesh)) return null;
            // Unity's cylinder: radius 0.5, height 2, centred on the origin.
            var mesh = new Mesh { name = System.IO.Path.GetFileNameWithoutExtension(path) };
            // Only two opposite corner vertices are set here, with no triangles, normals or UVs.
            // This is just enough for RecalculateBounds to give the 1 × 2 × 1 box around the
            // origin, unlike Unity's real cylinder mesh.
            mesh.vertices = new[] { new Vector3(-0.5f, -1f, -0.5f), new Vector3(0.5f, 1f, 0.5f) };
            mesh.RecalculateBounds();
            return mesh as T;
        }
    }

    /// <summary>A sound; keeps its samples.</summary>
    public sealed class AudioClip : Object
    {
        private float[] _data = new float[0];

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        /// <summary>
        /// The stream flag is ignored. The sample buffer holds lengthSamples × channels floats, for
        /// example 100 samples × 2 channels = 200.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, _data, offsetSamples * channels, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }
    }

    /// <summary>A sound player; keeps its settings, plays nothing.</summary>
    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }

        public void Play() { }
        /// <summary>
        /// Ignores both arguments and plays nothing, like Play above.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }

    /// <summary>The listener; only the master volume is used.</summary>
    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3,
    }

    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1,
    }

    public enum AmbientMode
    {
        Skybox = 0,
        Trilight = 1,
        Flat = 3,
        Custom = 4,
    }

    public enum ReflectionProbeMode
    {
        Baked = 0,
        Realtime = 1,
        Custom = 2,
    }

    public enum ReflectionProbeRefreshMode
    {
        OnAwake = 0,
        EveryFrame = 1,
        ViaScripting = 2,
    }

    public enum ReflectionProbeTimeSlicingMode
    {
        AllFacesAtOnce = 0,
        IndividualFaces = 1,
        NoTimeSlicing = 2,
    }

    /// <summary>The render pipeline. It takes no render requests here, so callers fall back to Camera.Render.</summary>
    public abstract class RenderPipeline
    {
        /// <summary>A request to render a camera into a texture.</summary>
        public class StandardRequest
        {
            public RenderTexture destination;
        }

        public static bool SupportsRenderRequest<RequestData>(Camera camera, RequestData data) => false;

        public static void SubmitRenderRequest<RequestData>(Camera camera, RequestData data) { }
    }

    /// <summary>A post-processing setting and whether it overrides the defaults.</summary>
    public abstract class VolumeParameter
    {
        public bool overrideState { get; set; }
        internal VolumeParameter Copy() => (VolumeParameter)MemberwiseClone();
    }

    /// <summary>A post-processing setting of type T.</summary>
    public class VolumeParameter<T> : VolumeParameter
    {
        public VolumeParameter(T value = default, bool overrideState = false)
        {
            this.value = value;
            this.overrideState = overrideState;
        }

        public T value { get; set; }

        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }
    }

    /// <summary>One post-processing effect's settings in a profile.</summary>
    public class VolumeComponent : ScriptableObject
    {
        public bool active { get; set; } = true;

        internal IEnumerable<FieldInfo> ParameterFields() =>
            GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(f => typeof(VolumeParameter).IsAssignableFrom(f.FieldType));
    }

    /// <summary>A set of post-processing effects.</summary>
    public sealed class VolumeProfile : ScriptableObject
    {
        internal readonly List<VolumeComponent> Components = new List<VolumeComponent>();

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            component = Components.OfType<T>().FirstOrDefault();
            return component != null;
        }

        /// <summary>Adds the effect; with <paramref name="overrides"/> each of its settings overrides.</summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            // Unity throws when the profile already holds a component of this type, but this stub
            // adds a duplicate; TryGet then returns the first one added.
            T component = CreateInstance<T>();
            foreach (FieldInfo field in component.ParameterFields())
            {
                ((VolumeParameter)field.GetValue(component)).overrideState = overrides;
            }
            Components.Add(component);
            return component;
        }

        internal VolumeProfile Copy()
        {
            var copy = CreateInstance<VolumeProfile>();
            foreach (VolumeComponent component in Components)
            {
                var clone = (VolumeComponent)component.ShallowCopy();
                foreach (FieldInfo field in clone.ParameterFields()) field.SetValue(clone, ((VolumeParameter)field.GetValue(component)).Copy());
                copy.Components.Add(clone);
            }
            return copy;
        }
    }

    /// <summary>Post-processing for the cameras; stored only.</summary>
    public sealed class Volume : MonoBehaviour
    {
        private VolumeProfile _profile;

        public bool isGlobal { get; set; } = true;
        public VolumeProfile sharedProfile { get; set; }

        /// <summary>This volume's own copy of the shared profile (made on first use).</summary>
        public VolumeProfile profile
        {
            get => _profile ?? (_profile = sharedProfile != null ? sharedProfile.Copy() : ScriptableObject.CreateInstance<VolumeProfile>());
            set => _profile = value;
        }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum AntialiasingMode
    {
        None = 0,
        FastApproximateAntialiasing = 1,
        SubpixelMorphologicalAntiAliasing = 2,
    }

    public enum AntialiasingQuality
    {
        Low = 0,
        Medium = 1,
        High = 2,
    }

    public enum TonemappingMode
    {
        None = 0,
        Neutral = 1,
        ACES = 2,
    }

    public sealed class Bloom : VolumeComponent
    {
        public VolumeParameter<float> intensity = new VolumeParameter<float>(0f);
        public VolumeParameter<float> threshold = new VolumeParameter<float>(0.9f);
        public VolumeParameter<float> scatter = new VolumeParameter<float>(0.7f);
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public VolumeParameter<float> postExposure = new VolumeParameter<float>(0f);
        public VolumeParameter<float> contrast = new VolumeParameter<float>(0f);
        public VolumeParameter<float> saturation = new VolumeParameter<float>(0f);
    }

    public sealed class Tonemapping : VolumeComponent
    {
        public VolumeParameter<TonemappingMode> mode = new VolumeParameter<TonemappingMode>(TonemappingMode.None);
    }

    public sealed class Vignette : VolumeComponent
    {
        public VolumeParameter<float> intensity = new VolumeParameter<float>(0f);
    }

    public sealed class MotionBlur : VolumeComponent { }

    /// <summary>URP's per-camera settings; stored only.</summary>
    public sealed class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing { get; set; }
        public AntialiasingMode antialiasing { get; set; }
        public AntialiasingQuality antialiasingQuality { get; set; } = AntialiasingQuality.High;
    }

    public static class CameraExtensions
    {
        /// <summary>The camera's URP settings, added on first use.</summary>
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera) =>
            camera.GetComponent<UniversalAdditionalCameraData>() ?? camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
    }
}
