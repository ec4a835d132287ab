// Stand-in for Unity's Transform: the parent/child hierarchy and position, rotation and scale,
// local and world (world = parent position + parent rotation * (parent scale * local)).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Whether a rotation is about the object's own axes or the world's.</summary>
    public enum Space
    {
        World = 0,
        Self = 1,
    }

    /// <summary>Position, rotation and scale of a GameObject, and its place in the hierarchy.</summary>
    public sealed class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => _parent;
            set => SetParent(value, true);
        }

        internal Transform root
        {
            get
            {
                Transform t = this;
                while (t._parent != null) t = t._parent;
                return t;
            }
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.position + _parent.rotation * Vector3.Scale(_parent.lossyScale, localPosition);
            set => localPosition = _parent == null ? value : Divide(Quaternion.Inverse(_parent.rotation) * (value - _parent.position), _parent.lossyScale);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        /// <summary>The world scale, taken as the product of the scales up the hierarchy.</summary>
        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 forward => rotation * Vector3.forward;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation)
        {
            this.localPosition = localPosition;
            this.localRotation = localRotation;
        }

        public void Rotate(Vector3 eulers, Space relativeTo) => Rotate(eulers.x, eulers.y, eulers.z, relativeTo);

        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo)
        {
            Quaternion turn = Quaternion.Euler(xAngle, yAngle, zAngle);
            if (relativeTo == Space.Self) localRotation = (localRotation * turn).Normalised();
            else rotation = (turn * rotation).Normalised();
        }

        /// <summary>Moves this transform under <paramref name="parent"/> (null: to the top), keeping its world pose when asked.</summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if ((object)parent == _parent) return;
            for (Transform t = parent; t != null; t = t._parent)
            {
                if (t == this) return; // a transform can't go under itself
            }
            bool wasActive = gameObject.activeInHierarchy;
            bool kept = root.gameObject.KeepOnLoad;
            Vector3 worldPosition = position, worldScale = lossyScale;
            Quaternion worldRotation = rotation;
            _parent?.Children.Remove(this);
            _parent = parent;
            _parent?.Children.Add(this);
            if (worldPositionStays)
            {
                rotation = worldRotation;
                position = worldPosition;
                localScale = _parent == null ? worldScale : Divide(worldScale, _parent.lossyScale);
            }
            // A top-level object stays in the scene it was in (kept through loads or not).
            gameObject.KeepOnLoad = parent == null && kept;
            if (wasActive != gameObject.activeInHierarchy) Engine.ActiveChanged(gameObject);
        }

        /// <summary>Detaches or attaches without keeping the world pose or firing anything (for destroying).</summary>
        internal void SetParentSilently(Transform parent)
        {
            _parent?.Children.Remove(this);
            _parent = parent;
            _parent?.Children.Add(this);
        }

        /// <summary>The child of that name (a path "a/b" goes down several levels), or null.</summary>
        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.Children)
                {
                    if (child.name == part)
                    {
                        next = child;
                        break;
                    }
                }
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        /// <summary>The children at the moment of the call, so they can be destroyed or moved while enumerating.</summary>
        public IEnumerator GetEnumerator() => Children.ToArray().GetEnumerator();

        private static Vector3 Divide(Vector3 a, Vector3 b) =>
            new Vector3(b.x != 0f ? a.x / b.x : 0f, b.y != 0f ? a.y / b.y : 0f, b.z != 0f ? a.z / b.z : 0f);
    }
}
