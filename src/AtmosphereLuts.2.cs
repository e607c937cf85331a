/*
 * Builds a set of GPU lookup textures from atmosphere parameters, camera altitude, sun direction,
 * sample counts and light levels. It records full-screen blits through passes of one material into
 * a reusable command buffer and runs that buffer at once. The constructor creates six render
 * targets and publishes five of them as global shader textures; the horizon table is reached
 * through the Horizon property instead. Render compares its inputs with a snapshot of the last
 * rendered inputs and returns early when all are within tolerance, unless a static rebuild is
 * requested. Release frees everything and should be the last call.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace WeatherOverhaul
{
    /// Renders the atmosphere precompute chain into lookup textures. The static
    /// tables (transmittance, multiple scattering) re-render only on request; the
    /// view-dependent tables re-render only when inputs move past the tolerances below.
    internal sealed class AtmosphereLuts
    {
        /// <summary>
        /// Table sizes in texels; the horizon and cloud-ambient tables use fixed 4x1 and 3x1 sizes
        /// set in the constructor instead.
        /// </summary>
        private const int TransmittanceWidth = 256, TransmittanceHeight = 64, MultiScatSize = 32, SkyViewWidth = 192, SkyViewHeight = 108;
        private readonly Material _material;
        /// <summary>
        /// All six targets are created in the constructor, live as long as this object, and are
        /// released and destroyed in Release.
        /// </summary>
        private readonly RenderTexture _transmittance, _multiScat, _skyViewSun, _skyViewMoon, _horizon, _cloudAmbient;
        /// <summary>
        /// One buffer is cleared and re-recorded on each Render that does work, so no buffer is
        /// allocated per frame.
        /// </summary>
        private readonly CommandBuffer _cb = new CommandBuffer { name = "WeatherOverhaul atmosphere tables" };
        /// <summary>
        /// Snapshot of the inputs used by the last render, compared in Unchanged.
        /// </summary>
        private AtmosphereParams _last;
        /// <summary>
        /// Starting at NaN makes Unchanged return false until the first render has stored a real
        /// altitude.
        /// </summary>
        private float _lastAltitude = float.NaN, _lastSun, _lastMoon;
        private Vector3 _lastSunDir;
        private SkyQuality _lastQuality;
        private bool _lastGroundSunOff;
        /// <summary>
        /// MediumTolerance is compared with the largest relative change over all fields, so 5e-4
        /// means 0.05%; altitude is in km, so 0.002 is 2 m.
        /// </summary>
        private const float MediumTolerance = 5e-4f, AltitudeToleranceKm = 0.002f;
        /// <summary>
        /// Threshold on the dot product of two unit vectors; cos θ &gt; 0.99999994 allows roughly
        /// 3.5e-4 rad, about 0.02 degrees, of sun movement.
        /// </summary>
        private const float DirectionTolerance = 0.99999994f;
        // Relative tolerance for the sun and moon illuminance.
        private const float LightTolerance = 0.002f;

        /// <summary>
        /// Returns true only when every input is within its tolerance; the sample counts must match
        /// exactly.
        /// </summary>
        private bool Unchanged(in AtmosphereParams p, float altitude, Vector3 sunDir, SkyQuality q, SkyLight light)
        {
            return !float.IsNaN(_lastAltitude)
                && AtmosphereParams.Difference(in p, in _last) < MediumTolerance
                && Mathf.Abs(altitude - _lastAltitude) < AltitudeToleranceKm
                && Vector3.Dot(sunDir.normalized, _lastSunDir) > DirectionTolerance
                && q.MinSamples == _lastQuality.MinSamples && q.MaxSamples == _lastQuality.MaxSamples
                // Illuminance is baked into the table values.
                && Near(light.Sun, _lastSun) && Near(light.Moon, _lastMoon)
                // The ground-bounce switch feeds the ambient table.
                && WeatherDiagnostics.CloudGroundSunOff == _lastGroundSunOff;
        }

        /// <summary>
        /// Relative comparison against the larger magnitude, with a 1e-6 floor so two zeros count
        /// as near. Example: 100000 and 100150 differ by 150, within 0.002 × 100150 = 200.3.
        /// </summary>
        private static bool Near(float a, float b) =>
            Mathf.Abs(a - b) <= LightTolerance * Mathf.Max(Mathf.Abs(a), Mathf.Abs(b), 1e-6f);

        public RenderTexture Horizon => _horizon;

        /// <summary>
        /// Creates the material and all tables up front and binds the global textures once, so
        /// shaders can sample them between renders.
        /// </summary>
        public AtmosphereLuts(Shader shader)
        {
            _material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            _transmittance = Create(TransmittanceWidth, TransmittanceHeight, RenderTextureFormat.ARGBHalf, FilterMode.Bilinear, "transmittance");
            _multiScat = Create(MultiScatSize, MultiScatSize, RenderTextureFormat.ARGBHalf, FilterMode.Bilinear, "multiple scattering");
            _skyViewSun = Create(SkyViewWidth, SkyViewHeight, RenderTextureFormat.ARGBHalf, FilterMode.Bilinear, "sky view (sun)");
            _skyViewMoon = Create(SkyViewWidth, SkyViewHeight, RenderTextureFormat.ARGBHalf, FilterMode.Bilinear, "sky view (moon)");
            _horizon = Create(4, 1, RenderTextureFormat.DefaultHDR, FilterMode.Point, "horizon");
            _cloudAmbient = Create(3, 1, RenderTextureFormat.ARGBHalf, FilterMode.Point, "cloud ambient");
            // The horizon table is not bound here; callers reach it through Horizon.
            Shader.SetGlobalTexture(TransmittanceId, _transmittance);
            Shader.SetGlobalTexture(MultiScatId, _multiScat);
            Shader.SetGlobalTexture(SkyViewSunId, _skyViewSun);
            Shader.SetGlobalTexture(SkyViewMoonId, _skyViewMoon);
            Shader.SetGlobalTexture(CloudAmbientId, _cloudAmbient);
        }

        public void Render(in AtmosphereParams p, bool rebuildStatic, float cameraAltitudeKm, Vector3 sunDir, SkyQuality quality, SkyLight light)
        {
            // A static rebuild always renders, even when every view input is unchanged.
            if (!rebuildStatic && Unchanged(in p, cameraAltitudeKm, sunDir, quality, light)) return;
            // The snapshot is stored before recording, with the sun direction normalized to match
            // the dot-product test.
            _last = p; _lastAltitude = cameraAltitudeKm; _lastSunDir = sunDir.normalized; _lastQuality = quality;
            _lastSun = light.Sun; _lastMoon = light.Moon; _lastGroundSunOff = WeatherDiagnostics.CloudGroundSunOff;
            _cb.Clear();
            // The camera altitude rides in the z slot of the radii vector.
            _cb.SetGlobalVector(RadiiId, new Vector4(p.BottomRadius, p.TopRadius, cameraAltitudeKm, 0));
            // The w slot carries the negated reciprocal of the scale height, so the shader can
            // multiply it by height to get the exponent of the density falloff.
            _cb.SetGlobalVector(RayleighId, new Vector4(p.Rayleigh.R, p.Rayleigh.G, p.Rayleigh.B, -1f / p.RayleighHeight));
            _cb.SetGlobalVector(MieScatteringId, new Vector4(p.MieScattering.R, p.MieScattering.G, p.MieScattering.B, -1f / p.MieHeight));
            // The Mie phase asymmetry is packed into the w slot of the absorption vector.
            _cb.SetGlobalVector(MieAbsorptionId, new Vector4(p.MieAbsorption.R, p.MieAbsorption.G, p.MieAbsorption.B, p.MieG));
            _cb.SetGlobalVector(OzoneId, new Vector4(p.Ozone.R, p.Ozone.G, p.Ozone.B, 0));
            _cb.SetGlobalVector(GroundAlbedoId, new Vector4(p.GroundAlbedo.R, p.GroundAlbedo.G, p.GroundAlbedo.B, 0));
            _cb.SetGlobalVector(SamplesId, new Vector4(quality.MinSamples, quality.MaxSamples, 0, 0));
            _cb.SetGlobalVector(SunDirId, sunDir);
            _cb.SetGlobalVector(IlluminanceId, new Vector4(light.Sun, light.Moon, 0, 0));
            // The static tables are recorded before the view-dependent passes in the same buffer,
            // so any later pass that samples them sees the new contents.
            if (rebuildStatic)
            {
                // The black texture only serves as a blit source; the pass index picks which table
                // the material draws.
                _cb.Blit(Texture2D.blackTexture, _transmittance, _material, 0);
                _cb.Blit(Texture2D.blackTexture, _multiScat, _material, 1);
            }
            // Pass 2 runs twice: once toward the sun and once toward the opposite direction for
            // the moon table.
            _cb.SetGlobalVector(LightDirId, sunDir);
            _cb.Blit(Texture2D.blackTexture, _skyViewSun, _material, 2);
            _cb.SetGlobalVector(LightDirId, -sunDir);
            _cb.Blit(Texture2D.blackTexture, _skyViewMoon, _material, 2);
            _cb.Blit(Texture2D.blackTexture, _horizon, _material, 3);
            // The ground-bounce switch is read again here for the ambient pass, matching the value
            // saved in the snapshot above.
            _cb.SetGlobalFloat(GroundSunId, WeatherDiagnostics.CloudGroundSunOff ? 0f : 1f);
            _cb.Blit(Texture2D.blackTexture, _cloudAmbient, _material, 4);
            // Restore the active render target after the command buffer has run.
            using (KeepActiveTarget.Begin()) Graphics.ExecuteCommandBuffer(_cb);
        }

        /// <summary>
        /// Frees the command buffer, then each table's GPU memory before destroying it, then the
        /// material.
        /// </summary>
        public void Release()
        {
            _cb.Release();
            foreach (RenderTexture rt in new[] { _transmittance, _multiScat, _skyViewSun, _skyViewMoon, _horizon, _cloudAmbient })
            {
                rt.Release();
                Object.Destroy(rt);
            }
            Object.Destroy(_material);
        }

        /// <summary>
        /// Makes a linear colour target with no depth buffer, no mips and clamped edges; Create
        /// allocates it immediately rather than on first use.
        /// </summary>
        private static RenderTexture Create(int w, int h, RenderTextureFormat format, FilterMode filter, string name)
        {
            var rt = new RenderTexture(w, h, 0, format, RenderTextureReadWrite.Linear)
            {
                name = "WeatherOverhaul " + name,
                wrapMode = TextureWrapMode.Clamp, filterMode = filter, useMipMap = false,
                hideFlags = HideFlags.HideAndDontSave,
            };
            rt.Create();
            return rt;
        }

        /// <summary>
        /// Property IDs are looked up once so Render can set globals without string lookups.
        /// </summary>
        private static readonly int RadiiId = Shader.PropertyToID("_WO_Radii");
        private static readonly int RayleighId = Shader.PropertyToID("_WO_Rayleigh");
        private static readonly int MieScatteringId = Shader.PropertyToID("_WO_MieScattering");
        private static readonly int MieAbsorptionId = Shader.PropertyToID("_WO_MieAbsorption");
        private static readonly int OzoneId = Shader.PropertyToID("_WO_Ozone");
        private static readonly int GroundAlbedoId = Shader.PropertyToID("_WO_GroundAlbedo");
        private static readonly int SamplesId = Shader.PropertyToID("_WO_Samples");
        private static readonly int LightDirId = Shader.PropertyToID("_WO_LightDir");
        private static readonly int SunDirId = Shader.PropertyToID("_WO_SunDir");
        private static readonly int IlluminanceId = Shader.PropertyToID("_WO_Illuminance");
        private static readonly int TransmittanceId = Shader.PropertyToID("_WO_TransmittanceLut");
        private static readonly int MultiScatId = Shader.PropertyToID("_WO_MultiScatLut");
        private static readonly int SkyViewSunId = Shader.PropertyToID("_WO_SkyViewSun");
        private static readonly int SkyViewMoonId = Shader.PropertyToID("_WO_SkyViewMoon");
        private static readonly int CloudAmbientId = Shader.PropertyToID("_WO_CloudAmbient");
        private static readonly int GroundSunId = Shader.PropertyToID("_WO_CloudGroundSun");
    }
}
