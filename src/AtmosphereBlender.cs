namespace WeatherOverhaul
{
    /// <summary>
    /// Thin alias over <see cref="Eased{T}"/>: 6 s per field, 0.005 threshold on the largest
    /// per-field delta.
    /// </summary>
    internal sealed class AtmosphereBlender : Eased<AtmosphereParams>
    {
        public const float Seconds = 6f;
        public const float Threshold = 0.005f;

        /// <summary>
        /// Blends by the lerp and decides when it is done by the largest per-field difference
        /// against the threshold.
        /// </summary>
        public AtmosphereBlender()
            : base((a, b, t) => AtmosphereParams.Lerp(in a, in b, t),
                (a, b) => AtmosphereParams.Difference(in a, in b),
                Seconds, Threshold)
        {
        }
    }
}
