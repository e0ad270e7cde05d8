// Stand-in for the Unity engine: renderers, lines, particles, materials, shaders, textures and
// the camera. Data holders: nothing is drawn. The camera's rays are real.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; }
        public ReflectionProbeUsage reflectionProbeUsage { get; set; }

        // The world box of the mesh filter's mesh, else a point.
        public Bounds bounds
        {
            get
            {
                Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
                return mesh != null ? transform.LocalToWorld.Box(mesh.bounds) : new Bounds(transform.position, Vector3.zero);
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public enum LineAlignment
    {
        View = 0,
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[0];

        public bool useWorldSpace { get; set; }
        public bool loop { get; set; }
        public float widthMultiplier { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public Color startColor { get; set; }
        public Color endColor { get; set; }
        public int positionCount { get => _positions.Length; set => Array.Resize(ref _positions, value); }

        public void SetPosition(int index, Vector3 position) { _positions[index] = position; }
    }

    public class ParticleSystem : Component
    {
    }

    public class ParticleSystemRenderer : Renderer
    {
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> _ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> _found = new Dictionary<string, Shader>();
        private readonly List<(string Name, ShaderPropertyType Type)> _properties = new List<(string, ShaderPropertyType)>();

        // Any non-empty name gives a shader (the same while it lives): there is no shader code
        // here, so no name is better than another.
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            lock (_found)
            {
                if (!_found.TryGetValue(name, out Shader s) || s == null) _found[name] = s = new Shader { name = name };
                return s;
            }
        }

        public static int PropertyToID(string name)
        {
            lock (_ids)
            {
                if (!_ids.TryGetValue(name, out int id)) _ids[name] = id = _ids.Count + 1;
                return id;
            }
        }

        internal bool Declares(string name) { return _properties.Exists(p => p.Name == name); }
        public int GetPropertyCount() { return _properties.Count; }
        public string GetPropertyName(int propertyIndex) { return _properties[propertyIndex].Name; }
        public ShaderPropertyType GetPropertyType(int propertyIndex) { return _properties[propertyIndex].Type; }
    }

    public class Material : Object
    {
        // Values by property id: float, float[] or Texture.
        private readonly Dictionary<int, object> _values = new Dictionary<int, object>();
        private readonly List<string> _keywords = new List<string>();

        public Material(Shader shader) { this.shader = shader; }

        // A copy; later changes to either leave the other alone.
        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            renderQueue = source.renderQueue;
            color = source.color;
            _values = new Dictionary<int, object>(source._values);
            _keywords.AddRange(source._keywords);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Color color { get; set; } = Color.white;
        public string[] shaderKeywords { get => _keywords.ToArray(); set { _keywords.Clear(); _keywords.AddRange(value); } }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture(Shader.PropertyToID("_MainTex"), value); }

        // Declared by the shader, or given a value here.
        public bool HasProperty(string name) { return (shader != null && shader.Declares(name)) || _values.ContainsKey(Shader.PropertyToID(name)); }

        public void DisableKeyword(string keyword) { _keywords.Remove(keyword); }
        public float GetFloat(string name) { return _values.TryGetValue(Shader.PropertyToID(name), out object v) && v is float f ? f : 0f; }
        public float[] GetFloatArray(string name) { return _values.TryGetValue(Shader.PropertyToID(name), out object v) ? (v as float[])?.Clone() as float[] : null; }
        public void SetFloatArray(string name, float[] values) { _values[Shader.PropertyToID(name)] = values.Clone(); }
        public Texture GetTexture(string name) { return _values.TryGetValue(Shader.PropertyToID(name), out object v) ? v as Texture : null; }
        public void SetTexture(int nameID, Texture value) { _values[nameID] = value; }
    }

    public enum TextureFormat
    {
        RGBA32 = 4,
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
    }

    public enum FilterMode
    {
        Bilinear = 1,
    }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        private static Texture2D _white;
        private readonly Color32[] _pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color32[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null)
                {
                    _white = new Texture2D(4, 4) { name = "UnityWhite" };
                    Array.Fill(_white._pixels, new Color32(255, 255, 255, 255));
                }
                return _white;
            }
        }

        public int width { get; }
        public int height { get; }
        public TextureFormat format => TextureFormat.RGBA32;
        /// <summary>
        /// Always true in this stub; in Unity a texture can be non-readable, and GetPixels then
        /// throws.
        /// </summary>
        public bool isReadable => true;
        /// <summary>
        /// Always 1 in this stub, though Unity's Texture2D(width, height) builds a full mip chain
        /// by default.
        /// </summary>
        public int mipmapCount => 1;

        public Color32[] GetPixels32() { return (Color32[])_pixels.Clone(); }
        public void SetPixels32(Color32[] colors) { Array.Copy(colors, _pixels, _pixels.Length); }
        // There is no GPU copy to update.
        public void Apply() { }

        public Color GetPixel(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Clamp) return _pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
            return _pixels[(((y % height) + height) % height) * width + ((x % width) + width) % width];
        }

        // u, v in 0..1; pixel centres sit at (i + 0.5) / size.
        public Color GetPixelBilinear(float u, float v)
        {
            float x = u * width - 0.5f, y = v * height - 0.5f;
            int x0 = (int)MathF.Floor(x), y0 = (int)MathF.Floor(y);
            float fx = x - x0, fy = y - y0;
            Color Mix(Color a, Color b, float t) { return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t); }
            return Mix(Mix(GetPixel(x0, y0), GetPixel(x0 + 1, y0), fx), Mix(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), fx), fy);
        }
    }

    public class Sprite : Object
    {
    }

    public class Camera : Behaviour
    {
        private static readonly List<Camera> _all = new List<Camera>();

        public Camera() { lock (_all) _all.Add(this); }

        public float fieldOfView { get; set; } = 60f;   // vertical, degrees
        public float nearClipPlane { get; set; } = 0.3f;
        /// <summary>
        /// Fixed at 1920 by 1080 in this stub, unlike Unity, where these follow the camera's actual
        /// target size; aspect and ScreenPointToRay depend on them.
        /// </summary>
        public int pixelWidth => 1920;
        public int pixelHeight => 1080;
        public float aspect => pixelWidth / (float)pixelHeight;

        // The first enabled camera on an active object, in order of creation.
        public static Camera main
        {
            // Unity returns the first enabled camera tagged MainCamera; this stub ignores tags, so
            // any enabled camera on an active object can be returned.
            get
            {
                lock (_all)
                {
                    _all.RemoveAll(c => c.Destroyed);
                    return _all.Find(c => c.enabled && c.gameObject.activeInHierarchy);
                }
            }
        }

        // Pixels from the bottom left.
        public Ray ScreenPointToRay(Vector3 pos) { return ViewportPointToRay(new Vector3(pos.x / pixelWidth, pos.y / pixelHeight, 0f)); }

        // 0..1 from the bottom left; the ray starts on the near plane.
        public Ray ViewportPointToRay(Vector3 pos)
        {
            float tan = MathF.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
            Vector3 dir = transform.rotation * new Vector3((pos.x * 2f - 1f) * tan * aspect, (pos.y * 2f - 1f) * tan, 1f);
            return new Ray(transform.position + dir * nearClipPlane, dir);
        }
    }
}
