using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeatherOverhaul;

/// <summary>
/// Shared, throttled scan of the scene's lights. The scene is searched at most once
/// per second and every consumer reads the same list.
/// </summary>
internal static class LampScan
{
    private const float ScanSeconds = 1f;
    private static readonly List<Light> found = [];
    private static float foundAt = float.NegativeInfinity;
    private static int version;

    // Caches per light whether its object or its root is one of this mod's own.
    private static readonly Dictionary<int, byte> ownKind = [];

    private const byte OwnObject = 1;
    private const byte OwnRoot = 2;

    /// <summary>
    /// Renews the shared list when the scan window has passed, advances the caller's
    /// `seen` toward the shared version and reports whether the list was renewed since
    /// the caller last looked.
    /// </summary>
    internal static bool Renewed(ref int seen)
    {
        float now = Time.unscaledTime;
        // A clock reading earlier than the last scan also forces a rescan, instead of waiting for
        // the window to pass.
        if (now - foundAt >= ScanSeconds || now < foundAt)
        {
            foundAt = now;
            // Wraps to 0 instead of overflowing. The version is never negative, so a caller
            // starting at -1 always sees a renewal.
            version = version == int.MaxValue ? 0 : version + 1;
            found.Clear();
            // The ownership cache is emptied with each scan, so ids of destroyed lights do not
            // pile up and renamed objects are checked again.
            ownKind.Clear();
            foreach (Light light in UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
            {
                if (Counts(light))
                {
                    found.Add(light);
                }
            }
        }

        if (seen == version)
        {
            return false;
        }

        seen = version;
        return true;
    }

    internal static void Forget()
    {
        // The next Renewed call rescans whatever time has passed.
        foundAt = float.NegativeInfinity;
        ownKind.Clear();
    }

    /// <summary>
    /// Whether a light is an enabled, active point or spot light with positive intensity
    /// and range that this mod did not create itself.
    /// </summary>
    internal static bool Counts(Light light)
    {
        if (light != null && light.enabled && light.gameObject.activeInHierarchy)
        {
            if (light.type is LightType.Point or LightType.Spot && light.intensity > 0f && light.range > 0f)
            {
                // Only the light's own object name excludes it. A light that is merely under a mod
                // root still counts.
                return (OwnKind(light) & OwnObject) == 0;
            }
        }

        return false;
    }

    /// <summary>
    /// True when a light sits under a root object this mod created.
    /// </summary>
    internal static bool UnderOwnRoot(Light light)
    {
        return light != null && (OwnKind(light) & OwnRoot) != 0;
    }

    private static byte OwnKind(Light light)
    {
        int id = light.GetInstanceID();
        if (!ownKind.TryGetValue(id, out byte kind))
        {
            // Ordinal, case-sensitive prefix checks. The result is cached per instance id until
            // the next scan.
            kind = (byte)((light.gameObject.name.StartsWith("WeatherOverhaul", StringComparison.Ordinal) ? OwnObject : 0)
                | (light.transform.root.name.StartsWith("WeatherOverhaul", StringComparison.Ordinal) ? OwnRoot : 0));
            ownKind[id] = kind;
        }

        return kind;
    }

    /// <summary>
    /// Ranks the lights within the radius of the given camera position by intensity
    /// times squared range over squared distance into the caller's list, best first.
    /// </summary>
    internal static void Rank(Vector3 camera, float radius, List<(float Rating, Light Light)> ranked)
    {
        ranked.Clear();
        foreach (Light light in found)
        {
            // Lights can be disabled or destroyed after the scan, so each one is checked again.
            if (!Counts(light))
            {
                continue;
            }

            // Squared distance. At radius 40 the limit is 1600. Example: intensity 2 and range 10
            // at 9 m rate 2 * 100 / (81 + 1), about 2.44.
            float distance = (light.transform.position - camera).sqrMagnitude;
            if (distance > radius * radius)
            {
                continue;
            }

            // +1 keeps a light at the camera from dividing by zero.
            ranked.Add((light.intensity * light.range * light.range / (distance + 1f), light));
        }

        // Descending order, so index 0 is the highest rating.
        ranked.Sort((a, b) => b.Rating.CompareTo(a.Rating));
    }
}
