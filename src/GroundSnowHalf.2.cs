/*
 * Renders the ground-snow volume at half resolution through a command buffer bound to a single
 * camera and keeps the material's per-frame uniforms current. `Update` attaches the buffer on
 * first use for a camera, or rebuilds it when the camera changes, and then fills the uniforms
 * through `Prepare`. The `onPreCull` hook re-runs `Prepare` just before the bound camera culls, so
 * rays, view matrix and light reflect that frame's camera state. `Detach` and `Dispose` remove the
 * buffer and zero the light uniform. `Dispose` also unhooks the callback.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace WeatherOverhaul;

// Draws the ground-snow volume into a half-resolution buffer and reconstructs it
// onto the camera target in a final pass.
internal sealed class GroundSnowHalf : System.IDisposable
{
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
  private readonly Material material;
  private CommandBuffer buffer;
  private Camera camera;
  private Light light;

  public GroundSnowHalf(Material material)
  {
    this.material = material;
    Camera.onPreCull += OnPreCull;
  }

  private void OnPreCull(Camera rendering)
  {
    // Other cameras are ignored, and nothing runs before a buffer exists, so `Prepare` never sees
    // a null camera here.
    if (rendering && rendering == camera && buffer != null) Prepare();
  }

  public void Update(Camera target, Light sun)
  {
    // Switching to another camera, or to null, removes the old buffer first, so the next block
    // rebuilds for the new one.
    if (target != camera) Detach();
    if (!target) return;

    if (buffer == null)
    {
      camera = target;
      // The volume passes sample scene depth, so the camera must produce a depth texture.
      camera.depthTextureMode |= DepthTextureMode.Depth;
      buffer = new CommandBuffer { name = "Ground snow volume (half resolution)" };
      // A size of -2 asks for half the camera's pixel size. Depth uses point filtering so samples
      // are not blended across edges. Colour uses bilinear filtering for the upsampling pass.
      buffer.GetTemporaryRT(DepthId, -2, -2, 0, FilterMode.Point, RenderTextureFormat.RFloat, RenderTextureReadWrite.Linear);
      buffer.GetTemporaryRT(ColorId, -2, -2, 0, FilterMode.Bilinear, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear);
      // Pass 1 writes half-resolution depth, pass 0 draws the volume colour, and pass 2 composites
      // that colour onto the camera target. The order matters because each pass reads the previous
      // one's output.
      buffer.Blit(BuiltinRenderTextureType.CurrentActive, DepthId, material, 1);
      buffer.Blit(BuiltinRenderTextureType.CurrentActive, ColorId, material, 0);
      buffer.Blit(ColorId, BuiltinRenderTextureType.CameraTarget, material, 2);
      buffer.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
      buffer.ReleaseTemporaryRT(DepthId);
      buffer.ReleaseTemporaryRT(ColorId);
      // Attached after opaque geometry and before transparent geometry.
      camera.AddCommandBuffer(CameraEvent.BeforeForwardAlpha, buffer);
    }

    light = sun;
    Prepare();
  }

  private void Prepare()
  {
    var sun = light;
    int width = Mathf.Max(1, camera.pixelWidth);
    int height = Mathf.Max(1, camera.pixelHeight);
    // The xy components hold the half-resolution texel size and zw the full-resolution size. For
    // 1920×1081 this gives 1/960, 1/540, 1/1920, 1/1081. Mathf.Max keeps a 1-pixel camera from
    // dividing by zero.
    material.SetVector(TexelId, new Vector4(
      1f / Mathf.Max(1, width / 2), 1f / Mathf.Max(1, height / 2), 1f / width, 1f / height));
    CameraRays.Corners(camera, out var a, out var b, out var c, out var d);
    material.SetVector(Ray00, a);
    material.SetVector(Ray10, b);
    material.SetVector(Ray01, c);
    material.SetVector(Ray11, d);
    material.SetMatrix(ViewId, camera.worldToCameraMatrix);
    material.SetVector(ClipId, new Vector4(camera.nearClipPlane, camera.farClipPlane));
    var toLight = sun ? -sun.transform.forward : Vector3.up;
    // Without a sun the colour is black. In gamma space the colour is scaled raw. In linear space
    // it is converted before scaling when lights use linear intensity, and after scaling
    // otherwise.
    var color = !sun ? Color.black :
      QualitySettings.activeColorSpace == ColorSpace.Gamma ? sun.color * sun.intensity :
      GraphicsSettings.lightsUseLinearIntensity ?
      sun.color.linear * sun.intensity : (sun.color * sun.intensity).linear;
    material.SetVector(LightId, new Vector4(toLight.x, toLight.y, toLight.z, 1f));
    material.SetVector(LightColorId, color);
    material.SetVector(AmbientId, QualitySettings.activeColorSpace == ColorSpace.Gamma ?
      RenderSettings.ambientLight : RenderSettings.ambientLight.linear);
    // The fog mode is encoded as 0 for off, 1 for linear, 2 for exponential and 3 for any other
    // mode.
    int mode = !RenderSettings.fog ? 0 :
      RenderSettings.fogMode == FogMode.Linear ? 1 :
      RenderSettings.fogMode == FogMode.Exponential ? 2 : 3;
    material.SetVector(FogId, new Vector4(mode, 0, 0, 0));
  }

  public void Detach()
  {
    if (camera && buffer != null) camera.RemoveCommandBuffer(CameraEvent.BeforeForwardAlpha, buffer);
    buffer?.Dispose();
    buffer = null;
    camera = null;
    light = null;
    // Prepare writes w = 1; zeroing the whole vector leaves no stale light once detached.
    material.SetVector(LightId, Vector4.zero);
  }

  public void Dispose()
  {
    Detach();
    Camera.onPreCull -= OnPreCull;
  }
}
