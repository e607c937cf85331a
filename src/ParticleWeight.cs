using UnityEngine;

namespace WeatherOverhaul;

// How much a game particle system sends, so weathers can be weighed against each other:
// the particles alive at once, by their size, over the ground they fall on.
internal static class ParticleWeight
{
    // Alive particles are rate times lifetime, but never more than the system allows; e.g.
    // 200/s for 5 s under a cap of 500 gives 500. The footprint is floored at 1, so a
    // zero-scaled shape cannot divide by zero or blow the weight up.
    public static float Of(float rate, float lifetime, int maxParticles, float size, float x, float z)
    {
        float count = Mathf.Min(maxParticles, rate * lifetime);
        return count * size * size / Mathf.Max(1f, Mathf.Abs(x * z));
    }

    // A weight against the reference's, held to 0.25..3; e.g. 6 against 2 gives 3. A missing
    // or empty reference, or a weather that sends nothing, gives 1.
    public static float Relative(float weight, float reference)
        => reference > 1e-5f && weight > 0f ? Mathf.Clamp(weight / reference, 0.25f, 3f) : 1f;
}
