using UnityEngine;

namespace WeatherOverhaul;

/// <summary>
/// Publishes the sun's shadow parameters to the ground overlay materials. The shadow
/// map is shared and acquired on the first update.
/// </summary>
internal sealed class GroundSnowShadows : System.IDisposable
{
    private readonly Material[] materials;
    private SunShadowMap? map;

    public GroundSnowShadows(params Material[] materials)
    {
        this.materials = materials;
    }

    internal Light? Light => map?.Light;

    public void Update()
    {
        // Acquired on the first update and held until Dispose releases it.
        map ??= SunShadowMap.Acquire();
        map.Update();
        // A sun that casts no shadows counts as absent, so each material gets availability 0 and
        // strength 0.
        Light? sun = map.Casting ? map.Light : null;
        foreach (Material material in materials)
        {
            // Destroyed materials are skipped.
            if (!material)
            {
                continue;
            }

            material.SetFloat("_GroundShadowAvailable", sun ? 1f : 0f);
            material.SetFloat("_GroundShadowStrength", sun ? sun.shadowStrength : 0f);
            material.SetFloat("_GroundCascadeCount", QualitySettings.shadowCascades);
            material.SetFloat("_GroundCloseFit", QualitySettings.shadowProjection == ShadowProjection.CloseFit ? 1f : 0f);
        }
    }

    public void Dispose()
    {
        map?.Release();
        map = null;
    }
}
