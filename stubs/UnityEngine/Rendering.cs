// Stand-in for Unity's renderers, materials, shaders, textures, lights and command buffers, not the real UnityEngine: nothing is drawn; each holds the values set on it (textures keep their pixels).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On,
        TwoSided
    }

    public enum LightProbeUsage
    {
        Off,
        BlendProbes
    }

    public enum ReflectionProbeUsage
    {
        Off,
        BlendProbes
    }

    public enum CullMode
    {
        Off,
        Front,
        Back
    }

    public enum BlendMode
    {
        Zero = 0,
        One = 1,
        SrcAlpha = 5,
        OneMinusSrcAlpha = 10
    }

    public enum ShaderPropertyType
    {
        Color,
        Vector,
        Float,
        Range,
        Texture,
        Int
    }

    public enum CameraEvent
    {
        BeforeForwardAlpha = 6
    }

    public class CommandBuffer
    {
        // Recorded commands; nothing replays them.
        private readonly List<object> _commands = new List<object>();

        public string name { get; set; }

        public void Clear()
        {
            _commands.Clear();
        }

        public void SetRenderTarget(RenderTexture rt)
        {
            _commands.Add(("SetRenderTarget", rt));
        }

        public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int vertexCount)
        {
            _commands.Add(("DrawProcedural", matrix, material, shaderPass, topology, vertexCount));
        }

        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex, int shaderPass)
        {
            _commands.Add(("DrawRenderer", renderer, material, submeshIndex, shaderPass));
        }
    }
}

namespace UnityEngine
{
    public enum FilterMode
    {
        Point,
        Bilinear
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        RFloat = 14
    }

    [Flags]
    public enum DepthTextureMode
    {
        None = 0,
        Depth = 1
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        // Property blocks by material index (-1: the whole renderer).
        [NonSerialized] private readonly Dictionary<int, Dictionary<int, object>> _blocks = new Dictionary<int, Dictionary<int, object>>();

        public bool enabled { get; set; } = true;

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public bool receiveShadows { get; set; } = true;

        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;

        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set => _materials = new[] { value };
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = (Material[])value.Clone();
        }

        public Material material
        {
            set => sharedMaterial = value;
        }

        public Bounds bounds
        {
            get
            {
                Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null)
                {
                    return new Bounds(transform.position, Vector3.zero);
                }
                Bounds local = mesh.bounds;
                Matrix4x4 m = transform.localToWorldMatrix;
                var world = new Bounds(m.MultiplyPoint3x4(local.min), Vector3.zero);
                for (int i = 1; i < 8; i++)
                {
                    Vector3 corner = new Vector3((i & 1) != 0 ? local.max.x : local.min.x, (i & 2) != 0 ? local.max.y : local.min.y, (i & 4) != 0 ? local.max.z : local.min.z);
                    world.Encapsulate(m.MultiplyPoint3x4(corner));
                }
                return world;
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            _blocks[materialIndex] = new Dictionary<int, object>(properties.Values);
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Clear();
            if (_blocks.TryGetValue(-1, out Dictionary<int, object> values))
            {
                foreach (KeyValuePair<int, object> entry in values)
                {
                    dest.Values[entry.Key] = entry.Value;
                }
            }
        }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> Values = new Dictionary<int, object>();

        public void Clear()
        {
            Values.Clear();
        }

        public void SetFloat(int nameID, float value)
        {
            Values[nameID] = value;
        }

        public void SetTexture(int nameID, Texture value)
        {
            Values[nameID] = value;
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> _byName = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> _ids = new Dictionary<string, int>();
        private static readonly List<string> _idNames = new List<string>();
        // The properties materials of this shader have been given, in first-set order.
        private readonly List<(int id, ShaderPropertyType type)> _properties = new List<(int, ShaderPropertyType)>();

        private Shader()
        {
        }

        /// <summary>
        /// Always true in this stub, whereas Unity reports whether the shader can run on the
        /// current graphics device.
        /// </summary>
        public bool isSupported => true;

        /// <summary>
        /// A fixed 2000 for every shader here, whereas Unity takes the queue from the shader's own
        /// Queue tag; Material.renderQueue falls back to this value when the material has no queue
        /// of its own.
        /// </summary>
        public int renderQueue => 2000;

        /// <summary>
        /// Never gives null here: an unknown name makes a new empty shader and caches it under that
        /// name, whereas Unity returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!_byName.TryGetValue(name, out Shader shader))
            {
                shader = new Shader { name = name };
                _byName[name] = shader;
            }
            return shader;
        }

        public static int PropertyToID(string name)
        {
            if (!_ids.TryGetValue(name, out int id))
            {
                id = _idNames.Count + 1;
                _ids[name] = id;
                _idNames.Add(name);
            }
            return id;
        }

        internal static string NameOfId(int id)
        {
            return id > 0 && id <= _idNames.Count ? _idNames[id - 1] : null;
        }

        internal void Declare(int id, ShaderPropertyType type)
        {
            foreach (var p in _properties)
            {
                if (p.id == id)
                {
                    return;
                }
            }
            _properties.Add((id, type));
        }

        internal bool Declares(int id)
        {
            return _properties.Exists(p => p.id == id);
        }

        /// <summary>
        /// Unity counts the properties declared in the shader source, but here the list holds only
        /// properties that some material of this shader has been given a value for, so a fresh
        /// shader reports zero.
        /// </summary>
        public int GetPropertyCount()
        {
            return _properties.Count;
        }

        public string GetPropertyName(int propertyIndex)
        {
            return NameOfId(_properties[propertyIndex].id);
        }

        public ShaderPropertyType GetPropertyType(int propertyIndex)
        {
            return _properties[propertyIndex].type;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<int, object> _values = new Dictionary<int, object>();
        private readonly List<string> _keywords = new List<string>();
        private int _renderQueue = -1;

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _renderQueue = source._renderQueue;
            foreach (KeyValuePair<int, object> entry in source._values)
            {
                _values[entry.Key] = entry.Value;
            }
            _keywords.AddRange(source._keywords);
        }

        internal override Object CloneAsset()
        {
            return new Material(this);
        }

        public Shader shader { get; set; }

        public int renderQueue
        {
            get => _renderQueue >= 0 ? _renderQueue : shader != null ? shader.renderQueue : 2000;
            set => _renderQueue = value;
        }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public string[] shaderKeywords => _keywords.ToArray();

        public void DisableKeyword(string keyword)
        {
            _keywords.Remove(keyword);
        }

        /// <summary>
        /// Also true for any property a value was set on, even one the shader never declared,
        /// whereas Unity answers from the shader's declared properties alone.
        /// </summary>
        public bool HasProperty(string name)
        {
            int id = Shader.PropertyToID(name);
            return _values.ContainsKey(id) || (shader != null && shader.Declares(id));
        }

        private void Set(int id, object value, ShaderPropertyType type)
        {
            _values[id] = value;
            shader?.Declare(id, type);
        }

        private T Get<T>(int id, T fallback)
        {
            return _values.TryGetValue(id, out object value) && value is T typed ? typed : fallback;
        }

        public void SetFloat(string name, float value)
        {
            SetFloat(Shader.PropertyToID(name), value);
        }

        public void SetFloat(int nameID, float value)
        {
            Set(nameID, value, ShaderPropertyType.Float);
        }

        public float GetFloat(string name)
        {
            return GetFloat(Shader.PropertyToID(name));
        }

        public float GetFloat(int nameID)
        {
            return _values.TryGetValue(nameID, out object value) && value is int i ? i : Get(nameID, 0f);
        }

        public void SetInt(string name, int value)
        {
            Set(Shader.PropertyToID(name), value, ShaderPropertyType.Int);
        }

        public int GetInt(string name)
        {
            int id = Shader.PropertyToID(name);
            return _values.TryGetValue(id, out object value) && value is float f ? (int)f : Get(id, 0);
        }

        public void SetColor(string name, Color value)
        {
            Set(Shader.PropertyToID(name), value, ShaderPropertyType.Color);
        }

        public Color GetColor(string name)
        {
            return Get(Shader.PropertyToID(name), new Color(0f, 0f, 0f, 0f));
        }

        public Vector4 GetVector(string name)
        {
            return Get(Shader.PropertyToID(name), default(Vector4));
        }

        public void SetTexture(string name, Texture value)
        {
            SetTexture(Shader.PropertyToID(name), value);
        }

        public void SetTexture(int nameID, Texture value)
        {
            Set(nameID, value, ShaderPropertyType.Texture);
        }

        public Texture GetTexture(string name)
        {
            return Get<Texture>(Shader.PropertyToID(name), null);
        }
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }

        public virtual int height { get; protected set; }

        public TextureWrapMode wrapMode { get; set; }

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public sealed class Texture2D : Texture
    {
        private Color32[] _pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color32[width * height];
        }

        public Color32[] GetPixels32()
        {
            return (Color32[])_pixels.Clone();
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != _pixels.Length)
            {
                throw new ArgumentException("Texture2D.SetPixels32: array size " + colors.Length + " does not match " + width + "x" + height);
            }
            _pixels = (Color32[])colors.Clone();
        }

        // Uploads to the GPU in Unity; the pixels here are already where readers look.
        public void Apply()
        {
        }

        public Color GetPixelBilinear(float u, float v)
        {
            float x = u * width - 0.5f, y = v * height - 0.5f;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            Color c00 = Texel(x0, y0), c10 = Texel(x0 + 1, y0), c01 = Texel(x0, y0 + 1), c11 = Texel(x0 + 1, y0 + 1);
            return Mix(Mix(c00, c10, fx), Mix(c01, c11, fx), fy);
        }

        private static Color Mix(Color a, Color b, float t)
        {
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        private Color Texel(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat)
            {
                x = ((x % width) + width) % width;
                y = ((y % height) + height) % height;
            }
            else
            {
                x = Mathf.Clamp(x, 0, width - 1);
                y = Mathf.Clamp(y, 0, height - 1);
            }
            Color32 c = _pixels[y * width + x];
            return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        }
    }

    public sealed class RenderTexture : Texture
    {
        private readonly int _depth;
        private readonly RenderTextureFormat _format;
        private bool _created;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
            _depth = depth;
            _format = format;
        }

        /// <summary>
        /// Only marks the texture as created and always reports success, whereas Unity allocates
        /// the texture on the graphics device and can fail.
        /// </summary>
        public bool Create()
        {
            _created = true;
            return true;
        }

        public void Release()
        {
            _created = false;
        }
    }

    public sealed class Sprite : Object
    {
        internal Sprite()
        {
        }
    }

    public enum LightType
    {
        Spot,
        Directional,
        Point
    }

    public enum LightShadows
    {
        None,
        Hard,
        Soft
    }

    public enum LightRenderMode
    {
        Auto,
        ForcePixel
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;

        public float range { get; set; } = 10f;

        public float intensity { get; set; } = 1f;

        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);

        public LightShadows shadows { get; set; }

        public int cullingMask { get; set; } = -1;

        public LightRenderMode renderMode { get; set; }
    }
}
