// Stand-in for the Unity engine's lights and scene lighting settings (UnityEngine): Light, RenderSettings,
// QualitySettings and their enums, for building and running WeatherOverhaul off the engine. They keep what
// they are told.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2,
        Area = 3,
    }

    public enum LightShadows
    {
        None = 0,
        Hard = 1,
        Soft = 2,
    }

    public enum FogMode
    {
        Linear = 1,
        Exponential = 2,
        ExponentialSquared = 3,
    }

    public enum ColorSpace
    {
        Gamma = 0,
        Linear = 1,
    }

    public enum ShadowQuality
    {
        Disable = 0,
        All = 2,
    }

    public enum ShadowProjection
    {
        CloseFit = 0,
        StableFit = 1,
    }

    public sealed class Light : Behaviour
    {
        private Dictionary<LightEvent, List<CommandBuffer>> buffers = new();

        internal override void OnCloned(Object original)
        {
            buffers = new Dictionary<LightEvent, List<CommandBuffer>>();
        }

        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;
        public Texture cookie { get; set; }
        public float cookieSize { get; set; } = 10f;

        public void AddCommandBuffer(LightEvent evt, CommandBuffer buffer)
        {
            if (!buffers.TryGetValue(evt, out var list))
                buffers[evt] = list = new List<CommandBuffer>();
            // The buffer is only stored; nothing in this stub ever runs it, whereas Unity executes
            // a light's command buffers at the given light event.
            list.Add(buffer);
        }

        public void RemoveCommandBuffer(LightEvent evt, CommandBuffer buffer)
        {
            if (buffers.TryGetValue(evt, out var list))
                list.Remove(buffer);
        }
    }

    // A new scene's settings; PlayerLoop.Reset puts them back.
    public static class RenderSettings
    {
        static RenderSettings() => Reset();

        public static bool fog { get; set; }
        public static Color fogColor { get; set; }
        public static float fogDensity { get; set; }
        public static FogMode fogMode { get; set; }
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; }
        public static Color ambientLight { get; set; }
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
        public static SphericalHarmonicsL2 ambientProbe { get; set; }

        internal static void Reset()
        {
            ambientProbe = default;
            fog = false;
            fogColor = new Color(0.5f, 0.5f, 0.5f, 1f);
            fogDensity = 0.01f;
            fogMode = FogMode.ExponentialSquared;
            fogStartDistance = 0f;
            fogEndDistance = 300f;
            ambientLight = new Color(0.212f, 0.227f, 0.259f, 1f);
            skybox = null;
            sun = null;
        }
    }

    // The quality level's settings (a linear-colour project with four cascades); PlayerLoop.Reset puts them back.
    public static class QualitySettings
    {
        static QualitySettings() => Reset();

        /// <summary>
        /// The setter exists only in this stub; in Unity activeColorSpace is read-only and follows
        /// the project's colour space setting.
        /// </summary>
        public static ColorSpace activeColorSpace { get; set; }
        public static ShadowQuality shadows { get; set; }
        public static ShadowProjection shadowProjection { get; set; }
        public static int shadowCascades { get; set; }

        internal static void Reset()
        {
            activeColorSpace = ColorSpace.Linear;
            shadows = ShadowQuality.All;
            shadowProjection = ShadowProjection.StableFit;
            shadowCascades = 4;
        }
    }
}

namespace UnityEngine.Rendering
{
    // Nine spherical-harmonic coefficients for each of red, green and blue: [channel, coefficient].
    public struct SphericalHarmonicsL2
    {
        private float[] values;

        public float this[int rgb, int coefficient]
        {
            // While nothing has been set, every index reads 0 here, even one beyond the 27 values,
            // where Unity throws IndexOutOfRangeException.
            get => values == null ? 0f : values[rgb * 9 + coefficient];
            set
            {
                values = values == null ? new float[27] : (float[])values.Clone();
                values[rgb * 9 + coefficient] = value;
            }
        }
    }
}
