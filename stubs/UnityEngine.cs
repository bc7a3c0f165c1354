// Stand-in for the Unity engine: a plain object model (game objects, components, transforms, a
// frame loop) with only the members the plugin, the other stand-ins and the host call. It renders
// nothing and runs no physics.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsInactive
    {
        Exclude,
        Include
    }

    public enum FindObjectsSortMode
    {
        None
    }

    public class Object
    {
        private static int _nextInstanceId = 1;
        private readonly int _instanceId = _nextInstanceId++;
        internal bool destroyed;

        public virtual string name { get; set; }

        public int GetInstanceID() => _instanceId;

        private static readonly List<Object> PendingDestroy = new List<Object>();

        /// <summary>Takes effect at the end of the frame, as in Unity: until then the object is still there.</summary>
        public static void Destroy(Object obj)
        {
            if (obj != null && !PendingDestroy.Contains(obj))
                PendingDestroy.Add(obj);
        }

        internal static void DestroyPending()
        {
            foreach (Object obj in PendingDestroy.ToArray())
            {
                if (obj is GameObject go)
                    go.DestroyTree();
                else if (obj is Component component && !component.destroyed)
                    component.gameObject.RemoveComponent(component);
            }

            PendingDestroy.Clear();
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        }

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            return GameObject.Scene
                .Where(go => findObjectsInactive == FindObjectsInactive.Include || go.activeInHierarchy)
                .SelectMany(go => go.GetComponents<T>())
                .ToArray();
        }

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            if (aNull || bNull)
                return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;

        public override int GetHashCode() => _instanceId;
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> Scene = new List<GameObject>();
        private readonly List<Component> _components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            _components.Add(transform);
            Scene.Add(this);
        }

        public Transform transform { get; }

        public bool activeInHierarchy => !destroyed && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>Activating runs Awake on the components that have not had it yet, as Unity does.</summary>
        public void SetActive(bool value)
        {
            _activeSelf = value;
            // Only Awake is sent. Unity also sends OnEnable on activation and OnDisable on
            // deactivation, and this stub sends neither.
            if (activeInHierarchy)
            {
                foreach (Component component in GetComponentsInChildren<Component>(false))
                    Awaken(component);
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Runs the component's Awake at once when the object is active, as Unity does.</summary>
        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.gameObject = this;
            _components.Add(component);
            // Unity follows Awake with OnEnable here; this stub sends Awake alone.
            if (activeInHierarchy)
                Awaken(component);
            return component;
        }

        private static void Awaken(Component component)
        {
            if (component.awoken)
                return;

            component.awoken = true;
            MessageSender.Send(component, "Awake");
        }

        public T GetComponent<T>() => GetComponents<T>().FirstOrDefault();

        public Component GetComponent(string type) => _components.FirstOrDefault(c => c.GetType().Name == type);

        public T[] GetComponents<T>() => _components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();

        /// <summary>The type may be an interface.</summary>
        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            var found = new List<Component>();
            if (!includeInactive && !activeInHierarchy)
                return found.ToArray();

            found.AddRange(_components.Where(type.IsInstanceOfType));
            for (int i = 0; i < transform.childCount; i++)
                found.AddRange(transform.GetChild(i).gameObject.GetComponentsInChildren(type, includeInactive));
            return found.ToArray();
        }

        internal IEnumerable<Component> Components => _components;

        internal void RemoveComponent(Component component)
        {
            // OnDestroy goes to every component, even one never awoken. Unity sends OnDisable
            // first, and sends OnDestroy only if the object was once active.
            MessageSender.Send(component, "OnDestroy");
            component.destroyed = true;
            _components.Remove(component);
        }

        internal void DestroyTree()
        {
            if (destroyed)
                return;

            for (int i = transform.childCount - 1; i >= 0; i--)
                transform.GetChild(i).gameObject.DestroyTree();
            foreach (Component component in _components.ToArray())
                RemoveComponent(component);
            transform.parent = null;
            destroyed = true;
            Scene.Remove(this);
        }
    }

    public class Component : Object
    {
        internal bool awoken;

        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public Component GetComponent(string type) => gameObject.GetComponent(type);

        public T[] GetComponents<T>() => gameObject.GetComponents<T>();

        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        private readonly List<Transform> _children = new List<Transform>();
        private Transform _parent;

        /// <summary>World position; moving a parent does not carry its children.</summary>
        public Vector3 position { get; set; }

        public Quaternion rotation { get; set; } = Quaternion.identity;

        public Transform parent
        {
            get => _parent;
            set
            {
                _parent?._children.Remove(this);
                _parent = value;
                _parent?._children.Add(this);
            }
        }

        public int childCount => _children.Count;

        public Transform GetChild(int index) => _children[index];
    }

    /// <summary>
    /// The frame loop: advances Time.time, sends Update to every live, active MonoBehaviour that
    /// has one and, at the end of the frame, destroys what was marked, as Unity does each frame.
    /// </summary>
    public static class PlayerLoop
    {
        public static void Step(float deltaTime)
        {
            // Only Update is sent. Unity also sends Start before a behaviour's first Update, plus
            // FixedUpdate and LateUpdate, none of which run here.
            Time.time += deltaTime;
            foreach (GameObject go in GameObject.Scene.ToArray())
            {
                foreach (Component component in go.Components.ToArray())
                {
                    // No enabled flag is checked, since Behaviour here has none; Unity skips
                    // Update on disabled behaviours.
                    if (component is MonoBehaviour && go.activeInHierarchy && !component.destroyed)
                        MessageSender.Send(component, "Update");
                }
            }

            Object.DestroyPending();
        }
    }

    internal static class MessageSender
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Calls a parameterless message method, private or not, as Unity does.</summary>
        public static void Send(Component component, string message)
        {
            Type type = component.GetType();
            if (!Methods.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[(type, message)] = method;
            }

            method?.Invoke(component, null);
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        /// <summary>Rotation about z, then x, then y, in degrees.</summary>
        public static Quaternion Euler(float x, float y, float z)
        {
            Quaternion Axis(float degrees, float ax, float ay, float az)
            {
                float half = degrees * Mathf.PI / 360f;
                float s = Mathf.Sin(half);
                return new Quaternion(ax * s, ay * s, az * s, Mathf.Cos(half));
            }

            return Axis(y, 0f, 1f, 0f) * Axis(x, 1f, 0f, 0f) * Axis(z, 0f, 0f, 1f);
        }

        /// <summary>Turns the forward axis (z) towards forward, keeping up as up.</summary>
        public static Quaternion LookRotation(Vector3 forward)
        {
            float yaw = (float)Math.Atan2(forward.x, forward.z) * 180f / Mathf.PI;
            float pitch = -(float)Math.Atan2(forward.y, Math.Sqrt(forward.x * forward.x + forward.z * forward.z)) * 180f / Mathf.PI;
            return Euler(pitch, yaw, 0f);
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;

        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);

        public static bool Approximately(float a, float b)
        {
            return Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8f);
        }
    }

    public static class Random
    {
        private static readonly System.Random Source = new System.Random();

        /// <summary>
        /// NextDouble never returns 1, so value stays below 1 and Range never reaches maxInclusive.
        /// In Unity, both ends are inclusive.
        /// </summary>
        public static float value => (float)Source.NextDouble();

        public static float Range(float minInclusive, float maxInclusive) => minInclusive + value * (maxInclusive - minInclusive);

        public static Vector3 insideUnitSphere
        {
            get
            {
                Vector3 point;
                do
                {
                    point = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                }
                while (point.sqrMagnitude > 1f);
                return point;
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>Only here so that the plugin's using directive resolves.</summary>
    public static class SceneManager
    {
    }
}
