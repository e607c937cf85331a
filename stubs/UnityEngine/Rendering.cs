// Stand-in for the Unity engine's shader, material and command side (UnityEngine, UnityEngine.Rendering):
// Shader (globals, keywords, PropertyToID), Material, MaterialPropertyBlock, ComputeShader, ComputeBuffer,
// CommandBuffer, AsyncGPUReadback, Graphics, GL, GraphicsSettings, for building and running WeatherOverhaul
// off the engine. Nothing is drawn; every value handed in is kept.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    // Puts the rendering statics (shader globals and keywords, scene and quality settings, graphics settings,
    // temporary and active render textures) back to their start values when PlayerLoop.Reset clears the world.
    // Property ids stay, as they do in the engine.
    internal static class RenderingReset
    {
        [ModuleInitializer]
        internal static void Hook() => PlayerLoop.AfterReset += Reset;

        private static void Reset()
        {
            Shader.ResetGlobals();
            RenderSettings.Reset();
            QualitySettings.Reset();
            GraphicsSettings.Reset();
            RenderTexture.ResetStatics();
            Graphics.Device = null;
        }
    }

    // Property values keyed by property id, shared by Material, MaterialPropertyBlock and the shader globals.
    internal sealed class PropertySheet
    {
        public readonly Dictionary<int, object> Values = new();

        public void Set(int id, object value) => Values[id] = value;

        public T Get<T>(int id, T fallback = default) =>
            Values.TryGetValue(id, out var v) && v is T t ? t : fallback;

        public float GetFloat(int id) => Values.TryGetValue(id, out var v)
            ? v switch { float f => f, int i => i, _ => 0f }
            : 0f;

        public void CopyFrom(PropertySheet other)
        {
            foreach (var pair in other.Values)
                Values[pair.Key] = pair.Value is Array a ? a.Clone() : pair.Value;
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new();
        private static readonly List<string> IdNames = new();
        private static readonly PropertySheet Globals = new();
        private static readonly HashSet<string> GlobalKeywords = new();
        // Public so the host can make the game's own shaders (e.g. the terrain's) by name.
        public Shader(string shaderName)
        {
            name = shaderName;
        }

        /// <summary>
        /// Always true here, whatever the shader; in Unity this tells whether the shader can run on
        /// the current graphics card.
        /// </summary>
        public bool isSupported => true;
        /// <summary>
        /// Always 1 here; Unity returns the number of passes the shader actually has.
        /// </summary>
        public int passCount => 1;

        public static Shader Find(string name)
        {
            foreach (var shader in FindAll<Shader>(typeof(Shader), FindObjectsInactive.Include))
                if (shader.name == name)
                    return shader;
            return null;
        }

        public static int PropertyToID(string name)
        {
            lock (Ids)
            {
                if (!Ids.TryGetValue(name, out var id))
                {
                    id = IdNames.Count + 1;
                    Ids[name] = id;
                    IdNames.Add(name);
                }
                return id;
            }
        }

        /// <summary>
        /// Always gives the empty tag here, whatever pass and tag are asked for; Unity returns the
        /// value that pass gives the tag, and the empty tag only when the pass does not set it.
        /// </summary>
        public ShaderTagId FindPassTagValue(int passIndex, ShaderTagId tagName) => ShaderTagId.none;

        public static void SetGlobalFloat(int nameID, float value) => Globals.Set(nameID, value);
        public static void SetGlobalFloat(string name, float value) => SetGlobalFloat(PropertyToID(name), value);
        public static void SetGlobalInt(int nameID, int value) => Globals.Set(nameID, (float)value);
        public static void SetGlobalInt(string name, int value) => SetGlobalInt(PropertyToID(name), value);
        public static void SetGlobalVector(int nameID, Vector4 value) => Globals.Set(nameID, value);
        public static void SetGlobalVector(string name, Vector4 value) => SetGlobalVector(PropertyToID(name), value);
        public static void SetGlobalColor(int nameID, Color value) => Globals.Set(nameID, (Vector4)value);
        public static void SetGlobalColor(string name, Color value) => SetGlobalColor(PropertyToID(name), value);
        public static void SetGlobalTexture(int nameID, Texture value) => Globals.Set(nameID, value);
        public static void SetGlobalTexture(string name, Texture value) => SetGlobalTexture(PropertyToID(name), value);
        public static void SetGlobalMatrix(int nameID, Matrix4x4 value) => Globals.Set(nameID, value);
        public static void SetGlobalMatrix(string name, Matrix4x4 value) => SetGlobalMatrix(PropertyToID(name), value);
        public static void SetGlobalVectorArray(int nameID, Vector4[] values) => Globals.Set(nameID, (Vector4[])values.Clone());
        public static void SetGlobalVectorArray(string name, Vector4[] values) => SetGlobalVectorArray(PropertyToID(name), values);

        public static float GetGlobalFloat(int nameID) => Globals.GetFloat(nameID);
        public static float GetGlobalFloat(string name) => GetGlobalFloat(PropertyToID(name));
        public static Vector4 GetGlobalVector(int nameID) => Globals.Get<Vector4>(nameID);
        public static Vector4 GetGlobalVector(string name) => GetGlobalVector(PropertyToID(name));
        public static Color GetGlobalColor(int nameID) => (Color)Globals.Get<Vector4>(nameID);
        public static Color GetGlobalColor(string name) => GetGlobalColor(PropertyToID(name));
        public static int GetGlobalInt(string name) => (int)GetGlobalFloat(name);
        public static Vector4[] GetGlobalVectorArray(string name) => Globals.Get<Vector4[]>(PropertyToID(name));

        internal static void ResetGlobals()
        {
            Globals.Values.Clear();
            lock (GlobalKeywords) GlobalKeywords.Clear();
        }

        public static void EnableKeyword(string keyword)
        {
            lock (GlobalKeywords) GlobalKeywords.Add(keyword);
        }

        public static void DisableKeyword(string keyword)
        {
            lock (GlobalKeywords) GlobalKeywords.Remove(keyword);
        }

        public static bool IsKeywordEnabled(string keyword)
        {
            lock (GlobalKeywords) return GlobalKeywords.Contains(keyword);
        }
    }

    public class Material : Object
    {
        internal PropertySheet Properties = new();
        private HashSet<string> keywords = new();
        private int queue = -1;

        public Material(Shader shader)
        {
            // The new material holds no property values, so its getters give 0, clear black or
            // null until something is set; a Unity material starts with the default values its
            // shader declares.
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
            keywords.UnionWith(source.keywords);
            queue = source.queue;
        }

        public Shader shader { get; set; }
        public int renderQueue
        {
            // With no queue set, this answers 2000 here whatever the shader; Unity answers the
            // queue of the material's shader, which need not be 2000.
            get => queue < 0 ? 2000 : queue;
            set => queue = value;
        }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        public Vector2 mainTextureScale
        {
            get => GetTextureScale("_MainTex");
            set => SetTextureScale("_MainTex", value);
        }

        public Vector2 mainTextureOffset
        {
            get => GetTextureOffset("_MainTex");
            set => SetTextureOffset("_MainTex", value);
        }

        internal override void OnCloned(Object original)
        {
            Properties = new PropertySheet();
            Properties.CopyFrom(((Material)original).Properties);
            keywords = new HashSet<string>(keywords);
        }

        public void CopyPropertiesFromMaterial(Material mat) => Properties.CopyFrom(mat.Properties);

        /// <summary>
        /// True here only once a value has been set on this material under that id; Unity answers
        /// whether the material's shader declares the property, set or not.
        /// </summary>
        public bool HasProperty(int nameID) => Properties.Values.ContainsKey(nameID);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);

        public void SetFloat(int nameID, float value) => Properties.Set(nameID, value);
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => Properties.Set(nameID, value);
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => Properties.Set(nameID, (Vector4)value);
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetMatrix(int nameID, Matrix4x4 value) => Properties.Set(nameID, value);
        public void SetMatrix(string name, Matrix4x4 value) => SetMatrix(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => Properties.Set(nameID, value);
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetVectorArray(int nameID, Vector4[] values) => Properties.Set(nameID, (Vector4[])values.Clone());
        public void SetVectorArray(string name, Vector4[] values) => SetVectorArray(Shader.PropertyToID(name), values);

        public void SetTextureScale(string name, Vector2 value)
        {
            var st = ScaleOffset(name);
            Properties.Set(Shader.PropertyToID(name + "_ST"), new Vector4(value.x, value.y, st.z, st.w));
        }

        public void SetTextureOffset(string name, Vector2 value)
        {
            var st = ScaleOffset(name);
            Properties.Set(Shader.PropertyToID(name + "_ST"), new Vector4(st.x, st.y, value.x, value.y));
        }

        public Vector2 GetTextureScale(string name)
        {
            var st = ScaleOffset(name);
            return new Vector2(st.x, st.y);
        }

        public Vector2 GetTextureOffset(string name)
        {
            var st = ScaleOffset(name);
            return new Vector2(st.z, st.w);
        }

        private Vector4 ScaleOffset(string name) =>
            Properties.Get(Shader.PropertyToID(name + "_ST"), new Vector4(1f, 1f, 0f, 0f));

        public float GetFloat(int nameID) => Properties.GetFloat(nameID);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => (Color)Properties.Get<Vector4>(nameID);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => Properties.Get<Vector4>(nameID);
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => Properties.Get<Texture>(nameID);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertySheet Properties = new();

        public void Clear() => Properties.Values.Clear();

        public void SetFloat(int nameID, float value) => Properties.Set(nameID, value);
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => Properties.Set(nameID, value);
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => Properties.Set(nameID, (Vector4)value);
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetMatrix(int nameID, Matrix4x4 value) => Properties.Set(nameID, value);
        public void SetTexture(int nameID, Texture value) => Properties.Set(nameID, value);
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetVectorArray(int nameID, Vector4[] values) => Properties.Set(nameID, (Vector4[])values.Clone());

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            Properties.Values.Clear();
            Properties.CopyFrom(other.Properties);
        }
    }

    public sealed class ComputeShader : Object
    {
        private List<string> kernels = new();

        internal ComputeShader(string shaderName, IEnumerable<string> kernelNames)
        {
            name = shaderName;
            kernels.AddRange(kernelNames);
        }

        internal override void OnCloned(Object original)
        {
            kernels = new List<string>(kernels);
        }

        public int FindKernel(string name)
        {
            var index = kernels.IndexOf(name);
            if (index < 0)
                throw new ArgumentException($"Kernel '{name}' not found.");
            return index;
        }
    }

    // Keeps its contents as bytes: SetData copies in, GetData copies out.
    public sealed class ComputeBuffer : IDisposable
    {
        private byte[] data;

        private readonly int stride;

        public ComputeBuffer(int count, int stride)
        {
            this.stride = stride;
            data = new byte[count * stride];
        }

        public void SetData(Array data) => SetData(data, 0, 0, data.Length);

        public void SetData(Array data, int managedBufferStartIndex, int computeBufferStartIndex, int count)
        {
            var size = Marshal.SizeOf(data.GetType().GetElementType());
            // A start and count that run past the buffer's end are cut short here, and the copy
            // stops at the end of the buffer; Unity throws for such indices instead of shortening
            // the copy.
            var bytes = Math.Min(count * size, this.data.Length - computeBufferStartIndex * stride);
            var pin = GCHandle.Alloc(data, GCHandleType.Pinned);
            try { Marshal.Copy(pin.AddrOfPinnedObject() + managedBufferStartIndex * size, this.data, computeBufferStartIndex * stride, bytes); }
            finally { pin.Free(); }
        }

        public void GetData(Array data)
        {
            var bytes = Math.Min(data.Length * Marshal.SizeOf(data.GetType().GetElementType()), this.data.Length);
            var pin = GCHandle.Alloc(data, GCHandleType.Pinned);
            try { Marshal.Copy(this.data, 0, pin.AddrOfPinnedObject(), bytes); }
            finally { pin.Free(); }
        }

        public void Release() => data = null;

        public void Dispose() => Release();
    }

    public static class Graphics
    {
        /// <summary>
        /// Does nothing here, so dest keeps its contents; Unity copies source into dest.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
        }

        /// <summary>
        /// Does nothing here; Unity renders source into dest through the material, drawing all its
        /// passes when pass is -1.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass = -1)
        {
        }

        // Draws nothing; the globals the buffer sets take effect, as they do on the engine.
        public static void ExecuteCommandBuffer(CommandBuffer buffer)
        {
            foreach (var c in buffer.Commands)
                switch (c.Op)
                {
                    case "SetGlobalFloat": Shader.SetGlobalFloat((int)c.Args[0], (float)c.Args[1]); break;
                    case "SetGlobalInt": Shader.SetGlobalInt((int)c.Args[0], (int)c.Args[1]); break;
                    case "SetGlobalVector": Shader.SetGlobalVector((int)c.Args[0], (Vector4)c.Args[1]); break;
                    case "SetGlobalColor": Shader.SetGlobalColor((int)c.Args[0], (Color)c.Args[1]); break;
                    case "SetGlobalMatrix": Shader.SetGlobalMatrix((int)c.Args[0], (Matrix4x4)c.Args[1]); break;
                }
            Device?.Invoke(buffer);
        }

        // A host may stand in for the graphics card: it is handed each executed buffer and may draw into its
        // render textures' Drawn pixels. Without one nothing is drawn.
        public static Action<CommandBuffer> Device;

        /// <summary>
        /// Does nothing here; Unity draws vertexCount vertices, instanceCount times, with the
        /// material and settings in rparams.
        /// </summary>
        public static void RenderPrimitives(in RenderParams rparams, MeshTopology topology, int vertexCount, int instanceCount = 1)
        {
        }
    }

    public struct RenderParams
    {
        public RenderParams(Material mat)
        {
            material = mat;
            worldBounds = default;
            camera = null;
            layer = 0;
            shadowCastingMode = ShadowCastingMode.Off;
            receiveShadows = false;
            lightProbeUsage = LightProbeUsage.BlendProbes;
            reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
            motionVectorMode = MotionVectorGenerationMode.Camera;
        }

        public Material material;
        public Bounds worldBounds;
        public Camera camera;
        public int layer;
        public ShadowCastingMode shadowCastingMode;
        public bool receiveShadows;
        public LightProbeUsage lightProbeUsage;
        public ReflectionProbeUsage reflectionProbeUsage;
        public MotionVectorGenerationMode motionVectorMode;
    }

    public static class GL
    {
        /// <summary>
        /// Does nothing here; Unity clears the depth and/or color of the active render target.
        /// </summary>
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f)
        {
        }

        // Unity's conversion to the graphics API's clip space; on the reversed-Z, D3D-like device it maps
        // z from [-1, 1] to [1, 0] and flips y when rendering into a texture.
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture)
        {
            var m = proj;
            if (SystemInfo.usesReversedZBuffer)
            {
                for (var c = 0; c < 4; c++)
                    m[2, c] = -0.5f * proj[2, c] + 0.5f * proj[3, c];
            }
            else
            {
                for (var c = 0; c < 4; c++)
                    m[2, c] = 0.5f * proj[2, c] + 0.5f * proj[3, c];
            }
            if (renderIntoTexture)
            {
                for (var c = 0; c < 4; c++)
                    m[1, c] = -proj[1, c];
            }
            return m;
        }
    }

    public enum MeshTopology
    {
        Triangles = 0,
        Quads = 2,
        Lines = 3,
        Points = 5,
    }

    public enum CubemapFace
    {
        Unknown = -1,
    }
}

namespace UnityEngine.Rendering
{
    public enum BuiltinRenderTextureType
    {
        None = 0,
        CurrentActive = 1,
        CameraTarget = 2,
        Depth = 3,
        GBuffer0 = 10,
        GBuffer1 = 11,
        GBuffer2 = 12,
        Reflections = 14,
    }

    public enum CameraEvent
    {
        AfterForwardOpaque = 11,
        BeforeImageEffectsOpaque = 12,
        AfterImageEffectsOpaque = 13,
        AfterSkybox = 15,
        BeforeForwardAlpha = 16,
        BeforeReflections = 21,
    }

    public enum LightEvent
    {
        AfterShadowMap = 1,
        BeforeScreenspaceMask = 2,
    }

    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
    }

    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1,
    }

    public enum TextureDimension
    {
        Unknown = -1,
        None = 0,
        Any = 1,
        Tex2D = 2,
        Tex3D = 3,
        Cube = 4,
        Tex2DArray = 5,
    }

    public enum BuiltinShaderType
    {
        DeferredShading = 0,
    }

    public enum BuiltinShaderMode
    {
        Disabled = 0,
        UseBuiltin = 1,
        UseCustom = 2,
    }

    public static class GraphicsSettings
    {
        private static readonly Dictionary<BuiltinShaderType, BuiltinShaderMode> Modes = new();
        private static readonly Dictionary<BuiltinShaderType, Shader> Custom = new();

        public static bool lightsUseLinearIntensity { get; set; }

        internal static void Reset()
        {
            Modes.Clear();
            Custom.Clear();
            lightsUseLinearIntensity = false;
        }

        public static BuiltinShaderMode GetShaderMode(BuiltinShaderType type) =>
            Modes.TryGetValue(type, out var mode) ? mode : BuiltinShaderMode.UseBuiltin;

        public static void SetShaderMode(BuiltinShaderType type, BuiltinShaderMode mode) => Modes[type] = mode;

        public static Shader GetCustomShader(BuiltinShaderType type) =>
            Custom.TryGetValue(type, out var shader) ? shader : null;

        public static void SetCustomShader(BuiltinShaderType type, Shader shader) => Custom[type] = shader;
    }

    public readonly struct ShaderTagId : IEquatable<ShaderTagId>
    {
        public static readonly ShaderTagId none = default;

        public ShaderTagId(string name)
        {
            this.name = name;
        }

        private readonly string _name;
        // The tag left unset (none) is named "", as on the engine.
        public string name { get => _name ?? ""; private init => _name = value; }

        public bool Equals(ShaderTagId other) => name == other.name;
        public override bool Equals(object obj) => obj is ShaderTagId other && Equals(other);
        public override int GetHashCode() => name?.GetHashCode() ?? 0;
    }

    // A render target as Unity names one: a built-in target, a property id of a temporary, or a texture.
    public readonly struct RenderTargetIdentifier : IEquatable<RenderTargetIdentifier>
    {
        public RenderTargetIdentifier(BuiltinRenderTextureType type)
        {
            Builtin = type;
            NameID = -1;
            Texture = null;
        }

        public RenderTargetIdentifier(int nameID)
        {
            Builtin = BuiltinRenderTextureType.None;
            NameID = nameID;
            Texture = null;
        }

        public RenderTargetIdentifier(string name) : this(Shader.PropertyToID(name))
        {
        }

        public RenderTargetIdentifier(Texture tex)
        {
            Builtin = BuiltinRenderTextureType.None;
            NameID = -1;
            Texture = tex;
        }

        public BuiltinRenderTextureType Builtin { get; }
        public int NameID { get; }
        public Texture Texture { get; }

        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new(type);
        public static implicit operator RenderTargetIdentifier(int nameID) => new(nameID);
        public static implicit operator RenderTargetIdentifier(string name) => new(name);
        public static implicit operator RenderTargetIdentifier(Texture tex) => new(tex);
        public static implicit operator RenderTargetIdentifier(RenderBuffer buf) => new(buf.Texture);

        public bool Equals(RenderTargetIdentifier other) =>
            Builtin == other.Builtin && NameID == other.NameID && ReferenceEquals(Texture, other.Texture);
        public override bool Equals(object obj) => obj is RenderTargetIdentifier other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(Builtin, NameID, Texture);
        public static bool operator ==(RenderTargetIdentifier a, RenderTargetIdentifier b) => a.Equals(b);
        public static bool operator !=(RenderTargetIdentifier a, RenderTargetIdentifier b) => !a.Equals(b);

        public override string ToString() =>
            Texture is not null ? $"texture {Texture.name}"
            : NameID >= 0 ? $"id {NameID}"
            : Builtin.ToString();
    }

    // Records its commands in order; nothing runs them. Commands keeps the recording for inspection:
    // each entry is the method's name (Op) and the arguments it was given (Args).
    public class CommandBuffer : IDisposable
    {
        public sealed class Command
        {
            public Command(string op, object[] args)
            {
                Op = op;
                Args = args;
            }

            public string Op { get; }
            public object[] Args { get; }

            public override string ToString() => $"{Op}({string.Join(", ", Args)})";
        }

        public readonly List<Command> Commands = new();

        public string name { get; set; } = "";

        private void Record(string op, params object[] args) => Commands.Add(new Command(op, args));

        public void Clear() => Commands.Clear();
        public void Release() => Commands.Clear();
        public void Dispose() => Release();

        public void Blit(Texture source, RenderTargetIdentifier dest) => Record("Blit", source, dest);
        public void Blit(Texture source, RenderTargetIdentifier dest, Material mat, int pass = -1) => Record("Blit", source, dest, mat, pass);
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) => Record("Blit", source, dest);
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat, int pass = -1) => Record("Blit", source, dest, mat, pass);

        public void SetRenderTarget(RenderTargetIdentifier rt) => Record("SetRenderTarget", rt);
        public void SetRenderTarget(RenderTargetIdentifier rt, int mipLevel) => Record("SetRenderTarget", rt, mipLevel);
        public void SetRenderTarget(RenderTargetIdentifier rt, int mipLevel, CubemapFace cubemapFace, int depthSlice) => Record("SetRenderTarget", rt, mipLevel, cubemapFace, depthSlice);
        public void SetRenderTarget(RenderTargetIdentifier color, RenderTargetIdentifier depth) => Record("SetRenderTarget", color, depth);
        public void SetRenderTarget(RenderTargetIdentifier[] colors, RenderTargetIdentifier depth) => Record("SetRenderTarget", colors.Clone(), depth);

        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f) =>
            Record("ClearRenderTarget", clearDepth, clearColor, backgroundColor, depth);

        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            Record("GetTemporaryRT", nameID, width, height, depthBuffer, filter, format, readWrite);
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer = 0, FilterMode filter = FilterMode.Point, RenderTextureFormat format = RenderTextureFormat.Default) =>
            Record("GetTemporaryRT", nameID, width, height, depthBuffer, filter, format);
        public void ReleaseTemporaryRT(int nameID) => Record("ReleaseTemporaryRT", nameID);

        public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int vertexCount, int instanceCount = 1, MaterialPropertyBlock properties = null) =>
            Record("DrawProcedural", matrix, material, shaderPass, topology, vertexCount, instanceCount, properties);
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex = 0, int shaderPass = -1, MaterialPropertyBlock properties = null) =>
            Record("DrawMesh", mesh, matrix, material, submeshIndex, shaderPass, properties);
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex = 0, int shaderPass = -1) =>
            Record("DrawRenderer", renderer, material, submeshIndex, shaderPass);

        public void SetGlobalFloat(int nameID, float value) => Record("SetGlobalFloat", nameID, value);
        public void SetGlobalFloat(string name, float value) => SetGlobalFloat(Shader.PropertyToID(name), value);
        public void SetGlobalInt(int nameID, int value) => Record("SetGlobalInt", nameID, value);
        public void SetGlobalVector(int nameID, Vector4 value) => Record("SetGlobalVector", nameID, value);
        public void SetGlobalVector(string name, Vector4 value) => SetGlobalVector(Shader.PropertyToID(name), value);
        public void SetGlobalColor(int nameID, Color value) => Record("SetGlobalColor", nameID, value);
        public void SetGlobalMatrix(int nameID, Matrix4x4 value) => Record("SetGlobalMatrix", nameID, value);
        public void SetGlobalTexture(int nameID, RenderTargetIdentifier value) => Record("SetGlobalTexture", nameID, value);
        public void SetGlobalTexture(string name, RenderTargetIdentifier value) => SetGlobalTexture(Shader.PropertyToID(name), value);

        public void SetComputeFloatParam(ComputeShader computeShader, int nameID, float val) => Record("SetComputeFloatParam", computeShader, nameID, val);
        public void SetComputeIntParam(ComputeShader computeShader, int nameID, int val) => Record("SetComputeIntParam", computeShader, nameID, val);
        public void SetComputeVectorParam(ComputeShader computeShader, int nameID, Vector4 val) => Record("SetComputeVectorParam", computeShader, nameID, val);
        public void SetComputeMatrixParam(ComputeShader computeShader, int nameID, Matrix4x4 val) => Record("SetComputeMatrixParam", computeShader, nameID, val);
        public void SetComputeTextureParam(ComputeShader computeShader, int kernelIndex, int nameID, RenderTargetIdentifier rt) => Record("SetComputeTextureParam", computeShader, kernelIndex, nameID, rt);
        public void SetComputeBufferParam(ComputeShader computeShader, int kernelIndex, int nameID, ComputeBuffer buffer) => Record("SetComputeBufferParam", computeShader, kernelIndex, nameID, buffer);
        public void DispatchCompute(ComputeShader computeShader, int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ) =>
            Record("DispatchCompute", computeShader, kernelIndex, threadGroupsX, threadGroupsY, threadGroupsZ);

        public void GenerateMips(RenderTargetIdentifier rt) => Record("GenerateMips", rt);
        public void EnableScissorRect(Rect scissor) => Record("EnableScissorRect", scissor);
        public void DisableScissorRect() => Record("DisableScissorRect");
    }

    // A read-back that is complete as soon as it is asked for, holding data of the asked size: what a host's
    // stand-in graphics card drew into the texture (RGBAFloat), else zeroes.
    public struct AsyncGPUReadbackRequest
    {
        private readonly byte[][] layers;

        internal AsyncGPUReadbackRequest(int bytesPerLayer, int layerCount, float[] drawn = null)
        {
            layers = new byte[layerCount][];
            for (var i = 0; i < layerCount; i++)
                layers[i] = new byte[bytesPerLayer];
            if (drawn != null)
                Buffer.BlockCopy(drawn, 0, layers[0], 0, Math.Min(bytesPerLayer, drawn.Length * 4));
        }

        public bool done => true;
        public bool hasError => layers == null;

        public NativeArray<T> GetData<T>(int layer = 0) where T : struct =>
            new NativeArray<T>(MemoryMarshal.Cast<byte, T>(layers[layer]).ToArray(), Allocator.Temp);
    }

    // The callback runs at once, inside Request: the engine would run it a frame or so later.
    public static class AsyncGPUReadback
    {
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback = null)
        {
            var w = Math.Max(1, src.width >> mipIndex);
            var h = Math.Max(1, src.height >> mipIndex);
            var layers = src is RenderTexture rt && rt.volumeDepth > 1 ? rt.volumeDepth : 1;
            var drawn = src is RenderTexture target && dstFormat == TextureFormat.RGBAFloat ? Mip(target, mipIndex, w, h) : null;
            var request = new AsyncGPUReadbackRequest(w * h * Texture.BytesPerPixel(dstFormat), layers, drawn);
            callback?.Invoke(request);
            return request;
        }

        // A mip of what was drawn: each texel the mean of the texels it covers, as GenerateMips makes it.
        private static float[] Mip(RenderTexture t, int mip, int w, int h)
        {
            if (mip == 0 || t.Drawn == null || t.Drawn.Length < t.width * t.height * 4) return t.Drawn;
            int fx = Math.Max(1, t.width / w), fy = Math.Max(1, t.height / h);
            var m = new float[w * h * 4];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    for (int c = 0; c < 4; c++)
                    {
                        float sum = 0f;
                        for (int j = 0; j < fy; j++)
                            for (int i = 0; i < fx; i++)
                                sum += t.Drawn[((y * fy + j) * t.width + x * fx + i) * 4 + c];
                        m[(y * w + x) * 4 + c] = sum / (fx * fy);
                    }
            return m;
        }
    }
}
