/*
 * Per-preset profiles are built lazily once and cached, and only the weighted blend is recomputed.
 * Blended normalizes the mix and compares it with the last uploaded mix. On a change it sums the
 * weighted profiles into one shared pixel buffer and uploads that to a single lazily created
 * texture. Release destroys the texture and restores the sentinel weights, so the next call
 * rebuilds it.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace WeatherOverhaul;

/// <summary>The cloud presets' profiles as a 64-pixel lookup table over [0,1]: per sample the coverage curve,
/// a second curve and one minus a third, blended by preset weight into one texture the cloud renderer reads.</summary>
internal static class HdrpCloudPresets
{
    /// <summary>
    /// These values index Profiles directly; slot 0 is never filled.
    /// </summary>
    private const int Sparse = 1, Cloudy = 2, Overcast = 3, Stormy = 4;
    private const int LutSize = 64;
    private static readonly Color[][] Profiles = new Color[5][];
    private static readonly Color[] _blendPixels = new Color[LutSize];
    /// <summary>
    /// A starting mix that no normalized mix of non-negative weights equals.
    /// </summary>
    private static Vector4 _blendWeights = new Vector4(-1f, -1f, -1f, -1f);
    private static Texture2D _blend;

    /// <summary>The four preset weights, normalized, blended into one profile texture; rebuilt only when the
    /// normalized mix changes. A mix summing to about zero returns the last texture.</summary>
    public static Texture2D Blended(float sparse, float cloudy, float overcast, float stormy)
    {
        float u = sparse + cloudy + overcast + stormy;
        // A NaN or near-zero sum returns the previous texture, which is null before the first
        // build.
        if (!(u > 1e-4f)) return _blend;
        // For example, weights 2, 1, 1, 0 sum to 4 and normalize to 0.5, 0.25, 0.25, 0.
        Vector4 w = new Vector4(sparse, cloudy, overcast, stormy) / u;
        // A squared difference below 1e-6, about 0.001 in length, reuses the texture without an
        // upload.
        if (_blend != null && (w - _blendWeights).sqrMagnitude < 1e-6f) return _blend;
        // Add accumulates with +=, so the buffer must start at zero.
        for (int i = 0; i < LutSize; i++) _blendPixels[i] = Color.clear;
        Add(Sparse, w.x);
        Add(Cloudy, w.y);
        Add(Overcast, w.z);
        Add(Stormy, w.w);
        if (_blend == null) // Linear: the pixels hold curve values, not colors
        {
            // One pixel wide and 64 tall, half floats, no mips, and the final true makes it
            // linear.
            _blend = new Texture2D(1, LutSize, TextureFormat.RGBAHalf, false, true)
            {
                name = "WeatherOverhaul HDRP presets", filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave,
            };
        }
        _blend.SetPixels(_blendPixels);
        _blend.Apply(false, false);
        // The mix is recorded only after the upload, so a later identical request skips the
        // rebuild.
        _blendWeights = w;
        return _blend;
    }

    /// <summary>Frees the blended texture; the next request rebuilds it.</summary>
    public static void Release()
    {
        if (_blend != null) Object.Destroy(_blend);
        _blend = null;
        _blendWeights = new Vector4(-1f, -1f, -1f, -1f);
    }

    private static void Add(int preset, float weight)
    {
        // Zero, negative and NaN weights add nothing.
        if (!(weight > 0f)) return;
        var p = Profile(preset);
        for (int i = 0; i < LutSize; i++) _blendPixels[i] += p[i] * weight;
    }

    private static Color[] Profile(int preset)
    {
        if (Profiles[preset] != null) return Profiles[preset];
        AnimationCurve c, m, d;
        switch (preset)
        {
            case Sparse:
                c = new AnimationCurve(
                    new Keyframe(0f, 0f), new Keyframe(0.05f, 1f),
                    new Keyframe(0.75f, 1f), new Keyframe(1f, 0f));
                m = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(0.1f, 0.9f), new Keyframe(1f, 1f));
                d = new AnimationCurve(
                    new Keyframe(0f, 0f), new Keyframe(0.25f, 0.5f), new Keyframe(1f, 0f));
                break;
            case Cloudy:
                c = new AnimationCurve(
                    new Keyframe(0f, 0f), new Keyframe(0.15f, 1f), new Keyframe(1f, 0.1f));
                m = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(0.1f, 0.9f), new Keyframe(1f, 1f));
                d = new AnimationCurve(
                    new Keyframe(0f, 0f), new Keyframe(0.25f, 0.4f), new Keyframe(1f, 0f));
                break;
            case Overcast:
                c = new AnimationCurve(
                    new Keyframe(0f, 0f), new Keyframe(0.05f, 1f),
                    new Keyframe(0.9f, 0f), new Keyframe(1f, 0f));
                m = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(0.1f, 0.9f), new Keyframe(1f, 1f));
                d = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(1f, 0f));
                break;
            // Any index other than 1..3 gets these curves, and Blended only passes 4 here.
            default:
                c = new AnimationCurve(
                    new Keyframe(0f, 0f), new Keyframe(0.037f, 1f),
                    new Keyframe(0.6f, 1f), new Keyframe(1f, 0f));
                m = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(0.05f, 0.8f),
                    new Keyframe(0.2438f, 0.9498f), new Keyframe(0.5f, 1f),
                    new Keyframe(0.93f, 0.9268f), new Keyframe(1f, 1f));
                d = new AnimationCurve(
                    new Keyframe(0f, 0f), new Keyframe(0.1f, 0.4f), new Keyframe(1f, 0f));
                break;
        }
        Color[] pixels = new Color[LutSize];
        // A step of 1/63 puts sample 0 at t = 0 and sample 63 at t = 1 exactly.
        const float dt = 1f / 63f;
        for (int i = 0; i < LutSize; i++)
        {
            float t = dt * i;
            // The first and last samples' coverage is forced to 0 whatever the curve gives. The
            // second channel holds the second curve, and the third holds one minus the third
            // curve, each clamped to 0..1.
            float cloud = i == 0 || i == LutSize - 1 ? 0f : Mathf.Clamp01(c.Evaluate(t));
            pixels[i] = new Color(cloud, Mathf.Clamp01(m.Evaluate(t)), Mathf.Clamp01(1f - d.Evaluate(t)), 1f);
        }
        return Profiles[preset] = pixels;
    }
}
