using UnityEngine;
using UnityEngine.Rendering;

namespace WeatherOverhaul
{
    /// <summary>
    /// Captures the directional sun's shadow map the instant Valheim's own renderer has it, then
    /// binds that depth image globally for the frame so our volume pass can march it. Whenever
    /// there is no capture, a one-texel fallback is bound and the validity flag is cleared.
    /// </summary>
    internal sealed class SunShadowMap
    {
        // Reference-counted: every user shares one instance. Acquire first, bootstrap once.
        static SunShadowMap _shared;
        /// <summary>
        /// Every Acquire must be matched by one Release; the shared instance is built on the first
        /// call and reused until the count returns to zero.
        /// </summary>
        public static SunShadowMap Acquire()
        {
            // Main thread only: the null check and the increment are not guarded against
            // concurrent callers.
            if (_shared == null) _shared = new SunShadowMap();
            _shared._users++;
            return _shared;
        }

        // A sun supplied by an active weather module. It outranks RenderSettings.sun.
        internal static Light PreferredSun;

        readonly RenderTexture _fallback;
        readonly CommandBuffer _capture = new CommandBuffer { name = "WeatherOverhaul sun shadow map" };
        int _users;
        float _nextSearch;
        float _nextFullSearch;

        public Light Light { get; private set; }

        /// <summary>Whether the captured map is a shadow the sun is genuinely making right now.</summary>
        public bool Casting => Light != null && Light.isActiveAndEnabled &&
                               Light.shadows != LightShadows.None &&
                               QualitySettings.shadows != ShadowQuality.Disable &&
                               Light.intensity > 0f;

        /// <summary>
        /// Private so the reference count in Acquire stays the only way in.
        /// </summary>
        private SunShadowMap()
        {
            // A one-texel buffer nobody is going to sample: bound whenever there is no capture, and
            // constant _WO_SunShadowValid is what quiets it — the fallback is never read.
            _fallback = new RenderTexture(1, 1, 16, RenderTextureFormat.Shadowmap)
                { name = "WeatherOverhaul no shadow map", hideFlags = HideFlags.HideAndDontSave };
            _fallback.Create();

            // Right after the sun's shadow pass, the active target is its shadow map: bind it and
            // mark it valid.
            _capture.SetGlobalTexture(MapId, BuiltinRenderTextureType.CurrentActive);
            _capture.SetGlobalFloat(ValidId, 1f);

            // Binds the fallback straight away so shaders never see an unset texture before the
            // first capture.
            Unbind();                                  // the fallback, until our first capture
            // Each camera starts its frame unbound; the capture buffer rebinds only when the sun's
            // shadow pass actually runs for it.
            Camera.onPreCull += BeginCamera;           // nothing may read last frame's sun inside a camera's own frame
        }

        public void Release()
        {
            // Earlier Releases only drop the count; teardown runs once the last user lets go.
            if (--_users > 0) return;
            Detach();
            Camera.onPreCull -= BeginCamera;
            // Cleared last so no shader is left marked valid after the capture buffer is gone.
            Shader.SetGlobalFloat(ValidId, 0f);
            _capture.Release();
            _fallback.Release();
            // Destroy is deferred and only allowed in play mode, so edit mode needs
            // DestroyImmediate.
            if (Application.isPlaying) Object.Destroy(_fallback);
            else Object.DestroyImmediate(_fallback);

            // Cleared so the next Acquire builds a fresh instance and not one whose resources are
            // released.
            if (_shared == this) _shared = null;
        }

        /// <summary>Once a frame, on the main thread. Keeps the capture pointed at the right light.</summary>
        public void Update()
        {
            // A usable light may stand between searches rather than being re-checked every frame,
            // unless a preferred sun has become usable and is not the one we hold.
            if (Time.realtimeSinceStartup < _nextSearch && Usable(Light)
                && (Light == PreferredSun || !Usable(PreferredSun))) return;
            // Rechecks at most twice a second while the held light stays usable and no preferred
            // sun takes over.
            _nextSearch = Time.realtimeSinceStartup + 0.5f;

            // Precedence, in order: PreferredSun, then RenderSettings.sun, then the light we
            // already hold.
            Light light = Usable(PreferredSun) ? PreferredSun
                        : Usable(RenderSettings.sun) ? RenderSettings.sun
                        : null;
            // Falls back to the held light so losing RenderSettings.sun does not drop a
            // still-usable capture.
            if (light == null && Usable(Light)) light = Light;

            // Nothing found: ask the scene, at most once every five seconds. Brightest wins.
            if (light == null && Time.realtimeSinceStartup >= _nextFullSearch)
            {
                // FindObjectsByType walks the whole scene, so it is throttled apart from the
                // half-second check.
                _nextFullSearch = Time.realtimeSinceStartup + 5f;
                Light[] all = Object.FindObjectsByType<Light>(FindObjectsSortMode.None);
                float best = -1f;
                foreach (Light l in all)
                {
                    if (!Usable(l)) continue;
                    // Intensity times brightest channel, e.g. 1.2 x 0.9 = 1.08 beats 1.0 x 1.0 =
                    // 1.0.
                    float score = l.intensity * l.color.maxColorComponent;
                    if (score > best) { light = l; best = score; }
                }
            }

            // Same light: the buffer is already attached, and attaching again would run the
            // capture twice.
            if (light == Light) return;
            // The buffer is removed from the old light before going on the new one, so only one
            // light ever carries it.
            Detach();
            Light = light;
            if (Light != null) Light.AddCommandBuffer(LightEvent.AfterShadowMap, _capture);
        }

        /// <summary>An active directional light: the only kind whose shadow map is captured.</summary>
        static bool Usable(Light l) => l != null && l.enabled && l.gameObject.activeInHierarchy
                                       && l.type == LightType.Directional;

        // Before each camera renders, nothing from an earlier shadow pass may be read.
        void BeginCamera(Camera camera) => Unbind();

        /// <summary>
        /// Resets the map and the flag together, so validity is never claimed for the fallback.
        /// </summary>
        void Unbind()
        {
            Shader.SetGlobalTexture(MapId, _fallback);
            Shader.SetGlobalFloat(ValidId, 0f);
        }

        void Detach()
        {
            if (Light != null) Light.RemoveCommandBuffer(LightEvent.AfterShadowMap, _capture);
            Light = null;
        }

        static readonly int MapId = Shader.PropertyToID("_WO_SunShadowMap");
        static readonly int ValidId = Shader.PropertyToID("_WO_SunShadowValid");
    }
}
