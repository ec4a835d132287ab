// Stand-in for Unity's object model (Object, GameObject, Component, Behaviour, MonoBehaviour,
// ScriptableObject): the component registry and queries, active/enabled with OnEnable/OnDisable,
// deferred Destroy with the destroyed-object "== null", DontDestroyOnLoad and Instantiate.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Whether FindObjectsByType sorts its results.</summary>
    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1,
    }

    /// <summary>Base of everything the engine owns. A destroyed object compares equal to null.</summary>
    public class Object
    {
        private string _name = "";

        /// <summary>Set when the object is destroyed (at the end of the frame after Destroy).</summary>
        internal bool IsDestroyed;

        /// <summary>Set by Destroy; the object goes at the end of the frame.</summary>
        internal bool DestroyPending;

        public string name
        {
            get => GetName();
            set => SetName(value);
        }

        internal virtual string GetName() => _name;
        internal virtual void SetName(string value) => _name = value ?? "";

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = (object)x == null || x.IsDestroyed;
            bool yNull = (object)y == null || y.IsDestroyed;
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsDestroyed;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => $"{name} ({GetType().Name})";

        /// <summary>Destroys the object at the end of the frame (a GameObject with its children and components).</summary>
        public static void Destroy(Object obj)
        {
            if ((object)obj == null || obj.IsDestroyed || obj.DestroyPending) return;
            obj.DestroyPending = true;
            Engine.PendingDestroy.Add(obj);
        }

        /// <summary>Keeps the object's root GameObject through scene loads.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            go.transform.root.gameObject.KeepOnLoad = true;
        }

        /// <summary>The first component of type T on an active GameObject, or null.</summary>
        public static T FindAnyObjectByType<T>() where T : Object => Engine.FindAll<T>().FirstOrDefault();

        /// <summary>Every component of type T on active GameObjects.</summary>
        public static T[] FindObjectsByType<T>() where T : Object => Engine.FindAll<T>().ToArray();

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>();

        /// <summary>Copies a GameObject (or a component's GameObject) with its children under a parent.</summary>
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            switch (original)
            {
                case GameObject go:
                    return Engine.CloneHierarchy(go, parent, instantiateInWorldSpace) as T;
                case Component component:
                    GameObject copy = Engine.CloneHierarchy(component.gameObject, parent, instantiateInWorldSpace);
                    int index = component.gameObject.Components.IndexOf(component);
                    return copy.Components[index] as T;
                default:
                    Object clone = original.ShallowCopy();
                    clone.DestroyPending = false;
                    clone.IsDestroyed = false;
                    return (T)clone;
            }
        }

        internal Object ShallowCopy() => (Object)MemberwiseClone();
    }

    /// <summary>An object in a scene: a Transform and the components added to it.</summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        internal bool KeepOnLoad;
        internal string Tag = "Untagged";

        public GameObject(string name)
        {
            this.name = name;
            Engine.Objects.Add(this);
            AddComponentOfType(typeof(Transform));
        }

        public Transform transform => (Transform)Components[0];

        public bool activeSelf { get; internal set; } = true;

        internal bool activeInHierarchy
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    if (!t.gameObject.activeSelf) return false;
                }
                return true;
            }
        }

        public int layer { get; set; }

        /// <summary>Activates or deactivates the object; OnEnable/OnDisable run for the behaviours this changes.</summary>
        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            bool before = activeInHierarchy;
            activeSelf = value;
            if (before != activeInHierarchy) Engine.ActiveChanged(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponentOfType(typeof(T));

        internal Component AddComponentOfType(Type type)
        {
            if (type == typeof(Transform) && Components.Count > 0) return transform;
            foreach (RequireComponent require in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type needed in require.Types)
                {
                    if (GetComponentOfType(needed) == null) AddComponentOfType(needed);
                }
            }
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            Components.Add(component);
            Engine.ComponentAdded(component);
            return component;
        }

        internal Component GetComponentOfType(Type type) => Components.FirstOrDefault(type.IsInstanceOfType);

        public T GetComponent<T>()
        {
            foreach (Component component in Components)
            {
                if (component is T found) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        /// <summary>Components of type T on this object and below, depth first; inactive objects only when asked.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            foreach (Component component in t.gameObject.Components)
            {
                if (component is T match) found.Add(match);
            }
            foreach (Transform child in t.Children.ToArray()) Collect(child, includeInactive, found);
        }
    }

    /// <summary>Something attached to a GameObject. Its name is the GameObject's.</summary>
    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        internal override string GetName() => gameObject != null ? gameObject.name : base.GetName();

        internal override void SetName(string value)
        {
            if (gameObject != null) gameObject.name = value;
            else base.SetName(value);
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public bool TryGetComponent<T>(out T component)
        {
            component = gameObject.GetComponent<T>();
            return component != null;
        }
    }

    /// <summary>A component that can be switched on and off.</summary>
    public class Behaviour : Component
    {
        private bool _enabled = true;

        /// <summary>Switching it fires OnEnable/OnDisable while the GameObject is active.</summary>
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                EnabledChanged();
            }
        }

        internal virtual void EnabledChanged() { }
    }

    /// <summary>A script: the engine sends it Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy and OnApplicationQuit.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal Messages Messages;
        internal bool Awoken, Started, Live;

        /// <summary>Order of creation, which orders behaviours of the same execution order.</summary>
        internal long Sequence;

        internal override void EnabledChanged()
        {
            if (!Awoken || IsDestroyed || !gameObject.activeInHierarchy) return;
            if (enabled) Engine.Enable(this);
            else Engine.Disable(this);
        }
    }

    /// <summary>An asset object not attached to a GameObject.</summary>
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    /// <summary>The message methods one MonoBehaviour type declares, found once by name.</summary>
    internal sealed class Messages
    {
        private static readonly Dictionary<Type, Messages> Cache = new Dictionary<Type, Messages>();

        public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy, OnApplicationQuit;
        public int Order;

        public static Messages For(Type type)
        {
            if (Cache.TryGetValue(type, out Messages messages)) return messages;
            messages = new Messages
            {
                Awake = Find(type, "Awake"),
                OnEnable = Find(type, "OnEnable"),
                Start = Find(type, "Start"),
                Update = Find(type, "Update"),
                LateUpdate = Find(type, "LateUpdate"),
                OnDisable = Find(type, "OnDisable"),
                OnDestroy = Find(type, "OnDestroy"),
                OnApplicationQuit = Find(type, "OnApplicationQuit"),
                Order = (type.GetCustomAttributes(typeof(DefaultExecutionOrder), true).FirstOrDefault() as DefaultExecutionOrder)?.order ?? 0,
            };
            Cache[type] = messages;
            return messages;
        }

        private static MethodInfo Find(Type type, string name)
        {
            const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo method = t.GetMethod(name, Flags, null, Type.EmptyTypes, null);
                if (method != null) return method;
            }
            return null;
        }
    }
}
