/*
 * Keeps ground-snow materials informed about sun shadowing. The first `Update` acquires a
 * `SunShadowMap` and later calls reuse it. Every `Update` refreshes that map and writes
 * availability, strength, cascade count and close-fit flags to each non-null material. `Dispose`
 * releases the map.
 */
using UnityEngine;

namespace WeatherOverhaul;

// Supplies the ground-snow shader with cascaded sun shadowing.
internal sealed class GroundSnowShadows : System.IDisposable
{
  private readonly Material[] materials;
  private SunShadowMap map;

  public GroundSnowShadows(params Material[] materials)
  {
    this.materials = materials;
  }

  internal Light Light => map?.Light;

  public void Update()
  {
    map ??= SunShadowMap.Acquire();
    map.Update();
    // A light that is present but not casting counts as absent, so the shadow flags and strength
    // drop to zero.
    var sun = map.Casting ? map.Light : null;

    foreach (var material in materials)
    {
      if (!material) continue;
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
