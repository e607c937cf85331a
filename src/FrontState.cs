using UnityEngine;

namespace WeatherOverhaul
{
    /// <summary>
    /// None means no front is staged.
    /// </summary>
    internal enum FrontStage { None, Approaching, Passing, Dissolving }

    internal struct FrontState
    {
        public FrontStage Stage;
        /// <summary>
        /// Values between 0 and 1 place the front on the track itself.
        /// </summary>
        public float Edge;          // where along the track the front sits, 0 off one end, 1 off the other.
        public float Strength;      // the front's own peak
        public float Progress;
        public CloudRegime Next;
    }
}
