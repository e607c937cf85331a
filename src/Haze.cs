namespace WeatherOverhaul
{
    /// <summary>How thick the atmospheric haze is.</summary>
    internal enum Haze
    {
        /// <summary>
        /// Clear through Thick run thinnest to thickest; Custom is not on that scale.
        /// </summary>
        Clear,
        Light,
        Standard,
        Thick,
        Custom,
    }
}
