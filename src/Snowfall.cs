/*
 * Builds and drives snowfall around a moving center. The constructor checks the shaders and
 * creates a root object holding two world-space particle layers that share one material and one
 * quad mesh. It also creates a ground-snow component, a support field and an upkeep helper, and
 * gives them that root, the layer array and the support field. Each frame, Move advances the
 * upkeep helper, moves the root, starts a new support-field pass, updates ground snow, rescales
 * the layers' horizontal velocity from the wind, and finally calls Maintain. Dispose releases the
 * helpers and then destroys the Unity objects that were created.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace WeatherOverhaul {
internal sealed class Snowfall : System.IDisposable
{
    /// <summary>
    /// The material receives MinFlakeSize and MaxFlakeSize as the x and y of this vector.
    /// </summary>
    static readonly int FlakeClampId = Shader.PropertyToID("_WO_FlakeClamp");
    /// <summary>
    /// The renderer is limited to these three per-particle streams, so the flake shader gets only
    /// position, colour and rotation.
    /// </summary>
    static readonly List<ParticleSystemVertexStream> FlakeStreams = new List<ParticleSystemVertexStream>
    {
        ParticleSystemVertexStream.Position,
        ParticleSystemVertexStream.Color,
        ParticleSystemVertexStream.Rotation,
    };
    internal const float MinFlakeSize = 0.0005f;
    internal const float MaxFlakeSize = 0.016f;
    const int WholeLayer = 9000;
    /// <summary>
    /// This value is passed to upkeep.Maintain at the end of every Move.
    /// </summary>
    const float Reach = 0.03f;
    /// <summary>
    /// Both tables are indexed by layer: 0 is the smaller, lower box and 1 the larger, higher one.
    /// SetIntensity multiplies each rate, so at the maximum intensity of 3 layer 0 emits 1560
    /// flakes per second.
    /// </summary>
    static readonly float[] Rates = { 520f, 640f };
    static readonly int[] Limits = { 6200, 7800 };
    readonly ParticleSystem[] layers = new ParticleSystem[2];
    readonly GameObject root;
    readonly Material material;
    readonly Mesh quad;
    readonly GroundSnow ground;
    /// <summary>
    /// This is set only when the constructor had to create its own buffers, so Dispose frees only
    /// those and leaves caller-supplied buffers to the caller.
    /// </summary>
    readonly Buffers owned;
    readonly SupportField occlusion;
    readonly FallingField upkeep;
    readonly int collisionMask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");
    float intensity = 1f;
    internal const string RootName = "WeatherOverhaul snowfall";
    /// <summary>
    /// These are the local heights of each layer above the root, 10 and 18 units.
    /// </summary>
    readonly Vector3[] offsets = { new Vector3(0f, 10f, 0f), new Vector3(0f, 18f, 0f) };
    public bool GroundDrift { get; set; } = true;
    public bool VolumeAllowed { get => ground.VolumeAllowed; set => ground.VolumeAllowed = value; }
    public bool VolumeDrawn => ground.VolumeDrawn;
    public bool HalfResolutionVolume { get => ground.HalfResolution; set => ground.HalfResolution = value; }
    public float WaterLevel { get => occlusion.WaterLevel; set => occlusion.WaterLevel = value; }
    public int UnseenKills => upkeep.UnseenKills;
    public int SupportKills => upkeep.SupportKills;
    public int GroundWraps => upkeep.GroundWraps;
    public int PlainWraps => upkeep.PlainWraps;
    /// <summary>
    /// Adds the ground snow count to the live particles of both layers.
    /// </summary>
    public int Count
    {
        get
        {
            int count = ground.Count;
            foreach (var ps in layers) count += ps.particleCount;
            return count;
        }
    }
    /// <summary>
    /// Wraps the ground-snow buffers so a caller can pass one set in and keep it alive after this
    /// instance is disposed.
    /// </summary>
    internal sealed class Buffers : System.IDisposable
    {
        internal readonly GroundSnow.Buffers Ground = new GroundSnow.Buffers();
        public void Dispose() { Ground.Dispose(); }
    }
    /// <summary>
    /// Throws if the flake shader is missing or unsupported. The volume shader falls back to a
    /// Shader.Find lookup and also throws if that still fails.
    /// </summary>
    public Snowfall(
        Shader shader,
        Vector3 center,
        Shader volumeShader = null,
        System.Func<Vector3, float, float> surface = null,
        Shader halfVolumeShader = null,
        Buffers buffers = null)
    {
        if (!shader || !shader.isSupported)
            throw new System.InvalidOperationException("Snowfall shader unsupported");
        if (!volumeShader) volumeShader = Shader.Find("Hidden/WeatherOverhaul/GroundSnowVolume");
        if (!volumeShader || !volumeShader.isSupported)
            throw new System.InvalidOperationException("Ground snow volume shader unavailable");
        // The created buffers are stored both in the local and in owned, so Dispose knows to free
        // them.
        if (buffers == null) buffers = owned = new Buffers();
        occlusion = new SupportField(collisionMask);
        // The upkeep helper receives the layer array while its entries are still empty; the loop
        // below fills the same array.
        upkeep = new FallingField(layers, occlusion, WholeLayer);
        root = new GameObject(RootName);
        root.transform.position = center;
        material = new Material(shader) { name = "WeatherOverhaul snow flakes" };
        material.SetVector(FlakeClampId, new Vector4(MinFlakeSize, MaxFlakeSize));
        material.SetFloat("_Opacity", 0.8f);
        quad = new Mesh { name = "WeatherOverhaul snow flake quad" };
        // A unit quad centered on the origin, made of two triangles, that each flake is rendered
        // as.
        quad.SetVertices(new[]
        {
            new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
            new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f)
        });
        quad.SetUVs(0, new[]
        {
            new Vector2(0f, 0f), new Vector2(1f, 0f),
            new Vector2(1f, 1f), new Vector2(0f, 1f)
        });
        quad.SetTriangles(new[] { 0, 1, 2, 0, 2, 3 }, 0);
        quad.RecalculateBounds();
        if (!halfVolumeShader) halfVolumeShader = Shader.Find("Hidden/WeatherOverhaul/GroundSnowVolumeHalf");
        ground = new GroundSnow(root.transform, shader, volumeShader, surface, halfVolumeShader, buffers.Ground);
        for (int index = 0; index < layers.Length; index++)
        {
            var go = new GameObject("Snow layer " + index);
            go.transform.SetParent(root.transform, false);
            go.transform.localPosition = offsets[index];
            var ps = go.AddComponent<ParticleSystem>();
            // Each layer starts stopped and empty, so nothing emits until Play is called.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ps.useAutoRandomSeed = false;
            // A fixed seed per layer (3109 and 3206) gives the same emission pattern on every run.
            ps.randomSeed = (uint)(3109 + index * 97);
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            // World simulation means moving the root does not drag flakes that already exist; only
            // new flakes spawn in the moved box.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Layers keep simulating while off screen, so snow is already in place when the camera
            // turns.
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            // Capacity is three times the limit, for example 18600 for layer 0.
            main.maxParticles = Limits[index] * 3;
            main.startLifetime = new ParticleSystem.MinMaxCurve(10f, 18f);
            main.startSize = index == 0
                ? new ParticleSystem.MinMaxCurve(0.025f, 0.085f)
                : new ParticleSystem.MinMaxCurve(0.018f, 0.06f);
            // With zero start speed, motion comes only from velocity over lifetime and noise.
            main.startSpeed = 0f;
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            const float streakAlpha = 0.78f;
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.82f, 0.82f, 0.82f, streakAlpha), new Color(1f, 1f, 1f, streakAlpha));
            var emission = ps.emission;
            emission.rateOverTime = Rates[index];
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            // The spawn box is 20×10×20 for layer 0 and 46×20×46 for layer 1.
            shape.scale = index == 0 ? new Vector3(20f, 10f, 20f) : new Vector3(46f, 20f, 46f);
            var velocity = ps.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            // These starting x and z drift values are replaced by wind-based values on every Move.
            velocity.x = new ParticleSystem.MinMaxCurve(1.2f, 1.2f);
            velocity.y = new ParticleSystem.MinMaxCurve(-1.7f, -0.65f);
            velocity.z = new ParticleSystem.MinMaxCurve(0.6f, 0.6f);
            var noise = ps.noise;
            noise.enabled = true;
            noise.separateAxes = true;
            noise.strengthX = 0.65f;
            noise.strengthY = 0.22f;
            noise.strengthZ = 0.65f;
            noise.frequency = 0.32f;
            noise.scrollSpeed = 0.18f;
            noise.quality = ParticleSystemNoiseQuality.Medium;
            noise.octaveCount = 2;
            var rotation = ps.rotationOverLifetime;
            rotation.enabled = true;
            rotation.z = new ParticleSystem.MinMaxCurve(-1.6f, 1.6f);
            var color = ps.colorOverLifetime;
            color.enabled = true;
            // Flakes fade in over the first 12% of their life and fade out after 80%.
            color.color = new Gradient
            {
                colorKeys = new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                alphaKeys = new[]
                {
                    new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.12f),
                    new GradientAlphaKey(1f, 0.8f), new GradientAlphaKey(0f, 1f)
                }
            };
            var collision = ps.collision;
            collision.enabled = false;
            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            renderer.renderMode = ParticleSystemRenderMode.Mesh;
            renderer.mesh = quad;
            renderer.alignment = ParticleSystemRenderSpace.World;
            renderer.enableGPUInstancing = true;
            renderer.SetActiveVertexStreams(FlakeStreams);
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = true;
            renderer.minParticleSize = 0f;
            renderer.maxParticleSize = 1f;
            layers[index] = ps;
        }
    }
    /// <summary>
    /// A negative elapsedSeconds means Time.deltaTime is used. Begin must run before the ground
    /// update because it resets the raycast budget and sets the height and time that support
    /// samples are checked against.
    /// </summary>
    public void Move(Vector3 center, Vector3 wind, float strength, float elapsedSeconds = -1f)
    {
        float elapsed = elapsedSeconds >= 0f ? elapsedSeconds : Time.deltaTime;
        upkeep.Advance(elapsed);
        root.transform.position = center;
        occlusion.Begin(center);
        ground.Update(center, wind, strength, intensity, GroundDrift, elapsed, occlusion);
        for (int index = 0; index < layers.Length; index++)
        {
            var velocity = layers[index].velocityOverLifetime;
            // For example, strength 0.5 gives a scale of 2.1, so a wind.x of 2 becomes a drift of
            // 4.2. Vertical fall speed is left unchanged.
            float scale = 0.6f + strength * 3f;
            velocity.x = new ParticleSystem.MinMaxCurve(wind.x * scale, wind.x * scale);
            velocity.z = new ParticleSystem.MinMaxCurve(wind.z * scale, wind.z * scale);
        }
        upkeep.Maintain(center, Reach);
    }
    public void InvalidateOcclusion() { occlusion.Invalidate(); ground.Invalidate(null); }
    public void InvalidateOcclusion(Bounds bounds) { occlusion.Invalidate(bounds); ground.Invalidate(bounds); }
    public void RefreshOcclusion(Bounds bounds) { occlusion.Refresh(bounds); ground.Refresh(bounds); }
    public void RefreshOcclusion() { occlusion.Refresh(); ground.Refresh(null); }
    /// <summary>
    /// The support field only marks its samples stale in these bounds, while ground snow is
    /// invalidated there.
    /// </summary>
    public void RemovedSupport(Bounds bounds) { occlusion.Refresh(bounds); ground.Invalidate(bounds); }
    /// <summary>
    /// Layers that are already playing are left alone, and child systems are not started.
    /// </summary>
    public void Play()
    {
        foreach (var ps in layers)
            if (!ps.isPlaying) ps.Play(false);
    }
    public void SetIntensity(float value)
    {
        // The clamped value also reaches the ground snow on the next Move. For example, 5 becomes
        // 3, which sets layer 1's rate to 1920.
        intensity = Mathf.Clamp(value, 0f, 3f);
        for (int index = 0; index < layers.Length; index++)
        {
            var emission = layers[index].emission;
            emission.rateOverTime = Rates[index] * intensity;
        }
    }
    public void Dispose()
    {
        upkeep.Dispose();
        occlusion.Dispose();
        ground.Dispose();
        owned?.Dispose();
        if (root)
        {
            // The root is deactivated first because Destroy only takes effect at the end of the
            // frame. Outside play mode, DestroyImmediate is used instead.
            root.SetActive(false);
            if (Application.isPlaying) Object.Destroy(root); else Object.DestroyImmediate(root);
        }
        if (material)
        {
            if (Application.isPlaying) Object.Destroy(material); else Object.DestroyImmediate(material);
        }
        if (quad)
        {
            if (Application.isPlaying) Object.Destroy(quad); else Object.DestroyImmediate(quad);
        }
    }
}
}
