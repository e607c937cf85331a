namespace WeatherOverhaul
{
    /// <summary>One evaluation's whole world: the two recipes to blend, and the front
    /// between them.</summary>
    internal struct WeatherMapInput
    {
        /// <summary>
        /// A and B are the two recipes blended across the front.
        /// </summary>
        public CloudParams A;
        public CloudParams B;
        /// <summary>
        /// The front's direction as an X and Z pair.
        /// </summary>
        public float FrontDirX, FrontDirZ;
        /// <summary>
        /// FrontEdge sets where the front sits and FrontStrength how strong it is.
        /// </summary>
        public float FrontEdge, FrontStrength;
        public float PlayerMapX, PlayerMapZ;
        public float Evolve, EvolveFine;
        public float Shelf;                 // the canopy deck's near part
        public float RainCover;
        public float CoverInner;
        public float CoverOuter;
    }
}
