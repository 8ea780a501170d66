// Stand-in for the engine (namespaces UnityEngine and UnityEngine.SceneManagement): a plain
// object model, frame loop, messages by reflection, flat-ground physics and ordinary math, with
// only the members that the plug-in uses. It is not the engine.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        private string _name;
        internal bool destroyed;
        internal virtual bool Dead => destroyed;

        public virtual string name { get => _name; set => _name = value; }
        public int GetInstanceID() => _id;
        public override string ToString() => name;

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.Dead;
        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        public static void Destroy(Object o)
        {
            if (IsNull(o)) return;
            if (o is GameObject go) go.Kill();
            else if (o is Component c) { Loop.Send(c, "OnDestroy"); c.destroyed = true; c.gameObject.components.Remove(c); }
            else o.destroyed = true;
        }

        public static void DontDestroyOnLoad(Object o)
        {
            if (o is GameObject go) go.keep = true;
            else if (o is Component c) c.gameObject.keep = true;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sort) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sort);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sort) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in GameObject.Live.ToArray())
            {
                if (go == null || inactive == FindObjectsInactive.Exclude && !go.activeInHierarchy) continue;
                if (go is T g) found.Add(g);
                foreach (Component c in go.components) if (c is T t && c) found.Add(t);
            }
            return found.ToArray();
        }
        public static T FindAnyObjectByType<T>() where T : Object { T[] all = FindObjectsByType<T>(FindObjectsSortMode.None); return all.Length > 0 ? all[0] : null; }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool keep;
        private bool _active = true;
        public Transform transform { get; }

        /// <summary>
        /// An object made without a name is called "GameObject" in this stub, while Unity names it
        /// "New Game Object".
        /// </summary>
        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform();
            transform.gameObject = this;
            components.Add(transform);
            Live.Add(this);
        }

        public GameObject gameObject => this;
        public bool activeInHierarchy => _active && !Dead;
        public void SetActive(bool on) => _active = on;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour mb) Loop.Behaviours.Add(mb);
            Loop.Send(c, "Awake");
            return c;
        }

        public T GetComponent<T>() where T : class { foreach (Component c in components) if (c is T t && c) return t; return null; }
        public T[] GetComponents<T>() where T : class { var l = new List<T>(); foreach (Component c in components) if (c is T t && c) l.Add(t); return l.ToArray(); }
        // Objects here have no children, so this looks at the object itself.
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class => includeInactive || activeInHierarchy ? GetComponent<T>() : null;

        // Runs the named method on every behaviour of this object that has it, as the engine's message.
        public void SendMessage(string methodName, object value = null)
        {
            // A component with no method of that name is silently skipped here. Unity's default
            // SendMessage logs an error when no receiver is found.
            foreach (Component c in components.ToArray()) Loop.Send(c, methodName, value);
        }

        internal void Kill()
        {
            foreach (Component c in components.ToArray()) Loop.Send(c, "OnDestroy");
            destroyed = true;
            Live.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        internal override bool Dead => destroyed || gameObject == null || gameObject.destroyed;
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() where T : class => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class => gameObject.GetComponentInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && !Dead && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
    }

    public class Transform : Component
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 localScale = new Vector3(1f, 1f, 1f);
        public Vector3 forward => rotation * Vector3.forward;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
    }

    // The frame loop that the host's part drives: time advances, bodies move, then Start once and
    // Update every frame on every live behaviour.
    public static class Loop
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> _methods = new Dictionary<(Type, string), MethodInfo>();

        public static void Frame(float dt = 1f / 60f)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            // Physics advances once per frame by the frame's dt, and FixedUpdate and LateUpdate
            // are never sent. Unity steps physics in fixed steps of Time.fixedDeltaTime and sends
            // both messages.
            Physics.Step(dt);
            Behaviours.RemoveAll(b => b.Dead);
            foreach (MonoBehaviour b in Behaviours.ToArray())
            {
                if (!b.isActiveAndEnabled) continue;
                if (!b.started) { b.started = true; Send(b, "Start"); }
                if (b.isActiveAndEnabled) Send(b, "Update");
            }
        }

        public static void Run(float seconds, int fps = 60)
        {
            int frames = (int)Math.Round(seconds * fps);
            for (int i = 0; i < frames; i++) Frame(1f / fps);
        }

        internal static MethodInfo Find(Type t, string name)
        {
            if (_methods.TryGetValue((t, name), out MethodInfo m)) return m;
            for (Type x = t; x != null && m == null; x = x.BaseType)
                foreach (MethodInfo c in x.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (c.Name == name) { m = c; break; }
            return _methods[(t, name)] = m;
        }

        // Calls a message on one component; an exception is logged, and the frame goes on.
        internal static void Send(Component c, string name, object arg = null)
        {
            MethodInfo m = Find(c.GetType(), name);
            if (m == null) return;
            try { m.Invoke(c, m.GetParameters().Length == 0 ? null : new[] { arg }); }
            catch (TargetInvocationException e) { Debug.LogError(c.GetType().Name + "." + name + ": " + e.InnerException); }
        }
    }

    public static class Debug
    {
        public static void LogError(object msg) => Console.WriteLine("[Error  : Unity] " + msg);
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Transform transform;
    }

    public struct ContactPoint
    {
        public Vector3 point;
        public ContactPoint(Vector3 point) { this.point = point; }
    }

    public class Collision
    {
        public Collider collider;
        private readonly ContactPoint[] _contacts;
        public Collision(Collider collider, params ContactPoint[] contacts) { this.collider = collider; _contacts = contacts; }
        public int contactCount => _contacts.Length;
        public ContactPoint GetContact(int i) => _contacts[i];
    }

    public class Collider : Component { }

    public class Rigidbody : Component
    {
        public bool isKinematic;
        public float mass = 1f;
        public Vector3 linearVelocity;
        public CollisionDetectionMode collisionDetectionMode;
        public void AddForce(Vector3 force) => linearVelocity += force / mass * Time.fixedDeltaTime;
    }

    // The ground is flat at height 0: bodies fall onto it, rays from above hit it, and nothing
    // else stands in the way of a line.
    public static class Physics
    {
        public const float Gravity = 9.81f;
        private static GameObject _ground;
        internal static Transform Ground { get { if (_ground == null) { _ground = new GameObject("Terrain"); _ground.keep = true; } return _ground.transform; } }

        internal static void Step(float dt)
        {
            foreach (Rigidbody rb in Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None))
            {
                if (rb.isKinematic) continue;
                Vector3 p = rb.transform.position;
                rb.linearVelocity += Vector3.down * Gravity * dt;
                Vector3 next = p + rb.linearVelocity * dt;
                // Only a body that crosses the ground from above lands on it.
                if (p.y >= 0f && next.y <= 0f) { next.y = 0f; rb.linearVelocity = Vector3.zero; }
                rb.transform.position = next;
            }
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1)
        {
            var hits = new List<Collider>();
            foreach (Collider c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
                if (Vector3.Distance(c.transform.position, position) <= radius) hits.Add(c);
            return hits.ToArray();
        }

        internal static RaycastHit GroundBelow(Vector3 from)
        {
            if (from.y < 0f) return default;
            return new RaycastHit { point = new Vector3(from.x, 0f, from.z), transform = Ground };
        }
    }

    public class Material
    {
        private readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
        public float GetFloat(int id) { _floats.TryGetValue(id, out float f); return f; }
        public void SetFloat(int id, float value) => _floats[id] = value;
    }

    public static class Shader
    {
        private static readonly Dictionary<string, int> _ids = new Dictionary<string, int>();
        public static int PropertyToID(string name) { if (!_ids.TryGetValue(name, out int id)) _ids[name] = id = _ids.Count + 1; return id; }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public float magnitude => (float)Math.Sqrt(x * x + y * y);
        public Vector2 normalized { get { float m = magnitude; return m > 1e-5f ? new Vector2(x / m, y / m) : default; } }
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public void Normalize() => this = normalized;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float f) => new Vector3(a.x * f, a.y * f, a.z * f);
        public static Vector3 operator *(float f, Vector3 a) => a * f;
        public static Vector3 operator /(Vector3 a, float f) => new Vector3(a.x / f, a.y / f, a.z / f);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) { t = Mathf.Clamp01(t); return a + (b - a) * t; }
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public override string ToString() => ToString("F2");
        public string ToString(string format) => "(" + x.ToString(format, CultureInfo.InvariantCulture) + ", " + y.ToString(format, CultureInfo.InvariantCulture) + ", " + z.ToString(format, CultureInfo.InvariantCulture) + ")";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        private static Quaternion Axis(Vector3 axis, float deg)
        {
            double h = deg * Math.PI / 360.0;
            float s = (float)Math.Sin(h);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(h));
        }
        // Applied in the engine's order: z, then x, then y.
        public static Quaternion Euler(float x, float y, float z) => Axis(Vector3.up, y) * Axis(new Vector3(1f, 0f, 0f), x) * Axis(Vector3.forward, z);
        public static Quaternion LookRotation(Vector3 forward)
        {
            Vector3 f = forward.normalized;
            if (f.sqrMagnitude < 1e-6f) return identity;
            float yaw = (float)(Math.Atan2(f.x, f.z) * 180.0 / Math.PI);
            float pitch = (float)(-Math.Asin(Mathf.Clamp(f.y, -1f, 1f)) * 180.0 / Math.PI);
            return Euler(pitch, yaw, 0f);
        }
        public override string ToString() => "(" + string.Join(", ", new[] { x, y, z, w }.Select(f => f.ToString("F2", CultureInfo.InvariantCulture))) + ")";
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Vector3 u = new Vector3(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static int Min(params int[] values) { int m = values[0]; foreach (int v in values) m = Math.Min(m, v); return m; }
        public static float Abs(float f) => Math.Abs(f);
        public static float Floor(float f) => (float)Math.Floor(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Clamp(float v, float lo, float hi) => v < lo ? lo : v > hi ? hi : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
    }

    public static class Random
    {
        private static readonly System.Random _r = new System.Random();
        public static float value => (float)_r.NextDouble();
        public static float Range(float min, float max) => min + (max - min) * value;
        public static int Range(int min, int max) => max <= min ? min : _r.Next(min, max);
        public static Quaternion rotation => Quaternion.Euler(Range(0f, 360f), Range(0f, 360f), Range(0f, 360f));
        public static Vector2 insideUnitCircle
        {
            get { float a = Range(0f, 2f * Mathf.PI), r = (float)Math.Sqrt(value); return new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r); }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
    }

    public static class SceneManager
    {
        private static Scene _active = new Scene { name = "" };
        public static Scene GetActiveScene() => _active;

        // Every object not kept across loads goes; the new scene starts empty.
        public static void LoadScene(string sceneName)
        {
            // Every object that is not kept is destroyed during this call, and the active scene's
            // name changes before it returns. Unity completes a LoadScene only in a later frame.
            foreach (GameObject go in GameObject.Live.ToArray())
                if (!go.keep) Object.Destroy(go);
            _active = new Scene { name = sceneName };
        }
    }
}
