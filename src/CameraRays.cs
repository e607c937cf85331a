using UnityEngine;

namespace WeatherOverhaul;

/// <summary>
/// The rays through a camera, computed from its own projection and
/// camera-to-world matrices rather than from a replicated matrix.
/// </summary>
internal static class CameraRays {
    /// <summary>
    /// The world-space ray through one point of the view, x and y in 0..1 from the
    /// left and the bottom. Buffer orientation is a render decision a shader applies
    /// per pass, so the ray carries none.
    /// </summary>
    public static Vector3 At(Camera cam, float x, float y) {
        Matrix4x4 projection = cam.projectionMatrix;
        // This inverts the projection on the plane one unit in front of the eye. m02 and m12 carry
        // any off-centre shift. With a symmetric projection, x = y = 0.5 gives (0, 0, -1).
        Vector3 eye = new Vector3(
            (x * 2f - 1f + projection.m02) / projection.m00,
            (y * 2f - 1f + projection.m12) / projection.m11,
            -1f);
        // MultiplyVector ignores translation, so the result is an unnormalised direction.
        return cam.cameraToWorldMatrix.MultiplyVector(eye);
    }

    public static void Corners(Camera cam, out Vector3 ray00, out Vector3 ray10,
            out Vector3 ray01, out Vector3 ray11) {
        ray00 = At(cam, 0f, 0f);
        ray10 = At(cam, 1f, 0f);
        ray01 = At(cam, 0f, 1f);
        ray11 = At(cam, 1f, 1f);
    }
}
