// Stand-in for the Unity engine (UnityEngine, UnityEngine.AI): only the members the plug-in and the stand-in game
// use, plainly. Transforms only move (no parent rotation or scale), colliders are axis-aligned boxes, layers are not
// kept, and Engine is the stand-in's own frame loop: it calls Awake, FixedUpdate, Update and LateUpdate as Unity would.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool destroyed;
        internal bool keep;

        // As in Unity, a destroyed object equals null.
        private static bool Gone(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => Gone(a) ? Gone(b) : !Gone(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Gone(o);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// This takes effect at once, so the object equals null on the next line; Unity waits until
        /// the end of the frame to destroy it.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (Gone(o)) return;
            o.destroyed = true;
            if (o is Component c) c.gameObject.components.Remove(c);
            if (o is GameObject go)
            {
                foreach (var part in go.components) part.destroyed = true;
                foreach (var child in go.transform.children.ToArray()) Destroy(child.gameObject);
                go.transform.parent?.children.Remove(go.transform);
                Engine.Objects.Remove(go);
            }
        }

        public static void DontDestroyOnLoad(Object o) => o.keep = true;

        public static T[] FindObjectsOfType<T>() where T : Object =>
            Engine.Objects.SelectMany(g => g.components).OfType<T>().Where(c => !c.destroyed).ToArray();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();
        public Transform transform { get; }

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = (Transform)AddComponent(typeof(Transform));
            Engine.Objects.Add(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // Unity calls Awake as the component is added.
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            c.name = name;
            components.Add(c);
            Engine.Call(c, "Awake");
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>() where T : class =>
            GetComponent<T>() ?? transform.children.Select(t => t.gameObject.GetComponentInChildren<T>()).FirstOrDefault(c => c != null);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() where T : class => gameObject.GetComponentInChildren<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour { }

    public enum Space { World }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new();
        private Transform _parent;
        public Vector3 localPosition;
        public Vector3 eulerAngles;

        public Vector3 position
        {
            get => _parent != null ? _parent.position + localPosition : localPosition;
            set => localPosition = _parent != null ? value - _parent.position : value;
        }

        // As Unity's parent setter, the world position stays.
        public Transform parent
        {
            get => _parent;
            set
            {
                var world = position;
                _parent?.children.Remove(this);
                _parent = value;
                value?.children.Add(this);
                position = world;
            }
        }

        public Vector3 InverseTransformPoint(Vector3 point) => point - position;
        public Vector3 InverseTransformVector(Vector3 vector) => vector;
        public void Rotate(Vector3 eulers, Space relativeTo) => eulerAngles += eulers;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public float magnitude => (float)Math.Sqrt(x * x + y * y);
        public Vector2 normalized => magnitude > 1e-5f ? this * (1f / magnitude) : default;
        public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        /// <summary>
        /// Any index other than 0 or 1 gives z here, where Unity throws for an index outside 0 to
        /// 2.
        /// </summary>
        public float this[int i] => i == 0 ? x : i == 1 ? y : z;
        public static Vector3 zero => default;
        public static Vector3 up => new(0f, 1f, 0f);
        public static Vector3 down => new(0f, -1f, 0f);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
        // As in Unity, vectors closer than 1e-5 are equal.
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).magnitude < 1e-5f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && this == v;
        public override int GetHashCode() => (x, y, z).GetHashCode();
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Abs(float v) => Math.Abs(v);
        public static float Sqrt(float v) => (float)Math.Sqrt(v);
        public static float Sin(float v) => (float)Math.Sin(v);
        public static float Exp(float v) => (float)Math.Exp(v);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static bool Approximately(float a, float b) =>
            Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8f);
    }

    public static class Time
    {
        public static float time, deltaTime, fixedDeltaTime = 0.02f;
    }

    public static class Random
    {
        private static System.Random _r = new();
        public static void InitState(int seed) => _r = new System.Random(seed);
        /// <summary>
        /// NextDouble never gives 1, while Unity's value can be 1.
        /// </summary>
        public static float value => (float)_r.NextDouble();
        public static float Range(float min, float max) => min + (max - min) * value;
        public static int Range(int min, int max) => max > min ? _r.Next(min, max) : min;
        public static Vector2 insideUnitCircle
        {
            get
            {
                var a = value * 2f * Mathf.PI;
                var r = Mathf.Sqrt(value);
                return new Vector2((float)Math.Cos(a) * r, (float)Math.Sin(a) * r);
            }
        }
        /// <summary>
        /// This normalizes a point drawn in a cube, so directions toward the cube's corners come up
        /// more often than in Unity's even spread over the sphere, and a draw near the centre gives
        /// zero.
        /// </summary>
        public static Vector3 onUnitSphere => new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)).normalized;
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 min => center - size / 2f;
        public Vector3 max => center + size / 2f;
        public bool Contains(Vector3 p) =>
            p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z;
    }

    // An axis-aligned box of the given size around its object.
    public class Collider : Component
    {
        public Vector3 size = new(1f, 1f, 1f);
        public bool isTrigger;
        public Bounds bounds => new(transform.position, size);
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Collider collider;
    }

    public enum QueryTriggerInteraction { Ignore, Collide }

    public static class Physics
    {
        public static Vector3 gravity = new(0f, -9.81f, 0f);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction query) =>
            Raycast(start, end - start, out _, (end - start).magnitude, layerMask, query);

        // The nearest box the ray enters within maxDistance; a box the ray starts in is not hit, as in Unity.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance,
            int layerMask, QueryTriggerInteraction query)
        {
            hit = default;
            var d = direction.normalized;
            var best = float.MaxValue;
            foreach (var c in Object.FindObjectsOfType<Collider>())
            {
                if (c.isTrigger && query == QueryTriggerInteraction.Ignore) continue;
                var b = c.bounds;
                float near = float.MinValue, far = float.MaxValue;
                for (var i = 0; i < 3; i++)
                {
                    if (Math.Abs(d[i]) < 1e-8f)
                    {
                        if (origin[i] < b.min[i] || origin[i] > b.max[i]) far = -1f;
                        continue;
                    }
                    var t1 = (b.min[i] - origin[i]) / d[i];
                    var t2 = (b.max[i] - origin[i]) / d[i];
                    near = Math.Max(near, Math.Min(t1, t2));
                    far = Math.Min(far, Math.Max(t1, t2));
                }
                if (near > far || near < 0f || near > maxDistance || near >= best) continue;
                best = near;
                hit = new RaycastHit { point = origin + d * near, collider = c };
            }
            return hit.collider != null;
        }
    }

    public enum ForceMode { Acceleration }

    // Gravity and forces change the velocity at each physics step; positions are not moved.
    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public bool isKinematic;
        public bool useGravity = true;

        /// <summary>
        /// The mode is ignored and the velocity changes at once, where Unity applies an added force
        /// during the next physics step.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (!isKinematic) velocity += force * Time.fixedDeltaTime;
        }
    }

    public class CharacterController : Component
    {
        /// <summary>
        /// Here it can be set and this stub never changes it; in Unity it is read-only and set by
        /// Move.
        /// </summary>
        public bool isGrounded = true;
    }

    public class Animator : Behaviour
    {
        public float speed = 1f;
    }

    public static class Engine
    {
        internal static readonly List<GameObject> Objects = new();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new();
        private static float _fixedDue;

        // One frame: the physics steps that are due, then Update and LateUpdate on every enabled behaviour.
        public static void Frame(float dt = 1f / 60f)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            for (_fixedDue += dt; _fixedDue >= Time.fixedDeltaTime; _fixedDue -= Time.fixedDeltaTime)
            {
                // Time.deltaTime keeps the frame's dt during FixedUpdate here, where Unity gives
                // fixedDeltaTime inside FixedUpdate.
                CallAll("FixedUpdate");
                foreach (var rb in Object.FindObjectsOfType<Rigidbody>())
                    if (!rb.isKinematic && rb.useGravity) rb.velocity += Physics.gravity * Time.fixedDeltaTime;
            }
            CallAll("Update");
            CallAll("LateUpdate");
        }

        public static void Run(float seconds)
        {
            for (var i = 0; i < Math.Round(seconds * 60f); i++) Frame();
        }

        // A new scene: every object goes but those kept with DontDestroyOnLoad.
        public static void LoadScene()
        {
            foreach (var go in Objects.ToArray()) if (!go.keep) Object.Destroy(go);
        }

        private static void CallAll(string method)
        {
            foreach (var c in Object.FindObjectsOfType<Behaviour>()) if (c.enabled && !c.destroyed) Call(c, method);
        }

        /// <summary>
        /// Only Awake, FixedUpdate, Update and LateUpdate ever come through here, so Start,
        /// OnEnable and OnDestroy, which Unity also calls, never run in this stub.
        /// </summary>
        internal static void Call(Component c, string method)
        {
            var key = (c.GetType(), method);
            if (!Methods.TryGetValue(key, out var m))
                Methods[key] = m = c.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            m?.Invoke(c, null);
        }
    }
}

namespace UnityEngine.AI
{
    // Walks straight to its destination, its speed building by acceleration a second up to speed.
    public class NavMeshAgent : Behaviour
    {
        /// <summary>
        /// angularSpeed is never read and the agent never turns, where Unity's agent by default
        /// rotates toward its way.
        /// </summary>
        public float speed = 3.5f, acceleration = 8f, angularSpeed = 120f;
        public Vector3 destination;
        private float _speed;

        private void Update()
        {
            var way = destination - transform.position;
            way.y = 0f;
            _speed = way.magnitude < 0.01f ? 0f : Mathf.Min(speed, _speed + acceleration * Time.deltaTime);
            transform.position += way.normalized * Mathf.Min(_speed * Time.deltaTime, way.magnitude);
        }
    }
}
