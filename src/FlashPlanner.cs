using System.Collections.Generic;
using Unity.Mathematics;

namespace WeatherOverhaul;

/// <summary>The sky's lightning flashes: bolts the game throws, chosen bolts, and in-cloud flashes drawn from a
/// world-keyed event stream while a storm is overhead. Ticker side (main thread).</summary>
internal sealed class FlashPlanner
{
    /// <summary>Concurrent flashes; past this the oldest is dropped.</summary>
    public const int MaxLive = 8;
    /// <summary>Seconds of storm per ambient flash.</summary>
    public const float SecondsPerFlash = 12f;
    /// <summary>Radius around the viewer the in-cloud flashes are collected over, metres.</summary>
    public const float AroundMetres = 15000f;

    /// <summary>
    /// The shared in-cloud event stream; changing its settings changes where and when flashes fall
    /// in every world.
    /// </summary>
    internal static readonly WorldEventStream Own = new(DayVariations.Use.CloudFlashes, 3000f,
        60d, 1.17892550438441e-10);

    private readonly System.Random _random;

    /// <summary>
    /// The seed makes game-bolt strokes and gaps repeat for the same seed.
    /// </summary>
    public FlashPlanner(int seed) => _random = new System.Random(seed);

    /// <summary>The flashes not yet expired.</summary>
    public IReadOnlyList<Flash> Live => _live;

    /// <summary>A bolt the game threw: a full flash a little above the cloud base, with a random stroke count
    /// and gap.</summary>
    public void Strike(float now, float x, float z, float cloudBase, float cloudRange)
    {
        // Flashes with no usable start or position are dropped.
        if (float.IsNaN(now) || float.IsNaN(x) || float.IsNaN(z) || float.IsInfinity(now)) return;
        Add(new Flash
        {
            X = x, Y = cloudBase + 0.25f * math.max(0f, cloudRange), Z = z,
            Radius = 2500f, Peak = 1f, Start = now,
            Strokes = 2 + _random.Next(3), Gap = 0.06f + 0.06f * Unit(),
            Source = FlashSource.GameBolt,
        });
    }

    /// <summary>A chosen bolt. Radius is kept at least 1, peak in 0..1, strokes in 1..4 and the gap
    /// non-negative.</summary>
    public void Bolt(float now, float x, float y, float z, float radius, float peak, int strokes, float gap, FlashSource source)
    {
        if (float.IsNaN(now) || float.IsNaN(x) || float.IsNaN(y) || float.IsNaN(z) || float.IsInfinity(now)) return;
        Add(new Flash
        {
            X = x, Y = y, Z = z, Radius = math.max(1f, radius),
            Peak = math.min(1f, math.max(0f, peak)), Start = now,
            Strokes = math.max(1, math.min(FlashShape.MaxStrokes, strokes)), Gap = math.max(0f, gap),
            Source = source,
        });
    }

    /// <summary>Drops the expired flashes, then, while <paramref name="stormOverhead"/>, adds the in-cloud flashes
    /// of the world interval since the last tick around <paramref name="aroundX"/>/<paramref name="aroundZ"/>,
    /// placed within the cloud layer.</summary>
    public void Tick(float now, int worldSeed, double worldNow, bool stormOverhead, float aroundX, float aroundZ, float cloudBase, float cloudRange)
    {
        if (float.IsNaN(now) || float.IsInfinity(now)) return;
        // Walking backwards lets RemoveAt run without skipping an entry.
        for (int i = _live.Count - 1; i >= 0; i--)
            if (now - _live[i].Start > FlashShape.Duration(_live[i])) _live.RemoveAt(i);
        // The window advances before the storm test, so time passed while no storm was overhead is
        // not replayed once one arrives.
        if (!_window.Advance(worldNow, out double start, out double end) || !stormOverhead) return;
        _events.Clear();
        Own.Collect(worldSeed, start, end, aroundX, aroundZ, AroundMetres, _events);
        foreach (WorldEvent e in _events)
        {
            // Each event brings its own random draws, so the same world event yields the same
            // flash on every client.
            Unity.Mathematics.Random rng = e.Draws();
            Add(new Flash
            {
                X = e.X, Y = cloudBase + (0.3f + 0.5f * rng.NextFloat()) * math.max(0f, cloudRange), Z = e.Z,
                Radius = 1500f + 1500f * rng.NextFloat(),
                Peak = 0.4f + 0.6f * rng.NextFloat(), Start = now, Strokes = 1 + rng.NextInt(FlashShape.MaxStrokes),
                Gap = 0.05f + 0.1f * rng.NextFloat(), Source = FlashSource.InCloud,
            });
        }
    }

    /// <summary>Moves the flashes started since the last call into <paramref name="into"/>.</summary>
    public void TakeStarted(List<Flash> into) { into.AddRange(_started); _started.Clear(); }

    /// <summary>The caller's <paramref name="flashes"/> / <paramref name="brightness"/> (equal length) take
    /// the <paramref name="flashes"/>.Length brightest flashes live at
    /// <paramref name="now"/>, brightest first; returns the count (ties keep the older flash first).</summary>
    public int Brightest(float now, Flash[] flashes, float[] brightness)
    {
        int capacity = System.Math.Min(flashes.Length, brightness.Length);
        int count = 0;
        foreach (Flash f in _live)
        {
            float b = FlashShape.Brightness(f, now);
            if (b <= 0f) continue;
            // An insertion sort into the caller's arrays; moving down only past strictly dimmer
            // entries keeps the earlier flash first on a tie.
            int at = System.Math.Min(count, capacity);
            while (at > 0 && brightness[at - 1] < b) at--;
            // Not bright enough to place once the arrays are full.
            if (at >= capacity) continue;
            // Entries shift one slot down, and the last one drops off when full.
            for (int i = System.Math.Min(count, capacity - 1); i > at; i--)
            {
                flashes[i] = flashes[i - 1];
                brightness[i] = brightness[i - 1];
            }
            flashes[at] = f;
            brightness[at] = b;
            if (count < capacity) count++;
        }
        return count;
    }

    /// <summary>Clears all flashes.</summary>
    public void Reset() { _live.Clear(); _started.Clear(); }

    private void Add(Flash f)
    {
        // Past eight live flashes the oldest is dropped; it still stays in the started list until
        // taken.
        if (_live.Count >= MaxLive) _live.RemoveAt(0);
        _live.Add(f);
        _started.Add(f);
    }

    private float Unit() => (float)_random.NextDouble();

    private readonly List<Flash> _live = new List<Flash>();
    private readonly List<Flash> _started = new List<Flash>();
    private readonly List<WorldEvent> _events = new List<WorldEvent>();
    private WorldTimeWindow _window;
}
