// Stand-in for the Unity engine's rendering API, written for this project's host example and
// tests. Nothing is drawn: materials keep their properties, textures keep their pixel data, render
// textures are allocated storage, command buffers record their commands, and asset bundles are
// the project's placeholder text bundles.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Shader : Object
    {
        internal readonly Dictionary<string, float> defaults = new Dictionary<string, float>();
        static readonly Dictionary<string, Texture> globals = new Dictionary<string, Texture>();

        /// <summary>
        /// Always true here; Unity reports false when the shader cannot run on the current graphics
        /// hardware.
        /// </summary>
        public bool isSupported { get { return true; } }

        public static Texture GetGlobalTexture(string name)
        {
            // Nothing in this stub adds to globals, so this always returns null, whereas Unity
            // returns the texture set through Shader.SetGlobalTexture.
            return globals.TryGetValue(name, out Texture t) ? t : null;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> props = new Dictionary<string, object>();
        public Shader shader { get; private set; }

        public Material(Shader shader)
        {
            this.shader = shader;
            foreach (var kv in shader.defaults) props[kv.Key] = kv.Value;
        }

        public bool HasProperty(string name) { return shader.defaults.ContainsKey(name); }

        public void SetFloat(string name, float value) { props[name] = value; }
        public void SetVector(string name, Vector4 value) { props[name] = value; }
        public void SetColor(string name, Color value) { props[name] = value; }
        public void SetTexture(string name, Texture value) { props[name] = value; }
        public void SetMatrix(string name, Matrix4x4 value) { props[name] = value; }

        public float GetFloat(string name) { return props.TryGetValue(name, out object v) && v is float f ? f : 0f; }
        public Vector4 GetVector(string name)
        {
            if (!props.TryGetValue(name, out object v)) return Vector4.zero;
            if (v is Color c) return new Vector4(c.r, c.g, c.b, c.a);
            return v is Vector4 x ? x : Vector4.zero;
        }
        public Color GetColor(string name)
        {
            if (!props.TryGetValue(name, out object v)) return Color.clear;
            if (v is Vector4 x) return new Color(x.x, x.y, x.z, x.w);
            return v is Color c ? c : Color.clear;
        }
        public Texture GetTexture(string name) { return props.TryGetValue(name, out object v) ? v as Texture : null; }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            foreach (var kv in mat.props) props[kv.Key] = kv.Value;
        }
    }

    public enum TextureFormat { R8 = 63, RFloat = 18, RGBAFloat = 20 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, RFloat = 14, RGFloat = 12 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    public class Texture : Object
    {
        protected int w, h;
        public int width { get { return w; } }
        public int height { get { return h; } }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public TextureWrapMode wrapMode { get { return wrapModeU; } set { wrapModeU = wrapModeV = value; } }
        public int anisoLevel { get; set; } = 1;
        public virtual GraphicsFormat graphicsFormat { get { return GraphicsFormat.None; } }
    }

    public sealed class Texture2D : Texture
    {
        readonly TextureFormat format;
        byte[] data;               // the CPU copy, null once dropped

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            // mipChain and linear are ignored: only one level is allocated and no color space is
            // recorded, while Unity allocates a full mip chain when mipChain is true.
            format = textureFormat;
            Allocate(width, height);
        }

        public override GraphicsFormat graphicsFormat
        {
            get { return format == TextureFormat.R8 ? GraphicsFormat.R8_UNorm : format == TextureFormat.RFloat ? GraphicsFormat.R32_SFloat : GraphicsFormat.R32G32B32A32_SFloat; }
        }

        int Channels { get { return format == TextureFormat.RGBAFloat ? 4 : 1; } }
        int BytesPerTexel { get { return format == TextureFormat.R8 ? 1 : 4 * Channels; } }

        void Allocate(int width, int height)
        {
            w = width;
            h = height;
            data = new byte[width * height * BytesPerTexel];
        }

        byte[] Readable()
        {
            if (data == null) throw new InvalidOperationException("Texture '" + name + "' is not readable, its CPU copy was dropped by Apply");
            return data;
        }

        public bool Resize(int width, int height) { Allocate(width, height); return true; }

        public void LoadRawTextureData(byte[] raw)
        {
            byte[] d = Readable();
            if (raw.Length != d.Length) throw new InvalidOperationException("LoadRawTextureData: not enough data provided (" + raw.Length + " bytes, " + d.Length + " expected)");
            Buffer.BlockCopy(raw, 0, d, 0, raw.Length);
        }

        public void SetPixelData<T>(T[] source, int mipLevel, int sourceDataStartIndex = 0) where T : struct
        {
            byte[] d = Readable();
            int size = System.Runtime.InteropServices.Marshal.SizeOf(typeof(T));
            // mipLevel is ignored and the data always goes to the single level, starting at texel
            // 0; Unity writes to the mip level it is given.
            Buffer.BlockCopy(source, sourceDataStartIndex * size, d, 0, Math.Min(d.Length, (source.Length - sourceDataStartIndex) * size));
        }

        public Color GetPixel(int x, int y)
        {
            byte[] d = Readable();
            // Coordinates are always clamped, whatever wrapMode says; Unity clamps or repeats them
            // according to the texture's wrap mode.
            x = Mathf.Clamp(x, 0, w - 1);
            y = Mathf.Clamp(y, 0, h - 1);
            int i = (y * w + x) * BytesPerTexel;
            if (format == TextureFormat.R8) return new Color(d[i] / 255f, 0f, 0f, 1f);
            if (format == TextureFormat.RFloat) return new Color(BitConverter.ToSingle(d, i), 0f, 0f, 1f);
            return new Color(BitConverter.ToSingle(d, i), BitConverter.ToSingle(d, i + 4), BitConverter.ToSingle(d, i + 8), BitConverter.ToSingle(d, i + 12));
        }

        void SetPixel(int x, int y, Color c)
        {
            int i = (y * w + x) * BytesPerTexel;
            if (format == TextureFormat.R8) { data[i] = (byte)Mathf.RoundToInt(Mathf.Clamp01(c.r) * 255f); return; }
            float[] channels = { c.r, c.g, c.b, c.a };
            for (int k = 0; k < Channels; k++) Buffer.BlockCopy(BitConverter.GetBytes(channels[k]), 0, data, i + 4 * k, 4);
        }

        /// <summary>Copies from RenderTexture.active; rect y counts from the bottom of the source.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            Readable();
            RenderTexture src = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int tx = destX + x, ty = destY + y;
                    if (tx >= w || ty >= h) continue;
                    // With no active render texture every texel becomes black, whereas Unity reads
                    // from the screen's back buffer in that case.
                    SetPixel(tx, ty, src != null ? src.Texel((int)source.x + x, (int)source.y + y) : Color.black);
                }
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            Readable();
            if (makeNoLongerReadable) data = null;
        }
    }

    public class RenderTexture : Texture
    {
        readonly RenderTextureFormat format;
        Color[] texels;                // allocated when first read; nothing is drawn into it

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            w = width;
            h = height;
            this.format = format;
        }

        public static RenderTexture active { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }

        public override GraphicsFormat graphicsFormat
        {
            get { return format == RenderTextureFormat.RFloat ? GraphicsFormat.R32_SFloat : format == RenderTextureFormat.RGFloat ? GraphicsFormat.R32G32_SFloat : GraphicsFormat.R16G16B16A16_SFloat; }
        }

        public bool Create() { return w > 0 && h > 0; }
        public void Release() { texels = null; }

        internal Color Texel(int x, int y)
        {
            if (texels == null) texels = new Color[w * h];
            return texels[Mathf.Clamp(y, 0, h - 1) * w + Mathf.Clamp(x, 0, w - 1)];
        }

        internal void CopyFrom(Texture source)
        {
            texels = new Color[w * h];
            if (source is Texture2D t)
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++) texels[y * w + x] = t.GetPixel(x * t.width / w, y * t.height / h);
            if (source is RenderTexture r)
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++) texels[y * w + x] = r.Texel(x * r.width / w, y * r.height / h);
        }
    }

    public static class Graphics
    {
        /// <summary>
        /// Only resamples source into dest at scaled whole-texel positions, ignoring filterMode;
        /// Unity's Blit also leaves dest as the active render target afterwards, which this stub
        /// does not do.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) { dest.CopyFrom(source); }
    }

    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        int count;
        static Mesh sphere;

        public Vector3[] vertices
        {
            get { return isReadable ? (Vector3[])verts.Clone() : new Vector3[0]; }
            set
            {
                verts = (Vector3[])value.Clone();
                count = verts.Length;
                bounds = BoundsOf(verts);
            }
        }
        public Vector2[] uv { get; set; }
        public int[] triangles { get; set; }
        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; }
        public bool isReadable { get; private set; } = true;
        public int vertexCount { get { return count; } }

        public void UploadMeshData(bool markNoLongerReadable)
        {
            if (!markNoLongerReadable) return;
            isReadable = false;
            verts = new Vector3[0];
            uv = null;
            triangles = null;
        }

        static Bounds BoundsOf(Vector3[] v)
        {
            if (v.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
            Vector3 min = v[0], max = v[0];
            foreach (Vector3 p in v)
            {
                min = new Vector3(Math.Min(min.x, p.x), Math.Min(min.y, p.y), Math.Min(min.z, p.z));
                max = new Vector3(Math.Max(max.x, p.x), Math.Max(max.y, p.y), Math.Max(max.z, p.z));
            }
            return new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>A UV sphere of the given radius (the primitive sphere has radius 0.5).</summary>
        public static Mesh Sphere(float radius, int rings, int segments)
        {
            var v = new List<Vector3>();
            var t = new List<int>();
            for (int r = 0; r <= rings; r++)
            {
                float lat = Mathf.PI * r / rings;
                for (int s = 0; s <= segments; s++)
                {
                    float lon = 2f * Mathf.PI * s / segments;
                    v.Add(new Vector3(Mathf.Sin(lat) * Mathf.Cos(lon), Mathf.Cos(lat), Mathf.Sin(lat) * Mathf.Sin(lon)) * radius);
                    if (r < rings && s < segments)
                    {
                        int a = r * (segments + 1) + s, b = a + segments + 1;
                        t.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
                    }
                }
            }
            return new Mesh { name = "Sphere", vertices = v.ToArray(), triangles = t.ToArray() };
        }

        internal static Mesh UnitSphere()
        {
            if (sphere == null) sphere = Sphere(0.5f, 16, 24);
            return sphere;
        }
    }

    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
    }

    public class MeshRenderer : Renderer { }

    public class Collider : Component { }
    public class SphereCollider : Collider { }

    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum LightRenderMode { Auto = 0, ForcePixel = 1, ForceVertex = 2 }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightRenderMode renderMode { get; set; }
        public LightShadows shadows { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    [Flags]
    public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;
        public static CameraCallback onPreRender;

        readonly Dictionary<CameraEvent, List<CommandBuffer>> buffers = new Dictionary<CameraEvent, List<CommandBuffer>>();

        /// <summary>Enabled cameras on active objects, in depth order.</summary>
        public static Camera[] allCameras
        {
            get
            {
                var list = new List<Camera>();
                foreach (Object o in Live.ToArray())
                    if (o is Camera c && c.enabled && c.gameObject.activeInHierarchy) list.Add(c);
                list.Sort((a, b) => a.depth.CompareTo(b.depth));
                return list.ToArray();
            }
        }

        /// <summary>The first enabled camera tagged "MainCamera".</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera c in allCameras) if (c.gameObject.tag == "MainCamera") return c;
                return null;
            }
        }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public bool allowHDR { get; set; }
        public RenderTexture targetTexture { get; set; }
        public DepthTextureMode depthTextureMode { get; set; }
        public bool forceIntoRenderTexture { get; set; }

        public int pixelWidth { get { return targetTexture != null ? targetTexture.width : Screen.width; } }
        public int pixelHeight { get { return targetTexture != null ? targetTexture.height : Screen.height; } }
        public float aspect { get { return (float)pixelWidth / pixelHeight; } }

        public Matrix4x4 projectionMatrix { get { return Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane); } }

        /// <summary>World to camera space, which looks down -z as in OpenGL.</summary>
        public Matrix4x4 worldToCameraMatrix
        {
            get { return Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse; }
        }

        public Ray ScreenPointToRay(Vector3 pos)
        {
            float tanY = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float x = (pos.x / pixelWidth * 2f - 1f) * tanY * aspect;
            float y = (pos.y / pixelHeight * 2f - 1f) * tanY;
            Vector3 dir = transform.rotation * new Vector3(x, y, 1f);
            return new Ray(transform.position + dir * nearClipPlane, dir);
        }

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (!buffers.TryGetValue(evt, out var list)) buffers[evt] = list = new List<CommandBuffer>();
            list.Add(buffer);
        }

        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (buffers.TryGetValue(evt, out var list)) list.Remove(buffer);
        }

        public CommandBuffer[] GetCommandBuffers(CameraEvent evt)
        {
            return buffers.TryGetValue(evt, out var list) ? list.ToArray() : new CommandBuffer[0];
        }
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle { get; internal set; }
    }

    public class AssetBundleRequest : AsyncOperation
    {
        public Object asset { get; internal set; }
    }

    /// <summary>
    /// Reads the project's placeholder bundle: '#' lines are comments, every other line is
    /// "asset-path shader-name [property=default ...]". Any other file loads as null.
    /// </summary>
    public class AssetBundle : Object
    {
        readonly Dictionary<string, Shader> assets = new Dictionary<string, Shader>();

        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            // The file is parsed at once, so the request is already done when returned; Unity
            // loads the bundle in the background, and isDone starts out false.
            return new AssetBundleCreateRequest { assetBundle = Parse(path) };
        }

        static AssetBundle Parse(string path)
        {
            try
            {
                byte[] bytes = File.ReadAllBytes(path);
                if (Array.IndexOf(bytes, (byte)0) >= 0) return null;
                var bundle = new AssetBundle { name = Path.GetFileName(path) };
                foreach (string raw in System.Text.Encoding.UTF8.GetString(bytes).Split('\n'))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length < 2 || !parts[0].Contains("/")) return null;
                    var shader = new Shader { name = parts[1] };
                    for (int i = 2; i < parts.Length; i++)
                    {
                        string[] kv = parts[i].Split('=');
                        if (kv.Length != 2 || !float.TryParse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float v)) return null;
                        shader.defaults[kv[0]] = v;
                    }
                    bundle.assets[parts[0].ToLowerInvariant()] = shader;
                }
                return bundle.assets.Count > 0 ? bundle : null;
            }
            catch (IOException) { return null; }
        }

        public string[] GetAllAssetNames() { return new List<string>(assets.Keys).ToArray(); }

        public AssetBundleRequest LoadAssetAsync<T>(string name)
        {
            assets.TryGetValue(name.ToLowerInvariant(), out Shader s);
            return new AssetBundleRequest { asset = s is T ? s : null };
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (Shader s in assets.Values) DestroyImmediate(s);
            DestroyImmediate(this);
        }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { None = 0, R8_UNorm = 5, R32_SFloat = 49, R32G32_SFloat = 50, R16G16B16A16_SFloat = 48, R32G32B32A32_SFloat = 52 }
}

namespace UnityEngine.Rendering
{
    public enum CameraEvent
    {
        BeforeDepthTexture = 0, AfterDepthTexture, BeforeDepthNormalsTexture, AfterDepthNormalsTexture,
        BeforeGBuffer, AfterGBuffer, BeforeLighting, AfterLighting, BeforeFinalPass, AfterFinalPass,
        BeforeForwardOpaque, AfterForwardOpaque, BeforeImageEffectsOpaque, AfterImageEffectsOpaque,
        BeforeSkybox, AfterSkybox, BeforeForwardAlpha, AfterForwardAlpha, BeforeImageEffects,
        AfterImageEffects, AfterEverything, BeforeReflections, AfterReflections, BeforeHaloAndLensFlares, AfterHaloAndLensFlares
    }

    public enum BuiltinRenderTextureType { CameraTarget = 2 }
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }

    public struct RenderTargetIdentifier
    {
        readonly string target;
        RenderTargetIdentifier(string target) { this.target = target; }
        public static implicit operator RenderTargetIdentifier(Texture tex) { return new RenderTargetIdentifier(tex != null ? tex.name : "null"); }
        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) { return new RenderTargetIdentifier(type.ToString()); }
        public override string ToString() { return target; }
    }

    /// <summary>Records its commands, one line each; nothing is executed.</summary>
    public class CommandBuffer
    {
        public readonly List<string> Commands = new List<string>();
        public string name { get; set; } = "";

        // 16 bytes of header a command, plus its text as the payload.
        public int sizeInBytes
        {
            get { int n = 0; foreach (string c in Commands) n += 16 + c.Length; return n; }
        }

        void Add(string command) { Commands.Add(command); }

        public void Clear() { Commands.Clear(); }
        public void Release() { Commands.Clear(); }

        public void SetRenderTarget(RenderTargetIdentifier rt) { Add("SetRenderTarget " + rt); }
        public void SetRenderTarget(RenderTargetIdentifier[] colors, RenderTargetIdentifier depth)
        {
            Add("SetRenderTarget [" + string.Join(", ", Array.ConvertAll(colors, c => c.ToString())) + "] depth " + depth);
        }
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor)
        {
            Add("ClearRenderTarget depth=" + clearDepth + " color=" + clearColor + " " + backgroundColor);
        }
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass)
        {
            Add("DrawMesh " + mesh.name + " " + material.shader.name + " pass " + shaderPass);
        }
        public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int vertexCount)
        {
            Add("DrawProcedural " + material.shader.name + " pass " + shaderPass + " " + topology + " " + vertexCount);
        }
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex, int shaderPass)
        {
            Add("DrawRenderer " + renderer.name + " " + material.name + " pass " + shaderPass);
        }
        public void Blit(Texture source, RenderTargetIdentifier dest, Material mat, int pass)
        {
            Add("Blit " + source.name + " -> " + dest + " " + mat.shader.name + " pass " + pass);
        }
        public void SetGlobalFloat(string name, float value) { Add("SetGlobalFloat " + name + " " + value.ToString(CultureInfo.InvariantCulture)); }
        public void SetGlobalVector(string name, Vector4 value) { Add("SetGlobalVector " + name + " " + value); }
    }
}
