/*
 * Simulates and draws wind-blown snow near the ground around a moving center. It has two parts: a
 * world-space particle system of small grains, and a box-shaped participating-volume mesh, both
 * fed by a GroundSnowField heightfield of the ground below. The constructor builds the particle
 * system, the materials and a unit-cube mesh. Update then runs each frame: it eases an activity
 * level toward a target set by wind strength and intensity, and advances a drift displacement. At
 * about 30 Hz it also resamples the field, moves existing grains, emits new ones where Coverage
 * allows, and fits the volume box and shader parameters to the field. Dispose releases the helpers
 * and destroys the created Unity objects, but destroys Buffers only when this instance created
 * them.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
namespace WeatherOverhaul;
internal sealed class GroundSnow : IDisposable
{
    /// <summary>
    /// Particle cap; it also sizes the reusable Grains array, so GetParticles can read every live
    /// grain into it.
    /// </summary>
    internal const int Capacity = 2048;
    internal const string RootName = "WeatherOverhaul ground drift";
    private const bool hidden = false;
    private readonly GameObject root;
    private readonly ParticleSystem grains;
    private readonly ParticleSystem.Particle[] data;
    private readonly Material grainMaterial;
    private readonly Material volumeMaterial;
    private readonly Material halfMaterial;
    private readonly Mesh mesh;
    private readonly MeshRenderer volume;
    private readonly GroundSnowField field;
    private readonly Texture3D noise;
    private readonly float[] densityValues;
    /// <summary>
    /// Non-null only when the constructor created its own Buffers; Dispose frees only these and
    /// leaves buffers passed in from outside alone.
    /// </summary>
    private readonly Buffers owned;
    private readonly GroundSnowShadows shadows;
    private readonly GroundSnowHalf half;
    /// <summary>
    /// Time carried toward the next simulation step; a step runs once this reaches 1/30 s.
    /// </summary>
    private float accumulated;
    /// <summary>
    /// Fractional grain count carried between steps, so low rates still emit grains over several
    /// steps.
    /// </summary>
    private float emission;
    /// <summary>
    /// Eased 0..1 strength of the effect; it gates the early exit and volume drawing and is sent to
    /// the shader as _Amount.
    /// </summary>
    private float activity;
    /// <summary>
    /// True while enabled, so a disable invalidates the field once on the transition rather than
    /// every frame.
    /// </summary>
    private bool running;
    /// <summary>
    /// Accumulated air movement; Coverage subtracts it before sampling, and it is sent as _Flow, so
    /// patches drift with the wind.
    /// </summary>
    private Vector3 displacement;
    /// <summary>
    /// Set by the first wind with squared length above 0.001, which fixes patchDirection; later
    /// wind changes don't rotate the patches.
    /// </summary>
    private bool oriented;
    private bool halfResolution;
    private Camera halfCamera;
    /// <summary>
    /// Holds the grain array and the density noise that one or more GroundSnow instances can share.
    /// The noise comes from a fixed seed, so every instance gets the same pattern.
    /// </summary>
    internal sealed class Buffers : IDisposable
    {
        internal readonly ParticleSystem.Particle[] Grains = new ParticleSystem.Particle[Capacity];
        internal readonly float[] DensityValues = new float[32 * 32 * 32];
        internal readonly Texture3D Density;
        public Buffers()
        {
            Density = new Texture3D(32, 32, 32, TextureFormat.R8, false)
            {
                name = "Ground snow world density",
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Trilinear
            };
            var pixels = new Color[DensityValues.Length];
            var random = new System.Random(5519);
            for (int i = 0; i < pixels.Length; i++)
            {
                // Rounded to multiples of 1/255 so this CPU copy equals what the R8 texture
                // stores, keeping Density() in step with the texture.
                DensityValues[i] = Mathf.Round((float)random.NextDouble() * 255) / 255;
                pixels[i] = new Color(DensityValues[i], 0, 0, 0);
            }
            Density.SetPixels(pixels);
            // The second argument makes the texture non-readable and drops its CPU-side pixels;
            // DensityValues stays as the CPU source.
            Density.Apply(false, true);
        }
        public void Dispose()
        {
            if (!Density) return;
            if (Application.isPlaying) UnityEngine.Object.Destroy(Density);
            else UnityEngine.Object.DestroyImmediate(Density);
        }
    }
    public int Count => grains.particleCount;
    /// <summary>
    /// These setters write to the full-resolution material and, when one exists, to the
    /// half-resolution one, so both carry the same volume parameters.
    /// </summary>
    private void VolumeSetTexture(string name, Texture value)
    {
        volumeMaterial.SetTexture(name, value);
        if (halfMaterial) halfMaterial.SetTexture(name, value);
    }
    private void VolumeSetVector(string name, Vector4 value)
    {
        volumeMaterial.SetVector(name, value);
        if (halfMaterial) halfMaterial.SetVector(name, value);
    }
    private void VolumeSetFloat(string name, float value)
    {
        volumeMaterial.SetFloat(name, value);
        if (halfMaterial) halfMaterial.SetFloat(name, value);
    }
    public bool VolumeDrawn { get; private set; }
    private readonly System.Random random = new(9371);
    private Vector3 patchDirection = Vector3.right;
    /// <summary>
    /// Horizontal frequencies along and across the patch direction: x and y for the first Coverage
    /// octave, z and w for the second.
    /// </summary>
    private static readonly Vector4 PatchShape = new(0.004f, 0.012f, 0.011f, 0.027f);
    /// <summary>
    /// x and y are the coverage values Coverage remaps to 0..1; z and w are fixed third coordinates
    /// that pick a noise slice for each octave.
    /// </summary>
    private static readonly Vector4 PatchRange = new(0.57f, 0.7f, 0.37f, 0.71f);
    public bool VolumeAllowed { get; set; } = true;
    public bool HalfResolution
    {
        // True only if requested and a half-resolution helper exists, which needs a supported half
        // shader.
        get => halfResolution && half != null;
        set => halfResolution = value;
    }
    public GroundSnow(
        Transform parent, Shader grainShader, Shader volumeShader,
        Func<Vector3, float, float> surface, Shader halfShader = null,
        Buffers buffers = null)
    {
        // The volume shader is required; the half shader is optional and is simply skipped when
        // missing or unsupported.
        if (!volumeShader || !volumeShader.isSupported)
            throw new InvalidOperationException("Ground snow volume shader unavailable");
        if (buffers == null) buffers = owned = new Buffers();
        data = buffers.Grains;
        noise = buffers.Density;
        densityValues = buffers.DensityValues;
        root = new GameObject(RootName);
        root.transform.SetParent(parent, false);
        root.transform.position = Vector3.zero;
        grainMaterial = new Material(grainShader)
        {
            name = "Ground snow grains"
        };
        grainMaterial.SetFloat("_Opacity", 0.65f);
        grainMaterial.SetFloat("_SoftDistance", 0.025f);
        var layerObject = new GameObject("Snow layer 2");
        layerObject.transform.SetParent(root.transform, false);
        grains = layerObject.AddComponent<ParticleSystem>();
        // Cleared and left stopped; grains come only from Emit in Update, since the emission and
        // shape modules are disabled below.
        grains.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        grains.useAutoRandomSeed = false;
        // A fixed seed makes the particle system's own randomness repeatable.
        grains.randomSeed = 8347;
        var main = grains.main;
        main.loop = false;
        main.playOnAwake = false;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
        main.maxParticles = Capacity;
        main.startSpeed = 0;
        main.startColor = Color.white;
        var emission = grains.emission;
        emission.enabled = false;
        var shape = grains.shape;
        shape.enabled = false;
        var fade = grains.colorOverLifetime;
        fade.enabled = true;
        var gradient = new Gradient();
        // Alpha fades in over the first 3% of a grain's life and out over the last 25%.
        gradient.SetKeys(
            new GradientColorKey[] {
                new(Color.white, 0),
                new(Color.white, 1)
            },
            new GradientAlphaKey[] {
                new(0, 0),
                new(1, 0.03f),
                new(1, 0.75f),
                new(0, 1)
            });
        fade.color = gradient;
        var renderer = layerObject.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = grainMaterial;
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        renderer.minParticleSize = 0;
        // Caps a billboard at 0.3% of the viewport size.
        renderer.maxParticleSize = 0.003f;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        field = new GroundSnowField(surface);
        volumeMaterial = new Material(volumeShader) { name = "Ground snow participating volume" };
        if (halfShader && halfShader.isSupported)
            halfMaterial = new Material(halfShader) { name = "Ground snow volume, half resolution" };
        shadows = new GroundSnowShadows(new[] { volumeMaterial, halfMaterial });
        half = halfMaterial ? new GroundSnowHalf(halfMaterial) : null;
        VolumeSetTexture("_Support", field.Texture);
        VolumeSetTexture("_Density", noise);
        VolumeSetTexture("_Blocks", field.BlockTexture);
        // Blocks per side in both axes: 64 / 8 = 8.
        VolumeSetVector("_BlockField", new(GroundSnowField.Side / (float)GroundSnowField.Block,
            GroundSnowField.Side / (float)GroundSnowField.Block, 0, 0));
        VolumeSetVector("_PatchShape", PatchShape);
        VolumeSetVector("_PatchRange", PatchRange);
        var volumeObject = new GameObject("Ground snow volume");
        volumeObject.transform.SetParent(root.transform, false);
        // Unit cube centered on its origin; Update scales and moves it to enclose the field and
        // the air above it.
        mesh = new Mesh
        {
            name = "Ground snow volume bounds",
            vertices = new[] {
                new Vector3(-0.5f,-0.5f,-0.5f), new Vector3(0.5f,-0.5f,-0.5f),
                new Vector3(0.5f,0.5f,-0.5f), new Vector3(-0.5f,0.5f,-0.5f),
                new Vector3(-0.5f,-0.5f,0.5f), new Vector3(0.5f,-0.5f,0.5f),
                new Vector3(0.5f,0.5f,0.5f), new Vector3(-0.5f,0.5f,0.5f)
            },
            triangles = new[] {
                0,2,1, 0,3,2, 1,2,6, 1,6,5, 5,6,7, 5,7,4,
                4,7,3, 4,3,0, 3,7,6, 3,6,2, 4,0,1, 4,1,5
            }
        };
        mesh.RecalculateBounds();
        volumeObject.AddComponent<MeshFilter>().sharedMesh = mesh;
        volume = volumeObject.AddComponent<MeshRenderer>();
        volume.sharedMaterial = volumeMaterial;
        volume.shadowCastingMode = ShadowCastingMode.Off;
        // Stays hidden until Update finds the volume drawable.
        volume.enabled = false;
    }
    /// <summary>
    /// Uniform value between low and high from the instance's seeded generator, used for spawn
    /// positions and grain parameters.
    /// </summary>
    private float Random(float low, float high) => Mathf.Lerp(low, high, (float)random.NextDouble());
    /// <summary>
    /// Trilinear sample of the 32³ noise at texture coordinates, wrapping like
    /// TextureWrapMode.Repeat. The half-texel shift places texel centers as the texture does: u = 0
    /// gives -0.5, so x = -1 and texels 31 and 0 each get weight 0.5. Masking with size - 1 also
    /// wraps negative indices, since -1 &amp; 31 is 31.
    /// </summary>
    private float Density(float u, float v, float w)
    {
        const int size = 32;
        u = u * size - 0.5f;
        v = v * size - 0.5f;
        w = w * size - 0.5f;
        int x = Mathf.FloorToInt(u), y = Mathf.FloorToInt(v), z = Mathf.FloorToInt(w);
        u -= x;
        v -= y;
        w -= z;
        float value = 0;
        for (int k = 0; k < 2; k++)
        {
            for (int j = 0; j < 2; j++)
            {
                for (int i = 0; i < 2; i++)
                {
                    float weight = (i == 0 ? 1 - u : u) *
                        (j == 0 ? 1 - v : v) * (k == 0 ? 1 - w : w);
                    value += densityValues[(z + k & size - 1) * size * size +
                        (y + j & size - 1) * size + (x + i & size - 1)] * weight;
                }
            }
        }
        return value;
    }
    /// <summary>
    /// Returns 0..1 patch cover at a world point. The point is shifted back by the drift, rotated
    /// into a frame aligned with patchDirection, and two noise octaves are blended 80/20. The
    /// result is remapped from PatchRange.x..y with a smoothstep. The tiny x offset keeps the
    /// direction non-zero when it has no horizontal part.
    /// </summary>
    internal float Coverage(Vector3 p)
    {
        var q = p - displacement;
        var normal = new Vector2(patchDirection.x + 1e-5f, patchDirection.z).normalized;
        float x = q.x * normal.x + q.z * normal.y;
        float z = -q.x * normal.y + q.z * normal.x;
        float coverage =
            Density(x * PatchShape.x, z * PatchShape.y, PatchRange.z) * 0.8f +
            Density(x * PatchShape.z, z * PatchShape.w, PatchRange.w) * 0.2f;
        return Mathf.SmoothStep(0, 1, Mathf.InverseLerp(PatchRange.x, PatchRange.y, coverage));
    }
    internal void AdvanceTransport(Vector3 air, float dt)
    {
        if (!oriented && air.sqrMagnitude > 0.001f)
        {
            patchDirection = air.normalized;
            oriented = true;
        }
        displacement += air * dt;
    }
    /// <summary>
    /// Eases velocity toward the air velocity at rate 2.8 per second, independent of frame rate,
    /// then adds gravity. With dt = 1/30 the blend factor is 1 - e^-0.093 ≈ 0.089, and gravity adds
    /// 0.327 downward.
    /// </summary>
    internal static Vector3 Accelerate(Vector3 velocity, Vector3 air, float dt) =>
        Vector3.Lerp(velocity, air, 1 - Mathf.Exp(-2.8f * dt)) + Vector3.down * (9.81f * dt);
    /// <summary>
    /// Changes only velocity heading into the surface: the tangential part keeps 70% and the normal
    /// part reverses at 35%. For example, (1,-2,0) on an up normal becomes (0.7,0.7,0).
    /// </summary>
    internal static Vector3 Bounce(Vector3 velocity, Vector3 normal)
    {
        float normalSpeed = Vector3.Dot(velocity, normal);
        if (normalSpeed >= 0) return velocity;
        return (velocity - normal * normalSpeed) * 0.7f - normal * normalSpeed * 0.35f;
    }
    public void Update(
       Vector3 center, Vector3 wind, float strength,
       float intensity, bool enabled, float dt, SupportField support)
    {
        // Re-pinned each frame so parent movement doesn't shift the children, whose grains and
        // volume use world positions.
        root.transform.position = Vector3.zero;
        if (!enabled)
        {
            // Invalidated only on the enabled-to-disabled transition, so the field is sampled
            // afresh after re-enabling.
            if (running) field.Invalidate();
            running = false;
            shadows.Dispose();
            half?.Detach();
            VolumeDrawn = false;
            grains.Clear(false);
            volume.enabled = false;
            activity = 0;
            accumulated = 0;
            emission = 0;
            return;
        }
        running = true;
        // Zero or negative dt keeps the enabled state but advances nothing.
        if (dt <= 0) return;
        // Target rises smoothly from 0 at strength 0.5 to 1 at 0.85, times intensity; strength
        // 0.675 gives 0.5 at full intensity.
        float target = Mathf.SmoothStep(0, 1,
            Mathf.InverseLerp(0.5f, 0.85f, strength)) *
            Mathf.Clamp01(intensity);
        if (wind.sqrMagnitude < 0.001f) target = 0;
        // Activity moves by 2 per second, so fading fully in or out takes half a second.
        activity = Mathf.MoveTowards(activity, target, dt * 2);
        // With no activity and no grains left, this skips simulation and hides the volume but
        // stays in the running state.
        if (activity <= 0 && grains.particleCount == 0)
        {
            volume.enabled = false;
            half?.Detach();
            shadows.Dispose();
            VolumeDrawn = false;
            return;
        }
        // Air speed grows with strength, for example 1.2 at strength 0 and 5.2 at strength 1.
        var air = wind.normalized * (1.2f + strength * 4);
        AdvanceTransport(air, dt);
        // _Flow is pushed every frame while the volume shows; the rest of the shader state changes
        // only on simulation steps.
        if (VolumeDrawn) VolumeSetVector("_Flow", displacement);
        accumulated += dt;
        // Simulation runs at most about 30 times a second, and the step is capped at 0.1 s so a
        // long stall isn't applied to grains all at once.
        if (accumulated < 1 / 30f) return;
        float step = Mathf.Min(accumulated, 0.1f);
        accumulated = 0;
        // The field is resampled before grains move, so their collisions use the newest heights.
        field.Update(center, support);
        int count = grains.GetParticles(data);
        for (int i = 0; i < count; i++)
        {
            var p = data[i].position;
            // Grains off the sampled field, or more than 21 units from center horizontally (spawns
            // lie within 18), are expired.
            if (!field.Sample(p, out float height, out var normal) ||
                Mathf.Abs(p.x - center.x) > 21 || Mathf.Abs(p.z - center.z) > 21)
            {
                data[i].remainingLifetime = 0;
                continue;
            }
            float airHeight = Mathf.Max(0, p.y - height);
            // Grains at the ground feel a quarter of the air velocity, rising linearly to the full
            // value at 0.5 above it.
            var grainAir = air * Mathf.Lerp(0.25f, 1, Mathf.Clamp01(airHeight / 0.5f));
            data[i].velocity = Accelerate(data[i].velocity, grainAir, step);
            // Above the surface plus a small lift means airborne, with no contact.
            if (p.y > height + 0.006f) continue;
            p.y = height + 0.006f;
            data[i].position = p;
            data[i].velocity = Bounce(data[i].velocity, normal);
            // A grain that rebounds slower than 0.12 along the normal is settling, so its lifetime
            // is cut to at most 0.12 s and it fades out.
            if (Vector3.Dot(data[i].velocity, normal) < 0.12f)
                data[i].remainingLifetime =
                    Mathf.Min(data[i].remainingLifetime, 0.12f);
        }
        // Written back with the same count; grains whose lifetime was set to zero are removed by
        // the particle system.
        grains.SetParticles(data, count);
        // Accumulates 300 grains per second at full target, capped at 64 per step; target 1 and
        // step 1/30 add 10. The integer part is spawned and the fraction carried.
        emission = Mathf.Min(emission + target * 300 * step, 64);
        int spawn = (int)emission;
        emission -= spawn;
        for (int i = 0; i < spawn; i++)
        {
            // Spawn points are uniform within ±18 units of center. Each is kept with probability
            // Coverage(p), and only where the field has ground.
            var p = center + new Vector3(Random(-18, 18), 0, Random(-18, 18));
            if (Random(0, 1) > Coverage(p) ||
                !field.Sample(p, out float height, out var normal)) continue;
            p.y = height + 0.008f;
            grains.Emit(new ParticleSystem.EmitParams
            {
                position = p,
                velocity = air * Random(0.15f, 0.35f) + normal * Random(0.45f, 1.25f),
                startLifetime = Random(1.4f, 3.2f),
                startSize = Random(0.006f, 0.016f),
                startColor = new Color(0.95f, 0.95f, 0.95f, 0.8f)
            }, 1);
        }
        // Play is needed so the stopped system simulates the grains it was given.
        if (!grains.isPlaying) grains.Play(false);
        // The volume needs the permission flag, some activity and more than four valid field
        // cells.
        bool drawVolume = VolumeAllowed && activity > 0.001f && field.ValidCount > 4;
        VolumeDrawn = drawVolume;
        // In half-resolution mode the mesh renderer stays off, and the half helper is updated
        // instead.
        volume.enabled = drawVolume && !hidden && !HalfResolution;
        if (drawVolume)
        {
            shadows.Update();
            halfCamera = HalfResolution ? Camera.main : null;
            if (HalfResolution) half?.Update(halfCamera, shadows.Light);
            else half?.Detach();
            // Horizontal span of the field grid: 63 cell steps × 0.75 = 47.25 units.
            const float extent = (GroundSnowField.Side - 1) * GroundSnowField.Cell;
            float thickness = field.Maximum - field.Minimum;
            var box = field.Origin + Vector3.up * field.Minimum;
            // The box spans the field from its lowest ground height to 0.85 above its highest.
            var far = box + new Vector3(extent, thickness + 0.85f, extent);
            volume.transform.position = (box + far) * 0.5f;
            volume.transform.localScale = far - box;
            VolumeSetVector("_BoxMin", box);
            VolumeSetVector("_BoxMax", far);
            // Packed as field origin x, origin z, cell size and cells per side.
            VolumeSetVector("_Field",
                new(field.Origin.x, field.Origin.z,
                    GroundSnowField.Cell, GroundSnowField.Side));
            VolumeSetVector("_Flow", displacement);
            VolumeSetFloat("_Amount", activity);
            VolumeSetVector("_Center", center);
            VolumeSetVector("_PatchDirection", patchDirection);
        }
        else half?.Detach();
    }
    public void Invalidate(Bounds? bounds = null) => field.Invalidate(bounds);
    public void Refresh(Bounds? bounds = null) => field.Refresh(bounds);
    /// <summary>
    /// Hides the root first, then releases helpers and destroys the created objects, using Destroy
    /// in play mode and DestroyImmediate otherwise.
    /// </summary>
    public void Dispose()
    {
        root.SetActive(false);
        field.Dispose();
        shadows.Dispose();
        half?.Dispose();
        owned?.Dispose();
        foreach (var item in new UnityEngine.Object[] {
            root, grainMaterial, volumeMaterial, halfMaterial, mesh
        })
            if (item)
            {
                if (Application.isPlaying) UnityEngine.Object.Destroy(item);
                else UnityEngine.Object.DestroyImmediate(item);
            }
    }
}
