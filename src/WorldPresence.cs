namespace WeatherOverhaul
{
    // Whether a world is present. Gone: no world (the title screen). Waiting: a world is loading
    // and has no player yet. Playing: the player is in the world.
    internal static class WorldPresence
    {
        /// <summary>
        /// No world is Gone whatever hasPlayer says; a player only counts once a world is present.
        /// </summary>
        public static Presence Of( bool inWorld , bool hasPlayer ) => !inWorld ? Presence.Gone
            : hasPlayer ? Presence.Playing
            : Presence.Waiting;
    }
}
