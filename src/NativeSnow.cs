using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace WeatherOverhaul;

// The game's own snow - which environment setups carry snow, and which
// particle systems each has - recorded once per environment right before
// it hides them, and handed back whole when the environment changes or
// this is disposed. Rain has its own class.
internal sealed class NativeSnow : System.IDisposable
{
    // What each renderer was set to before this hid it, by renderer handle.
    private readonly Dictionary<ParticleSystemRenderer, bool> original = [];
    // Whether a root carries snow, found once per root.
    private static readonly Dictionary<GameObject, bool> snowRoots = [];
    /// <summary>
    /// Snow roots are cached in a static map shared by all instances and never cleared. Density is
    /// cached per instance and per EnvMan.
    /// </summary>
    private readonly Dictionary<string, float> density = [];
    private readonly HashSet<GameObject> knownRoots = [];
    private EnvMan rendererOwner, profileOwner;

    public int Count => original.Count;

    // All of a named setup's snow against the game's own Snow setup,
    // cached per weather. A weather that names no setup is given the whole
    // amount.
    public float DensityFor(string weather)
    {
        var env = EnvMan.instance;
        if (!env || string.IsNullOrEmpty(weather)) return 1f;
        if (profileOwner != env)
        {
            density.Clear();
            profileOwner = env;
        }
        if (density.TryGetValue(weather, out var cached)) return cached;
        var snow = env.m_environments.FirstOrDefault(e => e.m_name == "Snow");
        var named = env.m_environments.FirstOrDefault(e => e.m_name == weather);
        // A missing Snow setup weighs zero.
        var reference = Weight(snow);
        // Both weights against the same setup.
        return (density[weather] =
            ParticleWeight.Relative(Weight(named), reference));
    }

    // What the game sends, weighed by its snow systems.
    public static float Weight(EnvSetup environment)
    {
        // Unlike rain, no distant systems are left out here.
        var total = 0f;
        foreach (var system in Systems(environment))
        {
            var emission = system.emission;
            var main = system.main;
            var shape = system.shape;
            var rate = emission.rateOverTime.Evaluate(0.5f, 0.5f) +
                emission.rateOverDistance.Evaluate(0.5f, 0.5f) * 4f;
            var area = Vector3.Scale(shape.scale, system.transform.lossyScale);
            total += ParticleWeight.Of(rate, main.startLifetime.Evaluate(0.5f, 0.5f),
                main.maxParticles, main.startSize.Evaluate(0.5f, 0.5f), area.x, area.z);
        }
        return total;
    }

    // A snow setup: one whose particle roots carry a snow system.
    public static bool HasSnow(EnvSetup environment)
    {
        if (environment?.m_psystems == null) return false;
        foreach (var root in environment.m_psystems)
        {
            if (!root) continue;
            // A root's snow check walks its children only once, then is read from the cache.
            if (!snowRoots.TryGetValue(root, out var snows))
                snowRoots[root] = snows = Systems(root).Any();
            if (snows) return true;
        }
        return false;
    }

    // Everything under the snow roots of a setup but mist, smoke and fog.
    // Whatever the setup carries that is not snow stays.
    private static IEnumerable<ParticleSystem> Systems(EnvSetup environment)
    {
        if (environment?.m_psystems == null) yield break;
        foreach (var root in environment.m_psystems)
            foreach (var system in Systems(root)) yield return system;
    }

    private static IEnumerable<ParticleSystem> Systems(GameObject root)
    {
        if (!root) yield break;
        foreach (var system in root.GetComponentsInChildren<ParticleSystem>(true))
        {
            var name = system.name.ToLowerInvariant();
            if (name.Contains("mist") || name.Contains("smoke") || name.Contains("fog")) continue;
            // A snow emitter parented somewhere odd: its own name, or its
            // root's, says what it is.
            if (root.name.IndexOf("snow", System.StringComparison.OrdinalIgnoreCase) < 0 &&
                !name.Contains("snow")) continue;
            yield return system;
        }
    }

    // Off on the snow systems of every freezing or snowing setup. Recorded
    // once per environment: a hide applied twice would shorten the list.
    public void Hide()
    {
        var env = EnvMan.instance;
        if (!env) return;
        if (rendererOwner != env) { Dispose(); rendererOwner = env; }
        foreach (var e in env.m_environments)
        {
            // Freezing setups are walked even without snow. Systems still yields only snow-named
            // emitters.
            if (e.m_psystems == null || (!e.m_isFreezing && !HasSnow(e))) continue;
            foreach (var system in e.m_psystems)
            {
                if (!system || !knownRoots.Add(system)) continue;
                foreach (var particle in Systems(system))
                {
                    var r = particle.GetComponent<ParticleSystemRenderer>();
                    // Only the first sight of a renderer is recorded, so its original state is
                    // never overwritten by the hidden one.
                    if (r && !original.ContainsKey(r)) original.Add(r, r.forceRenderingOff);
                }
            }
        }
        // This is re-applied on every call, in case something switched a renderer back on.
        foreach (var pair in original)
            if (pair.Key) pair.Key.forceRenderingOff = true;
    }

    // Every hide undone. A renderer destroyed meanwhile is skipped.
    public void Dispose()
    {
        foreach (var pair in original)
            if (pair.Key) pair.Key.forceRenderingOff = pair.Value;
        original.Clear();
        knownRoots.Clear();
        rendererOwner = null;
    }
}
