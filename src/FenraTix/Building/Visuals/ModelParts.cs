/*
 * Builds a model's parts as child GameObjects under Root, each with a shared mesh, a material and
 * shadow settings, and records every renderer it creates in Renderers. Box, Cylinder, Surface,
 * CustomMesh and Segment all go through CreatePart. Spin and Oscillate attach the Spinner and
 * Oscillator components, which animate parts each frame.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FenraTix.Building.Visuals
{
    /// <summary>
    /// Composes each building model from simple primitive pieces. Ghosts opt out of
    /// shadows and all per-frame motion helpers.
    /// </summary>
    public sealed class ModelParts
    {
        private readonly Mesh _cube;
        private readonly Mesh _cylinder;
        private readonly Mesh _surface;
        /// <summary>
        /// Filled by CreatePart in creation order and exposed read-only through Renderers.
        /// </summary>
        private readonly List<MeshRenderer> _renderers = new();

        public ModelParts(Transform root, Mesh cube, Mesh cylinder, Mesh surface, bool isGhost)
        {
            Root = root;
            IsGhost = isGhost;
            _cube = cube;
            _cylinder = cylinder;
            _surface = surface;
        }

        public Transform Root { get; }
        public bool IsGhost { get; }
        public IReadOnlyList<MeshRenderer> Renderers => _renderers;

        public Transform Box(Vector3 center, Vector3 size, Material material) =>
            Box(Root, center, size, material, Quaternion.identity);

        public Transform Box(Transform parent, Vector3 center, Vector3 size, Material material, Quaternion rotation) =>
            CreatePart("Box", _cube, parent, center, rotation, size, material);

        public Transform Cylinder(Vector3 center, float radius, float height, Material material) =>
            Cylinder(Root, center, radius, height, material, Quaternion.identity);

        public Transform Cylinder(
            Transform parent,
            Vector3 center,
            float radius,
            float height,
            Material material,
            Quaternion rotation)
        {
            // Unity's primitive cylinder is two units high and radius 0.5.
            Vector3 scale = new(radius * 2f, height * 0.5f, radius * 2f);
            // Example: radius 0.3 and height 1 give a scale of (0.6, 0.5, 0.6).
            return CreatePart("Cylinder", _cylinder, parent, center, rotation, scale, material);
        }

        /// <summary>
        /// size.x and size.y scale the X and Z axes, while Y stays at 1.
        /// </summary>
        public Transform Surface(Vector3 center, Vector2 size, Material material) =>
            CreatePart("Surface", _surface, Root, center, Quaternion.identity, new Vector3(size.x, 1f, size.y), material);

        /// <summary>
        /// The part takes the mesh's own name and is not scaled.
        /// </summary>
        public Transform CustomMesh(Mesh mesh, Vector3 center, Material material) =>
            CreatePart(mesh.name, mesh, Root, center, Quaternion.identity, Vector3.one, material);

        /// <summary>
        /// Lays a box along the ground-plane line between two points at height y, with the 2D y
        /// coordinate mapped to world Z.
        /// </summary>
        public Transform Segment(
            Vector2 from,
            Vector2 to,
            float y,
            float width,
            float height,
            Material material,
            float overlap = 0f)
        {
            Vector2 segment = to - from;
            Vector2 midpoint = (from + to) * 0.5f;
            // Yaw is measured from +Z toward +X, so the box's length axis lines up with the
            // segment. For example, going from (0, 0) to (1, 0) gives 90 degrees.
            float yaw = Mathf.Atan2(segment.x, segment.y) * Mathf.Rad2Deg;
            // Overlap lengthens the box by half its value at each end, because the box stays
            // centred on the midpoint.
            return Box(
                Root,
                new Vector3(midpoint.x, y, midpoint.y),
                new Vector3(width, height, segment.magnitude + overlap),
                material,
                Quaternion.Euler(0f, yaw, 0f));
        }

        /// <summary>
        /// Creates an empty child transform at localPosition, which can serve as a rotation centre
        /// for child parts.
        /// </summary>
        public Transform Pivot(Transform parent, Vector3 localPosition)
        {
            var pivot = new GameObject("Pivot").transform;
            pivot.SetParent(parent, false);
            pivot.localPosition = localPosition;
            return pivot;
        }

        public void Spin(Transform pivot, float degreesPerSecond)
        {
            if (!IsGhost)
                pivot.gameObject.AddComponent<Spinner>().Configure(degreesPerSecond);
        }

        public void Oscillate(Transform part, float amplitude, float period)
        {
            if (!IsGhost)
                part.gameObject.AddComponent<Oscillator>().Configure(amplitude, period);
        }

        private Transform CreatePart(
            string partName,
            Mesh mesh,
            Transform parent,
            Vector3 localPosition,
            Quaternion localRotation,
            Vector3 localScale,
            Material material)
        {
            var gameObject = new GameObject(partName);
            var transform = gameObject.transform;
            // Passing false keeps the given values as coordinates local to the parent rather than
            // world coordinates.
            transform.SetParent(parent, false);
            transform.SetLocalPositionAndRotation(localPosition, localRotation);
            transform.localScale = localScale;

            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = gameObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = IsGhost
                ? UnityEngine.Rendering.ShadowCastingMode.Off
                : UnityEngine.Rendering.ShadowCastingMode.On;
            renderer.receiveShadows = !IsGhost;
            _renderers.Add(renderer);
            return transform;
        }
    }

    /// <summary>
    /// Turns its object around its local Y axis at a fixed rate each frame.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class Spinner : MonoBehaviour
    {
        /// <summary>
        /// Degrees per second. Negative values spin the other way.
        /// </summary>
        [SerializeField] private float _degreesPerSecond = 90f;

        public void Configure(float degreesPerSecond) => _degreesPerSecond = degreesPerSecond;

        private void Update() =>
            transform.Rotate(0f, _degreesPerSecond * Time.deltaTime, 0f, Space.Self);
    }

    /// <summary>
    /// Bobs its object below a rest position in a smooth periodic motion.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class Oscillator : MonoBehaviour
    {
        [SerializeField] private float _amplitude = 0.2f;
        /// <summary>
        /// Period in seconds of one full down-and-up cycle.
        /// </summary>
        [SerializeField, Min(0.01f)] private float _period = 1f;
        private Vector3 _restPosition;

        public void Configure(float amplitude, float period)
        {
            _amplitude = amplitude;
            _period = period;
        }

        /// <summary>
        /// The rest position is read in Start, so it includes any local position set after
        /// AddComponent in the same frame.
        /// </summary>
        private void Start() => _restPosition = transform.localPosition;

        private void Update()
        {
            // Blend runs from 0 to 1, so the object dips below rest by up to amplitude and never
            // rises above it. With period 1 at time 0.25 s, the sine reaches 1 and the dip is the
            // full amplitude.
            float blend = 0.5f + 0.5f * Mathf.Sin(Time.time * 2f * Mathf.PI / _period);
            transform.localPosition = _restPosition + Vector3.down * (_amplitude * blend);
        }
    }
}
