// Stand-in for the engine's object model: objects, game objects, components, transforms, the frame loop and time.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId;
        internal static readonly List<Object> Live = new List<Object>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();
        private readonly int _id = ++_nextId;
        private string _name = "";
        internal bool Destroyed;

        public Object() { Live.Add(this); }

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public int GetInstanceID() => _id;
        public T TryCast<T>() where T : class => this as T;

        private static bool IsNull(Object o) => o is null || o.Destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object o) => o is Object other ? this == other : o is null && Destroyed;
        public override int GetHashCode() => _id;

        public static void Destroy(Object o) { if (!IsNull(o) && !PendingDestroy.Contains(o)) PendingDestroy.Add(o); }
        /// <summary>
        /// Does nothing here; Unity moves the object into a scene that survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        // Active objects only: components and game objects must be active in the hierarchy.
        private static bool IsActive(Object o) => o is Component c ? c.gameObject.activeInHierarchy : o is not GameObject g || g.activeInHierarchy;
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => Live.OfType<T>().Where(o => !o.Destroyed && IsActive(o)).ToArray();
        internal static T[] All<T>() where T : Object => Live.OfType<T>().Where(o => !o.Destroyed).ToArray();

        internal static void Kill(Object o)
        {
            if (o.Destroyed) return;
            if (o is GameObject go)
            {
                foreach (Transform child in go.transform.Children.ToArray()) Kill(child.gameObject);
                foreach (Component c in go.Components.ToArray()) Kill(c);
                go.transform.Parent?.Children.Remove(go.transform);
            }
            else if (o is Component c)
            {
                if (c is Behaviour b && b.enabled && c.gameObject.activeInHierarchy) Lifecycle.Call(c, "OnDisable");
                if (c.Awoken) Lifecycle.Call(c, "OnDestroy");
                c.gameObject.Components.Remove(c);
            }
            o.Destroyed = true;
            Live.Remove(o);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (Type t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform { get; private set; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        private void Attach(Component c)
        {
            c.gameObject = this;
            if (c is Transform t) { transform = t; Components.Insert(0, t); }
            else Components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform) || Lifecycle.NeedsRect(type)) UseRectTransform();
            if (type == typeof(RectTransform)) return transform;
            ConstructorInfo ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(IntPtr) }, null);
            Component c = ctor != null ? (Component)ctor.Invoke(new object[] { IntPtr.Zero })
                : (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (activeInHierarchy) Lifecycle.Wake(c);
            return c;
        }

        // A UI object's plain Transform is replaced by a RectTransform holding the same place in the hierarchy.
        private void UseRectTransform()
        {
            if (transform is RectTransform) return;
            Transform old = transform;
            var rt = new RectTransform { gameObject = this, localScale = old.localScale };
            rt.Parent = old.Parent;
            if (old.Parent != null) old.Parent.Children[old.Parent.Children.IndexOf(old)] = rt;
            foreach (Transform child in old.Children) { child.Parent = rt; rt.Children.Add(child); }
            Components[0] = rt;
            transform = rt;
            old.Destroyed = true;
            Live.Remove(old);
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.FindInChildren<T>(includeInactive);

        public void SetActive(bool value)
        {
            if (_active == value) return;
            bool was = activeInHierarchy;
            _active = value;
            if (was != activeInHierarchy) Lifecycle.Activate(this, value);
        }
    }

    public class Component : Object
    {
        internal bool Awoken, Started;
        public Component() { }
        public Component(IntPtr ptr) { }
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        public Behaviour() { }
        public Behaviour(IntPtr ptr) : base(ptr) { }
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (Awoken && gameObject.activeInHierarchy) Lifecycle.Call(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => _enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr ptr) : base(ptr) { }
    }

    public class ScriptableObject : Object
    {
        public ScriptableObject() { }
        /// <summary>
        /// No Awake or OnEnable runs here; Unity calls both on a new ScriptableObject.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class Transform : Component
    {
        internal Transform Parent;
        internal readonly List<Transform> Children = new List<Transform>();
        private Vector3 _localPosition;

        public Transform parent { get => Parent; set => SetParent(value); }
        public Vector3 localScale { get; set; } = Vector3.one;
        public virtual Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Vector3 position
        {
            get => Parent == null ? localPosition : Parent.TransformPoint(localPosition);
            set => localPosition = Parent == null ? value : Parent.InverseTransformPoint(value);
        }
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];
        /// <summary>
        /// Only a direct child's exact name matches here; Unity's Find also follows paths split by
        /// slashes.
        /// </summary>
        public Transform Find(string n) => Children.FirstOrDefault(c => c.gameObject.name == n);

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 world = position;
            bool was = gameObject.activeInHierarchy;
            Parent?.Children.Remove(this);
            Parent = p;
            p?.Children.Add(this);
            if (worldPositionStays) position = world;
            if (was != gameObject.activeInHierarchy) Lifecycle.Activate(gameObject, !was);
        }

        /// <summary>
        /// Transforms have no rotation here: points map through position and scale only, where
        /// Unity also applies localRotation.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = localPosition + Vector3.Scale(localScale, p);
            return Parent == null ? local : Parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 v = (Parent == null ? p : Parent.InverseTransformPoint(p)) - localPosition;
            return new Vector3(v.x / localScale.x, v.y / localScale.y, localScale.z == 0f ? 0f : v.z / localScale.z);
        }

        internal T FindInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) return default;
            T own = gameObject.GetComponent<T>();
            if (own != null) return own;
            foreach (Transform child in Children)
            {
                T found = child.FindInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }
    }

    public static class Resources
    {
        // Inactive objects and objects without a game object (assets) too.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All<T>();
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        internal static void Advance()
        {
            float now = (float)Clock.Elapsed.TotalSeconds;
            unscaledDeltaTime = now - unscaledTime;
            unscaledTime = now;
            deltaTime = Math.Min(unscaledDeltaTime, 1f / 3f) * timeScale;
            time += deltaTime;
            frameCount++;
        }
    }

    public static class Random
    {
        private static readonly System.Random Rng = new System.Random();
        /// <summary>
        /// Never reaches 1 here, nor does the float Range reach max; in Unity both ends are
        /// inclusive.
        /// </summary>
        public static float value => (float)Rng.NextDouble();
        public static int Range(int min, int max) => max <= min ? min : Rng.Next(min, max);
        public static float Range(float min, float max) => min + (float)Rng.NextDouble() * (max - min);
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed here; Unity reports the current window or display size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class GUIUtility
    {
        /// <summary>
        /// Only a string in memory here; Unity reads and writes the system clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    // Finds the message methods (any visibility, declared anywhere up the chain) once per type and calls them.
    internal static class Lifecycle
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Cache = new Dictionary<(Type, string), MethodInfo>();

        internal static bool NeedsRect(Type t) => typeof(EventSystems.UIBehaviour).IsAssignableFrom(t) || typeof(Canvas).IsAssignableFrom(t);

        private static MethodInfo Find(Type type, string message)
        {
            if (Cache.TryGetValue((type, message), out MethodInfo m)) return m;
            for (Type t = type; m == null && t != null && t != typeof(Component); t = t.BaseType)
                m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return Cache[(type, message)] = m;
        }

        internal static void Call(Component c, string message)
        {
            MethodInfo m = Find(c.GetType(), message);
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine($"[engine] {c.GetType().Name}.{message}: {e.InnerException}"); }
        }

        internal static void Wake(Component c)
        {
            c.Awoken = true;
            Call(c, "Awake");
            if (c is Behaviour b && b.enabled && !c.Destroyed) Call(c, "OnEnable");
        }

        // Runs Awake/OnEnable or OnDisable down a hierarchy whose active-in-hierarchy state changed.
        internal static void Activate(GameObject go, bool on)
        {
            foreach (Component c in go.Components.ToArray())
            {
                if (on && !c.Awoken) Wake(c);
                else if (c.Awoken && c is Behaviour b && b.enabled) Call(c, on ? "OnEnable" : "OnDisable");
            }
            foreach (Transform child in go.transform.Children.ToArray()) if (child.gameObject.activeSelf) Activate(child.gameObject, on);
        }

        internal static void Tick(string message)
        {
            foreach (Component c in Object.Live.OfType<Component>().ToArray())
            {
                if (c.Destroyed || !c.Awoken || !(c is Behaviour b) || !b.enabled || !c.gameObject.activeInHierarchy) continue;
                if (!c.Started && message == "Update") { c.Started = true; Call(c, "Start"); }
                if (c.Started) Call(c, message);
            }
        }
    }

    /// <summary>The host's frame: time, input edges, Update, LateUpdate, then the frame's destroys.</summary>
    public static class HostLoop
    {
        public static void Frame()
        {
            Time.Advance();
            InputSystem.Keyboard.current.Step();
            InputSystem.Mouse.current.Step();
            Lifecycle.Tick("Update");
            Lifecycle.Tick("LateUpdate");
            while (Object.PendingDestroy.Count > 0)
            {
                Object[] batch = Object.PendingDestroy.ToArray();
                Object.PendingDestroy.Clear();
                foreach (Object o in batch) Object.Kill(o);
            }
        }
    }
}
