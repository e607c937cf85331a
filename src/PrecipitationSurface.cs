using System;
using UnityEngine;

namespace WeatherOverhaul;

/// <summary>
/// Where the ground is under the falling snow. Register a function returning the height of
/// the surface directly below the point, or the passed collider height where there is none;
/// the default is the game's colliders alone. A provider that throws is dropped.
/// </summary>
public static class PrecipitationSurface
{
    public static Func<Vector3, float, float> Height;

    internal static ILog Log;

    /// <summary>
    /// Asks the registered provider for the height; with none, or after it throws, the collider
    /// height is used.
    /// </summary>
    internal static float At(Vector3 position, float colliderHeight)
    {
        Func<Vector3, float, float> height = Height;
        if (height == null) return colliderHeight;
        try { return height(position, colliderHeight); }
        catch (Exception e)
        {
            // The provider is dropped on its first exception, so it is never called again until
            // set anew.
            Height = null;
            Log?.Warn("[precipitation] the surface height provider (" + height.Method.DeclaringType?.FullName +
                      ") threw " + e.GetType().Name + ": " + e.Message + "; the drift lies on the colliders.");
            return colliderHeight;
        }
    }
}
