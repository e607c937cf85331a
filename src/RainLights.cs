using System.Collections.Generic;
using UnityEngine;

namespace WeatherOverhaul;

/// <summary>
/// Keeps the brightest point and spot lights near the camera and publishes their
/// positions, colors and shading as global shader arrays for the rain effects.
/// </summary>
internal sealed class RainLights : System.IDisposable
{
    private static readonly int PositionsId = Shader.PropertyToID("_WO_RainLights");
    private static readonly int ColorsId = Shader.PropertyToID("_WO_RainLightColors");
    private static readonly int CountId = Shader.PropertyToID("_WO_RainLightCount");
    private static readonly int ShadeId = Shader.PropertyToID("_WO_RainLightShade");
    internal const int Max = 32;
    internal const int Radius = 40;

    private readonly List<Light> kept = new(Max);
    private readonly List<(float Rating, Light Light)> ranked = new();
    private readonly Vector4[] positions = new Vector4[Max];
    private readonly Vector4[] colors = new Vector4[Max];
    private readonly Vector4[] shades = new Vector4[Max];
    /// <summary>
    /// Never equal to the scan version, so the first Tick always ranks.
    /// </summary>
    private int seen = -1;

    public int Count => kept.Count;

    /// <summary>
    /// Lights the shade callback reported as mapped, and the unmapped ones it reported
    /// as mostly hidden.
    /// </summary>
    public int Mapped { get; private set; }
    public int Hidden { get; private set; }

    internal bool Contains(Light light) => kept.Contains(light);
    internal Light Nearest(int index) => index < kept.Count ? kept[index] : null;

    internal static bool Counts(Light light) => LampScan.Counts(light);

    /// <summary>
    /// Re-reads the shared scan when it was renewed and refills the global arrays.
    /// </summary>
    public void Tick(Vector3 camera, System.Func<Light, Vector2> shade = null)
    {
        if (LampScan.Renewed(ref seen))
        {
            Scan(camera);
        }

        // Lights that stop counting are dropped on every tick. New lights only enter on a renewed
        // scan, at most once per second.
        kept.RemoveAll(light => !Counts(light));
        Hidden = Mapped = 0;
        for (int i = 0; i < kept.Count; i++)
        {
            Light light = kept[i];
            Vector3 position = light.transform.position;
            // w carries the light's range.
            positions[i] = new Vector4(position.x, position.y, position.z, light.range);
            Color color = QualitySettings.activeColorSpace == ColorSpace.Linear ? light.color.linear : light.color;
            // Intensity scales rgb; w stays 0.
            colors[i] = new Vector4(color.r, color.g, color.b, 0f) * light.intensity;

            // The caller's shade gives x as visibility and y as non-negative when the light
            // is mapped; without one a light counts as visible and unmapped.
            Vector2 shading = shade != null ? shade(light) : new Vector2(1f, -1f);
            shades[i] = new Vector4(shading.x, shading.y, 0f, 0f);
            // Mapped takes precedence. Hidden counts only unmapped lights with visibility below
            // 0.5.
            if (shading.y >= 0f)
            {
                Mapped++;
            }
            else if (shading.x < 0.5f)
            {
                Hidden++;
            }
        }

        Publish();
    }

    /// <summary>
    /// The best-rated lights within reach of the camera, best first.
    /// </summary>
    private void Scan(Vector3 camera)
    {
        LampScan.Rank(camera, Radius, ranked);

        kept.Clear();
        // At most Max (32) lights are kept, in rating order.
        for (int i = 0; i < ranked.Count && i < Max; i++)
        {
            kept.Add(ranked[i].Light);
        }
    }

    private void Publish()
    {
        // The arrays are always the full 32 long, so the global array size never changes. Entries
        // past the count keep values from earlier ticks.
        Shader.SetGlobalVectorArray(PositionsId, positions);
        Shader.SetGlobalVectorArray(ColorsId, colors);
        Shader.SetGlobalVectorArray(ShadeId, shades);
        Shader.SetGlobalInt(CountId, kept.Count);
    }

    public void Clear()
    {
        kept.Clear();
        // Resetting seen makes the next Tick rank again. Until then the shaders get a count of 0.
        seen = -1;
        Publish();
    }

    public void Dispose() => Clear();
}
