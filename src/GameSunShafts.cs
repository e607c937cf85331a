// GameSunShafts — the game's image-effect sun shafts with their source drawn from the
// mod's own atmosphere.
// ==============================
// The shafts stay the game's: its 'sunShaftsMaterial' still does the radial blur and the
// composite, with the game's own radialBlurIterations, screenBlendMode, resolution and
// intensity settings. While the mod feeds the camera, only the SOURCE pass changes: it is
// drawn with the mod's composite shader from the camera's corner rays (CameraRays) and
// the atmosphere's Mie scattering constants (AtmosphereParams).
//
// When the mod does not feed the camera the game's draw is left entirely alone.

using System;
using HarmonyLib;
using UnityEngine;
using UnityStandardAssets.ImageEffects;

namespace WeatherOverhaul
{
    /// <summary>
    /// Replaces the source pass of the game's SunShafts.OnRenderImage through a Harmony prefix,
    /// then runs the game's own blur and composite on the result. Harmony calls Prepare first to
    /// bind the private material fields and DrawBorder, and skips the patch if that fails. The mod
    /// calls Feed each frame to arm one camera and OwnAir to store the Mie constants, and calls
    /// Stop or Release to disarm. Prefix reads that shared static state, and it returns false only
    /// after it has drawn the frame itself. KeepActiveTarget is a small scope guard that restores
    /// RenderTexture.active when disposed.
    /// </summary>
    [HarmonyPatch(typeof(SunShafts), "OnRenderImage")]
    internal static class GameSunShafts
    {
        // The composite's pass that draws the shafts' source.
        private const int SourcePass = 5;

        /// <summary>
        /// Bound by Prepare and still null before it runs, so Draw must only run after a successful
        /// Prepare.
        /// </summary>
        private static AccessTools.FieldRef<SunShafts, Material> ShaftsMaterial;
        private static AccessTools.FieldRef<SunShafts, Material> ClearMaterial;
        private static Action<PostEffectsBase, RenderTexture, Material> DrawBorder;
        /// <summary>
        /// May be null, which is why every warning uses ?. and then logs nothing.
        /// </summary>
        internal static ILog Log;
        private static readonly int Ray00 = Shader.PropertyToID("_WO_ShaftRay00");
        private static readonly int Ray10 = Shader.PropertyToID("_WO_ShaftRay10");
        private static readonly int Ray01 = Shader.PropertyToID("_WO_ShaftRay01");
        private static readonly int Ray11 = Shader.PropertyToID("_WO_ShaftRay11");
        private static readonly int CloudsOnId = Shader.PropertyToID("_WO_ShaftCloudsOn");
        private static readonly int FootprintId = Shader.PropertyToID("_WO_ShaftFootprint");
        private static readonly int OwnAirId = Shader.PropertyToID("_WO_ShaftAir");
        private static readonly int OwnAirPhaseId = Shader.PropertyToID("_WO_ShaftAirPhase");
        private static readonly int BlurRadius4 = Shader.PropertyToID("_BlurRadius4");
        private static readonly int SunPosition = Shader.PropertyToID("_SunPosition");
        private static readonly int SunThreshold = Shader.PropertyToID("_SunThreshold");
        private static readonly int SunColor = Shader.PropertyToID("_SunColor");
        private static readonly int ColorBuffer = Shader.PropertyToID("_ColorBuffer");

        /// <summary>
        /// Created from the composite shader with HideAndDontSave, so it is neither saved nor
        /// shown, and it lives until Release destroys it.
        /// </summary>
        private static Material _source;
        private static Camera _camera;
        private static bool _clouds;
        private static Vector4 _ownAir;
        private static Vector4 _ownAirPhase;
        private static bool _feeding;
        /// <summary>
        /// Latches after the first exception in Draw; nothing in this class clears it, so the game
        /// keeps drawing its own shafts from then on.
        /// </summary>
        private static bool _broken;

        // Feed arms the source for one camera; Stop disarms it until the next Feed.

        internal static void Feed(Shader composite, Camera camera, bool sky, bool clouds)
        {
            // Arming needs the sky flag, a camera, a shader and the raw-source diagnostic switched
            // off; otherwise Draw lets the game draw unchanged.
            _feeding = sky && camera != null && composite != null && !WeatherDiagnostics.GameSunShaftsRawSource;
            if (!_feeding) return;
            // Reuses the material unless Feed is given a different shader.
            if (_source == null || _source.shader != composite)
            {
                _source = new Material(composite) { hideFlags = HideFlags.HideAndDontSave };
            }
            _camera = camera;
            _clouds = clouds;
        }

        // Stores the atmosphere's Mie scattering constants for the source pass.
        internal static void OwnAir(in AtmosphereParams own)
        {
            // xyz hold the Mie scattering colour and w holds MieHeight, the layout the source pass
            // reads from _WO_ShaftAir.
            _ownAir = new Vector4(own.MieScattering.R, own.MieScattering.G, own.MieScattering.B, own.MieHeight);
            // x carries MieG, and y is 1 unless the DrawnAir diagnostic sets it to 0.
            _ownAirPhase = new Vector4(
                own.MieG, WeatherDiagnostics.GameSunShaftsDrawnAir ? 0f : 1f, 0f, 0f);
        }

        internal static void Stop()
        {
            // Keeps _source, so the next Feed can reuse the material without creating a new one.
            _feeding = false;
            _camera = null;
            _clouds = false;
        }

        internal static void Release()
        {
            Stop();
            // Object.Destroy is deferred to the end of the frame, and clearing the field makes the
            // next Feed create a fresh material.
            if (_source != null) UnityEngine.Object.Destroy(_source);
            _source = null;
        }

        private static bool Prepare()
        {
            try
            {
                ShaftsMaterial = AccessTools.FieldRefAccess<SunShafts, Material>("sunShaftsMaterial");
                ClearMaterial = AccessTools.FieldRefAccess<SunShafts, Material>("simpleClearMaterial");
                // AccessTools.Method returns null when the method is not found, so the throw sends
                // that case to the catch as well.
                var border = AccessTools.Method(typeof(PostEffectsBase), "DrawBorder")
                             ?? throw new MissingMethodException("PostEffectsBase", "DrawBorder");
                DrawBorder = AccessTools.MethodDelegate<Action<PostEffectsBase, RenderTexture, Material>>(border);
                return true;
            }
            catch (Exception e)
            {
                // Returning false makes Harmony skip this patch, which leaves the game's draw
                // untouched.
                Log?.Warn("[sky] the game's sun shafts could not be hooked (" + e.GetType().Name + ": " + e.Message +
                          "); they keep their own source.");
                return false;
            }
        }

        /// <summary>
        /// Returning true lets the game's original OnRenderImage run, and returning false skips it.
        /// </summary>
        private static bool Prefix(SunShafts __instance, RenderTexture source, RenderTexture destination)
        {
            if (_broken) return true;
            try
            {
                return Draw(__instance, source, destination);
            }
            catch (Exception e)
            {
                _broken = true;
                Log?.Warn("[sky] the sun shafts' source failed (" + e.GetType().Name + ": " + e.Message +
                          "); the game draws its shafts as it does without the mod.");
                return true;
            }
        }

        // Returns false when handled (the original is skipped).
        private static bool Draw(SunShafts __instance, RenderTexture source, RenderTexture destination)
        {
            // Each early true hands the frame back to the game before any temporary texture is
            // taken.
            if (!_feeding || _source == null) return true;
            var camera = __instance.GetComponent<Camera>();
            // Only the camera given to Feed is handled, and it needs a depth texture and resources
            // that pass the game's own check.
            if (camera != _camera || !__instance.useDepthTexture || !__instance.CheckResources()) return true;
            var sunShaftsMaterial = ShaftsMaterial(__instance);
            if (sunShaftsMaterial == null) return true;
            camera.depthTextureMode |= DepthTextureMode.Depth;
            // Sets the downsample factor, High to 1, Normal to 2 and any other value to 4; a
            // 1920x1080 source at Normal gives a 960x540 buffer.
            int step = __instance.resolution == SunShafts.SunShaftsResolution.Normal ? 2
                     : __instance.resolution == SunShafts.SunShaftsResolution.High ? 1 : 4;
            // Viewport position of the sun, whose z is its depth in front of the camera; with no
            // sun transform the centre of the screen is used with z 0.
            Vector4 sunPosition = (Vector4)(__instance.sunTransform
                ? camera.WorldToViewportPoint(__instance.sunTransform.position)
                : new Vector3(0.5f, 0.5f, 0.0f));
            int width = source.width / step, height = source.height / step;
            RenderTexture buffer = RenderTexture.GetTemporary(width, height, 0);
            try
            {
                CameraRays.Corners(camera, out var rayCenter, out var rayTop, out var rayLeft, out var rayRight);
                _source.SetVector(Ray00, rayCenter);
                _source.SetVector(Ray10, rayTop);
                _source.SetVector(Ray01, rayLeft);
                _source.SetVector(Ray11, rayRight);
                _source.SetFloat(CloudsOnId, _clouds && !WeatherDiagnostics.GameSunShaftsSunInGap ? 1f : 0f);
                // Packs maxRadius into w, so one vector feeds both the source pass and the blur.
                sunPosition.w = __instance.maxRadius;
                _source.SetVector(SunPosition, sunPosition);
                _source.SetVector(SunThreshold, __instance.sunThreshold);
                // Texel size of the buffer, 1/960 and 1/540 in the 960x540 example.
                _source.SetVector(FootprintId, new Vector4(1.0f / width, 1.0f / height, 0.0f, 0.0f));
                _source.SetVector(OwnAirId, _ownAir);
                _source.SetVector(OwnAirPhaseId, _ownAirPhase);
                // The source has no input texture, so pass 5 builds the buffer from the rays and
                // constants alone.
                Graphics.Blit(null, buffer, _source, SourcePass);
                // Clears the buffer's edges with the game's clear material, as the game's own
                // source pass does.
                DrawBorder(__instance, buffer, ClearMaterial(__instance));
                // Diagnostic view 1 shows the unblurred source.
                if (WeatherDiagnostics.GameSunShaftsView == 1)
                {
                    Graphics.Blit(buffer, destination);
                    return false;
                }

                // The clamp is written back onto the component, so the game's setting stays
                // between 1 and 4.
                __instance.radialBlurIterations = Mathf.Clamp(__instance.radialBlurIterations, 1, 4);
                // With a blur radius R, the first blit uses R/768.
                float radius = __instance.sunShaftBlurRadius * (1.0f / 768.0f);
                sunShaftsMaterial.SetVector(BlurRadius4, new Vector4(radius, radius, 0.0f, 0.0f));
                sunShaftsMaterial.SetVector(SunPosition, sunPosition);
                var offsets = Vector4.zero;
                // Each iteration ping-pongs through two temporaries, and the offset grows after
                // each blit: R/768, then 6R/768 and 12R/768, then 18R/768 and 24R/768 in the next
                // iteration.
                for (int i = 0; i < __instance.radialBlurIterations; i++)
                {
                    var blur = RenderTexture.GetTemporary(width, height, 0);
                    Graphics.Blit(buffer, blur, sunShaftsMaterial, 1);
                    RenderTexture.ReleaseTemporary(buffer);
                    offsets.x = offsets.y = __instance.sunShaftBlurRadius * ((i * 2.0f + 1.0f) * 6.0f) / 768.0f;
                    sunShaftsMaterial.SetVector(BlurRadius4, offsets);
                    buffer = RenderTexture.GetTemporary(width, height, 0);
                    Graphics.Blit(blur, buffer, sunShaftsMaterial, 1);
                    RenderTexture.ReleaseTemporary(blur);
                    offsets.x = offsets.y = __instance.sunShaftBlurRadius * ((i * 2.0f + 2.0f) * 6.0f) / 768.0f;
                    sunShaftsMaterial.SetVector(BlurRadius4, offsets);
                }

                if (WeatherDiagnostics.GameSunShaftsView == 2)
                {
                    Graphics.Blit(buffer, destination);
                    return false;
                }

                // When z is negative the sun is behind the camera, so a zero colour draws no
                // shafts.
                if (sunPosition.z >= 0.0f)
                    sunShaftsMaterial.SetColor(SunColor, __instance.sunColor * __instance.sunShaftIntensity);
                else
                    sunShaftsMaterial.SetVector(SunColor, Vector4.zero);
                sunShaftsMaterial.SetTexture(ColorBuffer, buffer);
                // Pass 0 composites in Screen mode, and pass 4 serves every other blend mode.
                Graphics.Blit(source, destination, sunShaftsMaterial,
                    __instance.screenBlendMode != SunShafts.ShaftsScreenBlendMode.Screen ? 4 : 0);
            }
            finally
            {
                // Releases whichever temporary buffer holds at the moment, including on the early
                // diagnostic returns.
                RenderTexture.ReleaseTemporary(buffer);
            }

            return false;
        }
    }

    // Restores RenderTexture.active to what it was at Begin when disposed.
    internal readonly struct KeepActiveTarget : IDisposable
    {
        private readonly RenderTexture _was;
        private KeepActiveTarget(RenderTexture was) => _was = was;
        /// <summary>
        /// Captures the target that is active at Begin; using it in a using block restores that
        /// target even when an exception is thrown.
        /// </summary>
        public static KeepActiveTarget Begin() => new KeepActiveTarget(RenderTexture.active);
        public void Dispose() => RenderTexture.active = _was;
    }
}
