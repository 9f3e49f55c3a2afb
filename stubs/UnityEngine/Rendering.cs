// Stand-in for UnityEngine's rendering types: Shader, Material, Texture2D, RenderTexture, Mesh, renderers,
// Camera, Light, LODGroup and GL. Camera.Render is a flat-colour triangle rasterizer with a depth buffer
// (no lighting, texturing, shadows or post effects); HDRP custom passes bound to the camera run during it.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly string[] Common = { "_Color", "_MainTex", "_SurfaceType", "_AlphaCutoffEnable", "_AlphaCutoff", "_ZWrite", "_ZTest", "_CullMode", "_CullModeForward", "_DoubleSidedEnable", "_SrcBlend", "_DstBlend", "_AlphaSrcBlend", "_AlphaDstBlend", "_EmissiveColor", "_EmissiveColorLDR" };
        private static readonly Dictionary<string, string[]> Known = new Dictionary<string, string[]>
        {
            { "HDRP/Lit", Common.Concat(new[] { "_BaseColor", "_BaseColorMap", "_Metallic", "_Smoothness" }).ToArray() },
            { "HDRP/Unlit", Common.Concat(new[] { "_UnlitColor", "_UnlitColorMap" }).ToArray() },
        };
        // The built shader's passes in order, as far as the files call for them.
        private static readonly Dictionary<string, string[]> KnownPasses = new Dictionary<string, string[]>
        {
            { "HDRP/Unlit", new[] { "DepthForwardOnly", "MotionVectors", "ForwardOnly" } },
        };
        private static readonly Dictionary<string, Shader> Loaded = new Dictionary<string, Shader>();
        internal readonly HashSet<string> Properties;
        internal readonly string[] Passes;
        private Shader(string name, string[] properties) { this.name = name; Properties = new HashSet<string>(properties); Passes = KnownPasses.TryGetValue(name, out string[] passes) ? passes : new string[0]; }
        /// <summary>-1 is every pass. Of one pass, only HDRP's forward passes write colour; depth and motion-vector passes do not.</summary>
        internal bool WritesColor(int pass) => pass < 0 || (pass < Passes.Length && Passes[pass].StartsWith("Forward"));
        /// <summary>
        /// Always true here, whatever the shader.
        /// </summary>
        public bool isSupported => true;
        public static Shader Find(string name)
        {
            lock (Loaded)
            {
                if (Loaded.TryGetValue(name, out Shader s) && s) return s;
                // Only the names listed in Known are found, and any other name gives null. Unity
                // finds every shader included in the build.
                if (!Known.TryGetValue(name, out string[] properties)) return null;
                s = new Shader(name, properties) { hideFlags = HideFlags.DontUnloadUnusedAsset };
                Loaded[name] = s;
                return s;
            }
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Material(Shader shader) { this.shader = shader ?? throw new ArgumentNullException(nameof(shader)); name = ""; }
        public Material(Material source) { shader = source.shader; name = source.name; renderQueue = source.renderQueue; enableInstancing = source.enableInstancing; foreach (var kv in source._values) _values[kv.Key] = kv.Value; _keywords.UnionWith(source._keywords); foreach (var kv in source._tags) _tags[kv.Key] = kv.Value; }
        public bool HasProperty(string property) => shader != null && shader.Properties.Contains(property);
        public int FindPass(string passName) => shader != null ? Array.IndexOf(shader.Passes, passName) : -1;
        public void SetFloat(string property, float value) { if (HasProperty(property)) _values[property] = value; }
        public float GetFloat(string property) => _values.TryGetValue(property, out object v) && v is float f ? f : 0f;
        public void SetColor(string property, Color value) { if (HasProperty(property)) _values[property] = value; }
        public Color GetColor(string property) => _values.TryGetValue(property, out object v) && v is Color c ? c : (HasProperty(property) ? Color.white : Color.black);
        public void SetTexture(string property, Texture value) { if (HasProperty(property)) _values[property] = value; }
        public Texture GetTexture(string property) => _values.TryGetValue(property, out object v) ? v as Texture : null;
        public Color color { get { return GetColor(FlatColorProperty()); } set { SetColor(FlatColorProperty(), value); } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
        private readonly HashSet<string> _keywords = new HashSet<string>();
        private readonly Dictionary<string, string> _tags = new Dictionary<string, string>();
        public bool enableInstancing { get; set; }
        public void DisableKeyword(string keyword) { _keywords.Remove(keyword); }
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
        public void SetOverrideTag(string tag, string value) { _tags[tag] = value; }
        /// <summary>
        /// Only tags set through SetOverrideTag are returned, and searchFallbacks is ignored. Unity
        /// also falls back to the tags declared in the shader itself, so a tag such as RenderType
        /// gives defaultValue here unless it was overridden.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks, string defaultValue) => _tags.TryGetValue(tag, out string v) ? v : defaultValue;
        internal override Object CloneShallow() => new Material(this);

        /// <summary>The colour the rasterizer draws with: the shader's own colour property.</summary>
        internal Color FlatColor => GetColor(FlatColorProperty());
        private string FlatColorProperty() => HasProperty("_UnlitColor") ? "_UnlitColor" : (HasProperty("_BaseColor") ? "_BaseColor" : "_Color");
    }

    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, ARGBFloat = 11, RGB111110Float = 22 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    /// <summary>Pixels are stored row by row from the bottom-left, as in Unity.</summary>
    public sealed class Texture2D : Texture
    {
        internal Color32[] Pixels;
        public TextureFormat format { get; private set; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture dimensions must be positive.");
            this.width = width; this.height = height; format = textureFormat;
            Pixels = new Color32[width * height];
        }
        private static Texture2D _white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (_white) return _white;
                _white = new Texture2D(4, 4) { name = "UnityWhite", hideFlags = HideFlags.HideAndDontSave };
                for (int i = 0; i < _white.Pixels.Length; i++) _white.Pixels[i] = new Color32(255, 255, 255, 255);
                return _white;
            }
        }
        public Color32[] GetPixels32() => (Color32[])Pixels.Clone();
        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != Pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, Pixels, Pixels.Length);
            if (format == TextureFormat.RGB24) for (int i = 0; i < Pixels.Length; i++) Pixels[i].a = 255;
        }
        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors)
        {
            if (x < 0 || y < 0 || x + blockWidth > width || y + blockHeight > height || colors == null || colors.Length < blockWidth * blockHeight)
                throw new ArgumentException("Block is outside the texture or the array is too small");
            for (int row = 0; row < blockHeight; row++) Array.Copy(colors, row * blockWidth, Pixels, (y + row) * width + x, blockWidth);
        }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        public bool Reinitialize(int w, int h) { width = w; height = h; Pixels = new Color32[w * h]; return true; }

        /// <summary>Copies from RenderTexture.active; both have their origin at the bottom-left.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            RenderTexture rt = RenderTexture.active;
            // Unity reads from the screen when no RenderTexture is active. This method throws
            // instead.
            if (rt == null) throw new InvalidOperationException("ReadPixels needs an active RenderTexture in this stand-in.");
            int w = (int)source.width, h = (int)source.height, sx = (int)source.x, sy = (int)source.y;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int rx = sx + x, ry = sy + y, dx = destX + x, dy = destY + y;
                    if (rx < 0 || ry < 0 || rx >= rt.width || ry >= rt.height || dx >= width || dy >= height) continue;
                    Color32 c = rt.ColorBuffer[ry * rt.width + rx];
                    if (format == TextureFormat.RGB24) c.a = 255;
                    Pixels[dy * width + dx] = c;
                }
        }
    }

    public sealed class RenderTexture : Texture
    {
        internal Color32[] ColorBuffer;
        internal float[] DepthBuffer;
        private static readonly List<RenderTexture> Pool = new List<RenderTexture>();
        private bool _created;
        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            this.width = width; this.height = height; this.depth = depth; this.format = format;
            Allocate();
        }
        private void Allocate()
        {
            ColorBuffer = new Color32[width * height];
            DepthBuffer = new float[width * height];
            for (int i = 0; i < DepthBuffer.Length; i++) DepthBuffer[i] = float.PositiveInfinity;
            _created = true;
        }
        public bool Create() { if (!_created) Allocate(); return true; }
        /// <summary>
        /// Release does not free or clear anything here; it only marks the texture. The next Create
        /// or Clear reallocates both buffers, which resets colour to zero and depth to infinity.
        /// </summary>
        public void Release() { _created = false; }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            lock (Pool)
            {
                RenderTexture rt = Pool.FirstOrDefault(p => p && p.width == width && p.height == height && p.depth == depthBuffer && p.format == format);
                if (rt != null) { Pool.Remove(rt); rt.Create(); return rt; }
            }
            return new RenderTexture(width, height, depthBuffer, format, readWrite) { name = "TempBuffer" };
        }
        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (!temp) return;
            if (active == temp) active = null;
            lock (Pool) if (!Pool.Contains(temp)) Pool.Add(temp);
        }

        internal void Clear(bool clearDepth, bool clearColor, Color32 color)
        {
            if (!_created) Allocate();
            if (clearColor) for (int i = 0; i < ColorBuffer.Length; i++) ColorBuffer[i] = color;
            if (clearDepth) for (int i = 0; i < DepthBuffer.Length; i++) DepthBuffer[i] = float.PositiveInfinity;
        }
    }

    public static class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
        {
            RenderTexture rt = RenderTexture.active;
            // With no active RenderTexture, nothing is cleared. Unity clears the screen in that
            // case.
            if (rt != null) rt.Clear(clearDepth, clearColor, backgroundColor);
        }
    }

    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        private readonly List<int[]> _submeshes = new List<int[]> { new int[0] };
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get; set; }
        public bool isReadable { get; internal set; } = true;
        public Mesh() { name = ""; }
        public Vector3[] vertices { get { return (Vector3[])_vertices.Clone(); } set { _vertices = (Vector3[])value.Clone(); RecalculateBounds(); } }
        internal Vector3[] VerticesRaw => _vertices;
        public int vertexCount => _vertices.Length;
        public int[] triangles
        {
            get { return _submeshes.SelectMany(s => s).ToArray(); }
            set { _submeshes.Clear(); _submeshes.Add((int[])value.Clone()); }
        }
        public int subMeshCount
        {
            get { return _submeshes.Count; }
            set { while (_submeshes.Count < value) _submeshes.Add(new int[0]); while (_submeshes.Count > value && value > 0) _submeshes.RemoveAt(_submeshes.Count - 1); }
        }
        public int[] GetTriangles(int submesh) => (int[])_submeshes[submesh].Clone();
        internal int[] SubmeshRaw(int submesh) => _submeshes[submesh];
        public MeshTopology GetTopology(int submesh) { if (submesh < 0 || submesh >= _submeshes.Count) throw new IndexOutOfRangeException(); return MeshTopology.Triangles; }
        public uint GetIndexCount(int submesh) => (uint)_submeshes[submesh].Length;
        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            Bounds b = new Bounds(_vertices[0], Vector3.zero);
            foreach (Vector3 v in _vertices) b.Encapsulate(v);
            bounds = b;
        }
        internal override Object CloneShallow()
        {
            Mesh m = new Mesh { name = name, _vertices = (Vector3[])_vertices.Clone(), normals = (Vector3[])normals.Clone(), uv = (Vector2[])uv.Clone(), bounds = bounds, indexFormat = indexFormat, isReadable = isReadable };
            m._submeshes.Clear(); m._submeshes.AddRange(_submeshes.Select(s => (int[])s.Clone()));
            return m;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        private bool _enabled = true;
        public bool enabled { get { return _enabled; } set { _enabled = value; } }
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public Material sharedMaterial { get { return _materials.Length > 0 ? _materials[0] : null; } set { if (_materials.Length == 0) _materials = new Material[1]; else _materials = (Material[])_materials.Clone(); _materials[0] = value; } }
        public Material[] sharedMaterials { get { return (Material[])_materials.Clone(); } set { _materials = (Material[])(value ?? new Material[0]).Clone(); } }
        public virtual Bounds bounds => default;
        internal virtual Mesh RenderMesh => null;

        /// <summary>World bounds of local bounds under this renderer's transform.</summary>
        protected Bounds WorldBounds(Bounds local)
        {
            Matrix4x4 m = transform.localToWorldMatrix;
            Vector3 c = m.MultiplyPoint3x4(local.center), e = local.extents;
            Vector3 ax = m.MultiplyVector(new Vector3(e.x, 0, 0)), ay = m.MultiplyVector(new Vector3(0, e.y, 0)), az = m.MultiplyVector(new Vector3(0, 0, e.z));
            Vector3 ext = new Vector3(Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x), Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y), Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z));
            return new Bounds(c, ext * 2f);
        }
    }

    public sealed class MeshRenderer : Renderer
    {
        internal override Mesh RenderMesh => GetComponent<MeshFilter>()?.sharedMesh;
        public override Bounds bounds => RenderMesh != null ? WorldBounds(RenderMesh.bounds) : new Bounds(transform.position, Vector3.zero);
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        internal override Mesh RenderMesh => sharedMesh;
        public Bounds localBounds => sharedMesh != null ? sharedMesh.bounds : default;
        public override Bounds bounds => sharedMesh != null ? WorldBounds(sharedMesh.bounds) : new Bounds(transform.position, Vector3.zero);
    }

    public struct LOD
    {
        public Renderer[] renderers;
    }

    public sealed class LODGroup : Component
    {
        /// <summary>
        /// Always returns an empty array, so code that walks LOD levels finds no renderers. Unity
        /// returns the levels configured on the group.
        /// </summary>
        public LOD[] GetLODs() => new LOD[0];
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float bounceIntensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public sealed class Camera : Behaviour
    {
        private float? _aspect;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }
        public bool orthographic { get; set; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public float depth { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool allowDynamicResolution { get; set; }
        public bool useOcclusionCulling { get; set; } = true;
        /// <summary>
        /// Without a target texture, the size is fixed at 1920 by 1080 rather than following the
        /// screen or game view as in Unity.
        /// </summary>
        public int pixelWidth => targetTexture != null ? targetTexture.width : 1920;
        public int pixelHeight => targetTexture != null ? targetTexture.height : 1080;
        public float aspect { get { return _aspect ?? pixelWidth / (float)pixelHeight; } set { _aspect = value; } }
        /// <summary>Unity's view space: x right, y up, looking down -z.</summary>
        public Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;

        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));

        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            cullingMask = other.cullingMask; clearFlags = other.clearFlags; backgroundColor = other.backgroundColor;
            targetTexture = other.targetTexture; orthographic = other.orthographic; rect = other.rect; depth = other.depth;
            _aspect = other._aspect; allowHDR = other.allowHDR; allowMSAA = other.allowMSAA;
            transform.position = other.transform.position; transform.rotation = other.transform.rotation;
        }

        /// <summary>Viewport (0..1, bottom-left origin) to a world ray from the camera.</summary>
        public Ray ViewportPointToRay(Vector3 pos)
        {
            float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            Vector3 local = new Vector3((pos.x * 2f - 1f) * t * aspect, (pos.y * 2f - 1f) * t, 1f);
            return new Ray(transform.position, transform.rotation * local);
        }

        /// <summary>Clears the target, draws the renderers on the culling mask, then runs the bound custom passes.</summary>
        public void Render()
        {
            RenderTexture target = targetTexture;
            // A camera without a targetTexture renders nothing here, and no render pipeline events
            // are raised. Unity would render to the screen.
            if (target == null) return;
            ScriptableRenderContext context = new ScriptableRenderContext();
            RenderPipelineManager.RaiseBeginCamera(context, this);
            // Skybox clears to backgroundColor and draws no sky. Nothing leaves both buffers as
            // they were.
            if (clearFlags == CameraClearFlags.SolidColor || clearFlags == CameraClearFlags.Skybox) target.Clear(true, true, backgroundColor);
            else if (clearFlags == CameraClearFlags.Depth) target.Clear(true, false, backgroundColor);
            // Drawing always uses a perspective projection from fieldOfView over the whole target.
            // orthographic and rect are ignored, and so are the renderers' bounds: nothing is
            // frustum-culled before rasterizing.
            Rasterizer raster = new Rasterizer(this, target);
            foreach (Renderer r in ActiveInstances(typeof(Renderer)).Cast<Renderer>())
            {
                if (!r.enabled || r.forceRenderingOff || (cullingMask & (1 << r.gameObject.layer)) == 0) continue;
                Mesh mesh = r.RenderMesh;
                if (mesh == null) continue;
                Material[] materials = r.sharedMaterials;
                for (int sm = 0; sm < mesh.subMeshCount; sm++)
                {
                    Material m = materials.Length == 0 ? null : materials[Math.Min(sm, materials.Length - 1)];
                    if (m == null) continue;
                    raster.DrawMesh(r.transform.localToWorldMatrix, mesh, sm, m.FlatColor);
                }
            }
            UnityEngine.Rendering.HighDefinition.CustomPassVolume.ExecuteFor(this, raster);
            RenderPipelineManager.RaiseEndCamera(context, this);
        }
    }

    /// <summary>Draws triangles in one flat colour with a linear-depth LessEqual test into a render texture.</summary>
    internal sealed class Rasterizer
    {
        private readonly RenderTexture _target;
        private readonly Quaternion _inverseRotation;
        private readonly Vector3 _eye;
        private readonly float _near, _far, _sx, _sy;
        private readonly int _w, _h;

        internal Rasterizer(Camera camera, RenderTexture target)
        {
            _target = target; _w = target.width; _h = target.height;
            _eye = camera.transform.position;
            _inverseRotation = Quaternion.Inverse(camera.transform.rotation);
            _near = camera.nearClipPlane; _far = camera.farClipPlane;
            float t = Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
            _sy = 1f / t; _sx = 1f / (t * camera.aspect);
        }

        internal void DrawMesh(Matrix4x4 localToWorld, Mesh mesh, int submesh, Color color)
        {
            Vector3[] v = mesh.VerticesRaw;
            int[] tris = mesh.SubmeshRaw(submesh);
            Vector3[] view = new Vector3[v.Length];
            for (int i = 0; i < v.Length; i++) view[i] = _inverseRotation * (localToWorld.MultiplyPoint3x4(v[i]) - _eye);
            Color32 c = color;
            c.a = 255;
            for (int i = 0; i + 2 < tris.Length; i += 3) DrawTriangle(view[tris[i]], view[tris[i + 1]], view[tris[i + 2]], c);
        }

        private void DrawTriangle(Vector3 a, Vector3 b, Vector3 c, Color32 color)
        {
            // Clip against the near plane in view space; one triangle becomes at most two.
            List<Vector3> poly = new List<Vector3>(4);
            Vector3[] input = { a, b, c };
            for (int i = 0; i < 3; i++)
            {
                Vector3 p = input[i], q = input[(i + 1) % 3];
                bool pin = p.z >= _near, qin = q.z >= _near;
                if (pin) poly.Add(p);
                if (pin != qin) poly.Add(Vector3.Lerp(p, q, (_near - p.z) / (q.z - p.z)));
            }
            for (int i = 1; i + 1 < poly.Count; i++) Fill(poly[0], poly[i], poly[i + 1], color);
        }

        private void Fill(Vector3 a, Vector3 b, Vector3 c, Color32 color)
        {
            Vector3 pa = Project(a), pb = Project(b), pc = Project(c);
            float area = (pb.x - pa.x) * (pc.y - pa.y) - (pb.y - pa.y) * (pc.x - pa.x);
            if (Math.Abs(area) < 1E-12f) return;
            int minX = Math.Max(0, (int)Math.Floor(Math.Min(pa.x, Math.Min(pb.x, pc.x))));
            int maxX = Math.Min(_w - 1, (int)Math.Ceiling(Math.Max(pa.x, Math.Max(pb.x, pc.x))));
            int minY = Math.Max(0, (int)Math.Floor(Math.Min(pa.y, Math.Min(pb.y, pc.y))));
            int maxY = Math.Min(_h - 1, (int)Math.Ceiling(Math.Max(pa.y, Math.Max(pb.y, pc.y))));
            for (int y = minY; y <= maxY; y++)
                for (int x = minX; x <= maxX; x++)
                {
                    float px = x + 0.5f, py = y + 0.5f;
                    float w0 = ((pb.x - px) * (pc.y - py) - (pb.y - py) * (pc.x - px)) / area;
                    float w1 = ((pc.x - px) * (pa.y - py) - (pc.y - py) * (pa.x - px)) / area;
                    float w2 = 1f - w0 - w1;
                    if (w0 < 0f || w1 < 0f || w2 < 0f) continue;
                    // pa.z holds 1/z, which interpolates linearly in screen space.
                    float z = 1f / (w0 * pa.z + w1 * pb.z + w2 * pc.z);
                    if (z > _far) continue;
                    int index = y * _w + x;
                    if (z > _target.DepthBuffer[index]) continue;
                    _target.DepthBuffer[index] = z;
                    _target.ColorBuffer[index] = color;
                }
        }

        private Vector3 Project(Vector3 v) => new Vector3((v.x * _sx / v.z * 0.5f + 0.5f) * _w, (v.y * _sy / v.z * 0.5f + 0.5f) * _h, 1f / v.z);
    }
}

namespace UnityEngine
{
    public sealed class Sprite : Object { }
}

namespace UnityEngine
{
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }

    public static class GeometryUtility
    {
        /// <summary>Left, right, bottom, top, near and far planes, normals pointing inwards.</summary>
        public static Plane[] CalculateFrustumPlanes(Camera camera)
        {
            Transform t = camera.transform;
            Vector3 eye = t.position, f = t.forward, r = t.right, u = t.up;
            // The planes always come from the perspective field of view, even when the camera is
            // orthographic. Unity builds an orthographic camera's planes from its orthographic
            // box.
            float tv = Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad), th = tv * camera.aspect;
            Vector3 left = Vector3.Cross(u, f - r * th).normalized, right = Vector3.Cross(f + r * th, u).normalized;
            Vector3 bottom = Vector3.Cross(f - u * tv, r).normalized, top = Vector3.Cross(r, f + u * tv).normalized;
            return new[]
            {
                new Plane(left, eye), new Plane(right, eye), new Plane(bottom, eye), new Plane(top, eye),
                new Plane(f, eye + f * camera.nearClipPlane), new Plane(-f, eye + f * camera.farClipPlane)
            };
        }

        /// <summary>False only when the box lies wholly behind one plane.</summary>
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            foreach (Plane p in planes)
            {
                Vector3 e = bounds.extents, n = p.normal;
                float radius = e.x * Math.Abs(n.x) + e.y * Math.Abs(n.y) + e.z * Math.Abs(n.z);
                if (p.GetDistanceToPoint(bounds.center) < -radius) return false;
            }
            return true;
        }
    }
}
