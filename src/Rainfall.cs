using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeatherOverhaul;

/// <summary>
/// Two-layer local rainfall. Two particle layers of falling streaks follow the center,
/// and a haze emitter scatters tall soft streaks onto supported ground in a ring
/// around it.
/// </summary>
internal sealed class Rainfall : IDisposable
{
    internal const string RootName = "WeatherOverhaul rainfall";

    // Drop size clamp handed to the shader: minimum on-screen pixels and maximum world width.
    internal const float MinDropPixels = 1.25f;
    internal const float MaxDropWidth = 0.012f;

    // Haze emitter: emission rate per second, the ring it emits into around the center, and the live particle cap.
    internal const float HazeRate = 30f;
    internal const float HazeNear = 12f;
    internal const float HazeFar = 46f;
    private const int HazeLimit = 700;

    // Fall speed of the drops in metres per second.
    internal const float FallSpeed = 11f;

    private readonly GameObject root;
    private readonly ParticleSystem[] layers = new ParticleSystem[2];
    /// <summary>
    /// Layer emitters sit 8 m and 14 m above the center.
    /// </summary>
    private readonly Vector3[] offsets = { new(0f, 8f, 0f), new(0f, 14f, 0f) };
    private readonly Material material;
    private readonly Material hazeMaterial;
    private readonly Mesh quad;
    private readonly ParticleSystem haze;
    /// <summary>
    /// A fixed seed makes the haze placement sequence the same for every instance.
    /// </summary>
    private readonly System.Random hazeRandom = new(7919);
    private readonly SupportField occlusion;
    private readonly FallingField upkeep;
    private readonly int collisionMask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");
    private float hazeDue;
    private float hazeClock;
    private float intensity = 1f;
    private float lastStep = 1f / 30f;

    private static readonly int VelocityId = Shader.PropertyToID("_WO_RainVelocity");
    private static readonly int DropClampId = Shader.PropertyToID("_WO_DropClamp");
    private static readonly int RainTimeId = Shader.PropertyToID("_WO_RainTime");

    // Drops carry only the position and color streams.
    private static readonly List<ParticleSystemVertexStream> DropStreams = new()
    {
        ParticleSystemVertexStream.Position,
        ParticleSystemVertexStream.Color,
    };

    // Emission rate and particle cap per layer.
    private static readonly float[] Rates = { 3200f, 5200f };
    /// <summary>
    /// At intensity 3, layer 0 holds about 9600 * 1.6 = 15360 drops and layer 1 about 15600 * 2.1 =
    /// 32760, both under these caps.
    /// </summary>
    private static readonly int[] Limits = { 17300, 37500 };

    public Rainfall(Shader shader, Vector3 center)
    {
        if (!shader || !shader.isSupported)
        {
            throw new InvalidOperationException("Rainfall shader unsupported");
        }

        occlusion = new SupportField(collisionMask, -1, 4f);
        upkeep = new FallingField(layers, occlusion, int.MaxValue);
        root = new GameObject(RootName);
        root.transform.position = center;

        material = new Material(shader) { name = "WeatherOverhaul rain streaks" };
        // Only x and y are given; z and w are zero.
        material.SetVector(DropClampId, new Vector4(MinDropPixels, MaxDropWidth));
        material.SetVector(VelocityId, new Vector4(0f, -FallSpeed, 0f, 0f));
        material.SetFloat("_Opacity", 0.5f);

        // The haze shares the drops' shader with the haze keyword, a lower opacity and a soft depth fade.
        hazeMaterial = new Material(material) { name = "WeatherOverhaul rain haze", renderQueue = 2990 };
        hazeMaterial.EnableKeyword("WO_HAZE");
        hazeMaterial.SetFloat("_Opacity", 0.35f);
        hazeMaterial.SetFloat("_SoftDistance", 2.5f);

        quad = new Mesh { name = "WeatherOverhaul rain streak quad" };
        // A unit quad centred on the origin in XY, so the particle size sets its world size
        // directly.
        quad.SetVertices(new[] {
            new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
            new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f)
        });
        quad.SetUVs(0, new[] {
            new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f)
        });
        quad.SetTriangles(new[] { 0, 1, 2, 0, 2, 3 }, 0);
        quad.RecalculateBounds();

        for (int i = 0; i < layers.Length; i++)
        {
            var layerObject = new GameObject($"Rain layer {i}");
            layerObject.transform.SetParent(root.transform, false);
            layerObject.transform.localPosition = offsets[i];

            var system = layerObject.AddComponent<ParticleSystem>();
            // Stopped and cleared right away, so the seed settings below can be changed, because
            // the seed may only be changed while the system is stopped.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            system.useAutoRandomSeed = false;

            // A distinct stream per layer.
            system.randomSeed = (uint)(5171 + i * 89);
            var main = system.main;
            main.loop = true;
            main.playOnAwake = false;

            // Simulated in world space, so moving the emitter leaves falling drops in place.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Keeps simulating off-screen, so the field of drops stays full when the camera turns
            // back.
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            main.maxParticles = Limits[i];

            // Layer 0 holds the near, fine drops in a small box; layer 1 the larger drops in a wider, taller box.
            var shape = system.shape;
            if (i == 0)
            {
                main.startLifetime = new ParticleSystem.MinMaxCurve(1.4f, 1.8f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.003f, 0.006f);
                shape.shapeType = ParticleSystemShapeType.Box;
                shape.scale = new Vector3(20f, 14f, 20f);
            }
            else
            {
                main.startLifetime = new ParticleSystem.MinMaxCurve(1.8f, 2.4f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.006f, MaxDropWidth);
                shape.shapeType = ParticleSystemShapeType.Box;
                // The box is HazeFar wide, 46 m, and 22 m tall.
                shape.scale = new Vector3(HazeFar, 22f, HazeFar);
            }

            // Zero start speed means all motion comes from velocity over lifetime: 9.9 to 12.1 m/s
            // downward.
            main.startSpeed = 0f;
            // Random between the two colours, so alpha ranges from 0.6 to 1.
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0f, 0f, 0f, 0.6f), new Color(1f, 1f, 1f, 1f));

            var emission = system.emission;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(Rates[i]);

            var velocity = system.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            // x and z are replaced with the gusted wind on every Move.
            velocity.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            // The 1.1 m/s spread also sets the fastest drop that Move's support reach allows for.
            velocity.y = new ParticleSystem.MinMaxCurve(-FallSpeed - 1.1f, -FallSpeed + 1.1f);
            velocity.z = new ParticleSystem.MinMaxCurve(0f, 0f);

            var colorOverLifetime = system.colorOverLifetime;
            colorOverLifetime.enabled = true;
            var gradient = new Gradient();

            // 7% fade-in, full alpha until 90% of the lifetime, then a fade-out.
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.07f), new GradientAlphaKey(1f, 0.9f), new GradientAlphaKey(0f, 1f) });
            colorOverLifetime.color = gradient;

            // Collision stays off; the support field ends drops that reach a surface.
            var collision = system.collision;
            collision.enabled = false;

            var renderer = layerObject.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            renderer.renderMode = ParticleSystemRenderMode.Mesh;
            renderer.mesh = quad;
            renderer.alignment = ParticleSystemRenderSpace.World;
            renderer.enableGPUInstancing = true;
            renderer.SetActiveVertexStreams(DropStreams);
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.minParticleSize = 0f;
            // Caps a drop at the full viewport size. The haze uses 1000 so its tall quads are
            // never shrunk.
            renderer.maxParticleSize = 1f;
            layers[i] = system;
        }

        haze = MakeHaze();
    }

    /// <summary>
    /// The haze emitter: a world-space particle system without its own emission or shape,
    /// fed directly with particles placed on supported ground in a ring around the center.
    /// </summary>
    private ParticleSystem MakeHaze()
    {
        var hazeObject = new GameObject("Rain haze");
        hazeObject.transform.SetParent(root.transform, false);
        var system = hazeObject.AddComponent<ParticleSystem>();
        system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = system.main;
        main.loop = true;
        main.playOnAwake = false;

        // Stationary particles in world space with a per-axis start size.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startSpeed = 0f;
        main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
        // Separate axes give each haze particle its own width of 4 to 7 and height of 10 to 16.
        main.startSize3D = true;
        main.maxParticles = HazeLimit;
        var emission = system.emission;
        emission.enabled = false; // particles are emitted directly
        var shape = system.shape;
        shape.enabled = false; // position supplied per emit from the rejection sampling
        var colorOverLifetime = system.colorOverLifetime;
        colorOverLifetime.enabled = true;
        var gradient = new Gradient();

        // Fades in over the first quarter, holds full alpha until 70% of the lifetime, then fades out.
        gradient.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f), new GradientAlphaKey(1f, 0.7f), new GradientAlphaKey(0f, 1f) });
        colorOverLifetime.color = gradient;

        var renderer = hazeObject.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = hazeMaterial;
        renderer.renderMode = ParticleSystemRenderMode.Mesh;
        renderer.mesh = quad;
        renderer.alignment = ParticleSystemRenderSpace.World;
        renderer.enableGPUInstancing = true;
        renderer.SetActiveVertexStreams(DropStreams);
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.minParticleSize = 0f;
        renderer.maxParticleSize = 1000f;
        return system;
    }

    /// <summary>
    /// NextDouble lies in [0, 1), so the result lies in [min, max).
    /// </summary>
    private float HazeRandom(float min, float max) => min + (float)hazeRandom.NextDouble() * (max - min);

    private void SetHaze(Vector3 center, float dt)
    {
        // Wraps every 600 s, which keeps the shader time small enough for float precision.
        hazeClock = (hazeClock + dt) % 600f;
        hazeMaterial.SetFloat(RainTimeId, hazeClock);
        // Accumulates 30 emits per second times intensity. At intensity 1 and 60 fps it gains 0.5
        // per frame. The cap of 8 limits a long frame to eight attempts.
        hazeDue = Mathf.Min(hazeDue + HazeRate * intensity * dt, 8f);

        while (hazeDue >= 1f)
        {
            // Square root of a uniform draw over the squared radii spreads the points evenly over the ring's area.
            float angle = HazeRandom(0f, Mathf.PI * 2f);
            // Draws the squared radius between 144 and 2116.
            float radius = Mathf.Sqrt(HazeRandom(HazeNear * HazeNear, HazeFar * HazeFar));
            var point = center + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);

            // Only points with supporting ground below emit; each particle gets a random size,
            // lifetime, grey tone and alpha.
            if (occlusion.TryHeight(point, out float terrain) && !float.IsNegativeInfinity(terrain))
            {
                float tone = HazeRandom(0f, 1f);
                haze.Emit(new ParticleSystem.EmitParams
                {
                    position = new Vector3(point.x, terrain, point.z),
                    velocity = Vector3.zero,
                    startSize3D = new Vector3(HazeRandom(4f, 7f), HazeRandom(10f, 16f), 1f),
                    startLifetime = HazeRandom(3.5f, 5.5f),
                    startColor = new Color(tone, tone, tone, HazeRandom(0.7f, 1f)),
                }, 1);
            }

            // Every attempt uses up one unit, so points without ground lower the effective haze
            // rate.
            hazeDue -= 1f;
        }
    }

    /// <summary>
    /// Moves the rain to the center, applies the wind scaled by the strength to both layers
    /// and both materials, and maintains the support field and the haze.
    /// </summary>
    public void Move(Vector3 center, Vector3 wind, float strength, float elapsedSeconds = -1f)
    {
        // The caller's own elapsed step drives the schedule - this system's frame rate
        // and the caller's can differ, and a schedule on the wrong clock drifts.
        float dt = elapsedSeconds >= 0f ? elapsedSeconds : Time.deltaTime;
        upkeep.Advance(dt);
        // Floored at 1/30 s for the reach below. At 60 fps the reach is 12.1 / 30 + 0.03, about
        // 0.43 m; at 10 fps it is 1.24 m.
        lastStep = dt;
        // Drops simulate in world space, so moving the root leaves existing drops where they are.
        root.transform.position = center;

        occlusion.Begin(center);
        // Strength 0 leaves the wind unchanged and strength 1 multiplies it by 6. The vertical
        // wind component is dropped.
        float gustFactor = 1f + strength * 5f;
        var gusted = new Vector3(wind.x * gustFactor, 0f, wind.z * gustFactor);

        foreach (var system in layers)
        {
            var velocity = system.velocityOverLifetime;
            // Velocity over lifetime applies to live particles, so a wind change also bends drops
            // already falling.
            velocity.x = new ParticleSystem.MinMaxCurve(gusted.x, gusted.x);
            velocity.z = new ParticleSystem.MinMaxCurve(gusted.z, gusted.z);
        }

        material.SetVector(VelocityId, new Vector4(gusted.x, -FallSpeed, gusted.z, 0f));
        hazeMaterial.SetVector(VelocityId, new Vector4(gusted.x, -FallSpeed, gusted.z, 0f));

        // Support checks cover the distance the fastest drop falls in one step.
        upkeep.Maintain(center, (FallSpeed + 1.1f) * Mathf.Max(1f / 30f, lastStep) + 0.03f);
        SetHaze(center, dt);
    }

    /// <summary>
    /// Forwards support changes to the occlusion field.
    /// </summary>
    public void InvalidateOcclusion() => occlusion.Invalidate();
    public void InvalidateOcclusion(Bounds bounds) => occlusion.Invalidate(bounds);
    public void RefreshOcclusion(Bounds bounds) => occlusion.Refresh(bounds);
    public void RefreshOcclusion() => occlusion.Refresh();
    /// <summary>
    /// Same as RefreshOcclusion(bounds).
    /// </summary>
    public void RemovedSupport(Bounds bounds) => occlusion.Refresh(bounds);

    public void Play()
    {
        foreach (var system in layers)
        {
            // Running systems are not restarted, so repeated calls keep the live particles.
            if (!system.isPlaying)
            {
                system.Play(false);
            }
        }

        if (!haze.isPlaying)
        {
            haze.Play(false);
        }
    }

    /// <summary>
    /// Live haze particles.
    /// </summary>
    public int HazeCount => haze.particleCount;

    /// <summary>
    /// The water level handed to the support field, and the drops the upkeep ended.
    /// </summary>
    public float WaterLevel { get => occlusion.WaterLevel; set => occlusion.WaterLevel = value; }
    public int UnseenKills => upkeep.UnseenKills;
    public int SupportKills => upkeep.SupportKills;

    public int Count
    {
        get
        {
            int count = 0;
            foreach (var system in layers)
            {
                count += system.particleCount;
            }

            return count;
        }
    }

    public void SetIntensity(float value)
    {
        // Clamped to 0..3. This also scales the haze rate. At 0 emission stops, but live drops
        // finish their lifetime.
        intensity = Mathf.Clamp(value, 0f, 3f);
        for (int i = 0; i < layers.Length; i++)
        {
            var emission = layers[i].emission;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(Rates[i] * intensity);
        }
    }

    public void Dispose()
    {
        // The upkeep is disposed before the field it was built on.
        upkeep.Dispose();
        occlusion.Dispose();
        if (root)
        {
            // Deactivated first because Destroy is deferred to the end of the frame.
            // DestroyImmediate is used outside play mode, where Destroy is not allowed.
            root.SetActive(false);
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(root);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(root);
            }
        }

        if (material)
        {
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(material);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(material);
            }
        }

        if (hazeMaterial)
        {
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(hazeMaterial);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(hazeMaterial);
            }
        }

        if (quad)
        {
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(quad);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(quad);
            }
        }
    }
}
