namespace WeatherOverhaul;

/// A regenerated terrain chunk, and whether its heights were rebuilt (false: only its paint).
internal readonly struct TerrainChange
{
    public readonly Heightmap Chunk;
    /// <summary>
    /// False means only the paint was regenerated and the heights are as before.
    /// </summary>
    public readonly bool Heights;

    public TerrainChange(Heightmap chunk, bool heights)
    {
        Chunk = chunk;
        Heights = heights;
    }
}
