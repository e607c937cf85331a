/*
 * Runs ambient snowfall: two world-space particle layers that follow an anchor, plus a
 * `GroundSnow` volume parented under the same root. `Move` drives each frame: it moves the root,
 * primes the occlusion height cache, updates the ground and steers the flake velocities from the
 * wind. It then maintains each layer on its own 30 Hz tick, offset by half a tick. Maintenance
 * wraps flakes that left their field box back inside and kills flakes with no clearance above the
 * measured surface. Particle arrays come from caller-supplied or self-owned `Buffers`.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace WeatherOverhaul;

// Ambient snowfall: two particle layers around a follow anchor plus the ground snow
// volume. Everything lives in one GameObject that Dispose destroys.
// Above WholeLayer live flakes, a layer is read in two halves cycled over 30 Hz ticks.
internal sealed class Snowfall : IDisposable
{
  private static readonly int FlakeClampId = Shader.PropertyToID("_WO_FlakeClamp");

  private static readonly System.Collections.Generic.List<ParticleSystemVertexStream> FlakeStreams =
    new() { ParticleSystemVertexStream.Position, ParticleSystemVertexStream.Color, ParticleSystemVertexStream.Rotation };

  internal const string RootName = "WeatherOverhaul snowfall";
  internal const float MinFlakeSize = 0.0005f, MaxFlakeSize = 0.016f;
  private static readonly float[] Rates = { 520f, 640f };
  private static readonly int[] Limits = { 6200, 7800 };

  // Reusable particle storage that can be shared across sessions.
  internal sealed class Buffers : IDisposable
  {
    /// <summary>
    /// The constructor sets each layer's maxParticles to these lengths, so the caps are 18600 and
    /// 23400 particles and a full read always fits.
    /// </summary>
    internal readonly ParticleSystem.Particle[][] Flakes =
      { new ParticleSystem.Particle[Limits[0] * 3], new ParticleSystem.Particle[Limits[1] * 3] };

    internal readonly GroundSnow.Buffers Ground = new();
    public void Dispose() => Ground.Dispose();
  }

  private readonly GroundSnow ground;
  private readonly GameObject root;
  private readonly Material material;
  private readonly Mesh quad;
  private readonly ParticleSystem[] layers = new ParticleSystem[2];
  private readonly ParticleSystem.Particle[][] particles;
  private readonly Buffers owned;
  private readonly int collisionMask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");
  private readonly SnowOcclusion occlusion;
  /// <summary>
  /// Layer 1 starts half a tick later, so the two layers' maintenance ticks alternate.
  /// </summary>
  private readonly double[] nextMaintenance = { 0, 0.5 / 30 };
  /// <summary>
  /// Marks which half of a large layer the next tick reads.
  /// </summary>
  private readonly int[] slice = new int[2];
  /// <summary>
  /// Local emitter positions above the anchor.
  /// </summary>
  private readonly Vector3[] offsets = { new(0f, 10f, 0f), new(0f, 18f, 0f) };
  private const double MaintenanceInterval = 1.0 / 30;
  private const int WholeLayer = 9000;
  private double maintenanceClock;
  private float intensity = 1f;

  public bool GroundDrift { get; set; } = true;

  public bool VolumeAllowed
  {
    get => ground.VolumeAllowed;
    set => ground.VolumeAllowed = value;
  }

  public bool VolumeDrawn => ground.VolumeDrawn;

  public bool HalfResolutionVolume
  {
    get => ground.HalfResolution;
    set => ground.HalfResolution = value;
  }

  public float WaterLevel
  {
    get => occlusion.WaterLevel;
    set => occlusion.WaterLevel = value;
  }

  public int Count
  {
    get
    {
      int total = ground.Count;
      foreach (var layer in layers) total += layer.particleCount;
      return total;
    }
  }

  // Instrumentation: flakes the field killed, with or without a height reading, and
  // recycled flakes placed against the surface below (GroundWraps) or wrapped plainly.
  public int UnseenKills, SupportKills, GroundWraps, PlainWraps;

  public Snowfall(Shader shader, Vector3 center, Shader volumeShader = null,
    Func<Vector3, float, float> surface = null, Shader halfVolumeShader = null, Buffers buffers = null)
  {
    // Validation happens before any buffer or GameObject is created, so a throw leaves nothing to
    // clean up.
    if (!shader || !shader.isSupported) throw new InvalidOperationException("Snowfall shader unsupported");
    if (!volumeShader) volumeShader = Shader.Find("Hidden/WeatherOverhaul/GroundSnowVolume");
    if (!volumeShader || !volumeShader.isSupported)
      throw new InvalidOperationException("Ground snow volume shader unavailable");
    // Only buffers created here are disposed by this instance; caller-supplied buffers stay the
    // caller's.
    if (buffers == null) buffers = owned = new Buffers();
    particles = buffers.Flakes;
    occlusion = new(collisionMask, -1);

    root = new GameObject(RootName);
    root.transform.position = center;

    material = new Material(shader) { name = "WeatherOverhaul snow flakes" };
    material.SetVector(FlakeClampId, new Vector4(MinFlakeSize, MaxFlakeSize));
    material.SetFloat("_Opacity", 0.8f);

    quad = new Mesh { name = "WeatherOverhaul snow flake quad" };
    quad.SetVertices(new[] { new Vector3(-0.5f, -0.5f, 0), new(0.5f, -0.5f, 0), new(0.5f, 0.5f, 0), new(-0.5f, 0.5f, 0) });
    quad.SetUVs(0, new[] { new Vector2(0, 0), new(1, 0), new(1, 1), new(0, 1) });
    quad.SetTriangles(new[] { 0, 1, 2, 0, 2, 3 }, 0);
    quad.RecalculateBounds();

    if (!halfVolumeShader) halfVolumeShader = Shader.Find("Hidden/WeatherOverhaul/GroundSnowVolumeHalf");
    ground = new GroundSnow(root.transform, shader, volumeShader, surface, halfVolumeShader, buffers.Ground);

    for (int i = 0; i < layers.Length; i++)
    {
      var go = new GameObject("Snow layer " + i);
      go.transform.SetParent(root.transform, false);
      go.transform.localPosition = offsets[i];
      var particle = go.AddComponent<ParticleSystem>();
      // Layers stay stopped and empty until `Play`.
      particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
      particle.useAutoRandomSeed = false;
      // Fixed, distinct seeds make each layer's emission repeatable.
      particle.randomSeed = (uint)(3109 + i * 97);

      var main = particle.main;
      main.loop = true;
      main.playOnAwake = false;
      main.simulationSpace = ParticleSystemSimulationSpace.World;
      main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
      main.maxParticles = particles[i].Length;
      main.startLifetime = new ParticleSystem.MinMaxCurve(10f, 18f);
      main.startSize = i == 0 ? new ParticleSystem.MinMaxCurve(0.025f, 0.085f) : new ParticleSystem.MinMaxCurve(0.018f, 0.06f);
      main.startSpeed = 0f;
      main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
      var snowColor = new Color(0.82f, 0.82f, 0.82f, 0.78f);
      main.startColor = new ParticleSystem.MinMaxGradient(snowColor, new Color(1f, 1f, 1f, snowColor.a));

      var emission = particle.emission;
      emission.rateOverTime = Rates[i];
      var shape = particle.shape;
      shape.shapeType = ParticleSystemShapeType.Box;
      // Box height 10 at offset y 10 spans 5 to 15 above the anchor, inside layer 0's field of −9
      // to 17 (centre 4, half 13). Layer 1 spans 8 to 28, inside −12 to 30.
      shape.scale = i == 0 ? new Vector3(20f, 10f, 20f) : new Vector3(46f, 20f, 46f);

      var velocity = particle.velocityOverLifetime;
      velocity.enabled = true;
      velocity.space = ParticleSystemSimulationSpace.World;
      // These x and z values are replaced on every `Move` by wind-scaled values.
      velocity.x = new ParticleSystem.MinMaxCurve(1.2f, 1.2f);
      velocity.y = new ParticleSystem.MinMaxCurve(-1.7f, -0.65f);
      velocity.z = new ParticleSystem.MinMaxCurve(0.6f, 0.6f);
      var noise = particle.noise;
      noise.enabled = true;
      noise.separateAxes = true;
      noise.strengthX = 0.65f;
      noise.strengthY = 0.22f;
      noise.strengthZ = 0.65f;
      noise.frequency = 0.32f;
      noise.scrollSpeed = 0.18f;
      noise.quality = ParticleSystemNoiseQuality.Medium;
      noise.octaveCount = 2;
      var rotation = particle.rotationOverLifetime;
      rotation.enabled = true;
      rotation.z = new ParticleSystem.MinMaxCurve(-1.6f, 1.6f);
      var color = particle.colorOverLifetime;
      color.enabled = true;
      var gradient = new Gradient();
      // Alpha fades in over the first 12% of life and out over the last 20%.
      gradient.SetKeys(
        new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
        new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(1, 0.12f), new GradientAlphaKey(1, 0.8f), new GradientAlphaKey(0, 1) }
      );
      color.color = gradient;

      var collision = particle.collision;
      // Physics collision stays off; surface contact is handled in MaintainField using occlusion
      // heights.
      collision.enabled = false;

      var render = go.GetComponent<ParticleSystemRenderer>();
      render.sharedMaterial = material;
      render.renderMode = ParticleSystemRenderMode.Mesh;
      render.mesh = quad;
      render.alignment = ParticleSystemRenderSpace.World;
      render.enableGPUInstancing = true;
      render.SetActiveVertexStreams(FlakeStreams);
      render.shadowCastingMode = ShadowCastingMode.Off;
      render.receiveShadows = true;
      render.minParticleSize = 0;
      render.maxParticleSize = 1f;
      layers[i] = particle;
    }
  }

  public void Move(Vector3 center, Vector3 wind, float strength, float elapsedSeconds = -1f)
  {
    // A negative elapsed time, which is the default, falls back to the frame delta.
    float delta = elapsedSeconds >= 0 ? elapsedSeconds : Time.deltaTime;
    maintenanceClock += delta;
    root.transform.position = center;
    // Begin runs before the ground update and MaintainField because both query this height cache.
    occlusion.Begin(center);
    ground.Update(center, wind, strength, intensity, GroundDrift, delta, occlusion);
    for (int i = 0; i < layers.Length; i++)
    {
      var v = layers[i].velocityOverLifetime;
      // A strength of 0 gives a factor of 0.6 and a strength of 1 gives 3.6. With wind.x = 2 at
      // strength 1, flakes drift at 7.2 along x. The fall speed on y is left unchanged.
      float drift = 0.6f + strength * 3f;
      v.x = new ParticleSystem.MinMaxCurve(wind.x * drift, wind.x * drift);
      v.z = new ParticleSystem.MinMaxCurve(wind.z * drift, wind.z * drift);
    }

    MaintainField(center);
  }

  // Recycles flakes that left the field and removes flakes that reached a surface or
  // whose column has no height reading.
  private void MaintainField(Vector3 center)
  {
    for (int i = 0; i < layers.Length; i++)
    {
      if (maintenanceClock < nextMaintenance[i]) continue;
      double phase = i == 1 ? 0.5 / 30 : 0;
      // The next tick snaps to the next grid point past the clock, so missed ticks are skipped
      // rather than replayed. At a clock of 0.05, layer 0 next runs at 0.0667 and layer 1 at
      // 0.0833.
      nextMaintenance[i] = (Math.Floor((maintenanceClock - phase) / MaintenanceInterval) + 1) * MaintenanceInterval + phase;
      var system = layers[i];
      var values = particles[i];
      int count = system.particleCount, first = 0, stop = int.MaxValue;
      // With 9001 flakes the split is 4501. One tick checks indices 0 to 4500 and the next checks
      // from 4501 onward. At 9000 or fewer, every flake is checked each tick.
      if (count > WholeLayer)
      {
        int split = (count + 1) / 2;
        if (slice[i] == 0) stop = split; else first = split;
        slice[i] ^= 1;
      }
      // Reading starts at `first` into index 0, so `values[j]` is particle `first + j`.
      int read = system.GetParticles(values, count - first, first);
      bool changed = false;
      stop = Math.Min(stop, read);
      // XZ recycle bounds match the particle shape.
      Vector3 half = i == 0 ? new(10f, 13f, 10f) : new(23f, 21f, 23f);
      Vector3 fieldCenter = center + Vector3.up * (i == 0 ? 4f : 9f);
      for (int j = 0; j < stop; j++)
      {
        var p = values[j].position;
        var local = p - fieldCenter;
        if (Mathf.Abs(local.x) > half.x || Mathf.Abs(local.y) > half.y || Mathf.Abs(local.z) > half.z)
        {
          p = Recycle(p, local, fieldCenter, half);
          values[j].position = p;
          changed = true;
        }
        bool hit = occlusion.TryHeight(p, out float top);
        // A flake survives only when a height is known and it is more than 3 cm above it. A
        // reading of negative infinity counts as a hit and always keeps the flake.
        if (hit && top < p.y - 0.03f) continue;
        // A zero remaining lifetime makes the system remove the flake on its next simulation step.
        values[j].remainingLifetime = 0;
        changed = true;
        if (hit) SupportKills++; else UnseenKills++;
      }
      if (changed)
      {
        // Writes back the whole range that was read at the same offset, including flakes that were
        // not checked this tick.
        system.SetParticles(values, read, first);
      }
    }
  }

  /// <summary>
  /// Values inside the range pass through unchanged. Others re-enter from the opposite side: with
  /// half 10, a value of 12 becomes Repeat(22, 20) − 10 = −8.
  /// </summary>
  private static float Wrap(float value, float half)
    => value >= -half && value <= half ? value : Mathf.Repeat(value + half, half * 2f) - half;

  // A flake cut off by the field's bounds is wrapped against the surface below its new
  // XZ when both heights are known and there is enough room above that surface;
  // otherwise it wraps plainly within the field.
  private UnityEngine.Vector3 Recycle(UnityEngine.Vector3 p, UnityEngine.Vector3 local, UnityEngine.Vector3 fieldCenter, UnityEngine.Vector3 half)
  {
    var target = fieldCenter + new UnityEngine.Vector3(Wrap(local.x, half.x), 0f, Wrap(local.z, half.z));
    float pivotTop = fieldCenter.y - half.y;
    float topBottom = fieldCenter.y + half.y;
    // A missing or negative-infinity reading at either XZ position falls through to the plain
    // wrap.
    if (occlusion.TryHeight(p, out float oldTop) && occlusion.TryHeight(target, out float newTop) && !float.IsNegativeInfinity(oldTop) && !float.IsNegativeInfinity(newTop))
    {
      float floor = Mathf.Max(newTop, pivotTop);
      if (topBottom - floor > 0.5f)
      {
        // The flake keeps its height above the old surface, measured from the new one, and wraps
        // within the room above the floor. For example, with centre 4, half 13, oldTop 0, newTop 2
        // and p.y 18, the floor is 2 and the room is 15. The result is 2 + Repeat(18, 15) = 5.
        target.y = floor + Mathf.Repeat(newTop + (p.y - oldTop) - floor, topBottom - floor);
        GroundWraps++;
        return target;
      }
    }
    // With centre 4 and half 13, a flake at local y 14 wraps to −12 and lands at −8.
    target.y = fieldCenter.y + Wrap(local.y, half.y);
    PlainWraps++;
    return target;
  }

  // Drops every memoized per-column height.
  public void InvalidateOcclusion()
  {
    occlusion.Invalidate();
    ground.Invalidate(null);
  }

  // Drops only the cached heights inside a world-space box.
  public void InvalidateOcclusion(Bounds bounds)
  {
    occlusion.Invalidate(bounds);
    ground.Invalidate(bounds);
  }

  // Re-measures only the columns in the box, preserving the rest of the cached map.
  public void RefreshOcclusion(Bounds bounds)
  {
    occlusion.Refresh(bounds);
    ground.Refresh(bounds);
  }

  // Whole-map rebuild.
  public void RefreshOcclusion()
  {
    occlusion.Refresh();
    ground.Refresh(null);
  }

  // Removal response: re-measure the occlusion but expire the volume's memory in the box.
  public void RemovedSupport(Bounds bounds)
  {
    occlusion.Refresh(bounds);
    ground.Invalidate(bounds);
  }

  public void Play()
  {
    foreach (var system in layers)
      if (!system.isPlaying) system.Play(false);
  }

  // Scales the emission rates; the intensity is clamped to 0-3.
  public void SetIntensity(float value)
  {
    // The clamped value is also passed to the ground on every Move. At 1.5, the layer rates become
    // 780 and 960 per second.
    intensity = Mathf.Clamp(value, 0f, 3f);
    for (int i = 0; i < layers.Length; i++)
    {
      var emission = layers[i].emission;
      emission.rateOverTime = Rates[i] * intensity;
    }
  }

  public void Dispose()
  {
    ground.Dispose();
    owned?.Dispose();
    if (root)
    {
      // Deactivating first hides the flakes immediately, because Destroy only takes effect at the
      // end of the frame.
      root.SetActive(false);
      // Destroy is not permitted outside play mode, so edit-mode teardown uses DestroyImmediate.
      if (Application.isPlaying) UnityEngine.Object.Destroy(root); else UnityEngine.Object.DestroyImmediate(root);
    }
    // The material and mesh are not components of root, so they are destroyed separately.
    if (material) { if (Application.isPlaying) UnityEngine.Object.Destroy(material); else UnityEngine.Object.DestroyImmediate(material); }
    if (quad) { if (Application.isPlaying) UnityEngine.Object.Destroy(quad); else UnityEngine.Object.DestroyImmediate(quad); }
  }
}
