/*
 * Finds the game's snow particle systems, rates how dense a weather's snow is, and switches those
 * systems' renderers off while our snowfall plays. Systems picks snow systems by name. HasSnow
 * chooses which environments Hide walks, and Weight feeds the ratio that DensityFor returns. Hide
 * records each renderer's own forceRenderingOff value once and Dispose writes it back. Both the
 * renderer records and the density cache are rebuilt when EnvMan.instance is replaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace WeatherOverhaul;

// ---------------------------------------------------------------------------
// The game's own snow particles, hidden while ours fall.
//
// DensityFor compares a weather's snow systems with those of the "Snow"
// environment, and our flakes scale by that ratio, measured once per weather
// and EnvMan.
// ---------------------------------------------------------------------------
internal sealed class NativeSnow : IDisposable
{
    /// <summary>
    /// Each hidden renderer, mapped to its forceRenderingOff value from before the first Hide.
    /// </summary>
    private readonly Dictionary<ParticleSystemRenderer, bool> original = new();
    private readonly Dictionary<string, float> density = new();
    /// <summary>
    /// The EnvMan instance that original and knownRoots belong to, and below it the one the density
    /// cache belongs to; when the instance changes, that data is dropped and rebuilt.
    /// </summary>
    private EnvMan rendererOwner;
    private EnvMan profileOwner;


    // ---- inventory --------------------------------------------------------

    // Few roots serve every environment: remember each root's verdict.
    private static readonly Dictionary<GameObject, bool> snowRoots = new();

    /// <summary>
    /// True once any live root holds a snow system. Each root's answer is computed once through
    /// Systems and kept in snowRoots, so later calls only look it up. A null environment or root
    /// list gives false.
    /// </summary>
    public static bool HasSnow(EnvSetup environment)
    {
        if (environment?.m_psystems == null) return false;
        foreach (GameObject root in environment.m_psystems)
        {
            if (!root) continue;
            if (!snowRoots.TryGetValue(root, out bool snow))
                snowRoots[root] = snow = Systems(root).Any();
            if (snow) return true;
        }
        return false;
    }

    private static IEnumerable<ParticleSystem> Systems(EnvSetup environment)
    {
        if (environment?.m_psystems == null) yield break;
        foreach (GameObject root in environment.m_psystems)
            foreach (ParticleSystem s in Systems(root))
                yield return s;
    }

    /// <summary>
    /// A system counts as snow when its own name or its root's name contains "snow", unless its
    /// name mentions mist, smoke or fog. Example: under a root "SnowStorm", a child "Flakes" is
    /// yielded and "FogBank" is not. Inactive children are searched too.
    /// </summary>
    private static IEnumerable<ParticleSystem> Systems(GameObject root)
    {
        if (root == null) yield break;
        foreach (ParticleSystem s in root.GetComponentsInChildren<ParticleSystem>(true))
        {
            string n = s.name.ToLowerInvariant();
            if (n.Contains("mist") || n.Contains("smoke") || n.Contains("fog"))
                continue;
            if (root.name.IndexOf("snow", StringComparison.OrdinalIgnoreCase) >= 0 ||
                n.Contains("snow"))
                yield return s;
        }
    }

    public static float Weight(EnvSetup environment)
    {
        float total = 0f;
        foreach (ParticleSystem s in Systems(environment))
        {
            ParticleSystem.EmissionModule emission = s.emission;
            ParticleSystem.MainModule main = s.main;
            ParticleSystem.ShapeModule shape = s.shape;
            // Each curve is read at its midpoint, with min and max blended half and half, and
            // distance emission counts four times. Example: 100 per second with lifetime 5 gives
            // 500 flakes, unless maxParticles is lower. Size 0.1 gives 500 × 0.01 = 5, and over a
            // 10 × 10 box that is 0.05. The area is never taken below 1.
            float rate = emission.rateOverTime.Evaluate(0.5f, 0.5f) +
                         emission.rateOverDistance.Evaluate(0.5f, 0.5f) * 4f;
            float count = Mathf.Min(main.maxParticles, rate * main.startLifetime.Evaluate(0.5f, 0.5f));
            float size = main.startSize.Evaluate(0.5f, 0.5f);
            Vector3 box = Vector3.Scale(shape.scale, s.transform.lossyScale);
            total += count * size * size / Mathf.Max(1f, Mathf.Abs(box.x * box.z));
        }
        return total;
    }

    // ---- the dial ---------------------------------------------------------

    public float DensityFor(string weather)
    {
        EnvMan envs = EnvMan.instance;
        if (!envs || string.IsNullOrEmpty(weather)) return 1f;
        if (profileOwner != envs) { density.Clear(); profileOwner = envs; }
        if (density.TryGetValue(weather, out float cached)) return cached;

        EnvSetup environment = envs.m_environments.FirstOrDefault(e => e.m_name == "Snow");
        EnvSetup current = envs.m_environments.FirstOrDefault(e => e.m_name == weather);
        float base_ = Weight(environment);
        float now = Weight(current);
        // Example: a weight of 0.1 against 0.05 gives 2, and 0.5 against 0.05 is clamped to 3. An
        // environment that isn't found weighs 0, which gives 1.
        cached = base_ > 1e-5f && now > 0f ? Mathf.Clamp(now / base_, 0.25f, 3f) : 1f;
        density[weather] = cached;
        return cached;
    }

    // ---- hide -------------------------------------------------------------

    public int Count => original.Count;

    public void Hide()
    {
        EnvMan envs = EnvMan.instance;
        if (!envs) return;
        if (rendererOwner != envs) { Dispose(); rendererOwner = envs; }
        foreach (EnvSetup env in envs.m_environments)
        {
            if (env.m_psystems == null) continue;
            bool snow = env.m_isFreezing || HasSnow(env);
            if (!snow) continue;
            foreach (GameObject root in env.m_psystems)
            {
                // Each root is scanned once until Dispose. A renderer shared by several
                // environments is recorded only once, so its value from before any hiding is kept.
                if (!root || !knownRoots.Add(root)) continue;
                foreach (ParticleSystem system in Systems(root))
                {
                    ParticleSystemRenderer renderer = system.GetComponent<ParticleSystemRenderer>();
                    if (renderer && !original.ContainsKey(renderer))
                        original.Add(renderer, renderer.forceRenderingOff);
                }
            }
        }
        // Every call switches all recorded renderers off again, skipping ones that have been
        // destroyed.
        foreach (KeyValuePair<ParticleSystemRenderer, bool> pair in original)
            if (pair.Key) pair.Key.forceRenderingOff = true;
    }

    private readonly HashSet<GameObject> knownRoots = new();

    /// <summary>
    /// Clearing knownRoots lets the next Hide record the current values afresh.
    /// </summary>
    public void Dispose()
    {
        foreach (KeyValuePair<ParticleSystemRenderer, bool> pair in original)
            if (pair.Key) pair.Key.forceRenderingOff = pair.Value;
        original.Clear();
        knownRoots.Clear();
        rendererOwner = null;
    }
}
