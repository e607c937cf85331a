using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;

namespace WeatherOverhaul;

/// <summary>
/// The light through the fog, rendered by the composite shader into an equirectangular texture and bound
/// globally, with a small 9x5 clear-sky ring for the cloud renderers and a low mip read back now and then.
/// Driven once per frame; <see cref="Off"/> zeroes its parameters until the next draw.
/// </summary>
internal sealed class FogSky
{
    public const int Size = 256;  // per side
    private const int Pass = 4;   // the composite's hemisphere pass
    private const int RingPass = 6; // the composite's 9x5 clear-sky ring pass
    public const int RingMips = 9, RingRows = 5;

    private readonly Material _material;
    private readonly RenderTexture _hemisphere;
    private readonly RenderTexture _ring;
    private bool _drawn;

    /// <summary>The texture, null until the first draw.</summary>
    public Texture Texture => _drawn ? _hemisphere : null;
    /// <summary>The 9x5 clear-sky ring behind Texture, for the cloud renderers' intake (null until drawn).</summary>
    public Texture Ring => _drawn ? _ring : null;

    /// <summary>The fog sky's shader parameters; zero until drawn.</summary>
    public Vector4 Params => _drawn ? new Vector4(1f, 1000f, 0.5f, 6f) : Vector4.zero;

    // The low mip is read back at most every quarter second; a failed read keeps the last values.
    private const float ReadInterval = 0.25f;
    private const int RimMip = 4;           // 16x16
    /// <summary>
    /// 256 &gt;&gt; 4 = 16, so the rim holds 16 x 16 texels.
    /// </summary>
    private readonly Rgb[] _rim = new Rgb[16 * 16];
    private float _nextRead;
    private bool _reading, _haveRim;

    /// <summary>The latest 16x16 read-back of the fog sky; it lags the texture by the read-back, and is false
    /// until the first read lands.</summary>
    public bool Rim(out Rgb[] rim) { rim = _rim; return _drawn && _haveRim; }

    public FogSky(Shader composite)
    {
        _material = new Material(composite) { hideFlags = HideFlags.HideAndDontSave };
        _hemisphere = new RenderTexture(Size, Size, 0, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear)
        {
            name = "WeatherOverhaul fog sky",
            useMipMap = true, autoGenerateMips = false,
            wrapModeU = TextureWrapMode.Repeat, wrapModeV = TextureWrapMode.Clamp,
            filterMode = FilterMode.Trilinear,
            hideFlags = HideFlags.HideAndDontSave,
        };
        _hemisphere.Create();
        _ring = new RenderTexture(RingMips, RingRows, 0, RenderTextureFormat.ARGBFloat, RenderTextureReadWrite.Linear)
        {
            name = "WeatherOverhaul fog sky ring", useMipMap = false,
            filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave,
        };
        _ring.Create();
        // The ring is bound from construction so the shader can sample it before the first draw.
        Shader.SetGlobalTexture(RingId, _ring);
        // Parameters start zeroed, so shaders see no fog sky until the first draw.
        Off();
    }

    /// <summary>Renders the fog sky and its ring, binds them and their parameters, and now and then reads back
    /// the low mip; <paramref name="dome"/> sets the shader's dome flag.</summary>
    public void Tick(bool dome)
    {
        // While frozen by the diagnostics switch the last drawn texture stays bound and no new
        // draw is made.
        if (_drawn && WeatherDiagnostics.FogSkyFreeze) return;
        long begin = Stopwatch.GetTimestamp();
        _material.SetFloat(DomeId, dome ? 1f : 0f);
        // Blit changes the active render target; the scope puts it back when done.
        using (KeepActiveTarget.Begin())
        {
            Graphics.Blit(null, _hemisphere, _material, Pass);
            // Mips are filled by hand because autoGenerateMips is off; the rim read-back and
            // trilinear sampling need them current.
            _hemisphere.GenerateMips();
            Graphics.Blit(null, _ring, _material, RingPass);
        }
        _drawn = true;
        Shader.SetGlobalTexture(TextureId, _hemisphere);
        Shader.SetGlobalTexture(RingId, _ring);
        Shader.SetGlobalVector(ParamsId, Params);
        // Only one read is in flight at a time, and a device without async read-back never gets a
        // rim.
        if (!_reading && Time.unscaledTime >= _nextRead && SystemInfo.supportsAsyncGPUReadback)
        {
            _reading = true;
            _nextRead = Time.unscaledTime + ReadInterval;
            AsyncGPUReadback.Request(_hemisphere, RimMip, TextureFormat.RGBAFloat, r =>
            {
                _reading = false;
                // On an error the reading flag is already cleared, so a later tick retries while
                // the last values stay.
                if (r.hasError) return;
                var pixels = r.GetData<Color>();
                // A short buffer is ignored so the copy stays within bounds.
                if (pixels.Length < _rim.Length) return;
                for (int i = 0; i < _rim.Length; i++) _rim[i] = new Rgb(pixels[i].r, pixels[i].g, pixels[i].b);
                _haveRim = true;
            });
        }
        float ms = (Stopwatch.GetTimestamp() - begin) * 1000f / Stopwatch.Frequency;
        // The cost is smoothed with 5% weight on each new frame.
        WeatherDiagnostics.FogSkyCpuMs = WeatherDiagnostics.FogSkyCpuMs * 0.95f + ms * 0.05f;
    }

    /// <summary>Nothing to composite: zeroes the parameters until the next draw.</summary>
    public void Off() { _drawn = false; _haveRim = false; Shader.SetGlobalVector(ParamsId, Vector4.zero); }

    public void Destroy()
    {
        // Zeroing the global parameters first means shaders stop using the textures before they
        // go.
        Off();
        _hemisphere.Release();
        Object.Destroy(_hemisphere);
        _ring.Release();
        Object.Destroy(_ring);
        Object.Destroy(_material);
    }

    private static readonly int TextureId = Shader.PropertyToID("_WO_FogSky");
    private static readonly int RingId = Shader.PropertyToID("_WO_FogSkyRing");
    private static readonly int ParamsId = Shader.PropertyToID("_WO_FogSkyParams");
    private static readonly int DomeId = Shader.PropertyToID("_WO_FogSkyDome");
}
