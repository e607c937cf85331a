using System;
using UnityEngine;
using UnityEngine.Rendering;
using Color = UnityEngine.Color;

namespace WeatherOverhaul
{
    /// <summary>
    /// The horizon fog's colours follow the sky: the game's fog colour is
    /// replaced by the colour the sky shows at the horizon, and the fog toward
    /// the sun by the sky's colour in that direction. Both are read back from
    /// the horizon texture, weighted by the current sun and moon light and
    /// matched to the luminance the game measured, keeping the game's share
    /// of its own fog colours. Applied says the game's colours stand down.
    /// </summary>
    internal sealed class HorizonFog : IDisposable
    {
        /// <summary>
        /// Caps the toward-sun fog's luminance at the game's luminance times this. For example, a
        /// game luminance of 0.2 caps that colour's luminance at 0.3.
        /// </summary>
        public const float SunSideBoost = 1.5f;

        private readonly ILog _log;
        private Rgb _ringSun, _ringMoon, _towardSun, _towardMoon;
        private SkyLight _light;
        private float _vanillaLuminance;
        private float _overcast;
        private float _gameShare;
        private bool _pending, _warned;
        private readonly Action _apply;
        private readonly HandlerFailure _failure = new HandlerFailure();

        public bool Have { get; private set; }
        public bool Active;
        public bool Applied { get; private set; }

        /// <summary>
        /// The physical colours at the current lights, for whoever shows the
        /// fog under their own stand's light (the underwater shell).
        /// </summary>
        public Rgb RingSun { get { return _ringSun; } }
        public Rgb RingMoon { get { return _ringMoon; } }

        /// <summary>
        /// Both lights are summed so that at twilight the sun's and the moon's sky colours each add
        /// their share, weighted by their current scales.
        /// </summary>
        private Rgb PhysicalRing { get { return _ringSun * _light.Sun + _ringMoon * _light.Moon; } }
        private Rgb PhysicalToward { get { return _towardSun * _light.Sun + _towardMoon * _light.Moon; } }

        // overcast skies grey the fog's colours
        private Rgb Greyed(Rgb c) { return SkyExposure.Desaturate(c, _overcast * 0.8f); }

        public Color Ring { get { return ToColor(SkyExposure.MatchLuminance(Greyed(PhysicalRing), _vanillaLuminance)); } }

        /// <summary>
        /// The colour of the fog toward the sun: the sky's own colour in that
        /// direction, scaled as the ring is, and never brighter than the
        /// game's own luminance times SunSideBoost.
        /// </summary>
        public Color TowardLight
        {
            get
            {
                // This uses the ring's scale, not its own, so the sun side keeps its brightness
                // relative to the ring until the cap below applies.
                Rgb t = Greyed(PhysicalToward) * Scale;
                float luminance = SkyExposure.Luminance(t);
                float vanilla = _vanillaLuminance * SunSideBoost;
                // The second test keeps the division away from a zero luminance. For example, t at
                // luminance 0.6 with a cap of 0.3 is halved.
                return ToColor(luminance > vanilla && luminance > 0f ? t * (vanilla / luminance) : t);
            }
        }

        // the game's measured luminance over the ring's physical one
        private float Scale
        {
            get
            {
                float luminance = SkyExposure.Luminance(PhysicalRing);
                // A black ring gives a scale of 0, which makes the toward colour black instead of
                // dividing by nothing.
                return luminance > 1e-9f ? _vanillaLuminance / luminance : 0f;
            }
        }

        private static readonly int SunFogColorId = Shader.PropertyToID("_SunFogColor");

        public HorizonFog(ILog log)
        {
            _log = log;
            Camera.onPreCull += OnPreCull;
            // The guarded delegate is kept in a field so that Dispose removes this same instance
            // from Captured.
            _apply = _failure.Guard(Apply); // a throw inside stays, for the module to see
            EnvManFogPatch.Captured += _apply;
        }

        /// <summary>Rethrows what the handler last threw: its throws stay, for the module to see.</summary>
        public void ThrowIfFailed() { _failure.ThrowIfFailed("the horizon fog's handler"); }

        /// <param name="gameShare">How much of the game's own fog colours the fog keeps (HeightFog.GameLightShare).</param>
        public void Set(SkyLight light, float vanillaLuminance, float overcast, float gameShare)
        {
            _light = light; _vanillaLuminance = vanillaLuminance; _overcast = overcast; _gameShare = gameShare;
        }

        public void Request(RenderTexture horizon)
        {
            // Only one readback is in flight at a time. Requests made while it is pending are
            // dropped, not queued.
            if (_pending) return;
            if (!SystemInfo.supportsAsyncGPUReadback)
            {
                // The warning is logged once only. Each later request returns here quietly.
                if (!_warned) _log.Warn("[sky] this graphics device cannot read textures back asynchronously; the fog keeps the game's colours and the sky its default exposure.");
                _warned = true;
                return;
            }
            _pending = true;
            // a float target reads back as four floats, nothing to convert
            AsyncGPUReadback.Request(horizon, 0, TextureFormat.RGBAFloat, r =>
            {
                // This is cleared before any early return, so an error or a short result still
                // lets the next request through.
                _pending = false;
                if (r.hasError) return; // try again at the next request
                var pixels = r.GetData<Color>();
                // The texture's first four pixels are the ring under the sun, the ring under the
                // moon, toward the sun and toward the moon, in that order.
                if (pixels.Length < 4) return;
                _ringSun = ToRgb(pixels[0]); _ringMoon = ToRgb(pixels[1]);
                _towardSun = ToRgb(pixels[2]); _towardMoon = ToRgb(pixels[3]);
                // Have stays true once set, so a later failed readback keeps the last colours.
                Have = true;
            });
        }

        public void Dispose()
        {
            Camera.onPreCull -= OnPreCull;
            EnvManFogPatch.Captured -= _apply;
            Active = false;
            Applied = false;
        }

        private void OnPreCull(Camera cam)
        {
            // Only the main camera triggers this. Apply also runs on every Captured event, so the
            // colours are set again after either.
            if (cam != null && cam == Camera.main) Apply();
        }

        private void Apply()
        {
            // Applied is recorded even when false, so readers can see that the game's colours
            // stand.
            Applied = Active && Have;
            if (!Applied) return;
            // The game's share of its own fog stays in, so far land runs into the horizon.
            float share = EnvManFogPatch.Have ? _gameShare : 0f;
            RenderSettings.fogColor = Color.Lerp(Gamma(Ring), EnvManFogPatch.VanillaFog, share);
            Shader.SetGlobalColor(SunFogColorId, Color.Lerp(Gamma(TowardLight), EnvManFogPatch.VanillaSunFog, share));
        }

        private static Rgb ToRgb(Color c) { return new Rgb(c.r, c.g, c.b); }
        private static Color ToColor(Rgb c) { return new Color(c.R, c.G, c.B, 1f); }
        // linear light into gamma space when the project renders in linear space
        private static Color Gamma(Color linear) { return QualitySettings.activeColorSpace != ColorSpace.Linear ? linear : linear.gamma; }
    }
}
