// Stand-in for the optional FarLands plug-in's reach (FarLands.FarLandsReach), for building and running
// WeatherOverhaul off the game: where its far land is centred, how wide it is and how far the camera moves
// before it is laid again, while it is active. A host sets them; WeatherOverhaul reads them by reflection.
namespace FarLands
{
    public static class FarLandsReach
    {
        public static bool Active { get; set; }
        public static float CenterX { get; set; }
        public static float CenterZ { get; set; }
        public static float Size { get; set; }
        public static float UpdateStep { get; set; }
    }
}
