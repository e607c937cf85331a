using UnityEngine;

namespace WeatherOverhaul;

/// World-space view rays through points of the screen, in normalized screen coordinates: the renderers interpolate
/// between the corners.
internal static class CameraRays
{
    /// The world-space ray through a screen position (0 to 1 on each axis), taking an off-centre projection matrix into account.
    public static Vector3 At(Camera cam, float x, float y)
    {
        var pm = cam.projectionMatrix;
        // Unity camera space looks down -z. The ray is left unnormalized at depth 1, so
        // interpolating linearly between the corners stays on the same plane. With a centred
        // matrix (m02 = m12 = 0), x = 1 gives 1/m00 sideways.
        var dir = new Vector3((x * 2f - 1f + pm.m02) / pm.m00, (y * 2f - 1f + pm.m12) / pm.m11, -1f);
        return cam.cameraToWorldMatrix.MultiplyVector(dir);
    }

    public static void Corners(Camera cam, out Vector3 ray00, out Vector3 ray10, out Vector3 ray01, out Vector3 ray11)
    {
        ray00 = At(cam, 0, 0);
        ray10 = At(cam, 1, 0);
        ray01 = At(cam, 0, 1);
        ray11 = At(cam, 1, 1);
    }
}
