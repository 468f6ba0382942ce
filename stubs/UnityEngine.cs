// Stand-in for the Unity engine: a scene tree of GameObjects and components with Awake, Update and a
// deferred Destroy, transforms, the math types, meshes, materials and a physics overlap query. Nothing
// is drawn; the host drives frames through Engine.Step. Only what the plug-in and its host call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using N = System.Numerics;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    public class Object
    {
        internal bool _destroyed;
        private string _name = "";
        public virtual string name { get { return _name; } set { _name = value; } }

        public static implicit operator bool(Object o) { return !(o is null) && !o._destroyed; }
        public static bool operator ==(Object a, Object b)
        {
            bool an = !a, bn = !b;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object o) { return o is Object u ? this == u : o == null && !this; }
        public override int GetHashCode() { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this); }
        public override string ToString() { return name; }

        /// <summary>Removed at the end of the host's frame.</summary>
        public static void Destroy(Object o) { if (o) Engine.Pending.Add(o); }
        public static void DestroyImmediate(Object o) { if (o) o.Remove(); }
        internal virtual void Remove() { _destroyed = true; }

        /// <summary>Deep copy of the hierarchy; references inside it point at the copies.</summary>
        public static GameObject Instantiate(GameObject original) { return Instantiate(original, null); }

        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(original, parent, map);
            foreach (var pair in map)
                if (pair.Key is Component src && !(src is Transform))
                    CopyFields(src, (Component)pair.Value, map);
            copy.name = original.name + "(Clone)";
            copy.AwakeTree();
            return copy;
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = Instantiate(original);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            return copy;
        }

        private static GameObject CopyTree(GameObject src, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { layer = src.layer };
            go._active = src._active;
            map[src] = go;
            Transform t = go.transform, s = src.transform;
            map[s] = t;
            t.localPosition = s.localPosition;
            t.localRotation = s.localRotation;
            t.localScale = s.localScale;
            if (parent) t.SetParent(parent, false);
            foreach (Component c in src._components)
            {
                if (c is Transform) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.gameObject = go;
                go._components.Add(n);
                map[c] = n;
            }
            foreach (Transform child in s) CopyTree(child.gameObject, t, map);
            return go;
        }

        private static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            for (Type t = src.GetType(); t != typeof(Component) && t != null; t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    object v = f.GetValue(src);
                    if (v is Object o && map.TryGetValue(o, out Object m)) v = m;
                    // Reference-type fields that are not engine objects, such as lists, arrays and
                    // dictionaries, end up shared between the original and the copy. Unity instead
                    // serializes the original, gives the copy its own lists and arrays, and leaves
                    // fields of types it cannot serialize at their initial values.
                    f.SetValue(dst, v);
                }
        }

        public static T[] FindObjectsOfType<T>() where T : Component
        {
            return Engine.Objects.Where(g => g && g.activeInHierarchy).SelectMany(g => g.GetComponents<T>()).ToArray();
        }
    }

    /// <summary>The host's side of the engine: frames, deferred destruction and a fresh scene.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<Object> Pending = new List<Object>();
        private static readonly Dictionary<Type, MethodInfo> Updates = new Dictionary<Type, MethodInfo>();

        /// <summary>One frame: time advances, each live behaviour's Update runs, then pending destroys.</summary>
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            // This engine only ever calls Awake and Update. Unlike Unity, there is no Start,
            // LateUpdate, OnEnable, OnDisable or OnDestroy.
            foreach (MonoBehaviour b in Objects.ToArray().Where(g => g && g.activeInHierarchy)
                         .SelectMany(g => g.GetComponents<MonoBehaviour>()).ToArray())
            {
                if (!b || !b.enabled || !b.gameObject.activeInHierarchy) continue;
                Type t = b.GetType();
                if (!Updates.TryGetValue(t, out MethodInfo m))
                    Updates[t] = m = t.GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                m?.Invoke(b, null);
            }
            foreach (Object o in Pending.ToArray()) if (o) o.Remove();
            Pending.Clear();
        }

        /// <summary>Removes every object, as loading a new scene does.</summary>
        public static void Clear()
        {
            foreach (GameObject g in Objects.ToArray()) if (g && !g.transform.parent) g.Remove();
            Objects.Clear();
            Pending.Clear();
            Time.time = 0f;
        }
    }

    public static class Time
    {
        public static float time;
        public static float deltaTime;
    }

    public class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal bool _active = true;
        public int layer;

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            _components.Add(new Transform { gameObject = this });
            Engine.Objects.Add(this);
        }

        public Transform transform { get { return (Transform)_components[0]; } }
        public GameObject gameObject { get { return this; } }
        public bool activeSelf { get { return _active; } }
        public bool activeInHierarchy { get { return _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

        public void SetActive(bool value)
        {
            _active = value;
            if (activeInHierarchy) AwakeTree();
        }

        internal void AwakeTree()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in _components.ToArray()) c.TryAwake();
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.AwakeTree();
        }

        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true);
            c.gameObject = this;
            _components.Add(c);
            if (activeInHierarchy) c.TryAwake();
            return c;
        }

        public T GetComponent<T>() { return _components.OfType<T>().FirstOrDefault(c => c as Object); }
        public T[] GetComponents<T>() { return _components.OfType<T>().Where(c => c as Object).ToArray(); }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, list, includeInactive);
            return list.ToArray();
        }

        private static void Collect<T>(GameObject g, List<T> list, bool includeInactive)
        {
            if (!includeInactive && !g.activeInHierarchy) return;
            list.AddRange(g.GetComponents<T>());
            foreach (Transform child in g.transform.Children) Collect(child.gameObject, list, includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            // Inactive parents are searched as well. Unity's GetComponentInParent, by default,
            // returns only components on active objects.
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        internal override void Remove()
        {
            if (transform.parent) transform.parent.Children.Remove(transform);
            RemoveTree();
        }

        private void RemoveTree()
        {
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.RemoveTree();
            foreach (Component c in _components) c._destroyed = true;
            _destroyed = true;
            Engine.Objects.Remove(this);
        }
    }

    public class Component : Object
    {
        private bool _awoken;
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T[] GetComponents<T>() { return gameObject.GetComponents<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return gameObject.GetComponentInParent<T>(); }

        internal void TryAwake()
        {
            if (_awoken || _destroyed) return;
            _awoken = true;
            GetType().GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
        }

        internal override void Remove()
        {
            _destroyed = true;
            gameObject._components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> Children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            parent?.Children.Remove(this);
            parent = p;
            p?.Children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            Vector3 ps = p ? p.lossyScale : Vector3.one;
            localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
        }

        public Vector3 position
        {
            get { return parent ? parent.localToWorldMatrix.MultiplyPoint3x4(localPosition) : localPosition; }
            set { localPosition = parent ? parent.worldToLocalMatrix.MultiplyPoint3x4(value) : value; }
        }

        public Quaternion rotation
        {
            get { return parent ? parent.rotation * localRotation : localRotation; }
            set { localRotation = parent ? Quaternion.Inverse(parent.rotation) * value : value; }
        }

        public Vector3 forward { get { return rotation * Vector3.forward; } }
        public Vector3 lossyScale { get { return localToWorldMatrix.lossyScale; } }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 m = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parent ? parent.localToWorldMatrix * m : m;
            }
        }

        public Matrix4x4 worldToLocalMatrix { get { return localToWorldMatrix.inverse; } }
        public int childCount { get { return Children.Count; } }
        public Transform GetChild(int i) { return Children[i]; }

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.Children.FirstOrDefault(c => c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public IEnumerator GetEnumerator() { return Children.ToList().GetEnumerator(); }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero { get { return new Vector2(0f, 0f); } }
        public static Vector2 one { get { return new Vector2(1f, 1f); } }
        public Vector2 normalized { get { float m = Mathf.Sqrt(x * x + y * y); return m > 1e-5f ? new Vector2(x / m, y / m) : zero; } }
        public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.x - b.x, a.y - b.y); }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        internal Vector3(N.Vector3 v) : this(v.X, v.Y, v.Z) { }
        internal N.Vector3 Num { get { return new N.Vector3(x, y, z); } }

        public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }
        public static Vector3 one { get { return new Vector3(1f, 1f, 1f); } }
        public static Vector3 up { get { return new Vector3(0f, 1f, 0f); } }
        public static Vector3 forward { get { return new Vector3(0f, 0f, 1f); } }
        public float sqrMagnitude { get { return x * x + y * y + z * z; } }
        public float magnitude { get { return Mathf.Sqrt(sqrMagnitude); } }
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }

        public static Vector3 Cross(Vector3 a, Vector3 b) { return new Vector3(N.Vector3.Cross(a.Num, b.Num)); }
        public static float Dot(Vector3 a, Vector3 b) { return N.Vector3.Dot(a.Num, b.Num); }
        public static float Distance(Vector3 a, Vector3 b) { return (a - b).magnitude; }
        public static Vector3 Scale(Vector3 a, Vector3 b) { return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z); }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator -(Vector3 a) { return new Vector3(-a.x, -a.y, -a.z); }
        public static Vector3 operator *(Vector3 a, float f) { return new Vector3(a.x * f, a.y * f, a.z * f); }
        public static Vector3 operator *(float f, Vector3 a) { return a * f; }
        public static Vector3 operator /(Vector3 a, float f) { return new Vector3(a.x / f, a.y / f, a.z / f); }
        public static implicit operator Vector3(Vector4 v) { return new Vector3(v.x, v.y, v.z); }
        public override string ToString() { return string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z); }
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct Quaternion
    {
        internal N.Quaternion q;
        internal Quaternion(N.Quaternion q) { this.q = q; }
        public static Quaternion identity { get { return new Quaternion(N.Quaternion.Identity); } }

        /// <summary>Degrees; z turns first, then x, then y.</summary>
        public static Quaternion Euler(float x, float y, float z)
        {
            return new Quaternion(N.Quaternion.CreateFromYawPitchRoll(y * Mathf.Deg2Rad, x * Mathf.Deg2Rad, z * Mathf.Deg2Rad));
        }

        public static Quaternion Inverse(Quaternion r) { return new Quaternion(N.Quaternion.Inverse(r.q)); }
        public static Quaternion operator *(Quaternion a, Quaternion b) { return new Quaternion(a.q * b.q); }
        public static Vector3 operator *(Quaternion r, Vector3 v) { return new Vector3(N.Vector3.Transform(v.Num, r.q)); }
    }

    /// <summary>Unity's column-vector matrix, held as its System.Numerics transpose.</summary>
    public struct Matrix4x4
    {
        internal N.Matrix4x4 n;
        internal Matrix4x4(N.Matrix4x4 n) { this.n = n; }

        public static Matrix4x4 TRS(Vector3 t, Quaternion r, Vector3 s)
        {
            return new Matrix4x4(N.Matrix4x4.CreateScale(s.Num) * N.Matrix4x4.CreateFromQuaternion(r.q) * N.Matrix4x4.CreateTranslation(t.Num));
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) { return new Matrix4x4(b.n * a.n); }
        public Vector3 MultiplyPoint3x4(Vector3 p) { return new Vector3(N.Vector3.Transform(p.Num, n)); }

        public Matrix4x4 inverse
        {
            get { N.Matrix4x4.Invert(n, out N.Matrix4x4 inv); return new Matrix4x4(inv); }
        }

        public Vector4 GetColumn(int i)
        {
            switch (i)
            {
                case 0: return new Vector4(n.M11, n.M12, n.M13, n.M14);
                case 1: return new Vector4(n.M21, n.M22, n.M23, n.M24);
                case 2: return new Vector4(n.M31, n.M32, n.M33, n.M34);
                default: return new Vector4(n.M41, n.M42, n.M43, n.M44);
            }
        }

        public Vector3 lossyScale
        {
            get { return new Vector3(((Vector3)GetColumn(0)).magnitude, ((Vector3)GetColumn(1)).magnitude, ((Vector3)GetColumn(2)).magnitude); }
        }

        public Quaternion rotation
        {
            get { N.Matrix4x4.Decompose(n, out _, out N.Quaternion r, out _); return new Quaternion(r); }
        }
    }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size { get { return extents * 2f; } }
        public Vector3 min { get { return center - extents; } }
        public Vector3 max { get { return center + extents; } }

        public void Encapsulate(Vector3 p)
        {
            Vector3 lo = min, hi = max;
            lo = new Vector3(Mathf.Min(lo.x, p.x), Mathf.Min(lo.y, p.y), Mathf.Min(lo.z, p.z));
            hi = new Vector3(Mathf.Max(hi.x, p.x), Mathf.Max(hi.y, p.y), Mathf.Max(hi.z, p.z));
            center = (lo + hi) * 0.5f;
            extents = (hi - lo) * 0.5f;
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white { get { return new Color(1f, 1f, 1f); } }
        public static Color operator *(Color c, float f) { return new Color(c.r * f, c.g * f, c.b * f, c.a * f); }
        public static Color operator *(Color x, Color y) { return new Color(x.r * y.r, x.g * y.g, x.b * y.b, x.a * y.a); }
        /// <summary>
        /// Compares exactly, whereas Unity's Color equality treats colours within a small tolerance
        /// as equal.
        /// </summary>
        public static bool operator ==(Color x, Color y) { return x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a; }
        public static bool operator !=(Color x, Color y) { return !(x == y); }
        public override bool Equals(object o) { return o is Color c && c == this; }
        public override int GetHashCode() { return (r, g, b, a).GetHashCode(); }
        public override string ToString() { return string.Format(System.Globalization.CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a); }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;
        public static float Min(float a, float b) { return Math.Min(a, b); }
        public static int Min(int a, int b) { return Math.Min(a, b); }
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static int Max(int a, int b) { return Math.Max(a, b); }
        public static int Clamp(int v, int lo, int hi) { return v < lo ? lo : v > hi ? hi : v; }
        public static float Sqrt(float f) { return (float)Math.Sqrt(f); }
        public static float Sin(float f) { return (float)Math.Sin(f); }
        public static float Cos(float f) { return (float)Math.Cos(f); }
        public static float Atan2(float y, float x) { return (float)Math.Atan2(y, x); }
        public static float Pow(float f, float p) { return (float)Math.Pow(f, p); }

        private static readonly int[] Perm = MakePerm();

        private static int[] MakePerm()
        {
            var rng = new System.Random(1337);
            int[] p = Enumerable.Range(0, 256).OrderBy(_ => rng.Next()).ToArray();
            return p.Concat(p).ToArray();
        }

        /// <summary>Gradient noise in 0..1, smooth across the plane, 0.5 on integer points.</summary>
        public static float PerlinNoise(float x, float y)
        {
            int xi = (int)Math.Floor(x) & 255, yi = (int)Math.Floor(y) & 255;
            float xf = x - (float)Math.Floor(x), yf = y - (float)Math.Floor(y);
            float u = Fade(xf), v = Fade(yf);
            int aa = Perm[Perm[xi] + yi], ab = Perm[Perm[xi] + yi + 1];
            int ba = Perm[Perm[xi + 1] + yi], bb = Perm[Perm[xi + 1] + yi + 1];
            float x1 = Lerp(Grad(aa, xf, yf), Grad(ba, xf - 1f, yf), u);
            float x2 = Lerp(Grad(ab, xf, yf - 1f), Grad(bb, xf - 1f, yf - 1f), u);
            // The result is clamped to 0..1 here, whereas Unity's PerlinNoise may return values
            // slightly below 0 or above 1.
            return Math.Clamp((Lerp(x1, x2, v) + 1f) * 0.5f, 0f, 1f);
        }

        private static float Fade(float t) { return t * t * t * (t * (t * 6f - 15f) + 10f); }
        private static float Lerp(float a, float b, float t) { return a + (b - a) * t; }

        private static float Grad(int hash, float x, float y)
        {
            switch (hash & 3)
            {
                case 0: return x + y;
                case 1: return -x + y;
                case 2: return x - y;
                default: return -x - y;
            }
        }
    }

    public static class Random
    {
        private static readonly System.Random Rng = new System.Random();
        /// <summary>
        /// Never returns max, since NextDouble is below 1, whereas Unity's float Range includes
        /// max. The generator here is unseeded.
        /// </summary>
        public static float Range(float min, float max) { return min + (float)Rng.NextDouble() * (max - min); }

        public static Vector3 insideUnitSphere
        {
            get
            {
                Vector3 v;
                do v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); while (v.sqrMagnitude > 1f);
                return v;
            }
        }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public int[] triangles = new int[0];
        public Bounds bounds;
        public void SetVertices(List<Vector3> v) { vertices = v.ToArray(); }
        public void SetNormals(List<Vector3> v) { normals = v.ToArray(); }
        /// <summary>
        /// The channel argument is ignored, so each call replaces the single uv array. Unity keeps
        /// a separate set for each channel.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> v) { uv = v.ToArray(); }
        /// <summary>
        /// The submesh argument is ignored and the bounds are left as they were, whereas Unity's
        /// SetTriangles recalculates the bounds by default. Only RecalculateBounds updates them
        /// here.
        /// </summary>
        public void SetTriangles(List<int> t, int submesh) { triangles = t.ToArray(); }

        public void RecalculateBounds()
        {
            bounds = vertices.Length == 0 ? default : new Bounds(vertices[0], Vector3.zero);
            foreach (Vector3 v in vertices) bounds.Encapsulate(v);
        }
    }

    public class MeshFilter : Component
    {
        [SerializeField] private Mesh _mesh;
        public Mesh sharedMesh { get { return _mesh; } set { _mesh = value; } }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        [SerializeField] private Material[] _materials = new Material[0];
        private bool _ownCopies;

        public Material sharedMaterial
        {
            get { return _materials.FirstOrDefault(); }
            set { _materials = new[] { value }; _ownCopies = false; }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])_materials.Clone(); }
            set { _materials = (Material[])value.Clone(); _ownCopies = false; }
        }

        /// <summary>This renderer's own copies of its materials, made on first use.</summary>
        public Material[] materials
        {
            get
            {
                // The copies keep the source material's name, while Unity adds " (Instance)" to
                // the names of the copies it makes.
                if (!_ownCopies) { _materials = _materials.Select(m => m ? new Material(m) : m).ToArray(); _ownCopies = true; }
                return (Material[])_materials.Clone();
            }
            set { _materials = (Material[])value.Clone(); _ownCopies = true; }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] private Mesh _mesh;
        public Mesh sharedMesh { get { return _mesh; } set { _mesh = value; } }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float height, Renderer[] renderers) { screenRelativeTransitionHeight = height; this.renderers = renderers; }
    }

    public class LODGroup : Component
    {
        [SerializeField] private LOD[] _lods = new LOD[0];
        public LOD[] GetLODs() { return (LOD[])_lods.Clone(); }
        public void SetLODs(LOD[] lods) { _lods = (LOD[])lods.Clone(); }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new Shader, whereas Unity returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) { return new Shader { name = name }; }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _props = new Dictionary<string, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();
        public Shader shader;
        public Vector2 mainTextureScale = Vector2.one;
        public Vector2 mainTextureOffset;

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            mainTextureScale = source.mainTextureScale;
            mainTextureOffset = source.mainTextureOffset;
            _props = new Dictionary<string, object>(source._props);
            _keywords = new HashSet<string>(source._keywords);
        }

        public Texture mainTexture { get { return _props.TryGetValue("_MainTex", out object t) ? (Texture)t : null; } set { _props["_MainTex"] = value; } }
        /// <summary>
        /// Only properties set on this material count, and GetColor gives default(Color) for any
        /// other. Unity answers both from the shader's property list and its defaults.
        /// </summary>
        public bool HasProperty(string prop) { return _props.ContainsKey(prop); }
        public Color GetColor(string prop) { return _props.TryGetValue(prop, out object c) && c is Color col ? col : default; }
        public void SetColor(string prop, Color c) { _props[prop] = c; }
        public void SetTexture(string prop, Texture t) { _props[prop] = t; }
        public void EnableKeyword(string keyword) { _keywords.Add(keyword); }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        private Color[] _pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            // The format and mipChain arguments are ignored, pixels start as transparent black,
            // and Apply does nothing, whereas Unity uploads the texture on Apply.
            _pixels = new Color[width * height];
        }

        public void SetPixels(Color[] colors) { _pixels = (Color[])colors.Clone(); }
        public void Apply(bool updateMipmaps) { }
    }

    public class Collider : Component
    {
        public bool enabled = true;
    }

    public struct LayerMask
    {
        private static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain", "item" };

        public static int NameToLayer(string name) { return Array.IndexOf(Names, name); }

        public static int GetMask(params string[] names)
        {
            int mask = 0;
            foreach (string n in names) if (NameToLayer(n) >= 0) mask |= 1 << NameToLayer(n);
            return mask;
        }
    }

    public static class Physics
    {
        /// <summary>Enabled colliders on the masked layers whose position lies within the radius.</summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask)
        {
            // Only the collider's transform position is tested against the radius, because
            // colliders have no shape here. Unity tests the collider's volume against the sphere.
            return Object.FindObjectsOfType<Collider>()
                .Where(c => c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 && Vector3.Distance(c.transform.position, position) <= radius)
                .ToArray();
        }
    }

    public enum KeyCode
    {
        None = 0, Tab = 9, Return = 13, Space = 32, E = 101, Q = 113,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308
    }
}
