/*
 * Sets up an Eased over CloudParams, giving it CloudParams.Lerp to blend,
 * CloudParams.MapDifference to measure gaps, and Seconds and Threshold.
 */
namespace WeatherOverhaul
{
    internal sealed class CloudBlender : Eased<CloudParams>
    {
        public const float Seconds = 10f;

        public const float Threshold = 0.0005f;

        public CloudBlender()
            : base((a, b, t) => CloudParams.Lerp(in a, in b, t),
                (a, b) => CloudParams.MapDifference(in a, in b),
                Seconds,
                Threshold)
        {
        }
    }
}
