/*
 * Holds one complete set of cloud targets as a plain value struct of floats and two Rgb colours,
 * together with the arithmetic that works on it. Lerp blends two sets field by field, and
 * MapDifference measures how far apart two sets are on the four coverage fields; CloudBlender
 * hands this pair to its Eased base. The remaining helpers each derive a single number: total
 * preset weight, how overcast the sky reads, night-layer fade, rain left under a veil, and fade-in
 * distances.
 */
using System;

namespace WeatherOverhaul
{
    internal struct CloudParams
    {
        /// <summary>
        /// Fields are stored as set, with no range checks; readers such as CloudLook.For clamp the
        /// values they use.
        /// </summary>
        public float Cumulus;
        public float Altostratus;
        public float Cumulonimbus;
        public float Rain;
        public float Cirrus;
        public float Layer;
        public float DensityMultiplier;
        public float ShapeFactor;
        public float ShapeScale;
        public float ErosionFactor;
        public float ErosionScale;
        public float MicroErosionFactor;
        public float MicroErosionScale;
        public float BottomAltitude;
        public float AltitudeRange;
        public float WindSpeed;
        public float Darkness;
        public float DeckTop;
        public Rgb Tint;
        public Rgb Glow;
        public float Storminess;
        public float Brightness;
        public float GameAnchor;
        public float GameShare;
        public float GameFloor;
        public float BaseBand;
        public float BaseShape;
        public float BaseScale;
        public float Variety;
        public float PresetSparse;
        public float PresetCloudy;
        public float PresetOvercast;
        public float PresetStormy;
        public float Veil;
        public float VeilLift;
        public float Altocumulus;
        public float AltostratusBlend;
        public float Congestus;
        public float BrightnessScale;
        public float RainDeck;

        // The rain cover left under a veil; a NaN veil counts as none.
        public static float RainCoverUnderVeil(float cover, float veil)
        {
            // A cover of 0.8 under a veil of 0.25 leaves 0.6, and a veil of 1 or more leaves none.
            return cover * (1F - Math.Min(1F, Math.Max(0F, float.IsNaN(veil) ? 0F : veil)));
        }

        /// <summary>
        /// The four preset weights are summed and capped at 1; a negative sum is not lifted to 0.
        /// </summary>
        public float PresetWeight
        {
            get
            {
                return Math.Min(1f, PresetSparse + PresetCloudy + PresetOvercast + PresetStormy);
            }
        }

        // How overcast the sky looks: stratus and rain weigh heavier than the same coverage of cumulus.
        public float Overcast
        {
            get
            {
                // Cumulus counts at 60%, so full cumulus alone reads 0.6, the same as rain or
                // altostratus of 0.6. A higher veil overrides everything else, and the result
                // never exceeds 1.
                return Math.Min(1F, Math.Max(
                    Math.Max(Math.Max(Altostratus, Rain), Math.Max(Cumulus * 0.6F, Cumulonimbus)),
                    Veil));
            }
        }

        // A night-only layer withdraws where the day itself brings an overcast: past 0.9 it fades out.
        public static float NightLayerVisibility(float overcast)
        {
            if (float.IsNaN(overcast))
            {
                return 1F;
            }

            // Smoothstep over 0.9..1: overcast 0.95 gives t 0.5 and visibility 0.5, overcast 0.9
            // or less keeps visibility at 1, and 1 or more hides the layer. NaN shows the layer
            // fully.
            float t = Math.Min(1F, Math.Max(0F, (overcast - 0.9F) / 0.1F));
            return 1F - t * t * (3F - 2F * t);
        }

        /// <summary>
        /// t is clamped first, so a blend never overshoots either end. Every field except BaseScale
        /// moves linearly, and BaseScale takes b's value even at t 0. A field left out of this
        /// initializer comes back as zero from every blend.
        /// </summary>
        public static CloudParams Lerp(in CloudParams a, in CloudParams b, float t)
        {
            t = Math.Min(1F, Math.Max(0F, t));

            return new CloudParams
            {
                Cumulus = L(a.Cumulus, b.Cumulus, t),
                Altostratus = L(a.Altostratus, b.Altostratus, t),
                Cumulonimbus = L(a.Cumulonimbus, b.Cumulonimbus, t),
                Rain = L(a.Rain, b.Rain, t),
                Cirrus = L(a.Cirrus, b.Cirrus, t),
                Layer = L(a.Layer, b.Layer, t),
                DensityMultiplier = L(a.DensityMultiplier, b.DensityMultiplier, t),
                ShapeFactor = L(a.ShapeFactor, b.ShapeFactor, t),
                ShapeScale = L(a.ShapeScale, b.ShapeScale, t),
                ErosionFactor = L(a.ErosionFactor, b.ErosionFactor, t),
                ErosionScale = L(a.ErosionScale, b.ErosionScale, t),
                MicroErosionFactor = L(a.MicroErosionFactor, b.MicroErosionFactor, t),
                MicroErosionScale = L(a.MicroErosionScale, b.MicroErosionScale, t),
                BottomAltitude = L(a.BottomAltitude, b.BottomAltitude, t),
                AltitudeRange = L(a.AltitudeRange, b.AltitudeRange, t),
                WindSpeed = L(a.WindSpeed, b.WindSpeed, t),
                Darkness = L(a.Darkness, b.Darkness, t),
                DeckTop = L(a.DeckTop, b.DeckTop, t),
                Tint = L(a.Tint, b.Tint, t),
                Glow = L(a.Glow, b.Glow, t),
                Storminess = L(a.Storminess, b.Storminess, t),
                Brightness = L(a.Brightness, b.Brightness, t),
                GameAnchor = L(a.GameAnchor, b.GameAnchor, t),
                GameShare = L(a.GameShare, b.GameShare, t),
                GameFloor = L(a.GameFloor, b.GameFloor, t),
                BaseBand = L(a.BaseBand, b.BaseBand, t),
                BaseShape = L(a.BaseShape, b.BaseShape, t),
                // A switch, not a fade.
                BaseScale = b.BaseScale,
                Variety = L(a.Variety, b.Variety, t),
                PresetSparse = L(a.PresetSparse, b.PresetSparse, t),
                PresetCloudy = L(a.PresetCloudy, b.PresetCloudy, t),
                PresetOvercast = L(a.PresetOvercast, b.PresetOvercast, t),
                PresetStormy = L(a.PresetStormy, b.PresetStormy, t),
                Veil = L(a.Veil, b.Veil, t),
                VeilLift = L(a.VeilLift, b.VeilLift, t),
                Altocumulus = L(a.Altocumulus, b.Altocumulus, t),
                AltostratusBlend = L(a.AltostratusBlend, b.AltostratusBlend, t),
                Congestus = L(a.Congestus, b.Congestus, t),
                BrightnessScale = L(a.BrightnessScale, b.BrightnessScale, t),
                RainDeck = L(a.RainDeck, b.RainDeck, t)
            };
        }

        // How far apart two sets of the values the map draws from are.
        public static float MapDifference(in CloudParams a, in CloudParams b)
        {
            // Takes the largest single gap among cumulus, altostratus, cumulonimbus and rain; no
            // other field counts, so two sets that differ only in wind read as 0. Rain of 0.5
            // against 0.9, with the rest equal, gives 0.4.
            return Math.Max(
                Math.Max(Math.Abs(a.Cumulus - b.Cumulus), Math.Abs(a.Altostratus - b.Altostratus)),
                Math.Max(Math.Abs(a.Cumulonimbus - b.Cumulonimbus), Math.Abs(a.Rain - b.Rain)));
        }

        // Where a low cloud starts fading in and over what distance: the closer the camera is below the cloud base,
        // the shorter both.
        public static void FadeIn(float bottomAltitude, float altitudeRange, float cameraAltitude, out float start, out float distance)
        {
            // A camera at or above the base still counts 50 m of clearance, which keeps both
            // outputs positive; with a range of 2000, start becomes 10 and distance 25.
            float clear = Math.Max(bottomAltitude - cameraAltitude, 50F);
            // With base 1200, range 2000 and the camera at 200, clearance is 1000, start is
            // min(400, 200) = 200 and distance is min(600, 500) = 500; start never drops below
            // 0.3.
            start = Math.Max(0.3F, Math.Min(altitudeRange * 0.2F, clear * 0.2F));
            distance = Math.Min(altitudeRange * 0.3F, clear * 0.5F);
        }

        /// <summary>
        /// Unclamped; Lerp clamps t before calling it.
        /// </summary>
        private static float L(float a, float b, float t)
        {
            return a + (b - a) * t;
        }

        private static Rgb L(Rgb a, Rgb b, float t)
        {
            // Colours blend channel by channel.
            return new Rgb(L(a.R, b.R, t), L(a.G, b.G, t), L(a.B, b.B, t));
        }
    }
}
