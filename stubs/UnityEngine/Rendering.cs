// Stand-in for the Unity engine (not Unity): camera projection and render-side objects that hold what is set (nothing is drawn).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags
    {
        SolidColor = 2
    }

    public sealed class Camera : Behaviour
    {
        internal static readonly List<Camera> All = new List<Camera>();

        internal Camera()
        {
            All.Add(this);
        }

        /// <summary>The first enabled camera on an active object tagged "MainCamera".</summary>
        public static Camera main
        {
            get
            {
                foreach (var c in All)
                    if (c && c.enabled && c.gameObject.tag == "MainCamera" && c.gameObject.activeInHierarchy) return c;
                return null;
            }
        }

        public CameraClearFlags clearFlags { get; set; }
        public Color backgroundColor { get; set; }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int pixelWidth { get { return Screen.width; } }
        public int pixelHeight { get { return Screen.height; } }

        /// <summary>Perspective projection from the camera's pose: pixel x, y and view depth z.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var t = transform;
            var v = Quaternion.Rotate(Quaternion.Inverse(t.rotation), position - t.position);
            float f = 1f / (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float aspect = (float)Screen.width / Screen.height;
            float nx = v.x * f / (aspect * v.z);
            float ny = v.y * f / v.z;
            return new Vector3((nx + 1f) * 0.5f * Screen.width, (ny + 1f) * 0.5f * Screen.height, v.z);
        }
    }

    public sealed class AudioListener : Behaviour
    {
    }

    public enum LightType
    {
        Directional = 1,
        Point = 2
    }

    public enum LightShadows
    {
        None = 0
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; }
        public Color color { get; set; }
        public float intensity { get; set; }
        public float range { get; set; }
        public LightShadows shadows { get; set; }
    }

    public enum FogMode
    {
        ExponentialSquared = 3
    }

    public sealed class RenderSettings : Object
    {
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; }
        public static Color fogColor { get; set; }
        public static float fogDensity { get; set; }
        public static Rendering.AmbientMode ambientMode { get; set; }
        public static Color ambientLight { get; set; }
        public static Material skybox { get; set; }
    }

    public class Renderer : Component
    {
        Material[] _materials = new Material[1];

        public Material sharedMaterial
        {
            get { return _materials.Length > 0 ? _materials[0] : null; }
            set { _materials = new[] { value }; }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])_materials.Clone(); }
            set { _materials = (Material[])value.Clone(); }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Collider : Component
    {
    }

    public sealed class Mesh : Object
    {
        readonly List<Vector3> _vertices = new List<Vector3>();
        readonly List<Vector3> _normals = new List<Vector3>();
        readonly Dictionary<int, List<Vector2>> _uvs = new Dictionary<int, List<Vector2>>();
        readonly Dictionary<int, List<int>> _triangles = new Dictionary<int, List<int>>();

        public int subMeshCount { get; set; } = 1;

        public void SetVertices(List<Vector3> inVertices)
        {
            _vertices.Clear();
            _vertices.AddRange(inVertices);
        }

        public void SetNormals(List<Vector3> inNormals)
        {
            _normals.Clear();
            _normals.AddRange(inNormals);
        }

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            _uvs[channel] = new List<Vector2>(uvs);
        }

        /// <summary>
        /// Indices and submesh are taken unchecked here; Unity logs an error for a submesh index
        /// not below subMeshCount or an index past the vertex count.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh)
        {
            _triangles[submesh] = new List<int>(triangles);
        }

        /// <summary>
        /// Does nothing in this stub, which keeps no bounds; Unity recomputes the bounding box from
        /// the vertices.
        /// </summary>
        public void RecalculateBounds()
        {
        }
    }

    public enum MaterialGlobalIlluminationFlags
    {
        RealtimeEmissive = 1
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> Shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();

        /// <summary>Every name gives a shader: missing art is a blank placeholder.</summary>
        public static Shader Find(string name)
        {
            // Unity instead returns null when no shader has the name.
            lock (Shaders)
            {
                if (!Shaders.TryGetValue(name, out var s)) Shaders[name] = s = new Shader { name = name };
                return s;
            }
        }

        public static int PropertyToID(string name)
        {
            lock (Ids)
            {
                if (!Ids.TryGetValue(name, out var id)) Ids[name] = id = Ids.Count + 1;
                return id;
            }
        }
    }

    /// <summary>A property bag: unknown property names are kept, never refused.</summary>
    public class Material : Object
    {
        internal static readonly Material Default = new Material(Shader.Find("Standard")) { name = "Default-Material" };

        readonly Dictionary<int, object> _props = new Dictionary<int, object>();
        readonly HashSet<string> _keywords = new HashSet<string>();

        readonly Shader _shader;

        public Material(Shader shader)
        {
            _shader = shader;
        }

        public int renderQueue { get; set; } = -1;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }

        public void SetColor(string name, Color value) { _props[Shader.PropertyToID(name)] = value; }
        public void SetColor(int nameID, Color value) { _props[nameID] = value; }
        public void SetFloat(string name, float value) { _props[Shader.PropertyToID(name)] = value; }
        public void SetInt(string name, int value) { _props[Shader.PropertyToID(name)] = value; }
        public void EnableKeyword(string keyword) { _keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { _keywords.Remove(keyword); }
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1
    }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    /// <summary>Pixels row by row, row 0 at the bottom.</summary>
    public sealed class Texture2D : Texture
    {
        readonly int _width, _height;
        Color[] _pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            _width = width;
            _height = height;
            _pixels = new Color[width * height];
        }

        /// <summary>
        /// Any length is taken and replaces the pixel array, unlike Unity, which rejects an array
        /// shorter than width times height.
        /// </summary>
        public void SetPixels(Color[] colors)
        {
            _pixels = (Color[])colors.Clone();
        }

        /// <summary>
        /// No length check here either, unlike Unity.
        /// </summary>
        public void SetPixels32(Color32[] colors)
        {
            _pixels = new Color[colors.Length];
            for (int i = 0; i < colors.Length; i++)
                _pixels[i] = new Color(colors[i].r / 255f, colors[i].g / 255f, colors[i].b / 255f, colors[i].a / 255f);
        }

        public void Apply()
        {
        }
    }

    public sealed class Sprite : Object
    {
        internal Texture2D _texture;
        internal Rect _rect;
        internal Vector2 _pivot;
        internal float _pixelsPerUnit;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite { _texture = texture, _rect = rect, _pivot = pivot, _pixelsPerUnit = pixelsPerUnit };
        }
    }

    public sealed class Font : Object
    {
        internal int _size;

        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
        {
            return new Font { name = fontnames.Length > 0 ? fontnames[0] : "", _size = size };
        }
    }

    public static class Resources
    {
        /// <summary>
        /// Any path gives a new object named after it, unlike Unity, which only has its own
        /// built-in assets and gives none for other paths.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            var res = (T)Activator.CreateInstance(typeof(T), true);
            res.name = path;
            return res;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum AmbientMode
    {
        Flat = 3
    }

    public enum BlendMode
    {
        SrcAlpha = 5,
        OneMinusSrcAlpha = 10
    }
}
