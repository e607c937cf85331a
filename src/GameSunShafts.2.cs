/*
 * Replaces the source step of the game's sun shafts with the overhaul's own material, then runs
 * the game's radial blur and final composite itself. The material is built from a composite
 * shader. Feed sets the camera, sky and cloud flags before rendering, Stop turns the replacement
 * off, and Release also destroys the material. Prepare binds the game's private materials and
 * border method. While fed, a Harmony prefix on SunShafts.OnRenderImage does the drawing. It hands
 * the frame back to the game when not fed, on another camera, or once an exception has been
 * caught.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityStandardAssets.ImageEffects;

namespace WeatherOverhaul;

[HarmonyPatch(typeof(SunShafts), "OnRenderImage")]
internal static class GameSunShafts
{
    /// <summary>
    /// Index of the pass in the overhaul's composite shader that draws the shaft source into the
    /// reduced buffer.
    /// </summary>
    const int SourcePass = 5;

    // The source material's corner rays and cloud flag.
    static readonly int Ray00 = Shader.PropertyToID("_WO_ShaftRay00"), Ray10 = Shader.PropertyToID("_WO_ShaftRay10"),
        Ray01 = Shader.PropertyToID("_WO_ShaftRay01"), Ray11 = Shader.PropertyToID("_WO_ShaftRay11");
    static readonly int CloudsOnId = Shader.PropertyToID("_WO_ShaftCloudsOn");
    // Texel size of the reduced shaft buffer.
    static readonly int FootprintId = Shader.PropertyToID("_WO_ShaftFootprint");
    static readonly int BlurRadius4 = Shader.PropertyToID("_BlurRadius4"),
        SunPosition = Shader.PropertyToID("_SunPosition"), SunThreshold = Shader.PropertyToID("_SunThreshold"),
        SunColor = Shader.PropertyToID("_SunColor"), ColorBuffer = Shader.PropertyToID("_ColorBuffer");

    /// <summary>
    /// Accessors for the game's private shaft and clear materials, bound in Prepare and read on
    /// every drawn frame.
    /// </summary>
    static AccessTools.FieldRef<SunShafts, Material> ShaftsMaterial, ClearMaterial;
    /// <summary>
    /// Bound with virtual dispatch, so the call runs the instance's own DrawBorder with the
    /// instance passed first.
    /// </summary>
    static System.Action<PostEffectsBase, RenderTexture, Material> DrawBorder;
    internal static ILog Log;
    
    static Material _source;            // the overhaul's own, built from the composite shader
    static Camera _camera;              // the camera the source is for
    /// <summary>
    /// _feeding gates Draw and is set only by Feed; _broken is set by the first exception caught in
    /// Prefix.
    /// </summary>
    static bool _clouds, _feeding, _broken;
    
    internal static void Feed(Shader composite, Camera camera, bool sky, bool clouds)
    {
        // Only the camera the source is built for gets the overhaul's source pass.
        _feeding = sky && camera != null && composite != null
                       && !WeatherDiagnostics.GameSunShaftsRawSource;
        
        if (!_feeding)
            return;
        // The material is rebuilt only when the composite shader changes, so repeated Feed calls
        // with the same shader just refresh the camera and cloud flag.
        if (_source == null || _source.shader != composite)
        {
            // HideAndDontSave keeps the material out of the hierarchy and scene unloads, so
            // Release destroys it explicitly.
            var source = new Material(composite) { hideFlags = HideFlags.HideAndDontSave };
            _source = source;
        }
        
        _camera = camera;
        _clouds = clouds;
    }

    internal static void Stop()
    {
        // Keeps the material, so a later Feed with the same shader reuses it.
        _feeding = false;
        _camera = null;
        _clouds = false;
    }
    
    internal static void Release()
    {
        Stop();
        if (_source != null)
            Object.Destroy(_source);
        _source = null;
    }

    // Binds the game's private shaft members before patching; a failure leaves the game's
    // shafts unpatched.
    static bool Prepare()
    {
        try
        {
            ShaftsMaterial = AccessTools.FieldRefAccess<SunShafts, Material>("sunShaftsMaterial");
            ClearMaterial = AccessTools.FieldRefAccess<SunShafts, Material>("simpleClearMaterial");

            MethodInfo border = AccessTools.Method(typeof(PostEffectsBase), "DrawBorder")
                ?? throw new System.MissingMethodException("PostEffectsBase", "DrawBorder");
            DrawBorder = AccessTools.MethodDelegate<System.Action<PostEffectsBase, RenderTexture, Material>>(
                border, null, true);
            return true;
        }
        catch (System.Exception e)
        {
            Log?.Warn(
                $"[sky] the game's sun shafts could not be hooked ({e.GetType().Name}: {e.Message}); they keep their own source.");
            return false;
        }
    }

    // After the first failure the game's own shafts run for the rest of the session.
    static bool Prefix(SunShafts __instance, RenderTexture source, RenderTexture destination)
    {
        if (_broken)
            return true;
        try
        {
            return Draw(__instance, source, destination);
        }
        catch (System.Exception e)
        {
            _broken = true;
            Log?.Warn(
                $"[sky] the sun shafts' source failed ({e.GetType().Name}: {e.Message}); the game draws its shafts as it does without the mod.");
            return true;
        }
    }

    // The game's OnRenderImage with the source pass drawn by the overhaul's own material;
    // false skips the game's version.
    static bool Draw(SunShafts __instance, RenderTexture source, RenderTexture destination)
    {
        if (!_feeding || _source == null)
            return true;
        var cam = __instance.GetComponent<Camera>();
        // Any other camera, a shaft setup without depth, or resources that fail their check fall
        // back to the game's own drawing.
        if (cam != _camera || !__instance.useDepthTexture || !__instance.CheckResources())
            return true;
        Material composite = ShaftsMaterial(__instance);
        if (composite == null)
            return true;

        // Makes sure the camera renders depth, which this depth-based path relies on.
        cam.depthTextureMode |= DepthTextureMode.Depth;
        // High draws at full resolution, Normal at half and any other setting at a quarter. A
        // 1920x1080 source at Normal gives a 960x540 buffer and a footprint of (1/960, 1/540).
        var divider = __instance.resolution == SunShafts.SunShaftsResolution.Normal ? 2
            : __instance.resolution == SunShafts.SunShaftsResolution.High ? 1 : 4;
        // Without a sun transform the sun sits at the viewport centre with zero depth.
        Vector4 sunPos = __instance.sunTransform
            ? (Vector4)cam.WorldToViewportPoint(__instance.sunTransform.position)
            : new Vector3(0.5f, 0.5f, 0f);
        var width = source.width / divider; var height = source.height / divider;

        RenderTexture borderBuffer = RenderTexture.GetTemporary(width, height, 0);
        try
        {
            // The corner rays and cloud flag are pushed to the source material every frame, since
            // the camera may have moved.
            CameraRays.Corners(cam, out Vector3 ray00, out Vector3 ray10, out Vector3 ray01, out Vector3 ray11);
            _source.SetVector(Ray00, ray00);
            _source.SetVector(Ray10, ray10);
            _source.SetVector(Ray01, ray01);
            _source.SetVector(Ray11, ray11);
            _source.SetFloat(CloudsOnId, _clouds ? 1f : 0f);
            // The w component carries the maximum radius to the shaders along with the viewport
            // position.
            sunPos.w = __instance.maxRadius;
            _source.SetVector(SunPosition, sunPos);
            _source.SetVector(SunThreshold, __instance.sunThreshold);
            _source.SetVector(FootprintId, new Vector4(1f / width, 1f / height, 0f, 0f));
            // The source pass, then the game's border clear on the shaft buffer.
            Graphics.Blit(null, borderBuffer, _source, SourcePass);
            DrawBorder(__instance, borderBuffer, ClearMaterial(__instance));

            // From here on the game's own radial blur and composite.
            __instance.radialBlurIterations = Mathf.Clamp(__instance.radialBlurIterations, 1, 4);
            // Offsets scale with sunShaftBlurRadius over 768. Successive blits use 1, 6, 12, 18,
            // 24 and so on times that unit, each iteration stepping by (2i+1)*6 and (2i+2)*6.
            var ofs = __instance.sunShaftBlurRadius * (1f / 768f);
            composite.SetVector(BlurRadius4, new Vector4(ofs, ofs, 0f, 0f));
            composite.SetVector(SunPosition, sunPos);
            var v4 = Vector4.zero;
            for (var iter = 0; iter < __instance.radialBlurIterations; iter++)
            {
                // Each iteration ping-pongs through a fresh temporary and releases the previous
                // one, so borderBuffer always holds the latest blurred result.
                RenderTexture rtTemp = RenderTexture.GetTemporary(width, height, 0);
                Graphics.Blit(borderBuffer, rtTemp, composite, 1);
                RenderTexture.ReleaseTemporary(borderBuffer);
                v4.x = v4.y = __instance.sunShaftBlurRadius * (((float)iter * 2f + 1f) * 6f) / 768f;
                composite.SetVector(BlurRadius4, v4);

                borderBuffer = RenderTexture.GetTemporary(width, height, 0);
                Graphics.Blit(rtTemp, borderBuffer, composite, 1);
                RenderTexture.ReleaseTemporary(rtTemp);
                v4.x = v4.y = __instance.sunShaftBlurRadius * (((float)iter * 2f + 2f) * 6f) / 768f;
                composite.SetVector(BlurRadius4, v4);
            }

            // A negative viewport depth means the sun is behind the camera, so the sun colour is
            // zeroed.
            if (sunPos.z >= 0f)
                composite.SetColor(SunColor, __instance.sunColor * __instance.sunShaftIntensity);
            else
                composite.SetVector(SunColor, Vector4.zero);

            composite.SetTexture(ColorBuffer, borderBuffer);
            // Pass 0 for the Screen blend mode, pass 4 for any other.
            Graphics.Blit(source, destination, composite,
                __instance.screenBlendMode != SunShafts.ShaftsScreenBlendMode.Screen ? 4 : 0);
        }
        finally
        {
            // Releases whichever buffer borderBuffer holds last, on an exception as well.
            RenderTexture.ReleaseTemporary(borderBuffer);
        }

        // False makes Harmony skip the game's OnRenderImage, since its work was done above.
        return false;
    }
}
