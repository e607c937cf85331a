using System;

namespace WeatherOverhaul
{
    static class HazePresets
    {
        // Standard's numbers.
        public const float NearHaze = 0.6f, NearHazeDistance = 50f, FarLandsHaze = 1f;

        // The values each preset writes.
        public static HazeValues Get(Haze h)
        {
            switch (h)
            {
            case Haze.Clear:    return new HazeValues(0.4f, 290f, 0.15f);
            case Haze.Light:    return new HazeValues(0.55f, 290f, 0.35f);
            case Haze.Thick:    return new HazeValues(0.8f, 250f, 0.85f);
            // Standard and any unknown value share these numbers.
            default:            return new HazeValues(NearHaze, NearHazeDistance, 1f);
            }
        }

        // The preset whose values the settings hold, or Custom.
        public static Haze Match(HazeValues v)
        {
            foreach (Haze h in new Haze[] { Haze.Clear, Haze.Light, Haze.Standard, Haze.Thick })
            {
                if (Get(h).Equals(v)) return h;
            }
            return Haze.Custom;
        }

        // The preset at load: a saved preset in the file that differs from the preset the values match is applied
        // (apply is set); otherwise the preset the values match stands.
        public static Haze OnLoad(Haze saved, bool inFile, HazeValues current, out bool apply)
        {
            Haze match = Match(current);
            // Values matching no preset are custom and keep priority over a saved preset.
            apply = inFile && saved != Haze.Custom && match != Haze.Custom && match != saved;
            return apply ? saved : match;
        }
    }
}
