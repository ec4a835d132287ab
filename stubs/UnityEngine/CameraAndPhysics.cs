// Stand-in for Unity's Camera (Camera.main by the MainCamera tag, ScreenPointToRay and
// WorldToViewportPoint with real projection maths; drawing does nothing) and for physics: ray and
// sphere casts meet box and sphere colliders; mesh colliders are never hit.
using System;
using System.Linq;

namespace UnityEngine
{
    /// <summary>What a camera clears its view to.</summary>
    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4,
    }

    /// <summary>A view into the world. Looks along its +Z; the screen's origin is its bottom left.</summary>
    public sealed class Camera : Behaviour
    {
        /// <summary>The first enabled camera on an active object tagged MainCamera (see StandIn.SetMainCamera).</summary>
        public static Camera main => Engine.FindAll<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.Tag == "MainCamera");

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }

        private float PixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        private float PixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        private float Aspect => PixelHeight > 0 ? PixelWidth / PixelHeight : 1f;
        private float HalfHeightAtOne => (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        /// <summary>The ray from the camera through a screen point (pixels), starting on the near plane.</summary>
        public Ray ScreenPointToRay(Vector3 pos)
        {
            float vx = pos.x / PixelWidth * 2f - 1f, vy = pos.y / PixelHeight * 2f - 1f;
            Transform t = transform;
            if (orthographic)
            {
                var offset = new Vector3(vx * orthographicSize * Aspect, vy * orthographicSize, nearClipPlane);
                return new Ray(t.position + t.rotation * offset, t.forward);
            }
            float h = HalfHeightAtOne;
            var direction = new Vector3(vx * h * Aspect, vy * h, 1f);
            return new Ray(t.position + t.rotation * (direction * nearClipPlane), t.rotation * direction);
        }

        /// <summary>A world point in viewport terms: x and y 0..1 across the view, z the distance in front of the camera.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float halfHeight = orthographic ? orthographicSize : HalfHeightAtOne * local.z;
            if (Math.Abs(halfHeight) < 1e-6f) halfHeight = 1e-6f;
            float x = local.x / (halfHeight * Aspect), y = local.y / halfHeight;
            return new Vector3((x + 1f) * 0.5f, (y + 1f) * 0.5f, local.z);
        }

        /// <summary>Draws nothing.</summary>
        public void Render() { }
    }

    /// <summary>Whether casts hit trigger colliders.</summary>
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2,
    }

    /// <summary>What a cast hit.</summary>
    public struct RaycastHit
    {
        public float distance { get; set; }
        public Vector3 point { get; set; }
        public Collider collider { get; set; }
    }

    /// <summary>A collision shape that casts can hit.</summary>
    public class Collider : Component
    {
        public bool isTrigger { get; set; }

        /// <summary>Where a ray (direction of length 1) grown by <paramref name="radius"/> first meets the shape: its distance, 0 when it starts inside, or null for none.</summary>
        internal virtual float? Cast(Vector3 origin, Vector3 direction, float radius) => null;
    }

    /// <summary>A box of <see cref="size"/> around its transform, turned and scaled with it.</summary>
    public sealed class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;

        internal override float? Cast(Vector3 origin, Vector3 direction, float radius)
        {
            // In the box's own space the ray keeps its distances (the direction is scaled too),
            // and a sphere cast is a ray against the box grown by the radius.
            Quaternion inverse = Quaternion.Inverse(transform.rotation);
            Vector3 scale = transform.lossyScale;
            Vector3 o = Divide(inverse * (origin - transform.position), scale), d = Divide(inverse * direction, scale);
            Vector3 half = size * 0.5f + Divide(new Vector3(radius, radius, radius), scale);
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            if (!Slab(o.x, d.x, Math.Abs(half.x), ref near, ref far) || !Slab(o.y, d.y, Math.Abs(half.y), ref near, ref far)
                || !Slab(o.z, d.z, Math.Abs(half.z), ref near, ref far) || far < 0f)
            {
                return null;
            }
            return Math.Max(0f, near);
        }

        private static Vector3 Divide(Vector3 v, Vector3 by) => new Vector3(v.x / by.x, v.y / by.y, v.z / by.z);

        private static bool Slab(float origin, float direction, float half, ref float near, ref float far)
        {
            if (Math.Abs(direction) < 1e-9f) return Math.Abs(origin) <= half;
            float a = (-half - origin) / direction, b = (half - origin) / direction;
            near = Math.Max(near, Math.Min(a, b));
            far = Math.Min(far, Math.Max(a, b));
            return near <= far;
        }
    }

    /// <summary>A ball of <see cref="radius"/> (times the largest scale) around its transform.</summary>
    public sealed class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;

        internal override float? Cast(Vector3 origin, Vector3 direction, float radius)
        {
            Vector3 scale = transform.lossyScale;
            float reach = this.radius * Math.Max(Math.Abs(scale.x), Math.Max(Math.Abs(scale.y), Math.Abs(scale.z))) + radius;
            Vector3 toCentre = transform.position - origin;
            float along = Vector3.Dot(toCentre, direction), miss = toCentre.sqrMagnitude - along * along;
            if (miss > reach * reach) return null;
            float half = (float)Math.Sqrt(reach * reach - miss);
            return along + half < 0f ? null : Math.Max(0f, along - half);
        }
    }

    /// <summary>A mesh's shape; casts pass through it (the game then falls back to the ground plane).</summary>
    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>Ray and sphere casts against the box and sphere colliders of active objects, by layer.</summary>
    public static class Physics
    {
        /// <summary>Every layer but 2, "Ignore Raycast".</summary>
        private const int DefaultRaycastLayers = ~(1 << 2);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
            => Nearest(Hits(ray.origin, 0f, ray.direction, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal, true), out hitInfo);

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Hits(ray.origin, 0f, ray.direction, maxDistance, layerMask, queryTriggerInteraction, true);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Nearest(Hits(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Hits(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, false);

        /// <summary>The colliders the cast meets within reach. A ray does not hit a collider it starts inside; a sphere cast hits it at distance 0.</summary>
        private static RaycastHit[] Hits(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers, bool ray)
        {
            direction = direction.normalized;
            var hits = new System.Collections.Generic.List<RaycastHit>();
            foreach (Collider collider in Engine.FindAll<Collider>())
            {
                if ((layerMask & (1 << collider.gameObject.layer)) == 0 || (collider.isTrigger && triggers == QueryTriggerInteraction.Ignore)) continue;
                float? distance = collider.Cast(origin, direction, radius);
                if (distance is float d && d <= maxDistance && !(ray && d == 0f))
                {
                    hits.Add(new RaycastHit { distance = d, point = origin + direction * d, collider = collider });
                }
            }
            return hits.ToArray();
        }

        private static bool Nearest(RaycastHit[] hits, out RaycastHit hitInfo)
        {
            hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Length > 0;
        }
    }
}
