// Stand-in for Unity's mesh, renderer, material, texture, light, collider and rigidbody types:
// plain data, with mesh and renderer bounds computed from the real geometry. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using StbImageSharp;

namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt16,
        UInt32
    }
}

namespace UnityEngine
{
    public class Mesh : Object
    {
        private Vector3[] m_vertices = new Vector3[0];
        private int[] m_triangles = new int[0];
        private Vector3[] m_normals = new Vector3[0];
        private Vector2[] m_uv = new Vector2[0];
        private Color[] m_colors = new Color[0];

        public Rendering.IndexFormat indexFormat;
        public Bounds bounds;
        /// <summary>
        /// Always true in this stub. In Unity, a mesh imported without Read/Write enabled reports
        /// false, and reading its data from script fails.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => m_vertices.Length;

        public Vector3[] vertices
        {
            get => (Vector3[])m_vertices.Clone();
            set { m_vertices = (Vector3[])(value ?? new Vector3[0]).Clone(); RecalculateBounds(); }
        }

        public int[] triangles
        {
            get => (int[])m_triangles.Clone();
            set { m_triangles = (int[])(value ?? new int[0]).Clone(); RecalculateBounds(); }
        }

        public Vector3[] normals { get => (Vector3[])m_normals.Clone(); set => m_normals = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Vector2[] uv { get => (Vector2[])m_uv.Clone(); set => m_uv = (Vector2[])(value ?? new Vector2[0]).Clone(); }
        public Color[] colors { get => (Color[])m_colors.Clone(); set => m_colors = (Color[])(value ?? new Color[0]).Clone(); }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0)
            {
                bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            Vector3 lo = m_vertices[0], hi = m_vertices[0];
            foreach (Vector3 v in m_vertices)
            {
                lo = Vector3.Min(lo, v);
                hi = Vector3.Max(hi, v);
            }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }

        // Each vertex gets the normalised sum of the face normals of the triangles that use it.
        public void RecalculateNormals()
        {
            var sums = new Vector3[m_vertices.Length];
            for (int t = 0; t + 2 < m_triangles.Length; t += 3)
            {
                int a = m_triangles[t], b = m_triangles[t + 1], c = m_triangles[t + 2];
                Vector3 n = Vector3.Cross(m_vertices[b] - m_vertices[a], m_vertices[c] - m_vertices[a]);
                sums[a] += n;
                sums[b] += n;
                sums[c] += n;
            }
            m_normals = sums.Select(s => s.normalized).ToArray();
        }

        // Unity's primitives: a unit cube, a cylinder 2 tall and 1 across, a sphere 1 across.
        internal static Mesh Primitive(PrimitiveType type)
        {
            var verts = new List<Vector3>();
            var tris = new List<int>();
            const int segments = 16;
            // The cylinder built here is only its side wall, with no end caps. Unity's built-in
            // cylinder is closed at both ends.
            if (type == PrimitiveType.Cylinder)
            {
                for (int i = 0; i <= segments; i++)
                {
                    float a = i * Mathf.PI * 2f / segments;
                    var ring = new Vector3(Mathf.Cos(a) * 0.5f, 0f, Mathf.Sin(a) * 0.5f);
                    verts.Add(ring + Vector3.down);
                    verts.Add(ring + Vector3.up);
                    if (i < segments)
                    {
                        int k = i * 2;
                        tris.AddRange(new[] { k, k + 1, k + 2, k + 1, k + 3, k + 2 });
                    }
                }
            }
            else if (type == PrimitiveType.Sphere)
            {
                const int rings = 8;
                for (int r = 0; r <= rings; r++)
                {
                    float phi = r * Mathf.PI / rings;
                    for (int i = 0; i <= segments; i++)
                    {
                        float a = i * Mathf.PI * 2f / segments;
                        verts.Add(new Vector3(Mathf.Sin(phi) * Mathf.Cos(a), Mathf.Cos(phi), Mathf.Sin(phi) * Mathf.Sin(a)) * 0.5f);
                        if (r < rings && i < segments)
                        {
                            int k = r * (segments + 1) + i;
                            tris.AddRange(new[] { k, k + 1, k + segments + 1, k + 1, k + segments + 2, k + segments + 1 });
                        }
                    }
                }
            }
            else
            {
                Vector3[] axes = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
                foreach (Vector3 n in axes)
                {
                    Vector3 u = Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up;
                    Vector3 v = Vector3.Cross(n, u);
                    int k = verts.Count;
                    verts.Add((n - u - v) * 0.5f);
                    verts.Add((n + u - v) * 0.5f);
                    verts.Add((n + u + v) * 0.5f);
                    verts.Add((n - u + v) * 0.5f);
                    tris.AddRange(new[] { k, k + 1, k + 2, k, k + 2, k + 3 });
                }
            }
            var mesh = new Mesh { name = type.ToString(), vertices = verts.ToArray(), triangles = tris.ToArray() };
            mesh.RecalculateNormals();
            return mesh;
        }
    }

    public class MeshFilter : Component
    {
        [SerializeField] private Mesh m_Mesh;

        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
        /// <summary>
        /// This gives the very same mesh as sharedMesh. Unity's mesh getter instead makes and
        /// assigns a per-filter copy the first time it is read.
        /// </summary>
        public Mesh mesh { get => m_Mesh; set => m_Mesh = value; }
    }

    public class Renderer : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private Material[] m_Materials = new Material[0];
        private bool m_ownMaterial;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set => m_Materials = new[] { value };
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = (Material[])(value ?? new Material[0]).Clone();
        }

        // The first read gives this renderer its own copy, as Unity does.
        public Material material
        {
            get
            {
                if (!m_ownMaterial && sharedMaterial != null)
                {
                    var copy = new Material(sharedMaterial);
                    copy.name = sharedMaterial.name + " (Instance)";
                    // Assigning through sharedMaterial replaces the array with one slot. As a
                    // result, a renderer with several materials drops all but the copy on this
                    // first read, whereas Unity keeps the other slots.
                    sharedMaterial = copy;
                    m_ownMaterial = true;
                }
                return sharedMaterial;
            }
            set
            {
                sharedMaterial = value;
                m_ownMaterial = true;
            }
        }

        protected virtual Bounds LocalBounds
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                return filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
            }
        }

        /// <summary>The world box around the mesh bounds.</summary>
        public Bounds bounds => Geometry.WorldBox(transform.localToWorldMatrix, LocalBounds);
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Bounds localBounds;

        protected override Bounds LocalBounds => localBounds;
    }

    public class ParticleSystemRenderer : Renderer
    {
    }

    public class ParticleSystem : Component
    {
    }

    public class LODGroup : Component
    {
    }

    public class ReflectionProbe : Behaviour
    {
    }

    internal static class Geometry
    {
        internal static Bounds WorldBox(Matrix4x4 m, Bounds local)
        {
            Vector3 c = m.MultiplyPoint3x4(local.center);
            Vector3 e = local.extents;
            Vector3 ax = m.MultiplyVector(new Vector3(e.x, 0f, 0f));
            Vector3 ay = m.MultiplyVector(new Vector3(0f, e.y, 0f));
            Vector3 az = m.MultiplyVector(new Vector3(0f, 0f, e.z));
            var ext = new Vector3(Mathf.Abs(ax.x) + Mathf.Abs(ay.x) + Mathf.Abs(az.x),
                Mathf.Abs(ax.y) + Mathf.Abs(ay.y) + Mathf.Abs(az.y),
                Mathf.Abs(ax.z) + Mathf.Abs(ay.z) + Mathf.Abs(az.z));
            return new Bounds(c, ext * 2f);
        }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, string[]> s_builtIn = new Dictionary<string, string[]>
        {
            { "Standard", new[] { "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_Metallic", "_BumpMap", "_EmissionColor", "_EmissionMap" } },
            { "Unlit/Texture", new[] { "_MainTex" } },
            { "Hidden/InternalErrorShader", new string[0] }
        };

        private static readonly Dictionary<string, Shader> s_loaded = new Dictionary<string, Shader>();
        internal string[] m_properties = new string[0];

        /// <summary>Unity's built-in shaders only; game shaders come with the prefabs that use them.</summary>
        public static Shader Find(string name)
        {
            if (!s_builtIn.TryGetValue(name, out string[] properties)) return null;
            if (!s_loaded.TryGetValue(name, out Shader shader) || shader == null)
            {
                shader = new Shader { name = name, m_properties = properties };
                s_loaded[name] = shader;
            }
            return shader;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
        private static Material s_default;

        public Shader shader;
        public Texture mainTexture;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            mainTexture = source.mainTexture;
            foreach (KeyValuePair<string, float> f in source.m_floats) m_floats[f.Key] = f.Value;
            foreach (KeyValuePair<string, Color> c in source.m_colors) m_colors[c.Key] = c.Value;
        }

        internal static Material Default
        {
            get
            {
                if (s_default == null) s_default = new Material(Shader.Find("Standard")) { name = "Default-Material" };
                return s_default;
            }
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        public bool HasProperty(string name) => shader != null && Array.IndexOf(shader.m_properties, name) >= 0;
        public void SetFloat(string name, float value) => m_floats[name] = value;
        public void SetColor(string name, Color value) => m_colors[name] = value;
        public Color GetColor(string name) => m_colors.TryGetValue(name, out Color c) ? c : Color.white;
        // Nothing reads shader keywords back, so turning one on or off changes nothing here.
        public void EnableKeyword(string keyword)
        {
        }

        public void DisableKeyword(string keyword)
        {
        }
    }

    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4
    }

    public enum FilterMode
    {
        Point,
        Bilinear,
        Trilinear
    }

    public class Texture : Object
    {
        public FilterMode filterMode = FilterMode.Bilinear;
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        private static Texture2D s_white;
        private Color[] m_pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            Resize(width, height);
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (s_white == null)
                {
                    s_white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    s_white.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray());
                }
                return s_white;
            }
        }

        private void Resize(int w, int h)
        {
            width = w;
            height = h;
            m_pixels = new Color[w * h];
        }

        public Color[] GetPixels() => (Color[])m_pixels.Clone();

        public void SetPixels(Color[] colors)
        {
            if (colors.Length != m_pixels.Length) throw new ArgumentException("SetPixels: wrong number of pixels");
            m_pixels = (Color[])colors.Clone();
        }

        public void Apply()
        {
        }

        // Decodes PNG or JPEG; the texture takes the image's size, bottom row first as in Unity.
        internal bool Decode(byte[] data)
        {
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            Resize(image.Width, image.Height);
            for (int y = 0; y < image.Height; y++)
            {
                for (int x = 0; x < image.Width; x++)
                {
                    int i = ((image.Height - 1 - y) * image.Width + x) * 4;
                    m_pixels[y * image.Width + x] = new Color(image.Data[i] / 255f, image.Data[i + 1] / 255f, image.Data[i + 2] / 255f, image.Data[i + 3] / 255f);
                }
            }
            return true;
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => tex.Decode(data);
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            // The rect, pivot and pixelsPerUnit arguments are dropped, so the sprite holds only
            // its texture and a name. Unity's Sprite keeps all three.
            return new Sprite { texture = texture, name = texture.name };
        }
    }

    public enum LightType
    {
        Spot,
        Directional,
        Point
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float range = 10f;
        public float intensity = 1f;
    }

    public class Collider : Component
    {
        [SerializeField] private bool m_Enabled = true;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }

        protected virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.zero);

        /// <summary>
        /// A disabled collider still reports its full box in this stub. Unity gives an empty box
        /// when the collider is disabled or its GameObject is inactive.
        /// </summary>
        public Bounds bounds => Geometry.WorldBox(transform.localToWorldMatrix, LocalBounds);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        protected override Bounds LocalBounds => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;

        /// <summary>
        /// The matrix here scales the box per axis, so a non-uniform scale stretches it. Unity
        /// keeps a sphere collider round by scaling its radius by the largest axis of the scale.
        /// </summary>
        protected override Bounds LocalBounds => new Bounds(center, Vector3.one * radius * 2f);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;

        protected override Bounds LocalBounds => new Bounds(center, new Vector3(radius * 2f, height, radius * 2f));
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public bool convex;

        protected override Bounds LocalBounds => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
    }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezePositionX = 2,
        FreezePositionY = 4,
        FreezePositionZ = 8,
        FreezePosition = 14,
        FreezeRotationX = 16,
        FreezeRotationY = 32,
        FreezeRotationZ = 64,
        FreezeRotation = 112,
        FreezeAll = 126
    }

    /// <summary>Plain data: there is no physics step, so nothing moves the body by itself.</summary>
    public class Rigidbody : Component
    {
        public RigidbodyConstraints constraints;
        public bool useGravity = true;
        [System.NonSerialized] public Vector3 linearVelocity;
        [System.NonSerialized] public Vector3 angularVelocity;

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    }
}
