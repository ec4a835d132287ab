// Stand-in for Unity's Camera (Camera.main by the MainCamera tag, ScreenPointToRay and
// WorldToViewportPoint with real projection maths; drawing does nothing) and for physics: the
// colliders keep their shapes, and every cast finds no hit.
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

    /// <summary>A collision shape; only kept, never hit.</summary>
    public class Collider : Component
    {
        public bool isTrigger { get; set; }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
    }

    public sealed class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
    }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>Physics casts. There is no physics here: nothing is ever hit, and the game falls back to the ground plane and the grid.</summary>
    public static class Physics
    {
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            return false;
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => new RaycastHit[0];

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            return false;
        }

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => new RaycastHit[0];
    }
}
