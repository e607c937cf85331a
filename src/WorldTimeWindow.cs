namespace WeatherOverhaul
{
    // Advances a world clock step by step and returns the window of world time since the last step.
    // It returns nothing on the first step or on a time that is not finite. It also returns nothing
    // after a jump forward longer than MaxCatchUp or back longer than a minute (a load, a pause);
    // such a jump starts a fresh window. Nothing is returned either when the clock did not move forward.
    internal struct WorldTimeWindow
    {
        /// <summary>
        /// A jump forward longer than this, in seconds, is not caught up but starts a fresh window,
        /// so a load or pause never yields one long step.
        /// </summary>
        public const double MaxCatchUp = 2.0;
        private double _to;
        private bool _started;
        public bool Advance( double now , out double from , out double to )
        {
            from = to = now;
            if ( double.IsNaN( now ) || double.IsInfinity( now ) ) return false;
            // The first step, and a jump forward over MaxCatchUp or back over 60 seconds, only
            // rebase the clock and return nothing.
            if ( !_started || now - _to > MaxCatchUp || _to - now > 60.0 ) { _started = true; _to = now; return false; }
            // Also catches an unchanged time, so a returned window is never empty.
            if ( !( now > _to ) ) return false;
            from = _to; _to = now;
            return true;
        }

        public void Reset() => _started = false;
    }
}
