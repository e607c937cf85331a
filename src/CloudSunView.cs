/*
 * Each Tick measures how the clouds see the sun on the GPU and publishes a shade from it. One pass
 * is blitted into a 1×1 float texture and another into a 4×1 float texture of depths towards the
 * light, one per height. Each texture is read back without waiting, and only one readback per
 * texture is in flight at a time. The callbacks store the values, while Tick eases the published
 * values towards them with a time constant of Seconds. Off resets everything to the unlit values,
 * and Destroy calls Off before freeing the textures and materials.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace WeatherOverhaul;

// <summary>
// "Sunlight behind them means darker clouds."
// </summary>
// <remarks>
// The clouds' view of the sun is measured on the GPU into small buffers that are never
// displayed, and read back without waiting.
// </remarks>
// <seealso cref="CloudSunMath"/>
internal sealed class CloudSunView
{
    // The clouds' shade from the sun's view.
    static readonly int ShadeId = Shader.PropertyToID("_WO_SunShade");
    // The shade per height.
    static readonly int LayerShadeId = Shader.PropertyToID("_WO_LayerShade");

    /// <summary>
    /// Pass indices handed to Graphics.Blit: Pass for the composite material, ColumnPass for the
    /// clouds' material.
    /// </summary>
    const int Pass = 8;
    const int ColumnPass = 5;

    // How many heights the depth image holds.
    const int ColumnHeights = 4;

    readonly Material _material;
    readonly Material _columnMaterial;
    readonly RenderTexture _texel;
    readonly RenderTexture _column;

    /// <summary>
    /// A reading flag stays set while its readback is pending, which blocks a new blit and request.
    /// A measured flag means at least one valid reading has arrived since the last Off.
    /// </summary>
    bool _reading;
    bool _measured;
    bool _columnReading;
    bool _columnMeasured;

    /// <summary>
    /// Both start at 1, the same value the smoothing eases back to when there is no reading to
    /// follow.
    /// </summary>
    float _view = 1f;
    float _smoothed = 1f;

    // Depth towards the light, one per height.
    readonly float[] _depths = new float[ColumnHeights];
    readonly float[] _depthsSmoothed = new float[ColumnHeights];

    // The one time constant of the feature.
    public const float Seconds = 1.5f;

    public CloudSunView(Shader composite, Shader clouds)
    {
        _material = new Material(composite) { hideFlags = HideFlags.HideAndDontSave };
        _columnMaterial = new Material(clouds) { hideFlags = HideFlags.HideAndDontSave };
        _texel = new RenderTexture(1, 1, 0, RenderTextureFormat.RFloat, RenderTextureReadWrite.Linear)
        {
            name = "WeatherOverhaul clouds' view of the light",
            hideFlags = HideFlags.HideAndDontSave,
        };
        _texel.Create();

        // Point sampled: one texel, one height - different heights must not be averaged
        // together in the filter.
        _column = new RenderTexture(ColumnHeights, 1, 0, RenderTextureFormat.RFloat, RenderTextureReadWrite.Linear)
        {
            name = "WeatherOverhaul clouds' depth towards the light by height",
            filterMode = FilterMode.Point,
            hideFlags = HideFlags.HideAndDontSave,
        };
        _column.Create();
    }

    // <summary>Measures, smooths and publishes the clouds' shade.</summary>
    public void Tick(bool ready, float lightY, float dt)
    {
        // Without async readback support nothing is measured, so the smoothed view drifts to 1 and
        // the depths drift to 0.
        if (ready && !_reading && SystemInfo.supportsAsyncGPUReadback)
        {
            using (KeepActiveTarget.Begin())
                Graphics.Blit(null, _texel, _material, Pass);

            _reading = true;
            AsyncGPUReadback.Request(_texel, 0, TextureFormat.RFloat, r =>
            {
                // The flag is cleared before any check, so an errored, empty or NaN reading still
                // lets the next Tick request again. Such a reading leaves _view as it was.
                _reading = false;
                if (r.hasError)
                    return;
                var data = r.GetData<float>();
                if (data.Length < 1)
                    return;
                if (float.IsNaN(data[0]))
                    return;
                _view = Mathf.Clamp01(data[0]);
                _measured = true;
            });
        }

        // The depths image, one reading per height.
        if (ready && !_columnReading && SystemInfo.supportsAsyncGPUReadback)
        {
            using (KeepActiveTarget.Begin())
                Graphics.Blit(null, _column, _columnMaterial, ColumnPass);

            _columnReading = true;
            AsyncGPUReadback.Request(_column, 0, TextureFormat.RFloat, r =>
            {
                _columnReading = false;
                if (r.hasError)
                    return;
                var data = r.GetData<float>();
                // A short result or a single NaN rejects the whole set, so the four depths always
                // come from the same reading. Negative depths are raised to 0.
                if (data.Length < ColumnHeights)
                    return;
                for (int i = 0; i < ColumnHeights; i++)
                {
                    if (float.IsNaN(data[i]))
                        return;
                }
                for (int i = 0; i < ColumnHeights; i++)
                    _depths[i] = System.Math.Max(0f, data[i]);
                _columnMeasured = true;
            });
        }

        // k is the share of the gap closed this frame. With dt = 1.5 s, k = 1 − e^−1 ≈ 0.63; with
        // dt ≈ 0.0167 s, k ≈ 0.011. A negative dt gives k = 0, and SnapTransitions jumps straight
        // to the target.
        float k = WeatherDiagnostics.SnapTransitions
            ? 1f : 1f - Mathf.Exp(-System.Math.Max(0f, dt) / Seconds);
        // When not ready, or before the first reading, the view eases to 1 and the depths ease to
        // 0, the same values Off sets at once.
        _smoothed = Mathf.Lerp(_smoothed, ready && _measured ? _view : 1f, k);
        for (int i = 0; i < ColumnHeights; i++)
        {
            _depthsSmoothed[i] = Mathf.Lerp(
                _depthsSmoothed[i],
                ready && _columnMeasured ? _depths[i] : 0f,
                k);
        }

        bool off = WeatherDiagnostics.CloudSunViewOff;
        float shade = off ? 0f : CloudSunMath.Shade(_smoothed, lightY);
        // x carries the shade (0 with the feature off), y the smoothed view, and z is 1 unless the
        // sky shade is switched off.
        Shader.SetGlobalVector(ShadeId, new Vector4(
            shade,
            _smoothed,
            WeatherDiagnostics.SkyShadeOff ? 0f : 1f,
            0f));

        var layer = Vector4.zero;
        // Height 0 is the reference depth, so heights 1 to 3 fill x, y and z and w stays 0.
        for (int i = 1; i < ColumnHeights; i++)
        {
            layer[i - 1] = off
                ? 0f
                : CloudSunMath.Shade(
                    CloudSunMath.LayerView(_smoothed, _depthsSmoothed[0], _depthsSmoothed[i]),
                    lightY);
        }
        Shader.SetGlobalVector(LayerShadeId, layer);

        WeatherDiagnostics.CloudSunView = _smoothed;
        WeatherDiagnostics.CloudSunShade = shade;
        WeatherDiagnostics.CloudLayerShade = layer;
        WeatherDiagnostics.CloudColumnDepths = new Vector4(
            _depthsSmoothed[0], _depthsSmoothed[1], _depthsSmoothed[2], _depthsSmoothed[3]);
    }

    // <summary>Off, not the last lit reading left over.</summary>
    public void Off()
    {
        // The pending flags are left as they are, so a readback still in flight can set the
        // measured flags again when it lands.
        _measured = _columnMeasured = false;
        _view = _smoothed = 1f;
        System.Array.Clear(_depths, 0, ColumnHeights);
        System.Array.Clear(_depthsSmoothed, 0, ColumnHeights);
        Shader.SetGlobalVector(ShadeId, Vector4.zero);
        Shader.SetGlobalVector(LayerShadeId, Vector4.zero);
        WeatherDiagnostics.CloudSunView = 1f;
        WeatherDiagnostics.CloudSunShade = 0f;
        WeatherDiagnostics.CloudLayerShade = Vector4.zero;
        WeatherDiagnostics.CloudColumnDepths = Vector4.zero;
    }

    public void Destroy()
    {
        Off();
        _texel.Release();
        _column.Release();
        Object.Destroy(_texel);
        Object.Destroy(_column);
        Object.Destroy(_material);
        Object.Destroy(_columnMaterial);
    }

}
