namespace WeatherOverhaul
{
    /// <summary>
    /// A bool, a float and an int at four bytes each give the 12 bytes noted.
    /// </summary>
    internal struct VolumeQuality                        // 12 bytes
    {
        public bool On;                     // our own gate; off leaves the far fog untouched
        /// <summary>
        /// Range and Slices only matter when On is true.
        /// </summary>
        public float Range;
        public int Slices;
    }
}
