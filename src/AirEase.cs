using System;

namespace WeatherOverhaul
{
    // Eases the air's values towards each new value over a few seconds of world time instead of
    // changing them in a single frame. The view distance eases in log space, so it changes
    // proportionally. The mist's height, the mist and the sea mist ease linearly.
    internal sealed class AirEase
    {
        /// <summary>
        /// Time constant in seconds: each step closes 1 - e^(-dt/8) of the gap, so after 8 s about
        /// 63% of a change has arrived, after 24 s about 95%.
        /// </summary>
        public const float Seconds = 8.0f;
        public float View { get; private set; }
        private bool _have;

        public float Height { get; private set; }
        public float Mist { get; private set; }

        public float Sea { get; private set; }
        public void Step( float view , float height , float mist , float dt , float sea = 0.0f )
        {
            // A NaN input, or a view that is not positive (its log is needed), drops the whole
            // step, so no eased value is ever poisoned.
            if ( float.IsNaN( view ) || float.IsNaN( height ) || float.IsNaN( mist ) || float.IsNaN( sea ) || !( view > 0 ) ) return;
            // The first usable step takes the values as they are, with no easing from zero.
            if ( !_have ) { View = view; Height = height; Mist = mist; Sea = sea; _have = true; return; }
            // A negative or NaN dt keeps the values as they are.
            if ( !( dt >= 0 ) ) return;
            // dt is capped before Exp, and a huge dt gives step 1, reaching the new values at
            // once.
            float step = 1.0f - (float)Math.Exp( -Math.Min( dt , 10000.0f ) / Seconds );
            // Eased in log space: going from 1000 m to 4000 m, halfway is 2000 m, not 2500 m.
            View = (float)Math.Exp( Math.Log( View ) + ( Math.Log( view ) - Math.Log( View ) ) * step );
            Height += ( height - Height ) * step;
            Mist += ( mist - Mist ) * step;
            Sea += ( sea - Sea ) * step;
        }

        // Forgets the eased values so the next step starts from its own.
        public void Reset() => _have = false;
    }
}
