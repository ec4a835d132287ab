// Stand-in for Unity's player loop and scene manager: the registry of live objects, the messages
// in DefaultExecutionOrder order (Awake/OnEnable, Start, Update, LateUpdate, OnDisable/OnDestroy),
// deferred destroys, scene loads by build index over the scenes a host registers, and quitting.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Networking;
using UnityEngine.UIElements;

namespace UnityEngine
{
    /// <summary>The engine's state and frame loop, driven by <see cref="StandIn"/>.</summary>
    internal static class Engine
    {
        /// <summary>Every GameObject not yet destroyed, in creation order (destroyed ones are swept out after each frame).</summary>
        public static readonly List<GameObject> Objects = new List<GameObject>();

        /// <summary>Objects given to Destroy, to go at the end of the frame.</summary>
        public static readonly List<Object> PendingDestroy = new List<Object>();

        /// <summary>The scenes a host registered, by build index.</summary>
        public static readonly List<KeyValuePair<string, Action>> Scenes = new List<KeyValuePair<string, Action>>();

        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly List<MonoBehaviour> ToActivate = new List<MonoBehaviour>();
        private static MonoBehaviour[] _ordered = new MonoBehaviour[0];
        private static bool _orderDirty;
        private static bool _buildingScene;
        private static long _sequence;

        public static int PendingScene = -1;
        public static bool QuitRequested;
        public static bool HasQuit;
        public static bool Started;

        public static long NextSequence() => ++_sequence;

        public static void ComponentAdded(Component component)
        {
            if (!(component is MonoBehaviour behaviour)) return;
            behaviour.Messages = Messages.For(behaviour.GetType());
            behaviour.Sequence = NextSequence();
            Behaviours.Add(behaviour);
            _orderDirty = true;
            // While a scene is built its scripts wait, so the host can wire their fields first.
            if (_buildingScene) ToActivate.Add(behaviour);
            else Activate(behaviour);
        }

        /// <summary>Awake (once) and OnEnable, when the object is active.</summary>
        private static void Activate(MonoBehaviour behaviour)
        {
            if (behaviour.IsDestroyed || !behaviour.gameObject.activeInHierarchy) return;
            if (!behaviour.Awoken)
            {
                behaviour.Awoken = true;
                Call(behaviour, behaviour.Messages.Awake);
            }
            if (behaviour.enabled && !behaviour.IsDestroyed && behaviour.gameObject.activeInHierarchy) Enable(behaviour);
        }

        public static void Enable(MonoBehaviour behaviour)
        {
            if (behaviour.Live) return;
            behaviour.Live = true;
            Call(behaviour, behaviour.Messages.OnEnable);
        }

        public static void Disable(MonoBehaviour behaviour)
        {
            if (!behaviour.Live) return;
            behaviour.Live = false;
            Call(behaviour, behaviour.Messages.OnDisable);
        }

        /// <summary>The object's active-in-hierarchy state flipped: its scripts and those below are enabled or disabled.</summary>
        public static void ActiveChanged(GameObject root)
        {
            var behaviours = new List<MonoBehaviour>();
            CollectActiveSelf(root.transform, behaviours);
            bool active = root.activeInHierarchy;
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (behaviour.IsDestroyed) continue;
                if (!active) Disable(behaviour);
                else if (!_buildingScene || behaviour.Awoken) Activate(behaviour);
            }
        }

        private static void CollectActiveSelf(Transform t, List<MonoBehaviour> found)
        {
            found.AddRange(t.gameObject.Components.OfType<MonoBehaviour>());
            foreach (Transform child in t.Children.ToArray())
            {
                if (child.gameObject.activeSelf) CollectActiveSelf(child, found);
            }
        }

        /// <summary>Runs one message, logging what it throws as Unity does.</summary>
        private static void Call(MonoBehaviour behaviour, MethodInfo method, params object[] arguments)
        {
            if (method == null) return;
            try
            {
                method.Invoke(behaviour, arguments);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        private static MonoBehaviour[] Ordered()
        {
            if (_orderDirty)
            {
                _ordered = Behaviours.Where(b => !b.IsDestroyed)
                    .OrderBy(b => b.Messages.Order).ThenBy(b => b.Sequence).ToArray();
                _orderDirty = false;
            }
            return _ordered;
        }

        /// <summary>One frame: time, input, web requests, Start, Update, UI scheduler, LateUpdate, destroys, scene load, quit.</summary>
        public static void RunFrame()
        {
            if (HasQuit) return;
            Time.Advance();
            UnityEngine.InputSystem.InputState.BeginFrame();
            UnityWebRequest.TickAll();

            foreach (MonoBehaviour behaviour in Ordered())
            {
                if (behaviour.Live && !behaviour.Started && !behaviour.IsDestroyed)
                {
                    behaviour.Started = true;
                    Call(behaviour, behaviour.Messages.Start);
                }
            }
            foreach (MonoBehaviour behaviour in Ordered())
            {
                if (behaviour.Messages.Update != null && behaviour.Live && behaviour.Started && !behaviour.IsDestroyed) Call(behaviour, behaviour.Messages.Update);
            }
            Scheduler.RunDue();
            foreach (MonoBehaviour behaviour in Ordered())
            {
                if (behaviour.Messages.LateUpdate != null && behaviour.Live && behaviour.Started && !behaviour.IsDestroyed) Call(behaviour, behaviour.Messages.LateUpdate);
            }

            ProcessDestroys();
            if (PendingScene >= 0)
            {
                int scene = PendingScene;
                PendingScene = -1;
                LoadScene(scene);
            }
            if (QuitRequested) Quit();
        }

        public static void ProcessDestroys()
        {
            if (PendingDestroy.Count == 0) return;
            while (PendingDestroy.Count > 0)
            {
                Object[] batch = PendingDestroy.ToArray();
                PendingDestroy.Clear();
                foreach (Object obj in batch) DestroyNow(obj);
            }
            Sweep();
        }

        private static void Sweep()
        {
            Objects.RemoveAll(o => o.IsDestroyed);
            if (Behaviours.RemoveAll(b => b.IsDestroyed) > 0) _orderDirty = true;
        }

        /// <summary>Destroys at once: OnDisable and OnDestroy for the scripts, then the object counts as null.</summary>
        private static void DestroyNow(Object obj)
        {
            if (obj.IsDestroyed) return;
            switch (obj)
            {
                case GameObject go:
                    go.transform.SetParentSilently(null);
                    DestroyTrees(new[] { go });
                    break;
                case Transform _:
                    Debug.LogError("Destroying a Transform is not allowed; destroy its GameObject.");
                    obj.DestroyPending = false;
                    break;
                case Component component:
                    if (component is MonoBehaviour behaviour)
                    {
                        Disable(behaviour);
                        if (behaviour.Awoken) Call(behaviour, behaviour.Messages.OnDestroy);
                    }
                    component.gameObject.Components.Remove(component);
                    component.IsDestroyed = true;
                    break;
                default:
                    obj.IsDestroyed = true;
                    break;
            }
        }

        /// <summary>Destroys whole trees together: every script's OnDisable, then every OnDestroy, then all count as null.</summary>
        private static void DestroyTrees(IEnumerable<GameObject> roots)
        {
            var all = new List<GameObject>();
            foreach (GameObject root in roots) CollectTree(root.transform, all);
            var scripts = all.SelectMany(o => o.Components.OfType<MonoBehaviour>()).ToList();
            foreach (MonoBehaviour script in scripts) Disable(script);
            foreach (MonoBehaviour script in scripts)
            {
                if (script.Awoken && !script.IsDestroyed) Call(script, script.Messages.OnDestroy);
            }
            foreach (GameObject o in all)
            {
                o.IsDestroyed = true;
                foreach (Component c in o.Components) c.IsDestroyed = true;
            }
        }

        private static void CollectTree(Transform t, List<GameObject> found)
        {
            found.Add(t.gameObject);
            foreach (Transform child in t.Children) CollectTree(child, found);
        }

        /// <summary>Every live component of type T on an active GameObject, in creation order.</summary>
        public static IEnumerable<T> FindAll<T>() where T : Object
        {
            // By index: objects made while a caller walks the results are appended, and none are
            // removed before the end of the frame.
            for (int i = 0; i < Objects.Count; i++)
            {
                GameObject go = Objects[i];
                if (go.IsDestroyed || !go.activeInHierarchy) continue;
                if (go is T self) yield return self;
                for (int c = 0; c < go.Components.Count; c++)
                {
                    if (go.Components[c] is T match && !match.IsDestroyed) yield return match;
                }
            }
        }

        /// <summary>Copies an object tree; the copy's scripts wake once the whole copy is in place.</summary>
        public static GameObject CloneHierarchy(GameObject source, Transform parent, bool worldSpace)
        {
            GameObject copy = CloneInactive(source);
            copy.transform.SetParent(parent, worldSpace);
            if (source.activeSelf)
            {
                copy.activeSelf = true;
                if (copy.activeInHierarchy) ActiveChanged(copy);
            }
            return copy;
        }

        private static GameObject CloneInactive(GameObject source)
        {
            var copy = new GameObject(source.name) { layer = source.layer, Tag = source.Tag, activeSelf = false };
            Transform from = source.transform, to = copy.transform;
            to.localPosition = from.localPosition;
            to.localRotation = from.localRotation;
            to.localScale = from.localScale;
            foreach (Component component in source.Components.Skip(1))
            {
                var clone = (Component)component.ShallowCopy();
                clone.gameObject = copy;
                clone.DestroyPending = false;
                if (clone is MonoBehaviour script) script.Awoken = script.Started = script.Live = false;
                copy.Components.Add(clone);
                ComponentAdded(clone);
            }
            foreach (Transform child in from.Children)
            {
                GameObject childCopy = CloneInactive(child.gameObject);
                childCopy.transform.SetParent(to, false);
                childCopy.activeSelf = child.gameObject.activeSelf;
            }
            return copy;
        }

        /// <summary>Unloads every object not kept through loads, builds the scene, then wakes its scripts in order.</summary>
        public static void LoadScene(int buildIndex)
        {
            if (buildIndex < 0 || buildIndex >= Scenes.Count)
            {
                Debug.LogError($"Scene with build index {buildIndex} is not registered.");
                return;
            }
            // As Unity unloads a scene: every script of it is disabled before any is destroyed.
            DestroyTrees(Objects.Where(go => !go.IsDestroyed && go.transform.parent == null && !go.KeepOnLoad).ToList());
            Sweep();
            _buildingScene = true;
            try
            {
                Scenes[buildIndex].Value?.Invoke();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            finally
            {
                _buildingScene = false;
            }
            MonoBehaviour[] waiting = ToActivate.OrderBy(b => b.Messages.Order).ThenBy(b => b.Sequence).ToArray();
            ToActivate.Clear();
            foreach (MonoBehaviour behaviour in waiting) Activate(behaviour);
        }

        /// <summary>The start-up: BeforeSceneLoad hooks, scene 0, AfterSceneLoad hooks.</summary>
        public static void Start()
        {
            if (Started) throw new InvalidOperationException("The first scene is already loaded.");
            Started = true;
            List<KeyValuePair<MethodInfo, RuntimeInitializeLoadType>> hooks = FindInitializers();
            RunHooks(hooks, before: true);
            LoadScene(0);
            RunHooks(hooks, before: false);
        }

        private static void RunHooks(List<KeyValuePair<MethodInfo, RuntimeInitializeLoadType>> hooks, bool before)
        {
            foreach (var hook in hooks)
            {
                if ((hook.Value != RuntimeInitializeLoadType.AfterSceneLoad) != before) continue;
                try
                {
                    hook.Key.Invoke(null, null);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException ?? e);
                }
            }
        }

        /// <summary>The [RuntimeInitializeOnLoadMethod] methods of every loaded assembly that uses this one.</summary>
        private static List<KeyValuePair<MethodInfo, RuntimeInitializeLoadType>> FindInitializers()
        {
            // The scripts' assembly may not be loaded yet, so the host's references are loaded first.
            foreach (AssemblyName reference in Assembly.GetEntryAssembly()?.GetReferencedAssemblies() ?? new AssemblyName[0])
            {
                try
                {
                    Assembly.Load(reference);
                }
                catch (Exception)
                {
                    // A reference that can't load has no hooks to run.
                }
            }
            string self = typeof(Engine).Assembly.GetName().Name;
            var hooks = new List<KeyValuePair<MethodInfo, RuntimeInitializeLoadType>>();
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.IsDynamic || !assembly.GetReferencedAssemblies().Any(r => r.Name == self)) continue;
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(t => t != null).ToArray();
                }
                foreach (Type type in types)
                {
                    foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() is RuntimeInitializeOnLoadMethodAttribute attribute)
                        {
                            hooks.Add(new KeyValuePair<MethodInfo, RuntimeInitializeLoadType>(method, attribute.loadType));
                        }
                    }
                }
            }
            return hooks;
        }

        /// <summary>OnApplicationQuit to every script, then everything is destroyed and the preferences saved.</summary>
        private static void Quit()
        {
            HasQuit = true;
            foreach (MonoBehaviour behaviour in Ordered())
            {
                if (behaviour.Awoken && !behaviour.IsDestroyed) Call(behaviour, behaviour.Messages.OnApplicationQuit);
            }
            DestroyTrees(Objects.Where(go => !go.IsDestroyed && go.transform.parent == null).ToList());
            Sweep();
            PlayerPrefs.Save();
        }
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>How a scene load treats the scenes already open.</summary>
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1,
    }

    /// <summary>Loads scenes by build index.</summary>
    public static class SceneManager
    {
        /// <summary>Loads the scene at the end of this frame; Single unloads everything not kept by DontDestroyOnLoad.</summary>
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode)
        {
            if (mode != LoadSceneMode.Single) Debug.LogWarning("Only LoadSceneMode.Single is supported; loading as Single.");
            Engine.PendingScene = sceneBuildIndex;
        }
    }

    /// <summary>The build list.</summary>
    public static class SceneUtility
    {
        /// <summary>The build index of the scene registered under that path, or -1.</summary>
        public static int GetBuildIndexByScenePath(string scenePath) =>
            Engine.Scenes.FindIndex(s => string.Equals(s.Key, scenePath, StringComparison.OrdinalIgnoreCase));
    }
}
