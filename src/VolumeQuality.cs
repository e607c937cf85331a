namespace WeatherOverhaul
{
    /// <summary>
    /// A bool, a float and three ints at four bytes each give the 20 bytes noted.
    /// </summary>
    internal struct VolumeQuality                        // 20 bytes
    {
        public bool On;                     // our own gate; off leaves the far fog untouched
        /// <summary>
        /// Range and Slices only matter when On is true.
        /// </summary>
        public float Range;
        public int Slices;
        // The lamps the volume lights at most, and how many of them cast shadows.
        public int Lamps;
        public int LampShadows;
    }
}
