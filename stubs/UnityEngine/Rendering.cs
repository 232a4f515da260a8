// Stand-in for Unity's engine (UnityEngine): rendering data with no drawing - Mesh, Material, Shader, Texture2D,
// renderers, Light, Camera, LODGroup, AudioSource and ParticleSystem with its modules.
using System;
using System.Collections.Generic;
using System.Linq;
using StbImageSharp;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Rendering state is kept as plain data: meshes, materials, textures, renderers and particle
    /// settings store and copy what is set on them, and nothing is drawn, uploaded or simulated.
    /// Mesh and Texture2D arrays are copied on every read and write, and reading throws once the
    /// asset is not readable. Shader.Find knows only the built-in names in its table, and
    /// ParticleSystem holds every module's values itself.
    /// </summary>
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
}

namespace UnityEngine
{
    [Serializable]
    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0], _normals = new Vector3[0];
        private Vector2[] _uv = new Vector2[0];
        private Vector4[] _tangents = new Vector4[0];
        private Color[] _colors = new Color[0];
        private int[] _triangles = new int[0];

        public Mesh() { isReadable = true; }
        public bool isReadable { get; internal set; }
        public Bounds bounds { get; set; }
        public int vertexCount { get { return _vertices.Length; } }

        private T[] Read<T>(T[] data)
        {
            if (!isReadable) throw new InvalidOperationException("Not allowed to access the mesh '" + name + "': it is not readable.");
            return (T[])data.Clone();
        }
        public Vector3[] vertices { get { return Read(_vertices); } set { _vertices = (Vector3[])value.Clone(); } }
        public Vector3[] normals { get { return Read(_normals); } set { _normals = (Vector3[])value.Clone(); } }
        public Vector2[] uv { get { return Read(_uv); } set { _uv = (Vector2[])value.Clone(); } }
        public Vector4[] tangents { get { return Read(_tangents); } set { _tangents = (Vector4[])value.Clone(); } }
        public Color[] colors { get { return Read(_colors); } set { _colors = (Color[])value.Clone(); } }
        /// <summary>
        /// Assigning triangles leaves bounds as they were, unlike Unity, which recalculates the
        /// bounds on this assignment.
        /// </summary>
        public int[] triangles { get { return Read(_triangles); } set { _triangles = (int[])value.Clone(); } }
        public void SetVertices(List<Vector3> v) { _vertices = v.ToArray(); }
        public void SetNormals(List<Vector3> n) { _normals = n.ToArray(); }
        /// <summary>
        /// Only channel 0 is kept and UVs for any other channel are dropped, while Unity stores
        /// every channel.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) _uv = uvs.ToArray(); }
        /// <summary>
        /// The submesh argument is ignored and the list replaces all triangles, whereas Unity sets
        /// only the named submesh.
        /// </summary>
        public void SetTriangles(List<int> t, int submesh) { _triangles = t.ToArray(); }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (Vector3 v in _vertices) b.Encapsulate(v);
            bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            for (int i = 0; i + 2 < _triangles.Length; i += 3)
            {
                int a = _triangles[i], b = _triangles[i + 1], c = _triangles[i + 2];
                Vector3 f = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                n[a] += f; n[b] += f; n[c] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _normals = n;
        }
        public void RecalculateTangents()
        {
            var t = new Vector3[_vertices.Length];
            if (_uv.Length == _vertices.Length)
                for (int i = 0; i + 2 < _triangles.Length; i += 3)
                {
                    int a = _triangles[i], b = _triangles[i + 1], c = _triangles[i + 2];
                    Vector3 e1 = _vertices[b] - _vertices[a], e2 = _vertices[c] - _vertices[a];
                    float du1 = _uv[b].x - _uv[a].x, dv1 = _uv[b].y - _uv[a].y, du2 = _uv[c].x - _uv[a].x, dv2 = _uv[c].y - _uv[a].y;
                    float r = du1 * dv2 - du2 * dv1;
                    if (Mathf.Abs(r) < 1e-12f) continue;
                    Vector3 s = (e1 * dv2 - e2 * dv1) / r;
                    t[a] += s; t[b] += s; t[c] += s;
                }
            _tangents = new Vector4[_vertices.Length];
            for (int i = 0; i < t.Length; i++)
            {
                Vector3 n = i < _normals.Length ? _normals[i] : Vector3.forward;
                Vector3 v = (t[i] - n * Vector3.Dot(n, t[i])).normalized;
                // The w component is always 1 here, while Unity's RecalculateTangents sets it to
                // plus or minus 1 by the UV handedness.
                _tangents[i] = new Vector4(v.x, v.y, v.z, 1f);
            }
        }

        internal override Object CloneAsset()
        {
            var m = (Mesh)base.CloneAsset();
            m.isReadable = true;
            return m;
        }

        // Unit primitives for GameObject.CreatePrimitive: their bounds only.
        internal static Mesh Primitive(PrimitiveType type)
        {
            var m = new Mesh { name = type.ToString() };
            Vector3 size = type == PrimitiveType.Plane ? new Vector3(10f, 0f, 10f) : type == PrimitiveType.Quad ? new Vector3(1f, 1f, 0f)
                : type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder ? new Vector3(1f, 2f, 1f) : Vector3.one;
            Vector3 h = size * 0.5f;
            m._vertices = new[] { -h, h };
            m.RecalculateBounds();
            return m;
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();
        private static readonly string[][] Builtin =
        {
            new[] { "Standard", "2000", "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_Metallic", "_MetallicGlossMap", "_BumpScale", "_BumpMap",
                "_OcclusionStrength", "_OcclusionMap", "_EmissionColor", "_EmissionMap", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite" },
            new[] { "Unlit/Transparent", "3000", "_MainTex" },
            new[] { "Unlit/Color", "2000", "_Color" },
            new[] { "Unlit/Texture", "2000", "_MainTex" },
            new[] { "Sprites/Default", "3000", "_MainTex", "_Color" },
            new[] { "UI/Default", "3000", "_MainTex", "_Color" },
            new[] { "Legacy Shaders/Diffuse", "2000", "_Color", "_MainTex" },
            new[] { "Legacy Shaders/Transparent/Diffuse", "3000", "_Color", "_MainTex" },
            new[] { "Mobile/Particles/Alpha Blended", "3000", "_MainTex" },
            new[] { "Particles/Standard Unlit", "3000", "_MainTex", "_Color" },
            new[] { "Legacy Shaders/Particles/Alpha Blended", "3000", "_TintColor", "_MainTex" },
        };
        internal string[] properties;
        public int renderQueue { get; private set; }
        public bool isSupported { get { return true; } }

        public static Shader Find(string name)
        {
            if (Known.TryGetValue(name, out Shader s) && s != null) return s;
            string[] row = Builtin.FirstOrDefault(r => r[0] == name);
            // A name missing from the table gives null even for a shader Unity would find, and a
            // found shader has only the listed properties, so HasProperty is false for any other
            // name.
            if (row == null) return null;
            s = new Shader { name = name, renderQueue = int.Parse(row[1]), properties = row.Skip(2).ToArray() };
            return Known[name] = s;
        }
    }

    public class Material : Object
    {
        private Shader _shader;
        private int _renderQueue = -1;
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();
        private readonly Dictionary<string, Vector2> _scales = new Dictionary<string, Vector2>();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            _shader = shader ?? throw new ArgumentNullException(nameof(shader));
            name = "";
        }
        public Material(Material source)
        {
            _shader = source._shader;
            name = source.name;
            _renderQueue = source._renderQueue;
            foreach (var kv in source._floats) _floats[kv.Key] = kv.Value;
            foreach (var kv in source._colors) _colors[kv.Key] = kv.Value;
            foreach (var kv in source._textures) _textures[kv.Key] = kv.Value;
            foreach (var kv in source._scales) _scales[kv.Key] = kv.Value;
            _keywords.UnionWith(source._keywords);
        }
        internal override Object CloneAsset() { return new Material(this); }

        public Shader shader { get { return _shader; } set { _shader = value; } }
        public int renderQueue { get { return _renderQueue >= 0 ? _renderQueue : _shader != null ? _shader.renderQueue : 2000; } set { _renderQueue = value; } }
        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
        public Vector2 mainTextureScale { get { return _scales.TryGetValue("_MainTex", out Vector2 s) ? s : new Vector2(1f, 1f); } set { _scales["_MainTex"] = value; } }

        public bool HasProperty(string name) { return _shader != null && _shader.properties.Contains(name); }
        public void SetFloat(string name, float value) { _floats[name] = value; }
        public float GetFloat(string name) { return _floats.TryGetValue(name, out float v) ? v : 0f; }
        public void SetInt(string name, int value) { _floats[name] = value; }
        public void SetColor(string name, Color value) { _colors[name] = value; }
        public Color GetColor(string name) { return _colors.TryGetValue(name, out Color c) ? c : name == "_Color" || name == "_TintColor" ? Color.white : new Color(0f, 0f, 0f, 0f); }
        public void SetTexture(string name, Texture value) { _textures[name] = value; }
        public Texture GetTexture(string name) { return _textures.TryGetValue(name, out Texture t) ? t : null; }
        public void EnableKeyword(string keyword) { _keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { _keywords.Remove(keyword); }
        public bool IsKeywordEnabled(string keyword) { return _keywords.Contains(keyword); }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void SetColor(string name, Color value) { values[name] = value; }
        public Color GetColor(string name) { return values.TryGetValue(name, out object v) && v is Color c ? c : new Color(0f, 0f, 0f, 0f); }
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, DXT1 = 10, DXT5 = 12 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    public sealed class Texture2D : Texture
    {
        private Color[] _pixels;
        private int _w, _h;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// The format, mipChain and linear arguments are ignored here, while Unity creates the
        /// texture in that format and builds mipmaps when asked.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            _w = width; _h = height;
            _pixels = Enumerable.Repeat(new Color(1f, 1f, 1f, 1f), width * height).ToArray();
            isReadable = true;
        }
        public override int width { get { return _w; } set { } }
        public override int height { get { return _h; } set { } }
        public bool isReadable { get; private set; }

        private void CheckReadable() { if (!isReadable) throw new InvalidOperationException("Texture '" + name + "' is not readable."); }
        public Color[] GetPixels() { CheckReadable(); return (Color[])_pixels.Clone(); }
        public void SetPixels(Color[] colors)
        {
            CheckReadable();
            if (colors.Length != _pixels.Length) throw new ArgumentException("SetPixels: " + colors.Length + " colours for " + _w + "x" + _h + " pixels.");
            _pixels = (Color[])colors.Clone();
        }
        public void Apply() { Apply(true, false); }
        /// <summary>
        /// Nothing is uploaded and updateMipmaps is ignored, unlike Unity, which copies the pixels
        /// to the GPU; only the readable flag can change.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { CheckReadable(); if (makeNoLongerReadable) isReadable = false; }

        // A PNG or JPG file: the texture takes its size and pixels (bottom row first, as Unity keeps them).
        public bool LoadImage(byte[] data)
        {
            ImageResult img;
            try { img = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (img == null) return false;
            _w = img.Width; _h = img.Height;
            _pixels = new Color[_w * _h];
            for (int y = 0; y < _h; y++)
                for (int x = 0; x < _w; x++)
                {
                    int i = ((_h - 1 - y) * _w + x) * 4;
                    _pixels[y * _w + x] = new Color(img.Data[i] / 255f, img.Data[i + 1] / 255f, img.Data[i + 2] / 255f, img.Data[i + 3] / 255f);
                }
            isReadable = true;
            return true;
        }

        internal override Object CloneAsset()
        {
            var t = (Texture2D)base.CloneAsset();
            t._pixels = (Color[])_pixels.Clone();
            return t;
        }
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        private MaterialPropertyBlock _block;
        private bool _enabled = true;
        public bool enabled { get { return _enabled; } set { _enabled = value; } }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get { return _materials.Length > 0 ? _materials[0] : null; }
            set { _materials = _materials.Length == 0 ? new Material[1] : (Material[])_materials.Clone(); _materials[0] = value; }
        }
        public Material[] sharedMaterials { get { return (Material[])_materials.Clone(); } set { _materials = (Material[])value.Clone(); } }

        /// <summary>
        /// Any renderer other than MeshRenderer reports an empty box at its position, unlike Unity,
        /// which reports the bounds of what it draws.
        /// </summary>
        public virtual Bounds bounds { get { return new Bounds(transform.position, Vector3.zero); } }
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            // Passing null throws here once its values are read, whereas Unity clears the block.
            _block = new MaterialPropertyBlock();
            foreach (var kv in properties.values) _block.values[kv.Key] = kv.Value;
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.values.Clear();
            if (_block != null) foreach (var kv in _block.values) dest.values[kv.Key] = kv.Value;
        }
    }

    public class MeshRenderer : Renderer
    {
        public override Bounds bounds
        {
            get
            {
                MeshFilter f = GetComponent<MeshFilter>();
                if (f == null || f.sharedMesh == null) return base.bounds;
                Bounds local = f.sharedMesh.bounds;
                Vector3 lo = local.min, hi = local.max;
                var b = new Bounds(transform.TransformPoint(lo), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(new Vector3((i & 1) != 0 ? hi.x : lo.x, (i & 2) != 0 ? hi.y : lo.y, (i & 4) != 0 ? hi.z : lo.z)));
                return b;
            }
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
    }

    public class Camera : Behaviour
    {
        public static Camera main
        {
            get { return FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera")); }
        }
    }

    [Serializable]
    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public class LODGroup : Component
    {
        private LOD[] _lods = new LOD[0];
        public LOD[] GetLODs() { return Copy(_lods); }
        public void SetLODs(LOD[] lods) { _lods = Copy(lods); }
        private static LOD[] Copy(LOD[] lods) { return lods.Select(l => new LOD(l.screenRelativeTransitionHeight, (Renderer[])l.renderers?.Clone())).ToArray(); }
    }

    public class AudioSource : Behaviour
    {
        public float volume { get; set; } = 1f;
    }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public class Gradient
    {
        public GradientColorKey[] colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = (GradientColorKey[])colorKeys.Clone();
            this.alphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
        }
        public Color Evaluate(float time)
        {
            Color c = Pick(colorKeys.Select(k => (k.time, k.color)).ToArray(), time, Color.Lerp);
            float a = Pick(alphaKeys.Select(k => (k.time, k.alpha)).ToArray(), time, Mathf.Lerp);
            return new Color(c.r, c.g, c.b, a);
        }
        private static T Pick<T>((float time, T value)[] keys, float t, Func<T, T, float, T> lerp)
        {
            if (keys.Length == 0) return default;
            keys = keys.OrderBy(k => k.time).ToArray();
            if (t <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
                if (t <= keys[i].time) return lerp(keys[i - 1].value, keys[i].value, Mathf.InverseLerp(keys[i - 1].time, keys[i].time, t));
            return keys[keys.Length - 1].value;
        }
    }

    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12 }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public class ParticleSystemRenderer : Renderer { }

    // The module structs are views of the system: their values are kept on the ParticleSystem.
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        private MinMaxCurve _startLifetime = 5f, _startSpeed = 5f, _startSize = 1f, _rate = 10f, _sizeOverLifetime = 1f;
        private MinMaxGradient _startColor = Color.white, _colorOverLifetime = new Gradient();
        private int _maxParticles = 1000;
        private ParticleSystemSimulationSpace _space;
        private ParticleSystemScalingMode _scaling = ParticleSystemScalingMode.Local;
        private bool _emission = true, _colorOn, _sizeOn;
        private ParticleSystemShapeType _shapeType = ParticleSystemShapeType.Cone;
        private float _radius = 1f, _angle = 25f;


        public MainModule main { get { return new MainModule(this); } }
        public EmissionModule emission { get { return new EmissionModule(this); } }
        public ShapeModule shape { get { return new ShapeModule(this); } }
        public ColorOverLifetimeModule colorOverLifetime { get { return new ColorOverLifetimeModule(this); } }
        public SizeOverLifetimeModule sizeOverLifetime { get { return new SizeOverLifetimeModule(this); } }

        public struct MainModule
        {
            private readonly ParticleSystem _s;
            internal MainModule(ParticleSystem s) { _s = s; }
            public MinMaxCurve startLifetime { get { return _s._startLifetime; } set { _s._startLifetime = value; } }
            public float startLifetimeMultiplier { get { return _s._startLifetime.multiplier; } set { _s._startLifetime.multiplier = value; } }
            public MinMaxCurve startSpeed { get { return _s._startSpeed; } set { _s._startSpeed = value; } }
            public float startSpeedMultiplier { get { return _s._startSpeed.multiplier; } set { _s._startSpeed.multiplier = value; } }
            public MinMaxCurve startSize { get { return _s._startSize; } set { _s._startSize = value; } }
            public float startSizeMultiplier { get { return _s._startSize.multiplier; } set { _s._startSize.multiplier = value; } }
            public MinMaxGradient startColor { get { return _s._startColor; } set { _s._startColor = value; } }
            public int maxParticles { get { return _s._maxParticles; } set { _s._maxParticles = value; } }
            public ParticleSystemSimulationSpace simulationSpace { get { return _s._space; } set { _s._space = value; } }
            public ParticleSystemScalingMode scalingMode { get { return _s._scaling; } set { _s._scaling = value; } }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem _s;
            internal EmissionModule(ParticleSystem s) { _s = s; }
            public bool enabled { get { return _s._emission; } set { _s._emission = value; } }
            public MinMaxCurve rateOverTime { get { return _s._rate; } set { _s._rate = value; } }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem _s;
            internal ShapeModule(ParticleSystem s) { _s = s; }
            public ParticleSystemShapeType shapeType { get { return _s._shapeType; } set { _s._shapeType = value; } }
            public float radius { get { return _s._radius; } set { _s._radius = value; } }
            public float angle { get { return _s._angle; } set { _s._angle = value; } }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem _s;
            internal ColorOverLifetimeModule(ParticleSystem s) { _s = s; }
            public bool enabled { get { return _s._colorOn; } set { _s._colorOn = value; } }
            public MinMaxGradient color { get { return _s._colorOverLifetime; } set { _s._colorOverLifetime = value; } }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem _s;
            internal SizeOverLifetimeModule(ParticleSystem s) { _s = s; }
            public bool enabled { get { return _s._sizeOn; } set { _s._sizeOn = value; } }
            public MinMaxCurve size { get { return _s._sizeOverLifetime; } set { _s._sizeOverLifetime = value; } }
        }

        [Serializable]
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constant, constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; this.constant = constant; constantMax = constant; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public static implicit operator MinMaxCurve(float constant) { return new MinMaxCurve(constant); }
            internal float multiplier
            {
                get { return mode == ParticleSystemCurveMode.Constant ? constant : mode == ParticleSystemCurveMode.TwoConstants ? constantMax : curveMultiplier; }
                set
                {
                    if (mode == ParticleSystemCurveMode.Constant) constant = value;
                    else if (mode == ParticleSystemCurveMode.TwoConstants) { constantMin = constantMax == 0f ? 0f : constantMin * value / constantMax; constantMax = value; }
                    else curveMultiplier = value;
                }
            }
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color, colorMin, colorMax;
            public Gradient gradient, gradientMin, gradientMax;
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; this.color = color; colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; gradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
            public static implicit operator MinMaxGradient(Color color) { return new MinMaxGradient(color); }
            public static implicit operator MinMaxGradient(Gradient gradient) { return new MinMaxGradient(gradient); }
        }
    }
}
