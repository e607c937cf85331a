namespace WeatherOverhaul;

/// <summary>The three numbers of a logarithmic depth coding.</summary>
internal struct DepthCoding
{
    public float X;
    public float Y;
    public float Z;

    /// <summary>
    /// Encoding and Decoding give X, Y and Z different meanings; Encode and Decode pair them.
    /// </summary>
    public DepthCoding(float x, float y, float z)
    {
        X = x;
        Y = y;
        Z = z;
    }
}
