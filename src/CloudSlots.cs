using UnityEngine;

namespace WeatherOverhaul
{
    /// <summary>Where in its sampling pattern the current cloud frame is.</summary>
    internal struct CloudFrame
    {
        public int SubPixel;
        public int Sample;
    }

    /// <summary>
    /// Nine floats at four bytes each give the 36 bytes noted.
    /// </summary>
    internal struct CloudLookValues                                // 36 bytes
    {
        public float BaseBand;              // the family's horizon limit: the ceiling erosion never reaches
        public float BaseShape;
        public float BaseScale;
        public float BaseErosion;
        public float ReliefBase;            // each family's relief noise, in world units
        public float ReliefTop;
        public float ReliefInverseSize;
        public float ReliefSoftBase;        // the low edge where active relief is allowed to breathe
        public float Gain;
    }

#if OLDER_COPIES // older repeats of CloudQuality and CloudRegime (Clouds.cs holds the built ones)
    /// <summary>How the cloud renderer spends its budget at one quality setting.</summary>
    internal struct CloudQuality
    {
        /// <summary>
        /// When true the clouds are marched at reduced resolution, which cuts per-pixel cost.
        /// </summary>
        public bool QuarterResolution;
        public int PrimarySteps;
        public int LightSteps;
        public bool MicroErosion;
        public int DomeSize;
        public int DomeSlices;
        public int DomeSteps;
        public int DomeLightSteps;
        public int ShadowSize;
        public int ShadowInterval;
    }

    /// <summary>
    /// Which weather regime a cloud sky is drawn under.
    /// </summary>
    internal enum CloudRegime
    {
        Fair, Broken, Rain, Storm, Snow, Fog, Ash, AshStorm,
        PolarClear,
        Blizzard,
    }

#endif

    /// <summary>The sky's look as drawn from the selected recipes.</summary>
    internal struct SkyLook                                        // 84 bytes
    {
        public float Brightness;
        public float Density;
        public float Shape;
        public float BaseBand;
        public float BaseShape;
        public float BaseScale;
        public float Variety;
        public float BaseScalePick;
        public float DeckShape;
        public float DeckErosion;
        public float DeckDensity;
        public float DeckDarkness;
        /// <summary>
        /// Preset and HighKind are the only ints; the other fields are floats.
        /// </summary>
        public int Preset;
        public float VariantPick;
        public float CumulusPick;
        public float BottomPick;
        public float ThicknessPick;
        public float AltostratusPick;
        public int HighKind;
        public float HighAmount;
        public float HighTurn;
    }
}
