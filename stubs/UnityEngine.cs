// Stand-in for the host: the parts of the Unity engine that the plug-in calls, doing their work
// in plain .NET (no renderer, no skinning). Not the engine itself.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Num = System.Numerics;

namespace UnityEngine
{
    public class Object
    {
        private static int nextId;
        private readonly int id = ++nextId;
        internal bool destroyed;
        public virtual string name { get; set; } = "";
        public int GetInstanceID() { return id; }
        public static implicit operator bool(Object o) { return !ReferenceEquals(o, null) && !o.destroyed; }
        // As in the engine, a destroyed object equals null.
        public static bool operator ==(Object a, Object b) { return !a || !b ? (bool)a == (bool)b : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        /// <summary>
        /// This compares references only, so a destroyed object is not Equal to null here even
        /// though == says it is. Unity's Equals agrees with its == operator.
        /// </summary>
        public override bool Equals(object o) { return ReferenceEquals(this, o); }
        public override int GetHashCode() { return id; }
        /// <summary>
        /// Only GameObject and Mesh override this, so instantiating any other kind of object throws
        /// here. Unity can instantiate any object.
        /// </summary>
        internal virtual Object Copy(Transform parent) { throw new NotSupportedException("Instantiate " + GetType()); }
        public static T Instantiate<T>(T original, Transform parent = null) where T : Object { return (T)original.Copy(parent); }
        /// <summary>
        /// Destruction takes effect at once, and OnDisable and OnDestroy are sent inside the call.
        /// Unity's Destroy waits until the end of the current frame.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (!o) return;
            if (o is GameObject go)
            {
                go.activeSelf = false; MonoBehaviour.Refresh();
                foreach (var child in go.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (var c in go.components.Skip(1).ToArray()) Destroy(c);
                go.transform.SetParent(null); go.transform.destroyed = true;
            }
            else if (o is Component c)
            {
                c.destroyed = true; MonoBehaviour.Refresh(); c.gameObject.components.Remove(c);
                if (c is MonoBehaviour b && b.awoken) b.Send("OnDestroy");
            }
            o.destroyed = true;
        }
        /// <summary>
        /// This does nothing here. In Unity it keeps a root object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelf = true;
        public GameObject(string name = "New Game Object") { this.name = name; Attach(new Transform()); }
        public Transform transform { get { return (Transform)components[0]; } }
        public bool activeInHierarchy { get { return activeSelf && (!transform.parent || transform.parent.gameObject.activeInHierarchy); } }
        public void SetActive(bool value) { activeSelf = value; MonoBehaviour.Refresh(); }
        internal T Attach<T>(T c) where T : Component { c.gameObject = this; components.Add(c); return c; }
        public T AddComponent<T>() where T : Component, new() { var c = Attach(new T()); MonoBehaviour.Refresh(); return c; }
        public T GetComponent<T>() { return GetComponents<T>().FirstOrDefault(); }
        public T[] GetComponents<T>() { return components.OfType<T>().ToArray(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return new T[0];
            return GetComponents<T>().Concat(transform.children.SelectMany(t => t.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }
        /// <summary>
        /// This also finds components on inactive objects. Unity's GetComponentInParent without an
        /// argument looks only at active objects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            return GetComponent<T>() ?? (transform.parent ? transform.parent.gameObject.GetComponentInParent<T>() : default(T));
        }
        // The copy's references into the copied hierarchy (bones, model transform, renderers)
        // point at the copies; components of the host's own types keep their field values, others
        // start fresh as the engine gives them only serialized fields.
        internal override Object Copy(Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            var copy = Clone(this, parent, map);
            copy.name = name + "(Clone)";
            foreach (var pair in map.ToArray()) if (pair.Key is GameObject g)
                foreach (var c in g.components.Skip(1)) map[c] = ((GameObject)pair.Value).Attach((Component)Activator.CreateInstance(c.GetType(), true));
            foreach (var pair in map) if (pair.Key is Component c && !(c is Transform))
                for (var t = c.GetType(); t != typeof(MonoBehaviour) && t != typeof(Component); t = t.BaseType)
                    if (t.Assembly == typeof(Object).Assembly)
                        foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                            if (!typeof(Delegate).IsAssignableFrom(f.FieldType)) f.SetValue(pair.Value, Remap(f.GetValue(c), map));
            MonoBehaviour.Refresh();
            return copy;
        }
        private static GameObject Clone(GameObject original, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(original.name) { activeSelf = original.activeSelf };
            copy.transform.SetParent(parent);
            map[original] = copy; map[original.transform] = copy.transform;
            foreach (var child in original.transform.children) Clone(child.gameObject, copy.transform, map);
            return copy;
        }
        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o) return map.TryGetValue(o, out var copy) ? copy : o;
            if (value is Object[] array)
            {
                var result = (Object[])array.Clone();
                for (int i = 0; i < result.Length; i++) result[i] = (Object)Remap(result[i], map);
                return result;
            }
            return value;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T[] GetComponents<T>() { return gameObject.GetComponents<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return gameObject.GetComponentInParent<T>(); }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public void SetParent(Transform value)
        {
            if (parent) parent.children.Remove(this);
            parent = value;
            if (value) value.children.Add(this);
            MonoBehaviour.Refresh();
        }
        /// <summary>
        /// Only a direct child with the exact name matches. Unity's Find also takes a
        /// slash-separated path to a deeper descendant.
        /// </summary>
        public Transform Find(string n) { return children.FirstOrDefault(t => t.name == n); }
        public bool IsChildOf(Transform other) { return this == other || parent && parent.IsChildOf(other); }
    }

    public class MonoBehaviour : Component
    {
        private static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
        internal bool awoken;
        private bool started, wasActive, isEnabled = true;
        public bool enabled { get { return isEnabled; } set { isEnabled = value; Refresh(); } }
        private bool Active { get { return !destroyed && isEnabled && gameObject.activeInHierarchy; } }
        // The engine's messages go to the component's own methods, private ones too, by name.
        internal void Send(string message)
        {
            try { GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null); }
            catch (TargetInvocationException e) { Console.WriteLine("[Error  :Unity] " + e.InnerException); }
        }
        // Awake once the object is first active in the hierarchy, OnDisable when it stops being so.
        internal static void Refresh()
        {
            foreach (var b in live.ToArray())
            {
                if ((object)b.gameObject == null) continue;
                // OnEnable is never sent here, while Unity sends it each time a component becomes
                // active and enabled.
                if (!b.awoken && !b.destroyed && b.gameObject.activeInHierarchy) { b.awoken = true; b.Send("Awake"); }
                bool active = b.awoken && b.Active;
                bool was = b.wasActive; b.wasActive = active;
                if (was && !active) b.Send("OnDisable");
                if (b.destroyed) live.Remove(b);
            }
        }
        public MonoBehaviour() { live.Add(this); }
        // One frame: Start once before a component's first frame, then LateUpdate.
        internal static void Frame()
        {
            Refresh();
            // Only Start and LateUpdate are sent; Unity's frame also sends Update.
            foreach (var b in live.Where(b => b.Active).ToArray()) if (!b.started) { b.started = true; b.Send("Start"); }
            foreach (var b in live.Where(b => b.Active).ToArray()) b.Send("LateUpdate");
        }
        // A new game: every earlier component is gone, without messages.
        internal static void Clear() { foreach (var b in live) b.destroyed = true; live.Clear(); }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() { return new T(); }
    }

    public class Renderer : Component
    {
        private Material[] materials = new Material[0];
        public Material[] sharedMaterials { get { return (Material[])materials.Clone(); } set { materials = (Material[])value.Clone(); } }
        public Material sharedMaterial { get { return materials.FirstOrDefault(); } set { materials = new[] { value }; } }
    }
    public sealed class MeshRenderer : Renderer { }
    public sealed class MeshFilter : Component { public Mesh sharedMesh; }
    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public Bounds localBounds;
        public bool updateWhenOffscreen;
        // No skinning here: the baked pose is the rest pose.
        public void BakeMesh(Mesh mesh)
        {
            mesh.vertices = (Vector3[])sharedMesh.vertices.Clone(); mesh.normals = (Vector3[])sharedMesh.normals.Clone();
            mesh.triangles = (int[])sharedMesh.triangles.Clone(); mesh.RecalculateBounds();
        }
    }

    public sealed class Mesh : Object
    {
        /// <summary>
        /// These are public fields, so reading them hands out the mesh's own arrays and editing
        /// those arrays changes the mesh. Unity's properties return copies.
        /// </summary>
        public Vector3[] vertices = new Vector3[0], normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public BoneWeight[] boneWeights = new BoneWeight[0];
        public Matrix4x4[] bindposes = new Matrix4x4[0];
        public int[] triangles = new int[0];
        public Rendering.IndexFormat indexFormat;
        public Bounds bounds { get; private set; }
        public int vertexCount { get { return vertices.Length; } }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(vertices[0], new Vector3());
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
        // Tangents only feed the renderer, which the stand-in does not have.
        public void RecalculateTangents() { }
        internal override Object Copy(Transform parent)
        {
            // The copy keeps the name unchanged, whereas Unity's Instantiate adds "(Clone)" to it.
            return new Mesh { name = name, vertices = (Vector3[])vertices.Clone(), normals = (Vector3[])normals.Clone(), uv = (Vector2[])uv.Clone(),
                boneWeights = (BoneWeight[])boneWeights.Clone(), bindposes = (Matrix4x4[])bindposes.Clone(), triangles = (int[])triangles.Clone(), indexFormat = indexFormat, bounds = bounds };
        }
    }
    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public sealed class Shader : Object { }
    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();
        public Shader shader;
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name;
            properties = new Dictionary<string, object>(source.properties); keywords = new HashSet<string>(source.keywords);
        }
        public void SetTexture(string n, Texture2D value) { properties[n] = value; }
        public Texture2D GetTexture(string n) { return properties.TryGetValue(n, out var v) ? v as Texture2D : null; }
        public void SetColor(string n, Color value) { properties[n] = value; }
        public void SetFloat(string n, float value) { properties[n] = value; }
        public void DisableKeyword(string k) { keywords.Remove(k); }
    }
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public sealed class Texture2D : Object
    {
        public int width, height, anisoLevel;
        public FilterMode filterMode;
        internal Color32[] pixels;
        /// <summary>
        /// The format, mip chain and linear arguments are ignored here. Unity uses them for the
        /// pixel format and the mip levels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear = false)
        { this.width = width; this.height = height; pixels = new Color32[width * height]; }
        public void SetPixels32(Color32[] colors) { pixels = (Color32[])colors.Clone(); }
        /// <summary>
        /// This is empty, so nothing is uploaded. In Unity, Apply sends the pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }
    public static class ImageConversion
    {
        // Decoding is handed to StbImageSharp; bytes it can't decode leave the texture as it was.
        public static bool LoadImage(Texture2D texture, byte[] data, bool markNonReadable)
        {
            StbImageSharp.ImageResult image;
            try { image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            texture.width = image.Width; texture.height = image.Height; texture.pixels = new Color32[image.Width * image.Height];
            for (int i = 0; i < texture.pixels.Length; i++)
                texture.pixels[i] = new Color32(image.Data[4 * i], image.Data[4 * i + 1], image.Data[4 * i + 2], image.Data[4 * i + 3]);
            return true;
        }
    }
    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// Rect and pivot are ignored, so the sprite covers the whole texture. Unity cuts the
        /// sprite to the rect.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) { return new Sprite { texture = texture }; }
    }

    public struct Rect { public float x, y, width, height; public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; } }
    public struct Vector2 { public float x, y; public Vector2(float x, float y) { this.x = x; this.y = y; } }
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        internal Vector3(Num.Vector3 v) : this(v.X, v.Y, v.Z) { }
        internal Num.Vector3 N { get { return new Num.Vector3(x, y, z); } }
        public Vector3 normalized { get { float l = N.Length(); return l > 1e-5f ? new Vector3(N / l) : new Vector3(); } }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.N * d); }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.N + b.N); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.N - b.N); }
    }
    public struct Color { public float r, g, b, a; public static Color white { get { return new Color { r = 1, g = 1, b = 1, a = 1 }; } } }
    public struct Color32 { public byte r, g, b, a; public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; } }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * .5f; }
        public Vector3 size { get { return extents * 2; } }
        public Vector3 min { get { return center - extents; } }
        public Vector3 max { get { return center + extents; } }
        public void Encapsulate(Vector3 point)
        {
            var lo = new Vector3(Num.Vector3.Min(min.N, point.N)); var hi = new Vector3(Num.Vector3.Max(max.N, point.N));
            center = (lo + hi) * .5f; extents = (hi - lo) * .5f;
        }
        public void Expand(Vector3 amount) { extents = extents + amount * .5f; }
        /// <summary>
        /// This is an exact comparison. Unity compares centers and extents with Vector3 ==, which
        /// treats nearly equal vectors as equal.
        /// </summary>
        public static bool operator ==(Bounds a, Bounds b) { return a.center.N == b.center.N && a.extents.N == b.extents.N; }
        public static bool operator !=(Bounds a, Bounds b) { return !(a == b); }
        public override bool Equals(object o) { return o is Bounds b && this == b; }
        public override int GetHashCode() { return center.N.GetHashCode() ^ extents.N.GetHashCode(); }
    }

    // Column-vector convention, indexed [row, column]; the math is System.Numerics' on the same
    // sixteen numbers.
    public struct Matrix4x4
    {
        private Num.Matrix4x4 m;
        private Matrix4x4(Num.Matrix4x4 m) { this.m = m; }
        public static Matrix4x4 identity { get { return new Matrix4x4(Num.Matrix4x4.Identity); } }
        public unsafe float this[int row, int column]
        {
            get { fixed (float* p = &m.M11) return p[row * 4 + column]; }
            set { fixed (float* p = &m.M11) p[row * 4 + column] = value; }
        }
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) { return new Matrix4x4(a.m * b.m); }
        public Matrix4x4 inverse { get { Num.Matrix4x4.Invert(m, out var r); return new Matrix4x4(r); } }
        public Matrix4x4 transpose { get { return new Matrix4x4(Num.Matrix4x4.Transpose(m)); } }
        public float determinant { get { return m.GetDeterminant(); } }
        public Vector3 MultiplyPoint3x4(Vector3 p) { return new Vector3(Num.Vector3.Transform(p.N, Num.Matrix4x4.Transpose(m))); }
        public Vector3 MultiplyVector(Vector3 v) { return new Vector3(Num.Vector3.TransformNormal(v.N, Num.Matrix4x4.Transpose(m))); }
    }

    public static class Time
    {
        // Counted from the first time anything reads the clock.
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        public static float realtimeSinceStartup { get { return (float)clock.Elapsed.TotalSeconds; } }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        // The in-memory table that the stand-in game fills; every load is done at once.
        public static readonly Dictionary<object, Object> Table = new Dictionary<object, Object>();
        public static ResourceManagement.AsyncOperations.AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object
        {
            // A missing key gives a finished handle with a null Result. In the Addressables
            // package, such a load fails with an invalid-key error.
            return new ResourceManagement.AsyncOperations.AsyncOperationHandle<T>(Table.TryGetValue(key, out var asset) ? asset as T : null);
        }
    }
    public class AssetReferenceT<T> where T : Object
    {
        public AssetReferenceT(string guid) { RuntimeKey = guid; }
        public object RuntimeKey { get; }
        public bool RuntimeKeyIsValid() { return !string.IsNullOrEmpty((string)RuntimeKey); }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle { }
    public struct AsyncOperationHandle<T>
    {
        public AsyncOperationHandle(T result) { Result = result; }
        public bool IsDone { get { return true; } }
        public T Result { get; }
        public static implicit operator AsyncOperationHandle(AsyncOperationHandle<T> handle) { return new AsyncOperationHandle(); }
    }
}
