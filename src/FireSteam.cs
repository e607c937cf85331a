using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeatherOverhaul;

/// <summary>
/// What a lit fire gives off while it is raining, and nothing when it is dry.
///
/// The plume is one particle system allocated once and reused. When it holds
/// MaxLive particles, no more are emitted until some die.
/// </summary>
internal sealed class FireSteam : IDisposable {
    /// <summary>
    /// The most particles the plume holds; emission stops there.
    /// </summary>
    internal const int MaxLive = 400;
    // Particles per second per flame at full wetness.
    internal const float SteamPerSecond = 7f;
    /// <summary>
    /// Particles per second per flame at full wetness, for the wide, faint mist.
    /// </summary>
    internal const float MistPerSecond = 1.2f;

    // The name of the plume's object and of its material.
    internal const string RootName = "WeatherOverhaul fire steam";

    /// <summary>
    /// This list sets which particle data reaches the shader and in what order. Changing it changes
    /// the vertex layout the shader receives.
    /// </summary>
    private static readonly List<ParticleSystemVertexStream> Streams = new() {
        ParticleSystemVertexStream.Position, ParticleSystemVertexStream.Color,
        ParticleSystemVertexStream.UV, ParticleSystemVertexStream.Center,
    };

    private readonly GameObject root;
    private readonly ParticleSystem system;
    private readonly Material material;
    private float steamOwed, mistOwed;

    public int Live => system.particleCount;

    public FireSteam(Shader shader) {
        // An unusable shader fails here, before any object or material is created.
        if (!shader || !shader.isSupported) throw new InvalidOperationException("FireSteam shader unsupported");

        root = new GameObject(RootName);
        material = new Material(shader) { name = RootName };

        system = root.AddComponent<ParticleSystem>();
        // Configuration starts from a stopped, empty system. It is played only once set up.
        system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = system.main;
        main.loop = true;
        main.playOnAwake = false;
        // Emitted positions are world positions near the flames, independent of the root's place.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        // Simulated whether or not the plume is on screen.
        main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
        // This matches MaxLive, so Tick's cap checks agree with what the system itself holds.
        main.maxParticles = MaxLive;
        // A particle moves only by the velocity Tick gives it.
        main.startSpeed = 0f;
        main.gravityModifier = 0f;
        main.startLifetime = 2.5f;
        main.startSize = 0.3f;

        var emission = system.emission;
        // Particles come only from Tick's Emit calls, each with its own position.
        emission.enabled = false;
        var shape = system.shape;
        shape.enabled = false;
        var sizeOverLifetime = system.sizeOverLifetime;
        sizeOverLifetime.enabled = true;
        // Size grows from 0.35 to 1 times the start size. A 0.5 particle starts at 0.175 and ends
        // at 0.5.
        sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f,
            new AnimationCurve(new Keyframe(0f, 0.35f), new Keyframe(1f, 1f)));
        var colorOverLifetime = system.colorOverLifetime;
        colorOverLifetime.enabled = true;
        Gradient gradient = new Gradient();
        // Alpha fades in over the first fifth of a lifetime and back to zero at its end.
        gradient.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(0f, 1f) });
        colorOverLifetime.color = gradient;

        var renderer = root.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = material;
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        renderer.SetActiveVertexStreams(Streams);
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;

        // Emitted particles age and move only while the system plays.
        system.Play(withChildren: false);
    }

    /// <summary>
    /// Emits steam and mist over the given flames at a rate that grows with the square
    /// of wetness; nothing at or below a wetness of 0.02.
    /// </summary>
    public void Tick(IReadOnlyList<Vector3> flames, float wetness, float dt) {
        // Owed amounts are dropped, so no burst comes out when rain returns.
        if (flames.Count == 0 || wetness <= 0.02f) {
            steamOwed = mistOwed = 0f;
            return;
        }
        // Wetness 0.5 gives a rate of 0.25. Three flames then owe 3 × 7 × 0.25 = 5.25 steam
        // particles a second: at 60 frames a second, about one every twelve frames.
        float rate = wetness * wetness;
        // The fraction carries over between frames, so low rates still emit.
        steamOwed += flames.Count * SteamPerSecond * rate * dt;
        mistOwed += flames.Count * MistPerSecond * rate * dt;
        // At the cap nothing more is emitted until particles die.
        while (steamOwed >= 1f && system.particleCount < MaxLive) {
            steamOwed -= 1f;
            // The integer Range excludes its maximum, so every flame can be picked.
            Vector3 flame = flames[UnityEngine.Random.Range(0, flames.Count)];
            system.Emit(new ParticleSystem.EmitParams {
                position = flame + new Vector3(
                    UnityEngine.Random.Range(-0.25f, 0.25f), UnityEngine.Random.Range(0f, 0.3f), UnityEngine.Random.Range(-0.25f, 0.25f)),
                velocity = new Vector3(
                    UnityEngine.Random.Range(-0.25f, 0.25f), UnityEngine.Random.Range(0.5f, 1.1f), UnityEngine.Random.Range(-0.25f, 0.25f)),
                startLifetime = UnityEngine.Random.Range(2f, 3f),
                startSize = UnityEngine.Random.Range(0.35f, 0.6f),
                startColor = new Color(UnityEngine.Random.value, 1f, 1f, UnityEngine.Random.Range(0.28f, 0.42f)),
                rotation = UnityEngine.Random.Range(0f, 360f),
            }, 1);
        }
        while (mistOwed >= 1f && system.particleCount < MaxLive) {
            mistOwed -= 1f;
            Vector3 flame = flames[UnityEngine.Random.Range(0, flames.Count)];
            system.Emit(new ParticleSystem.EmitParams {
                position = flame + new Vector3(
                    UnityEngine.Random.Range(-0.9f, 0.9f), UnityEngine.Random.Range(0f, 0.8f), UnityEngine.Random.Range(-0.9f, 0.9f)),
                velocity = new Vector3(
                    UnityEngine.Random.Range(-0.2f, 0.2f), UnityEngine.Random.Range(0.1f, 0.3f), UnityEngine.Random.Range(-0.2f, 0.2f)),
                startLifetime = UnityEngine.Random.Range(3.5f, 5f),
                startSize = UnityEngine.Random.Range(1.4f, 2.2f),
                startColor = new Color(UnityEngine.Random.value, 1f, 1f, UnityEngine.Random.Range(0.07f, 0.11f)),
                rotation = UnityEngine.Random.Range(0f, 360f),
            }, 1);
        }
        if (system.particleCount >= MaxLive) {
            // Owed emissions beyond the cap would pile up and spill out the moment a
            // particle dies: keep one spare, discard the backlog.
            steamOwed = Mathf.Min(steamOwed, 1f);
            mistOwed = Mathf.Min(mistOwed, 1f);
        }
    }

    /// <summary>
    /// Deactivates and destroys the plume's object and its material; safe to call twice.
    /// </summary>
    public void Dispose() {
        // Destroy is deferred and cannot run outside play mode. Deactivating hides the plume at
        // once. Unity's null test makes a second call do nothing.
        if (root) { root.SetActive(false); if (Application.isPlaying) UnityEngine.Object.Destroy(root); else UnityEngine.Object.DestroyImmediate(root); }
        // The material belongs to no object, so destroying the root leaves it; it is destroyed
        // separately.
        if (material) { if (Application.isPlaying) UnityEngine.Object.Destroy(material); else UnityEngine.Object.DestroyImmediate(material); }
    }
}
