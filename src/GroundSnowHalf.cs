/*
 * Attaches a half-resolution snow render to one camera at a time and keeps its material parameters
 * current. Update builds a command buffer on a new camera, dropping any buffer on the previous one
 * first. The buffer draws material pass 1 into a half-size float depth target and pass 0 into a
 * half-size colour target, then composites with pass 2 onto the camera target. Prepare writes
 * camera, sun, ambient and fog values into the shared material on every Update and again from the
 * static pre-cull hook when that camera renders. Dispose detaches and unhooks the callback.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace WeatherOverhaul;

/// <summary>
/// Renders the ground snow volume at half resolution. The command buffer runs before
/// the transparent pass: the depth pass is drawn first, the colour pass reads it, and
/// the result is composited onto the camera target.
/// </summary>
internal sealed class GroundSnowHalf : System.IDisposable
{
    private readonly Material material;
    private CommandBuffer? buffer;
    private Camera? camera;
    private Light? light;

    public GroundSnowHalf(Material material)
    {
        this.material = material;
        // The static event holds this instance until Dispose unsubscribes it.
        Camera.onPreCull += OnPreCull;
    }

    /// <summary>
    /// Refreshes the material's parameters immediately before the tracked camera renders,
    /// so the camera, sun, color space, fog and dimensions never lag behind.
    /// </summary>
    private void OnPreCull(Camera rendering)
    {
        // The bool check also rejects destroyed cameras; any other rendering camera leaves the
        // material untouched.
        if (rendering && rendering == camera && buffer != null)
        {
            Prepare();
        }
    }

    public void Update(Camera target, Light? sun)
    {
        // A new, null or destroyed target first tears down the old buffer, so a buffer lives on at
        // most one camera.
        if (target != camera)
        {
            Detach();
        }

        if (!target)
        {
            return;
        }

        // The buffer is built once per camera; later calls only refresh the light and the
        // parameters.
        if (buffer == null)
        {
            camera = target;
            // OR-ing keeps the camera's other depth flags, and Detach never clears this one.
            camera.depthTextureMode |= DepthTextureMode.Depth;
            buffer = new CommandBuffer { name = "Ground snow volume (half resolution)" };
            // A width and height of -2 ask for half the camera's pixel size; depth uses point
            // sampling, colour bilinear for the upsample.
            buffer.GetTemporaryRT(DepthId, -2, -2, 0, FilterMode.Point, RenderTextureFormat.RFloat, RenderTextureReadWrite.Linear);
            buffer.GetTemporaryRT(ColorId, -2, -2, 0, FilterMode.Bilinear, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear);
            // Depth pass first, then the colour pass that reads it; the result is
            // composited onto the camera target.
            buffer.Blit(BuiltinRenderTextureType.CurrentActive, DepthId, material, 1);
            buffer.Blit(BuiltinRenderTextureType.CurrentActive, ColorId, material, 0);
            buffer.Blit(ColorId, BuiltinRenderTextureType.CameraTarget, material, 2);
            // Restores the camera target as the active target after the blits, before the
            // transparent pass draws.
            buffer.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
            buffer.ReleaseTemporaryRT(DepthId);
            buffer.ReleaseTemporaryRT(ColorId);
            camera.AddCommandBuffer(CameraEvent.BeforeForwardAlpha, buffer);
        }

        light = sun;
        Prepare();
    }

    private void Prepare()
    {
        Light? sun = light;
        // The volume runs at half the camera's resolution; the texel vector carries the
        // half-resolution texel and the full-resolution one.
        int width = Mathf.Max(1, camera.pixelWidth);
        int height = Mathf.Max(1, camera.pixelHeight);
        // For a 1919x1080 camera this gives (1/959, 1/540, 1/1919, 1/1080); a 1-pixel side halves
        // to 0, and the Max keeps it at 1.
        material.SetVector(TexelId, new Vector4(1f / Mathf.Max(1, width / 2), 1f / Mathf.Max(1, height / 2), 1f / width, 1f / height));
        CameraRays.Corners(camera, out Vector3 ray00, out Vector3 ray10, out Vector3 ray01, out Vector3 ray11);
        material.SetVector(Ray00, ray00);
        material.SetVector(Ray10, ray10);
        material.SetVector(Ray01, ray01);
        material.SetVector(Ray11, ray11);
        material.SetMatrix(ViewId, camera.worldToCameraMatrix);
        material.SetVector(ClipId, new Vector4(camera.nearClipPlane, camera.farClipPlane, 0f, 0f));
        // Without a sun the light points straight up and its colour is black.
        Vector3 toSun = sun ? -sun.transform.forward : Vector3.up;
        // Gamma space uses the raw product; linear space converts either the colour alone or the
        // whole product, depending on the linear-intensity setting.
        Color sunColor = !sun ? Color.black
            : QualitySettings.activeColorSpace == ColorSpace.Gamma ? sun.color * sun.intensity
            : GraphicsSettings.lightsUseLinearIntensity ? sun.color.linear * sun.intensity
            : (sun.color * sun.intensity).linear;
        material.SetVector(LightId, new Vector4(toSun.x, toSun.y, toSun.z, 1f));
        material.SetVector(LightColorId, sunColor);
        material.SetVector(AmbientId, QualitySettings.activeColorSpace == ColorSpace.Gamma ? RenderSettings.ambientLight : RenderSettings.ambientLight.linear);
        // Encodes off as 0, linear as 1, exponential as 2 and any other mode as 3.
        int fogMode = RenderSettings.fog ? RenderSettings.fogMode == FogMode.Linear ? 1 : RenderSettings.fogMode == FogMode.Exponential ? 2 : 3 : 0;
        material.SetVector(FogId, new Vector4(fogMode, 0f, 0f, 0f));
    }

    public void Detach()
    {
        if (camera && buffer != null)
        {
            camera.RemoveCommandBuffer(CameraEvent.BeforeForwardAlpha, buffer);
        }

        buffer?.Dispose();
        buffer = null;
        camera = null;
        light = null;
        // The zero vector, including w, replaces the light written by Prepare, whose w is always
        // 1.
        material.SetVector(LightId, Vector4.zero);
    }

    public void Dispose()
    {
        Detach();
        Camera.onPreCull -= OnPreCull;
    }

    private static readonly int DepthId = Shader.PropertyToID("_GroundHalfDepth");
    private static readonly int ColorId = Shader.PropertyToID("_GroundHalfColor");
    private static readonly int Ray00 = Shader.PropertyToID("_GroundRay00");
    private static readonly int Ray10 = Shader.PropertyToID("_GroundRay10");
    private static readonly int Ray01 = Shader.PropertyToID("_GroundRay01");
    private static readonly int Ray11 = Shader.PropertyToID("_GroundRay11");
    private static readonly int LightId = Shader.PropertyToID("_GroundLight");
    private static readonly int LightColorId = Shader.PropertyToID("_GroundLightColor");
    private static readonly int AmbientId = Shader.PropertyToID("_GroundAmbient");
    private static readonly int FogId = Shader.PropertyToID("_GroundFog");
    private static readonly int TexelId = Shader.PropertyToID("_GroundHalfTexel");
    private static readonly int ViewId = Shader.PropertyToID("_GroundView");
    private static readonly int ClipId = Shader.PropertyToID("_GroundClip");
}
