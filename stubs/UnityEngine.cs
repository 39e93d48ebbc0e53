// Stand-in for the Unity engine core (UnityEngine, UnityEngine.Audio): objects, components, transforms, math,
// time, audio bookkeeping, a grid level, line casts and a frame loop. Not the engine; just enough for the plug-in to run.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class Object
    {
        // Every live object, in creation order.
        internal static readonly List<Object> All = new List<Object>();
        static int nextId;
        readonly int id = ++nextId;
        internal bool destroyed;
        string objName = "";

        public Object() => All.Add(this);

        public virtual string name { get => objName; set => objName = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;

        /// <summary>
        /// Destroy takes effect at once, so the object compares equal to null on the very next
        /// line. Unity defers the actual destruction until after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) { return; }
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform) { Destroy(child.gameObject); }
                foreach (var c in go.comps.ToArray()) { Destroy(c); }
                go.transform.parent?.children.Remove(go.transform);
            }
            else if (obj is Component comp)
            {
                if (comp is MonoBehaviour mb && mb.awoken) { MonoBehaviour.Send(mb, "OnDestroy"); }
                comp.gameObject.comps.Remove(comp);
            }
            obj.destroyed = true;
            All.Remove(obj);
        }

        // Live objects of type T; components and GameObjects only when their GameObject is active.
        public static T[] FindObjectsOfType<T>() where T : Object => All.OfType<T>()
            .Where(o => o is Component c ? c.gameObject.activeInHierarchy : !(o is GameObject g) || g.activeInHierarchy).ToArray();

        static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static implicit operator bool(Object o) => !Dead(o);
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => id;
    }

    public class GameObject : Object
    {
        internal readonly List<Component> comps = new List<Component>();

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = (Transform)AddComponent(typeof(Transform));
        }

        public Transform transform { get; }
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public bool CompareTag(string t) => tag == t;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// Only Awake is sent to a new MonoBehaviour on an active GameObject. Unity also calls
        /// OnEnable right after Awake when the behaviour is enabled.
        /// </summary>
        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            c.gameObject = this;
            comps.Add(c);
            if (c is MonoBehaviour mb && activeInHierarchy) { mb.Awaken(); }
            return c;
        }

        public T GetComponent<T>() => comps.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();

        // Self first, then children depth-first; only active GameObjects.
        public T[] GetComponentsInChildren<T>() => Tree<T>().ToArray();

        IEnumerable<T> Tree<T>() => activeInHierarchy
            ? comps.OfType<T>().Concat(transform.children.SelectMany(c => c.gameObject.Tree<T>())) : Enumerable.Empty<T>();

        /// <summary>
        /// Changing activeSelf sends no OnEnable or OnDisable in this stub. Unity sends them to the
        /// enabled behaviours that become active or inactive.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
            if (activeInHierarchy)
            {
                // Behaviours added while inactive wake up when they first become active.
                foreach (var mb in GetComponentsInChildren<MonoBehaviour>().Where(m => !m.awoken)) { mb.Awaken(); }
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public bool CompareTag(string t) => gameObject.CompareTag(t);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();

        public T GetComponentInParent<T>() =>
            GetComponent<T>() is T c ? c : transform.parent != null ? transform.parent.GetComponentInParent<T>() : default;
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled only flips the flag in this stub. Unity also sends OnEnable or OnDisable
        /// to a MonoBehaviour whose GameObject is active.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => this && enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        internal void Awaken()
        {
            awoken = true;
            Send(this, "Awake");
        }

        // Finds the most derived declaration of a message (any visibility) and invokes it through its
        // MethodInfo, so overrides and Harmony patches both take effect. Errors go to Console.Error.
        internal static void Send(MonoBehaviour target, string message, Collider other = null)
        {
            var type = target.GetType();
            if (!Messages.TryGetValue((type, message), out var method))
            {
                var args = message == "OnTriggerStay" ? new[] { typeof(Collider) } : Type.EmptyTypes;
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                for (var t = type; t != null && t != typeof(MonoBehaviour) && method == null; t = t.BaseType)
                {
                    method = t.GetMethod(message, flags, null, args, null);
                }
                Messages[(type, message)] = method;
            }
            if (method == null) { return; }
            try { method.Invoke(target, other != null ? new object[] { other } : null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine(e.InnerException ?? e); }
        }
    }

    public class Transform : Component, IEnumerable
    {
        Transform par;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get => par; set => SetParent(value, true); }
        public Transform root => par == null ? this : par.root;
        public IEnumerator GetEnumerator() => new List<Transform>(children).GetEnumerator();

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            par?.children.Remove(this);
            par = parent;
            par?.children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                localScale = par == null ? scale : Div(scale, par.lossyScale);
            }
        }

        public Vector3 position
        {
            get => par == null ? localPosition : par.TransformPoint(localPosition);
            set => localPosition = par == null ? value : par.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => par == null ? localRotation : par.rotation * localRotation;
            set => localRotation = par == null ? value : Quaternion.Inverse(par.rotation) * value;
        }

        public Vector3 lossyScale => par == null ? localScale : Vector3.Scale(par.lossyScale, localScale);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p)
        {
            var q = localPosition + localRotation * Vector3.Scale(localScale, p);
            return par == null ? q : par.TransformPoint(q);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (par != null) { p = par.InverseTransformPoint(p); }
            return Div(Quaternion.Inverse(localRotation) * (p - localPosition), localScale);
        }

        /// <summary>
        /// Only direct children are searched, by exact name. Unity's Transform.Find also accepts a
        /// slash-separated path down through descendants.
        /// </summary>
        public Transform Find(string name) => children.Find(c => c.name == name);

        // Component-wise a / b, with 0 where b is 0.
        static Vector3 Div(Vector3 a, Vector3 b) =>
            new Vector3(b.x != 0f ? a.x / b.x : 0f, b.y != 0f ? a.y / b.y : 0f, b.z != 0f ? a.z / b.z : 0f);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);
        public Vector3(float x, float y) => (this.x, this.y, z) = (x, y, 0f);

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 back => new Vector3(0f, 0f, -1f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 left => new Vector3(-1f, 0f, 0f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public void Normalize() => this = normalized;

        public float this[int i]
        {
            get => i == 0 ? x : i == 1 ? y : i == 2 ? z : throw new IndexOutOfRangeException();
            set => _ = i == 0 ? x = value : i == 1 ? y = value : i == 2 ? z = value : throw new IndexOutOfRangeException();
        }

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);

        public static float Angle(Vector3 from, Vector3 to)
        {
            float d = (float)Math.Sqrt(from.sqrMagnitude * to.sqrMagnitude);
            return d < 1e-15f ? 0f : (float)Math.Acos(Mathf.Clamp(Dot(from, to) / d, -1f, 1f)) * Mathf.Rad2Deg;
        }

        public static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDelta)
        {
            var d = target - current;
            float m = d.magnitude;
            return m <= maxDelta || m == 0f ? target : current + d / m * maxDelta;
        }


        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 9.99999944E-11f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && v.x == x && v.y == y && v.z == z;
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    // Unity's conventions: left-handed, y up, +z forward; Euler(x, y, z) = Y * X * Z (z applied first).
    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) => (this.x, this.y, this.z, this.w) = (x, y, z, w);

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        static Quaternion Axis(float degrees, float ax, float ay, float az)
        {
            double h = degrees * Mathf.Deg2Rad / 2.0, s = Math.Sin(h);
            return new Quaternion((float)(ax * s), (float)(ay * s), (float)(az * s), (float)Math.Cos(h));
        }

        public static Quaternion Euler(float x, float y, float z) => Axis(y, 0, 1, 0) * Axis(x, 1, 0, 0) * Axis(z, 0, 0, 1);
        public static Quaternion Euler(Vector3 e) => Euler(e.x, e.y, e.z);
        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);
        public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;

        public static float Angle(Quaternion a, Quaternion b)
        {
            float d = Math.Min(Math.Abs(Dot(a, b)), 1f);
            return d > 1f - 1e-6f ? 0f : (float)Math.Acos(d) * 2f * Mathf.Rad2Deg;
        }

        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);

        // The rotation whose +z points along forward and whose +y leans toward up.
        public static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            var f = forward.normalized;
            if (f == Vector3.zero) { return identity; }
            var r = Vector3.Cross(up, f);
            if (r.sqrMagnitude < 1e-10f)
            {
                r = Vector3.Cross(Math.Abs(f.x) < 0.9f ? Vector3.right : Vector3.forward, f);
                r = Vector3.Cross(f, r);
            }
            r.Normalize();
            return Euler(Angles(f, r, Vector3.Cross(f, r)));
        }

        // Y * X * Z Euler angles (degrees) of the rotation that turns +z, +x, +y into f, r, u.
        static Vector3 Angles(Vector3 f, Vector3 r, Vector3 u)
        {
            bool vertical = Math.Abs(f.y) > 0.9999f;
            float yaw = vertical ? Mathf.Atan2(-r.z, r.x) : Mathf.Atan2(f.x, f.z), roll = vertical ? 0f : Mathf.Atan2(r.y, u.y);
            return new Vector3(Mathf.Atan2(-f.y, Mathf.Sqrt(f.x * f.x + f.z * f.z)), yaw, roll) * Mathf.Rad2Deg;
        }

        public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Clamp01(t);
            float d = Dot(a, b);
            if (d < 0f) { (b, d) = (new Quaternion(-b.x, -b.y, -b.z, -b.w), -d); }
            float wa = 1f - t, wb = t;
            if (d < 0.9995f)
            {
                double th = Math.Acos(d), sn = Math.Sin(th);
                wa = (float)(Math.Sin((1 - t) * th) / sn);
                wb = (float)(Math.Sin(t * th) / sn);
            }
            var q = new Quaternion(a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb);
            float n = (float)Math.Sqrt(Dot(q, q));
            return new Quaternion(q.x / n, q.y / n, q.z / n, q.w / n);
        }

        // Euler angles in degrees, each in 0..360.
        public Vector3 eulerAngles
        {
            get
            {
                var e = Angles(this * Vector3.forward, this * Vector3.right, this * Vector3.up);
                return new Vector3(Mathf.Repeat(e.x, 360f), Mathf.Repeat(e.y, 360f), Mathf.Repeat(e.z, 360f));
            }
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            // v + 2w(u x v) + 2u x (u x v), with u the vector part.
            var u = new Vector3(q.x, q.y, q.z);
            var t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        internal const float Deg2Rad = PI / 180f, Rad2Deg = 180f / PI;

        public static float Abs(float f) => Math.Abs(f);
        public static int Abs(int i) => Math.Abs(i);
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;

        public static float Min(params float[] v) => v.Length > 0 ? v.Min() : 0f;
        public static int Min(params int[] v) => v.Length > 0 ? v.Min() : 0;
        public static float Max(params float[] v) => v.Length > 0 ? v.Max() : 0f;
        public static int Max(params int[] v) => v.Length > 0 ? v.Max() : 0;

        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float MoveTowards(float cur, float target, float maxDelta) => Math.Abs(target - cur) <= maxDelta ? target : cur + Sign(target - cur) * maxDelta;
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Floor(float f) => (float)Math.Floor(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static float Round(float f) => (float)Math.Round(f);
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
        public static float Repeat(float t, float length) => Clamp(t - Floor(t / length) * length, 0f, length);
    }

    public static class Random
    {
        static System.Random rng = new System.Random();

        // The host's part seeds it so a run can be repeated.
        public static void InitState(int seed) => rng = new System.Random(seed);

        public static float value => (float)(rng.Next() / (double)(int.MaxValue - 1));
        public static float Range(float min, float max) => min + value * (max - min);
        public static int Range(int min, int max) => max > min ? rng.Next(min, max) : min;

        public static Vector3 insideUnitSphere
        {
            get
            {
                Vector3 v;
                do
                {
                    v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                }
                while (v.sqrMagnitude > 1f);
                return v;
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        /// <summary>
        /// Only Engine.Step advances this, by the simulated step and not by the wall clock as in
        /// Unity, so it keeps pace with Time.time.
        /// </summary>
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size) => (this.center, extents) = (center, size * 0.5f);

        public Vector3 center { get; set; }
        public Vector3 extents { get; set; }
        public Vector3 size { get => extents * 2f; set => extents = value * 0.5f; }
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public void Encapsulate(Vector3 p)
        {
            Vector3 lo = Vector3.Min(min, p), hi = Vector3.Max(max, p);
            center = (lo + hi) * 0.5f;
            extents = (hi - lo) * 0.5f;
        }

        public void Encapsulate(Bounds b)
        {
            Encapsulate(b.min);
            Encapsulate(b.max);
        }

        public bool Contains(Vector3 p) => p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z;

        public bool Intersects(Bounds b) => min.x <= b.max.x && max.x >= b.min.x && min.y <= b.max.y && max.y >= b.min.y
            && min.z <= b.max.z && max.z >= b.min.z;
    }

    /// <summary>
    /// Velocity and angularVelocity are only stored. Nothing here moves the body or applies
    /// gravity, unlike a Unity Rigidbody, which the physics step drives.
    /// </summary>
    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
    }

    // A box in the transform's local space (center, size); lossyScale scales the size.
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        Vector3 WorldCenter => transform.position + transform.rotation * center;
        Vector3 Half => Abs(Vector3.Scale(size, transform.lossyScale)) * 0.5f;
        static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));

        public Bounds bounds
        {
            get
            {
                var r = transform.rotation;
                var h = Half;
                var e = Abs(r * Vector3.right) * h.x + Abs(r * Vector3.up) * h.y + Abs(r * Vector3.forward) * h.z;
                return new Bounds(WorldCenter, e * 2f);
            }
        }

        // True when the segment enters the box; a start inside the box does not count (as with Unity's casts).
        internal bool Blocks(Vector3 start, Vector3 end)
        {
            var inv = Quaternion.Inverse(transform.rotation);
            var h = Half;
            Vector3 a = inv * (start - WorldCenter), d = inv * (end - WorldCenter) - a;
            if (Math.Abs(a.x) <= h.x && Math.Abs(a.y) <= h.y && Math.Abs(a.z) <= h.z) { return false; }
            float tmin = 0f, tmax = 1f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-8f)
                {
                    if (Math.Abs(a[i]) > h[i]) { return false; }
                    continue;
                }
                float t1 = (-h[i] - a[i]) / d[i], t2 = (h[i] - a[i]) / d[i];
                tmin = Math.Max(tmin, Math.Min(t1, t2));
                tmax = Math.Min(tmax, Math.Max(t1, t2));
                if (tmin > tmax) { return false; }
            }
            return true;
        }
    }

    public class BoxCollider : Collider { }

    /// <summary>
    /// A capsule here is the same local box as every Collider, with a center and a size. Unity's
    /// CapsuleCollider has a radius and a height instead of a size.
    /// </summary>
    public class CapsuleCollider : Collider { }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Bounds localBounds { get; set; } = new Bounds(Vector3.zero, Vector3.one);
        /// <summary>
        /// The transform's rotation and scale are ignored here. Unity's Renderer.bounds is the
        /// world-space box after the full transform.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position + localBounds.center, localBounds.size);
    }

    public class MeshRenderer : Renderer { }

    public class Camera : Behaviour { }

    // Keeps the parameters it is given; Triggers lists every trigger set, in order.
    public class Animator : Behaviour
    {
        readonly Dictionary<string, int> ints = new Dictionary<string, int>();
        readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();
        public List<string> Triggers { get; } = new List<string>();

        public void SetTrigger(string n) => Triggers.Add(n);
        public void SetInteger(string n, int v) => ints[n] = v;
        public void SetBool(string n, bool v) => bools[n] = v;
        public int GetInteger(string n) => ints.TryGetValue(n, out var v) ? v : 0;
        public bool GetBool(string n) => bools.TryGetValue(n, out var v) && v;
    }

    // Plays nothing; keeps the state and the playback time (advanced by Engine.Step).
    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float time { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public bool playOnAwake { get; set; } = true;
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool isPlaying { get; private set; }
        public List<AudioClip> OneShots { get; } = new List<AudioClip>();

        public void Play() => isPlaying = clip != null;

        public void Stop() => (isPlaying, time) = (false, 0f);

        /// <summary>
        /// In this stub, isPlaying follows only Play and Stop. In Unity, a clip started with
        /// PlayOneShot also makes isPlaying true while it sounds.
        /// </summary>
        public void PlayOneShot(AudioClip clip) => OneShots.Add(clip);
        public void PlayOneShot(AudioClip clip, float volumeScale) => OneShots.Add(clip);

        internal void Advance(float dt)
        {
            if (!isPlaying || clip == null) { return; }
            time += dt * pitch;
            if (time < clip.length) { return; }
            if (loop && clip.length > 0f) { time %= clip.length; }
            else { Stop(); }
        }
    }

    public class AudioClip : Object
    {
        float[] data;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new AudioClip
        {
            name = name,
            samples = lengthSamples,
            channels = channels,
            frequency = frequency,
            data = new float[lengthSamples * channels],
        };

        public bool SetData(float[] values, int offsetSamples)
        {
            Array.Copy(values, 0, data, offsetSamples * channels, Math.Min(values.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }

    // Stand-in only: the level's floor plan as a grid of walkable cells ([x, z]), shared by Physics and NavMesh.
    public static class Level
    {
        public static Vector3 Origin { get; set; }
        public static float CellSize { get; set; } = 1f;
        public static bool[,] Walkable { get; set; }
        public static int Width => Walkable?.GetLength(0) ?? 0;
        public static int Depth => Walkable?.GetLength(1) ?? 0;

        public static void Set(bool[,] walkable, Vector3 origin, float cellSize) => (Walkable, Origin, CellSize) = (walkable, origin, cellSize);

        public static void Clear() => Set(null, Vector3.zero, 1f);
        public static bool InGrid(int x, int z) => x >= 0 && z >= 0 && x < Width && z < Depth;

        public static bool ToCell(Vector3 p, out int x, out int z)
        {
            x = Mathf.FloorToInt((p.x - Origin.x) / CellSize);
            z = Mathf.FloorToInt((p.z - Origin.z) / CellSize);
            return InGrid(x, z);
        }

        public static (int x, int z) Cell(Vector3 p)
        {
            ToCell(p, out int x, out int z);
            return (x, z);
        }

        public static Vector3 CellCenter(int x, int z) => new Vector3(Origin.x + (x + 0.5f) * CellSize, Origin.y, Origin.z + (z + 0.5f) * CellSize);

        // Outside the grid or a non-walkable cell; walls are full height.
        public static bool IsWall(Vector3 p) => !ToCell(p, out int x, out int z) || !Walkable[x, z];
    }

    public static class Physics
    {
        public static bool Linecast(Vector3 start, Vector3 end) => Linecast(start, end, -1, QueryTriggerInteraction.UseGlobal);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask) => Linecast(start, end, layerMask, QueryTriggerInteraction.UseGlobal);

        // Walls of the Level (sampled every 0.1 m) and colliders on the segment block it; the layer mask is ignored.
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction q)
        {
            var d = end - start;
            float len = d.magnitude;
            for (float s = 0.05f; s <= len - 0.05f; s += 0.1f)
            {
                if (Level.IsWall(start + d * (s / len))) { return true; }
            }
            foreach (var o in Object.All)
            {
                // With UseGlobal, triggers are skipped here. In Unity, UseGlobal follows
                // Physics.queriesHitTriggers, which is true by default, so triggers would block
                // the cast.
                if (o is Collider c && c.enabled && c.gameObject.activeInHierarchy && (!c.isTrigger || q == QueryTriggerInteraction.Collide)
                    && c.Blocks(start, end))
                {
                    return true;
                }
            }
            return false;
        }
    }

    // Stand-in only: the host's frame loop.
    public static class Engine
    {
        public static void Run(float seconds, float deltaTime = 0.02f)
        {
            for (int i = Mathf.CeilToInt(seconds / deltaTime - 1e-4f); i > 0; i--) { Step(deltaTime); }
        }

        public static void Step(float deltaTime = 0.02f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            Time.frameCount++;
            var behaviours = Live<MonoBehaviour>();
            // Start and Update interleave per behaviour, so one behaviour's Update can run before
            // a later behaviour's Start. Unity runs every pending Start before the frame's first
            // Update.
            foreach (var b in behaviours)
            {
                if (b.isActiveAndEnabled && !b.started)
                {
                    b.started = true;
                    MonoBehaviour.Send(b, "Start");
                }
                if (b.isActiveAndEnabled) { MonoBehaviour.Send(b, "Update"); }
            }
            UnityEngine.AI.NavMeshAgent.StepAll(deltaTime);
            // Trigger messages come after Update and after the agents have moved. Unity dispatches
            // them in the physics step, which runs before Update.
            Triggers();
            foreach (var b in behaviours)
            {
                if (b.isActiveAndEnabled && b.started) { MonoBehaviour.Send(b, "LateUpdate"); }
            }
            foreach (var a in Live<AudioSource>()) { a.Advance(deltaTime); }
        }

        // OnTriggerStay(other) on the behaviours of each trigger collider that overlaps another collider.
        static void Triggers()
        {
            // Here a trigger pair needs no Rigidbody, and OnTriggerStay goes only to the trigger's
            // own GameObject. Unity requires a Rigidbody on one side and sends the message to the
            // objects of both colliders.
            var cols = Live<Collider>().FindAll(c => c.enabled && c.gameObject.activeInHierarchy);
            for (int i = 0; i < cols.Count; i++)
            {
                for (int j = i + 1; j < cols.Count; j++)
                {
                    Collider a = cols[i], b = cols[j];
                    if (!(a.isTrigger || b.isTrigger) || a.gameObject == b.gameObject || !a || !b || !a.bounds.Intersects(b.bounds))
                    {
                        continue;
                    }
                    if (a.isTrigger) { Stay(a, b); }
                    if (b.isTrigger && a && b) { Stay(b, a); }
                }
            }
        }

        static void Stay(Collider trigger, Collider other)
        {
            foreach (var c in trigger.gameObject.comps.ToArray())
            {
                if (c is MonoBehaviour mb && mb.isActiveAndEnabled) { MonoBehaviour.Send(mb, "OnTriggerStay", other); }
            }
        }

        static List<T> Live<T>() where T : Object => Object.All.OfType<T>().ToList();

        // A new scene (between tests): every object goes but those kept out of scene unloading
        // (HideAndDontSave, like the plug-in's own), and the level is cleared. The clock runs on, as in a game.
        public static void Reset()
        {
            foreach (var go in Live<GameObject>().Where(g => g && g.transform.parent == null && g.hideFlags != HideFlags.HideAndDontSave)) { Object.Destroy(go); }
            Level.Clear();
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
