/*
 * Keeps six small render textures of atmosphere lookup tables and fills them by blitting passes of
 * one material through a reused command buffer, which first sets the medium, sampling and lighting
 * values as global shader vectors. The constructor allocates the textures and binds five of them
 * globally; the horizon table is reached only through Horizon. Render compares its inputs with a
 * snapshot of the last rendered ones and returns early while all stay within tolerance, and it
 * redraws transmittance and multiple scattering only when asked to. Release frees the buffer, the
 * textures and the material.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace WeatherOverhaul
{
    internal sealed class AtmosphereLuts
    {
        private static readonly int RadiiId = Shader.PropertyToID("_WO_Radii");
        private static readonly int RayleighId = Shader.PropertyToID("_WO_Rayleigh");
        private static readonly int MieScatteringId = Shader.PropertyToID("_WO_MieScattering");
        private static readonly int MieAbsorptionId = Shader.PropertyToID("_WO_MieAbsorption");
        private static readonly int OzoneId = Shader.PropertyToID("_WO_Ozone");
        private static readonly int StratId = Shader.PropertyToID("_WO_Strat");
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

        private readonly Material _material;
        private readonly CommandBuffer _cb = new CommandBuffer { name = "WeatherOverhaul atmosphere tables" };
        private readonly RenderTexture _transmittance, _multiScat, _skyViewSun, _skyViewMoon, _horizon, _cloudAmbient;

        private AtmosphereParams _last;
        /// <summary>
        /// NaN means nothing has been rendered yet, which makes Unchanged false, so the first
        /// Render always draws.
        /// </summary>
        private float _lastAltitude = float.NaN;
        private float _lastSun, _lastMoon;
        private UnityEngine.Vector3 _lastSunDir;
        private SkyQuality _lastQuality;
        private bool _lastGroundSunOff;
        public RenderTexture Horizon   => _horizon;

        /// <summary>
        /// These are relative tolerances: a medium field must move by 0.05 % of its larger
        /// magnitude, altitude by 2 m, and light by 0.2 %, before the tables are redrawn.
        /// </summary>
        private const float MediumTolerance = 0.0005f;
        private const float AltitudeToleranceKm = 0.002f; // 2 m
        private const float DirectionTolerance = 0.99999994f; // ~0.02 deg
        private const float LightTolerance = 0.002f;     // 0.2 %

        /// <summary>
        /// True only when every input matches the snapshot closely, with both sample counts equal
        /// exactly and the diagnostics ground sun flag unchanged, so toggling that flag forces a
        /// redraw.
        /// </summary>
        private bool Unchanged(in AtmosphereParams p, float altitude, UnityEngine.Vector3 sunDir, SkyQuality quality, SkyLight light)
            => !float.IsNaN(_lastAltitude)
                && AtmosphereParams.Difference(in p, in _last) < MediumTolerance
                && Mathf.Abs(altitude - _lastAltitude) < AltitudeToleranceKm
                && UnityEngine.Vector3.Dot(sunDir.normalized, _lastSunDir) > DirectionTolerance
                && quality.MinSamples == _lastQuality.MinSamples
                && quality.MaxSamples == _lastQuality.MaxSamples
                && Near(light.Sun, _lastSun) && Near(light.Moon, _lastMoon)
                && WeatherDiagnostics.CloudGroundSunOff == _lastGroundSunOff;

        /// <summary>
        /// Scales the tolerance by the larger magnitude, floored at 1e-6 so two zeros still compare
        /// near; for 100 and 100.15 the gap of 0.15 is under 0.2003, so they count as equal.
        /// </summary>
        private static bool Near(float a, float b)
            => Mathf.Abs(a - b) <= LightTolerance * Mathf.Max(Mathf.Abs(a), Mathf.Abs(b), 1e-6f);

        public AtmosphereLuts(Shader shader)
        {
            _material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };

            // Table sizes are fixed; the two tables of a few texels use point filtering, so each
            // texel is read as a separate value rather than blended with its neighbours.
            _transmittance = Create(256, 64, RenderTextureFormat.ARGBHalf, FilterMode.Bilinear, "transmittance");
            _multiScat     = Create(32, 32, RenderTextureFormat.ARGBHalf, FilterMode.Bilinear, "multiple scattering");
            _skyViewSun    = Create(192, 108, RenderTextureFormat.ARGBHalf, FilterMode.Bilinear, "sky view (sun)");
            _skyViewMoon   = Create(192, 108, RenderTextureFormat.ARGBHalf, FilterMode.Bilinear, "sky view (moon)");
            _horizon       = Create(4, 1, RenderTextureFormat.ARGBFloat, FilterMode.Point, "horizon");
            _cloudAmbient  = Create(3, 1, RenderTextureFormat.ARGBHalf, FilterMode.Point, "cloud ambient");

            // The textures are never recreated, so binding them once here stays valid across every
            // Render.
            Shader.SetGlobalTexture(TransmittanceId, _transmittance);
            Shader.SetGlobalTexture(MultiScatId, _multiScat);
            Shader.SetGlobalTexture(SkyViewSunId, _skyViewSun);
            Shader.SetGlobalTexture(SkyViewMoonId, _skyViewMoon);
            Shader.SetGlobalTexture(CloudAmbientId, _cloudAmbient);
        }

        public void Render(in AtmosphereParams p, bool rebuildStatic, float cameraAltitudeKm,
                           UnityEngine.Vector3 sunDir, SkyQuality quality, SkyLight light)
        {
            // rebuildStatic bypasses the change test, since the static tables are drawn only on
            // that path.
            if (!rebuildStatic && Unchanged(in p, cameraAltitudeKm, sunDir, quality, light)) return;
            // The snapshot keeps the normalized sun direction, matching the normalized dot product
            // in Unchanged.
            _last = p; _lastAltitude = cameraAltitudeKm; _lastSunDir = sunDir.normalized;
            _lastQuality = quality; _lastSun = light.Sun; _lastMoon = light.Moon;
            _lastGroundSunOff = WeatherDiagnostics.CloudGroundSunOff;

            // Clear drops the previous commands before the reused buffer is refilled.
            _cb.Clear();
            _cb.SetGlobalVector(RadiiId, new Vector4(p.BottomRadius, p.TopRadius, cameraAltitudeKm, 0));
            // The w component carries the negative reciprocal of the scale height, so a height of
            // 8 km gives -0.125 per km.
            _cb.SetGlobalVector(RayleighId, new Vector4(p.Rayleigh.R, p.Rayleigh.G, p.Rayleigh.B, -1.0f / p.RayleighHeight));
            _cb.SetGlobalVector(MieScatteringId, new Vector4(p.MieScattering.R, p.MieScattering.G, p.MieScattering.B, -1.0f / p.MieHeight));
            _cb.SetGlobalVector(MieAbsorptionId, new Vector4(p.MieAbsorption.R, p.MieAbsorption.G, p.MieAbsorption.B, p.MieG));
            _cb.SetGlobalVector(OzoneId, new Vector4(p.Ozone.R, p.Ozone.G, p.Ozone.B, 0));
            _cb.SetGlobalVector(StratId, new Vector4(p.Strat.R, p.Strat.G, p.Strat.B, p.StratG));
            _cb.SetGlobalVector(GroundAlbedoId, new Vector4(p.GroundAlbedo.R, p.GroundAlbedo.G, p.GroundAlbedo.B, 0));
            _cb.SetGlobalVector(SamplesId, new Vector4(quality.MinSamples, quality.MaxSamples, 0, 0));
            _cb.SetGlobalVector(SunDirId, sunDir);
            _cb.SetGlobalVector(IlluminanceId, new Vector4(light.Sun, light.Moon, 0, 0));

            const int Tables = 0, Horizon = 3;
            if (rebuildStatic)
            {
                // Only depend on the atmosphere
                _cb.Blit(Texture2D.blackTexture, _transmittance, _material, Tables);
                _cb.Blit(Texture2D.blackTexture, _multiScat, _material, 1);
            }
            // Pass 2 is drawn twice, once lit along the sun direction and once along its opposite
            // for the moon sky view, so LightDirId must be set before each of those blits.
            _cb.SetGlobalVector(LightDirId, sunDir);
            _cb.Blit(Texture2D.blackTexture, _skyViewSun, _material, 2);
            _cb.SetGlobalVector(LightDirId, -sunDir);
            _cb.Blit(Texture2D.blackTexture, _skyViewMoon, _material, 2);
            _cb.Blit(Texture2D.blackTexture, _horizon, _material, Horizon);
            _cb.SetGlobalFloat(GroundSunId, WeatherDiagnostics.CloudGroundSunOff ? 0f : 1f);
            _cb.Blit(Texture2D.blackTexture, _cloudAmbient, _material, 4);
            // Graphics.ExecuteCommandBuffer runs the blits at once rather than at a camera event,
            // inside the KeepActiveTarget scope that is disposed straight after.
            using (var restore = KeepActiveTarget.Begin())
                Graphics.ExecuteCommandBuffer(_cb);
        }

        /// <summary>
        /// Each texture's GPU memory is released before its object is destroyed; the instance can't
        /// render after this because its command buffer is released too.
        /// </summary>
        public void Release()
        {
            _cb.Release();
            foreach (var t in new[] { _transmittance, _multiScat, _skyViewSun, _skyViewMoon, _horizon, _cloudAmbient })
            {
                t.Release();
                Object.Destroy(t);
            }
            Object.Destroy(_material);
        }

        /// <summary>
        /// Makes a texture with no depth buffer, linear read and write, clamped and without
        /// mipmaps, hidden and left out of saves so that only Release destroys it.
        /// </summary>
        private static RenderTexture Create(int w, int h, RenderTextureFormat format, FilterMode filter, string name)
        {
            var t = new RenderTexture(w, h, 0, format, RenderTextureReadWrite.Linear)
            {
                name = "WeatherOverhaul " + name,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = filter,
                useMipMap = false,
                hideFlags = HideFlags.HideAndDontSave,
            };
            t.Create();
            return t;
        }
    }
}
