using UnityEngine;

namespace BrateRix.Shared
{
    /// <summary>
    /// Five independent values, one set per in-game day, held for that whole day.
    /// Pure logic: no Unity objects, no game types, nothing asynchronous.
    /// </summary>
    public struct DayVariation
    {
        /// <summary>Coverage. 0 is clear, 1 is overcast.</summary>
        public float CloudCover;

        /// <summary>Which shape family the day trends toward, -1 flat to +1 massive.</summary>
        public float CloudType;

        /// <summary>How much of the extra warmth reaches the sky.</summary>
        public float SunsetWarmth;

        /// <summary>Scales rain and snow, where the regime allows either.</summary>
        public float PrecipitationScale;

        /// <summary>Valley ground fog in the early morning: 0 off, 1 a full layer.</summary>
        public float MorningMist;
    }
}
