using System;

namespace WeatherOverhaul;

/// A strike the world should render: where and what.
internal enum StrikeKind { Cloud, Ground, Water }

internal struct Strike
{
    public float X, Z;           // world position, m
    public float Distance;       // from the player, m
    public float Heading;        // view rotation around the vertical axis, rad
    public float Length;         // bolt length
    public int Seed;             // Bolt fractal seed
    public int Strokes;          // bolt return strokes, after the leader, 2..4
    public float Gap;            // gap after the leader, s, 0.04..0.10
    public StrikeKind Kind;
}

/// The clock of a storm's flashing: when a strike happens and where.
///
/// Free of Unity and of time: dt, the storm's strength and the player's position are passed per
/// tick, so the cadence can be checked headless.
///
/// At full strength a storm strikes about every 5.5 s on average. Poisson rather than a timer, so
/// the flashing never settles into a rhythm a player would catch in the corner of an eye.
internal sealed class StrikePlanner
{
    public const float FullStormMeanSeconds = 5.5f;
    public const float MinDistance = 100f;
    public const float NearDistance = 300f;
    public const float MaxDistance = 10000f;
    public const float NearShare = 0.03f;    // share of cloud strikes that land inside NearDistance

    private readonly System.Random _random;

    public StrikePlanner(int seed) => _random = new System.Random(seed);

    /// Feed the dt, the storm's strength, and the player; get a strike when there is one. Poisson per
    /// second, scaled by dt and by strength: a forming storm may flash, a full one should. dt is
    /// clamped to a second so a pause is a lull, not a burst.
    public bool Tick(float dt, float strength, float playerX, float playerZ, out Strike strike)
    {
        strike = default;
        // NaN fails both the dt > 0 and strength > 0 tests, so a NaN or non-positive input means
        // no strike and consumes no random draws.
        if (!(dt > 0f) || float.IsInfinity(dt) || !(strength > 0f)
            || float.IsNaN(playerX) || float.IsNaN(playerZ) || float.IsInfinity(playerX) || float.IsInfinity(playerZ))
            return false;

        // One strike per FullStormMeanSeconds on average at full strength; strength is capped at 1,
        // dt at a second.
        float rate = Math.Min(strength, 1f) / FullStormMeanSeconds;
        // exp(-rate*dt) is the chance of no strike in dt; at full strength and dt = 1 s that is
        // exp(-1/5.5), about 0.834, so a strike comes about 17% of the time.
        double pstay = Math.Exp(-rate * Math.Min(dt, 1f));

        double flash = 1.0 - pstay;
        double roll = _random.NextDouble();
        // Comparing against 1 - pstay rather than rate*dt keeps the chance below 1 however large
        // rate*dt grows, so at most one strike comes per tick.
        if (roll >= flash)
            return false;

        // Kind first, then the strike's own geometry.
        strike.Kind = (StrikeKind)_random.Next(3);

        // Cloud strikes land beyond NearDistance, bar a NearShare inside it; ground and water
        // strikes land anywhere from MinDistance out.
        float r = strike.Kind == StrikeKind.Cloud && _random.NextDouble() < NearShare
            ? Ring(MinDistance, NearDistance)
            : Ring(strike.Kind == StrikeKind.Cloud ? NearDistance : MinDistance, MaxDistance);
        double heading = _random.NextDouble() * Math.PI * 2.0;

        strike.X = playerX + (float)Math.Cos(heading) * r;
        strike.Z = playerZ + (float)Math.Sin(heading) * r;
        float dx = strike.X - playerX;
        float dz = strike.Z - playerZ;
        // Distance is measured back from the rounded float position, so it can differ slightly
        // from r.
        strike.Distance = (float)Math.Sqrt(dx * dx + dz * dz);
        // Heading is drawn on its own, not taken from the bearing to the player.
        strike.Heading = (float)(_random.NextDouble() * Math.PI * 2.0);
        strike.Length = 3000f + 7000f * (float)_random.NextDouble();
        strike.Seed = _random.Next();
        // Next(3) gives 0..2.
        strike.Strokes = 2 + _random.Next(3);          // 2..4
        // 0.04..0.10 s.
        strike.Gap = 0.04f + 0.06f * (float)_random.NextDouble();
        return true;
    }

    /// A radius in the ring r0..r1, uniform by area rather than by radius.
    private float Ring(float r0, float r1)
    {
        // Squaring the bounds makes the draw uniform in area; with 300..10000 the median radius is
        // about 7074, not the midpoint 5150.
        return (float)Math.Sqrt(r0 * r0 + _random.NextDouble() * (r1 * r1 - r0 * r0));
    }

    private void Disc(float radius, out float dx, out float dz)
    {
        double a = _random.NextDouble() * Math.PI * 2.0;
        double b = radius * Math.Sqrt(_random.NextDouble());
        dx = (float)(Math.Cos(a) * b);
        dz = (float)(Math.Sin(a) * b);
    }
}
