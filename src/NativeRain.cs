using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace WeatherOverhaul;

// The game's own rain - which environment setups carry rain, and which
// particle systems each has - recorded once per environment right before
// it hides them, and handed back whole when the environment changes or
// this is disposed. Snow has its own class.
internal sealed class NativeRain : System.IDisposable
{
    // What each renderer was set to before this hid it, by renderer handle.
    private readonly Dictionary<ParticleSystemRenderer, bool> original = [];
    /// <summary>
    /// This cache is tied to one EnvMan. A new instance clears it.
    /// </summary>
    private readonly Dictionary<string, float> density = [];
    private readonly HashSet<GameObject> knownRoots = [];
    private EnvMan rendererOwner, profileOwner;

    public int Count => original.Count;

    // All of a named setup's drops against the Rain setup's, cached per
    // weather. A weather that names no setup is given the whole amount.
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
        var rain = env.m_environments.FirstOrDefault(e => e.m_name == "Rain");
        // A missing setup yields null, which Weight counts as zero.
        var named = env.m_environments.FirstOrDefault(e => e.m_name == weather);
        // Both weights against the same setup.
        return (density[weather] =
            ParticleWeight.Relative(Weight(named), Weight(rain)));
    }

    // What the game sends, weighed by its drop systems; the distant ones
    // are left out.
    private static float Weight(EnvSetup environment)
    {
        var total = 0f;
        foreach (var system in Drops(environment))
        {
            // Distant systems are skipped only in the weight. Drops still yields them, so Hide
            // hides them too.
            if (system.name.IndexOf("distant", System.StringComparison.OrdinalIgnoreCase) >= 0) continue;
            var emission = system.emission;
            var main = system.main;
            var shape = system.shape;
            // Each system is evaluated at curve midpoint and halfway between its constants, with
            // per-metre emission counted four times. For example, 100 per second plus 5 per metre
            // gives 120.
            var rate = emission.rateOverTime.Evaluate(0.5f, 0.5f) +
                emission.rateOverDistance.Evaluate(0.5f, 0.5f) * 4f;
            // Only x and z are used: the ground area the drops fall over.
            var area = Vector3.Scale(shape.scale, system.transform.lossyScale);
            total += ParticleWeight.Of(rate, main.startLifetime.Evaluate(0.5f, 0.5f),
                main.maxParticles, main.startSize.Evaluate(0.5f, 0.5f), area.x, area.z);
        }
        return total;
    }

    // A rain setup: set wet, not freezing, carrying particle systems, none
    // of them snow.
    private static bool IsRain(EnvSetup e) =>
        e.m_isWet && !e.m_isFreezing && e.m_psystems != null && !NativeSnow.HasSnow(e);

    // Everything under the rain roots of a setup but splashes, mist, smoke
    // and fog. A root that names snow is left alone.
    private static IEnumerable<ParticleSystem> Drops(EnvSetup environment)
    {
        if (environment?.m_psystems == null) yield break;
        foreach (var root in environment.m_psystems)
            foreach (var system in Drops(root)) yield return system;
    }

    private static IEnumerable<ParticleSystem> Drops(GameObject root)
    {
        // Roots must name rain and must not name snow, so snow roots stay with NativeSnow.
        if (!root || root.name.IndexOf("rain", System.StringComparison.OrdinalIgnoreCase) < 0 ||
            root.name.IndexOf("snow", System.StringComparison.OrdinalIgnoreCase) >= 0) yield break;
        foreach (var system in root.GetComponentsInChildren<ParticleSystem>(true))
        {
            var name = system.name.ToLowerInvariant();
            if (!(name.Contains("splash") || name.Contains("mist") || name.Contains("smoke") ||
                name.Contains("fog")))
                yield return system;
        }
    }

    // Off on the rain setups' particle systems, recorded once per
    // environment so a hide applied twice cannot shorten the list.
    public void Hide()
    {
        var env = EnvMan.instance;
        if (!env) return;
        // A new EnvMan first restores everything hidden under the old one, then records afresh.
        if (rendererOwner != env) { Dispose(); rendererOwner = env; }
        foreach (var e in env.m_environments)
        {
            if (!IsRain(e)) continue;
            foreach (var system in e.m_psystems)
            {
                // A root already walked is skipped.
                if (!system || !knownRoots.Add(system)) continue;
                foreach (var particle in Drops(system))
                {
                    var r = particle.GetComponent<ParticleSystemRenderer>();
                    // Only the first sight of a renderer is recorded. Recording it after the hide
                    // would store "off" as its original.
                    if (r && !original.ContainsKey(r)) original.Add(r, r.forceRenderingOff);
                }
            }
        }
        // This is re-applied on every call, so a renderer switched back on is hidden again.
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
        // Cleared so the next Hide records against whatever EnvMan then exists.
        rendererOwner = null;
    }
}
