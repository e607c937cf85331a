namespace BrateRix.Shared
{
    /// <summary>
    /// The named settings of the horizon haze: the near haze, its distance
    /// and the far lands' haze.
    /// </summary>
    public static class HazePresets
    {
        public const float NearHaze = 0.6f;
        public const float NearHazeDistance = 50f;

        public const float FarLandsHaze = 1.0f;

        private static HazeValues Standard
        {
            get
            {
                return new HazeValues(NearHaze, NearHazeDistance, FarLandsHaze);
            }
        }

        public static HazeValues Get(Haze h)
        {
            switch (h)
            {
                case Haze.Clear:
                    return new HazeValues(0.4f, 290f, 0.15f);
                case Haze.Light:
                    return new HazeValues(0.55f, 290f, 0.35f);
                case Haze.Thick:
                    return new HazeValues(0.8f, 250f, 0.85f);
                default:
                    return Standard;
            }
        }

        public static Haze Match(HazeValues v)
        {
            // Presets are tried in this order and the first tolerant match wins. Clear and Light
            // share a distance of 290, so they are told apart by their haze values alone.
            Haze[] named = { Haze.Clear, Haze.Light, Haze.Standard, Haze.Thick };
            foreach (Haze h in named)
            {
                if (Get(h).Equals(v))
                {
                    return h;
                }
            }
            // Values that match no preset within the tolerance of HazeValues.Equals count as
            // custom.
            return Haze.Custom;
        }

        /// <summary>
        /// The preset that follows when the file is read.
        /// <paramref name="inFile"/> is false when the file has no such
        /// setting. <paramref name="apply"/> is set when the saved preset
        /// should replace the current values; a custom preset on either
        /// side keeps the current values.
        /// </summary>
        public static Haze OnLoad(Haze saved, bool inFile, HazeValues current, out bool apply)
        {
            Haze before = Match(current);
            // A preset is applied only when the file names one and the current values match a
            // different named one. If the current values already match the saved preset, there is
            // nothing to change.
            apply = inFile && saved != Haze.Custom && before != Haze.Custom && before != saved;
            return apply ? saved : before;
        }
    }
}
