// Stand-in for the Unity engine's small services (Debug, Application, SystemInfo, Screen, ColorUtility, GUIUtility,
// Cursor, Input, KeyCode, LayerMask, SceneManagement, script attributes), for building and running WeatherOverhaul off the engine.
// The host sets what a real machine would report: SystemInfo.graphicsDeviceType (Null = no graphics device),
// Screen.width/height, Application.platform; it presses keys with Input.Press/Hold/Release.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Debug calls print to the console and pass each message on to Application.logMessageReceived.
    /// SystemInfo reports compute and readback support from graphicsDeviceType unless the host sets
    /// them. Input moves staged presses into the per-frame sets in BeginFrame and clears them in
    /// EndFrame, so the host must call both around each frame. The internal Reset methods put the
    /// defaults back between runs.
    /// </summary>
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Debug
    {
        public static void Log(object message) => Write(LogType.Log, message);
        /// <summary>
        /// The context argument is ignored here; in Unity it links the message to that object in
        /// the Editor console.
        /// </summary>
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args));
        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args));
        public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args));
        public static void LogException(Exception exception) => LogException(exception, null);

        public static void LogException(Exception exception, Object context)
        {
            string text = exception.GetType().FullName + ": " + exception.Message;
            Console.Error.WriteLine(text + Environment.NewLine + exception.StackTrace);
            Application.Raise(text, exception.StackTrace ?? "", LogType.Exception);
        }

        static void Write(LogType type, object message)
        {
            string text = message?.ToString() ?? "Null";
            if (type == LogType.Log) Console.Out.WriteLine(text);
            else Console.Error.WriteLine((type == LogType.Warning ? "Warning: " : "Error: ") + text);
            Application.Raise(text, "", type);
        }
    }

    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        LinuxPlayer = 13,
        LinuxEditor = 16
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        internal static void Raise(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);

        /// <summary>
        /// These are fixed here, while Unity reports whether the game is actually playing and
        /// whether it runs inside the Editor.
        /// </summary>
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isBatchMode { get; set; }

        public static RuntimePlatform platform { get; set; } =
            OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer
            : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer
            : RuntimePlatform.LinuxPlayer;
    }

    public static class SystemInfo
    {
        static readonly GraphicsDeviceType s_defaultDevice =
            OperatingSystem.IsWindows() ? GraphicsDeviceType.Direct3D11
            : OperatingSystem.IsMacOS() ? GraphicsDeviceType.Metal
            : GraphicsDeviceType.Vulkan;

        static bool? s_compute, s_readback;

        // GraphicsDeviceType.Null stands for a run with no graphics device (as -nographics).
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = s_defaultDevice;
        public static string graphicsDeviceName { get; set; } = "Stand-in GPU";
        public static int graphicsMemorySize { get; set; } = 8192;
        public static int systemMemorySize { get; set; } = 16384;
        public static int processorCount { get; set; } = Environment.ProcessorCount;

        /// <summary>
        /// Unity's property is read-only and reports the hardware; here a set value overrides the
        /// device-based answer until Reset clears it.
        /// </summary>
        public static bool supportsComputeShaders
        {
            get => s_compute ?? graphicsDeviceType != GraphicsDeviceType.Null;
            set => s_compute = value;
        }

        public static bool supportsAsyncGPUReadback
        {
            get => s_readback ?? graphicsDeviceType != GraphicsDeviceType.Null;
            set => s_readback = value;
        }

        public static bool usesReversedZBuffer =>
            graphicsDeviceType == GraphicsDeviceType.Direct3D11 || graphicsDeviceType == GraphicsDeviceType.Direct3D12
            || graphicsDeviceType == GraphicsDeviceType.Vulkan || graphicsDeviceType == GraphicsDeviceType.Metal;

        internal static void Reset()
        {
            graphicsDeviceType = s_defaultDevice;
            graphicsDeviceName = "Stand-in GPU";
            graphicsMemorySize = 8192;
            systemMemorySize = 16384;
            processorCount = Environment.ProcessorCount;
            s_compute = null;
            s_readback = null;
        }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;

        internal static void Reset()
        {
            width = 1920;
            height = 1080;
        }
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = color;
            return c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2");
        }
    }

    // The system clipboard, kept in memory.
    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;

        internal static void Reset()
        {
            lockState = CursorLockMode.None;
            visible = true;
        }
    }

    // Keys: Press(key) is seen by GetKeyDown (and GetKey) during the next frame; Hold/Release keep a key down.
    public static class Input
    {
        static readonly HashSet<KeyCode> s_pending = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_up = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_released = new HashSet<KeyCode>();
        static Vector2 s_pendingScroll;

        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta { get; private set; }

        public static void Press(KeyCode key) => s_pending.Add(key);

        public static void Hold(KeyCode key)
        {
            if (s_held.Add(key)) s_pending.Add(key);
        }

        public static void Release(KeyCode key)
        {
            if (s_held.Remove(key)) s_released.Add(key);
        }

        public static void Scroll(Vector2 delta) => s_pendingScroll += delta;

        public static bool GetKey(KeyCode key) => s_held.Contains(key) || s_down.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => s_up.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
        public static bool anyKey => s_held.Count > 0 || s_down.Count > 0;
        public static bool anyKeyDown => s_down.Count > 0;

        internal static void BeginFrame()
        {
            s_down.UnionWith(s_pending);
            s_pending.Clear();
            foreach (KeyCode k in s_down)
            {
                if (!s_held.Contains(k)) s_up.Add(k);
            }
            s_up.UnionWith(s_released);
            s_released.Clear();
            mouseScrollDelta = s_pendingScroll;
            s_pendingScroll = Vector2.zero;
        }

        internal static void EndFrame()
        {
            s_down.Clear();
            s_up.Clear();
            mouseScrollDelta = Vector2.zero;
        }

        internal static void Reset()
        {
            s_pending.Clear();
            s_down.Clear();
            s_up.Clear();
            s_held.Clear();
            s_released.Clear();
            s_pendingScroll = Vector2.zero;
            mouseScrollDelta = Vector2.zero;
            mousePosition = Vector3.zero;
        }
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Clear = 12,
        Return = 13,
        Pause = 19,
        Escape = 27,
        Space = 32,
        Quote = 39,
        Comma = 44,
        Minus = 45,
        Period = 46,
        Slash = 47,
        Alpha0 = 48,
        Alpha1 = 49,
        Alpha2 = 50,
        Alpha3 = 51,
        Alpha4 = 52,
        Alpha5 = 53,
        Alpha6 = 54,
        Alpha7 = 55,
        Alpha8 = 56,
        Alpha9 = 57,
        Semicolon = 59,
        Equals = 61,
        LeftBracket = 91,
        Backslash = 92,
        RightBracket = 93,
        BackQuote = 96,
        A = 97,
        B = 98,
        C = 99,
        D = 100,
        E = 101,
        F = 102,
        G = 103,
        H = 104,
        I = 105,
        J = 106,
        K = 107,
        L = 108,
        M = 109,
        N = 110,
        O = 111,
        P = 112,
        Q = 113,
        R = 114,
        S = 115,
        T = 116,
        U = 117,
        V = 118,
        W = 119,
        X = 120,
        Y = 121,
        Z = 122,
        Delete = 127,
        Keypad0 = 256,
        Keypad1 = 257,
        Keypad2 = 258,
        Keypad3 = 259,
        Keypad4 = 260,
        Keypad5 = 261,
        Keypad6 = 262,
        Keypad7 = 263,
        Keypad8 = 264,
        Keypad9 = 265,
        KeypadPeriod = 266,
        KeypadDivide = 267,
        KeypadMultiply = 268,
        KeypadMinus = 269,
        KeypadPlus = 270,
        KeypadEnter = 271,
        KeypadEquals = 272,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        Insert = 277,
        Home = 278,
        End = 279,
        PageUp = 280,
        PageDown = 281,
        F1 = 282,
        F2 = 283,
        F3 = 284,
        F4 = 285,
        F5 = 286,
        F6 = 287,
        F7 = 288,
        F8 = 289,
        F9 = 290,
        F10 = 291,
        F11 = 292,
        F12 = 293,
        Numlock = 300,
        CapsLock = 301,
        ScrollLock = 302,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        Mouse0 = 323,
        Mouse1 = 324,
        Mouse2 = 325,
        Mouse3 = 326,
        Mouse4 = 327,
        Mouse5 = 328,
        Mouse6 = 329
    }

    // Layer names of the game (0-7 the engine's own); the others stay unnamed.
    public struct LayerMask
    {
        static readonly string[] s_names = new string[32];

        static LayerMask()
        {
            string[] named =
            {
                "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null,
                "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid",
                "piece_nonsolid", "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker",
                "pathblock", "viewblock", "character_net", "character_noenv", "vehicle", null, "smoke", null
            };
            Array.Copy(named, s_names, 32);
        }

        int m_Mask;

        public int value
        {
            get => m_Mask;
            set => m_Mask = value;
        }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_names[layer] ?? "" : "";

        public static int NameToLayer(string layerName) => Array.IndexOf(s_names, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ExecuteAlways : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public Type m_Type1;
        public Type m_Type2;

        public RequireComponent(Type requiredComponent)
        {
            m_Type0 = requiredComponent;
        }

        public RequireComponent(Type requiredComponent, Type requiredComponent2) : this(requiredComponent)
        {
            m_Type1 = requiredComponent2;
        }

        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) : this(requiredComponent, requiredComponent2)
        {
            m_Type2 = requiredComponent3;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HideInInspector : Attribute
    {
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        OpenGL2 = 0,
        Direct3D9 = 1,
        Direct3D11 = 2,
        PlayStation3 = 3,
        Null = 4,
        OpenGLES2 = 8,
        OpenGLES3 = 11,
        Metal = 16,
        OpenGLCore = 17,
        Direct3D12 = 18,
        Vulkan = 21
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int m_Handle;
        internal string m_Name;

        public int handle => m_Handle;
        public string name => m_Name;
        public bool isLoaded => m_Handle != 0;
        /// <summary>
        /// Always -1 here, while Unity gives the scene's index in the build settings, and -1 only
        /// for scenes not listed there.
        /// </summary>
        public int buildIndex => -1;
        public bool IsValid() => m_Handle != 0;

        /// <summary>
        /// Collects parentless GameObjects from every object the stub knows, not just this scene's,
        /// so each valid Scene value returns the same list; Unity gives only the roots of that
        /// scene and throws for a scene that is not loaded.
        /// </summary>
        public GameObject[] GetRootGameObjects()
        {
            var roots = new List<GameObject>();
            foreach (GameObject g in Object.FindAll<GameObject>(typeof(GameObject), FindObjectsInactive.Include))
            {
                if (g.transform.parent == null && !g.m_DontDestroyOnLoad) roots.Add(g);
            }
            return roots.ToArray();
        }

        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public override bool Equals(object other) => other is Scene s && s.m_Handle == m_Handle;
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        static int s_nextHandle = 1;
        static Scene s_active = new Scene { m_Handle = s_nextHandle++, m_Name = "start" };

        public static Scene GetActiveScene() => s_active;

        // Host call: unloads the scene (every root object not kept by DontDestroyOnLoad) and makes a new one active.
        public static void LoadScene(string sceneName)
        {
            // Unity finishes LoadScene in the next frame and loads only scenes in the build
            // settings; this destroys the old roots at once and accepts any name.
            foreach (GameObject g in s_active.GetRootGameObjects()) g.DestroyNow();
            s_active = new Scene { m_Handle = s_nextHandle++, m_Name = sceneName };
        }
    }
}
