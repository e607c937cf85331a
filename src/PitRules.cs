namespace WeatherOverhaul;

// ---------------------------------------------------------------------------
// What counts as a puddle: an area and a depth within bounds, and a
// bottom clear of the sea level by a margin.
// ---------------------------------------------------------------------------
internal sealed class PitRules
{
    public const float DefaultMinArea = 1f;
    public const float DefaultMaxArea = 60f;
    public float MinArea = DefaultMinArea;
    public float MaxArea = DefaultMaxArea;
    public const float DefaultMinDepth = 0.02f;
    public const float DefaultMaxDepth = 0.3f;
    public float MinDepth = DefaultMinDepth;
    public float MaxDepth = DefaultMaxDepth;
    public float WaterLevel = 30f;
    public float WaterMargin = 0.5f;

    public bool Accept(in Pit p)
    {
        // MaxDepth is not checked here; deeper pits are accepted and capped by Capped instead.
        return p.Area >= MinArea && p.Area <= MaxArea &&
               p.MaxDepth >= MinDepth &&
               p.Bottom > WaterLevel + WaterMargin;
    }

    // The spill level is where the water stands: cap it at MaxDepth above the bottom.
    public Pit Capped(Pit p)
    {
        // e.g. bottom 40.0, spill 40.8, MaxDepth 0.3: water stands at 40.3.
        p.Spill = System.Math.Min(p.Spill, p.Bottom + MaxDepth);
        return p;
    }
}
