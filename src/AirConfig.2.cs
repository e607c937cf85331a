/*
 * Binds every setting of the config file's Air section as public read-only entries, and keeps the
 * Haze level in step with the three settings it governs: NearHaze, NearHazeDistance and
 * FarLandsHaze. At load, HazePresets.OnLoad reconciles the saved level with the saved values, and
 * when it reports a move, the chosen level's values are written into the three. After that, two
 * handlers keep the link both ways. A new level writes its preset values, and a hand edit of one
 * of the three maps the values back to a level through HazePresets.Match. The shared _applying
 * flag stops each direction from setting off the other.
 */
using BepInEx.Configuration;
using System;

namespace WeatherOverhaul
{
    // The "Air" section of the config file.
    internal sealed class AirConfig
    {
        /// <summary>
        /// The section name used by every entry below, so all of them sit under one heading in the
        /// file.
        /// </summary>
        private const string S = "Air";
        public readonly ConfigEntry< bool > Enabled;
        public readonly ConfigEntry< AirStyle > Style;
        public readonly ConfigEntry< Haze > HazeLevel;
        /// <summary>
        /// The float entries declared with an AcceptableValueRange in the constructor are clamped
        /// to it by BepInEx, so a VisibilityScale of 20 becomes 10.
        /// </summary>
        public readonly ConfigEntry< float > VisibilityScale , NearHaze , NearHazeDistance ,
            FarLandsHaze , MistLimit , SeaMistVisibility , SeaMistHeight;
        public readonly ConfigEntry< bool > SeaMist , SeaMistOnlyAtSea , HazeInReflections;
        public readonly ConfigEntry< bool > VolumetricLight;
        public readonly ConfigEntry< float > ShaftStrength;
        public readonly ConfigEntry< float > FogDistance;
        public readonly ConfigEntry< int > FogSlices;

        // Set while the haze settings are set together, so that their own events are not taken as the player's edits.
        private bool _applying;

        /// <summary>
        /// Order matters here. HasSaved is checked before Haze is bound, and the haze logic at the
        /// end runs only once all three governed entries exist to be read and written.
        /// </summary>
        public AirConfig( ConfigFile cfg )
        {
            Enabled = ConfigLayout.BindListed( cfg , S , "Enabled" , true ,
                "Clearer air instead of the game's fog: the game's own fog colours for every biome, weather and time of day, seen 5 to 8 times further (about 6 km on a clear day, 1 km in rain); haze and fog thin out with height, mist lies in the lowlands at dawn, and the distant land and the sky's horizon dissolve into the same haze." );
            Style = ConfigLayout.BindListed( cfg , S , "AirStyle" , AirStyle.North ,
                "The sky's atmosphere. North: clean northern air with more ozone (deeper blue at dusk). Earth: the average atmosphere." );
            // Whether the file already held a Haze setting before this run bound it.
            var knewHaze = HasSaved( cfg , S , "Haze" );
            HazeLevel = ConfigLayout.BindListed( cfg , S , "Haze" , Haze.Standard ,
                "How hazy the air is: Clear, Light, Standard or Thick sets NearHaze, NearHazeDistance and FarLandsHaze together (Light and Clear: the near haze reaches farther, the far land is clearer; Thick: more of both). Changing one of them by hand makes it Custom." );
            VisibilityScale = ConfigLayout.BindListed( cfg , S , "VisibilityScale" , 1.0f , new ConfigDescription(
                "Multiplies how far one sees in every weather (below 1 thicker air, above 1 clearer).", new AcceptableValueRange< float >( 0.1f , 10.0f ) ) );
            NearHaze = ConfigLayout.BindListed( cfg , S , "NearHaze" , 0.6f , new ConfigDescription(
                "How much of the game's own haze stays on things near you (1: the game's density close by, as on its trees; less keeps more contrast), fading out by NearHazeDistance so far views stay clear. 0: the clear air alone." ,
                new AcceptableValueRange< float >( 0 , 3.0f ) ) );
            NearHazeDistance = ConfigLayout.BindListed( cfg , S , "NearHazeDistance" , 50.0f , new ConfigDescription(
                "Over how many metres the near haze fades out." , new AcceptableValueRange< float >( 50 , 1000 ) ) );
            FarLandsHaze = ConfigLayout.BindListed( cfg , S , "FarLandsHaze" , 1.0f , new ConfigDescription(
                "How much haze stays over FarLands' far land in clear weather: 1 all, 0 none. Rain, snow and fog keep all of theirs. Only with FarLands; this, not FarLands' own setting, is used while this air is on." ,
                new AcceptableValueRange< float >( 0 , 1.0f ) ) );
            MistLimit = ConfigLayout.BindListed( cfg , S , "MistLimit" , 0.8f , new ConfigDescription(
                "How much the morning mist may hide of the land however far off (the mist's optical depth along a view, softly limited). 0.8: at least about 45% of the far land's own look shows through, so its relief stays; higher thickens the distant mist towards a flat grey wall (2: about 14%). 0: no limit." ,
                new AcceptableValueRange< float >( 0 , 10.0f ) ) );
            SeaMist = ConfigLayout.BindListed( cfg , S , "SeaMist" , true ,
                "A mist over the sea: out on the water the shores a kilometre or two off sink into it while nearer ones stand out, so the sea keeps its distance (without it, with FarLands, every shore is seen for kilometres). Fades out in rain and snow, whose own haze takes over." );
            SeaMistOnlyAtSea = ConfigLayout.BindListed( cfg , S , "SeaMistOnlyAtSea" , true ,
                "The sea mist only while you are out at sea (the Ocean biome; not over lakes; it eases in and out over a few seconds); off: everywhere, on land too." );
            SeaMistVisibility = ConfigLayout.BindListed( cfg , S , "SeaMistVisibility" , 1500.0f , new ConfigDescription(
                "How far one sees through the sea mist at the water's level, metres: less is thicker.", new AcceptableValueRange< float >( 500 , 20000 ) ) );
            SeaMistHeight = ConfigLayout.BindListed( cfg , S , "SeaMistHeight" , 150.0f , new ConfigDescription(
                "Over how many metres above the sea the sea mist thins out (to about a third): low keeps the hills above it, high hides them too.", new AcceptableValueRange< float >( 5 , 200 ) ) );
            HazeInReflections = ConfigLayout.BindListed( cfg , S , "HazeInReflections" , true ,
                "The water mirrors the far shores through the same haze you see them through. Off: the reflections stay clear, as without the air (sharper, though a mirrored shore then stands out of the haze over it)." );
            VolumetricLight = ConfigLayout.BindListed( cfg , S , "VolumetricLight" , true ,
                "Light shafts in the air: the haze and fog around the view are lit by the sun or the moon with the game's shadows and the clouds' (trees, mountains and gaps in the clouds cast beams, strongest in mist and haze), with the game's own sun shafts, which now take their light from the sun and the clear sky only (the clouds no longer grey the sky through them). Off on the Low profile. Needs compute shaders." );
            ShaftStrength = ConfigLayout.BindListed( cfg , S , "ShaftStrength" , 1.0f , new ConfigDescription(
                "How deep the shadows of trees, mountains and clouds are in the air. 1: as the haze makes them (in clear air the shafts are faint, as in life); higher darkens the shadowed air more, so the shafts stand out, without making the lit air or the sky brighter, but the forest around darkens with it. 0: no shafts in the air (the game's sun shafts stay). 1 is the faintest the shafts go: values between 0 and 1 act as 1.",
                new AcceptableValueRange< float >( 0 , 20.0f ) ) );
            // For FogDistance and FogSlices, -1 is both the default and the lower bound of the
            // range, so it is the only negative value either can hold.
            FogDistance = ConfigLayout.BindListed( cfg , S , "FogDistance" , -1.0f , new ConfigDescription(
                "How far the shafts reach, metres; -1 follows the profile (Medium 128, High 256, Ultra 512).", new AcceptableValueRange< float >( -1 , 1024 ) ) );
            FogSlices = ConfigLayout.BindListed( cfg , S , "FogSlices" , -1 , new ConfigDescription(
                "Depth slices of the shaft grid; -1 follows the profile (Medium 48, High 64, Ultra 96).", new AcceptableValueRange< int >( -1 , 128 ) ) );
            bool moved;
            // This runs before either handler below is attached. Neither this assignment nor the
            // ApplyHaze on the next line sets off SyncHaze or a second ApplyHaze, so the load step
            // happens once, directly.
            HazeLevel.Value = HazePresets.OnLoad( HazeLevel.Value , knewHaze , CurrentHaze() , out moved );
            if ( moved ) ApplyHaze( HazePresets.Get( HazeLevel.Value ) );
            // Choosing a Haze level fills the three settings with its values. Editing one of them
            // by hand marks Haze as Custom, except while the values are being applied.
            HazeLevel.SettingChanged += ( s , e ) => { if ( !_applying && HazeLevel.Value != Haze.Custom ) ApplyHaze( HazePresets.Get( HazeLevel.Value ) ); };
            // These are the three entries a preset sets. cfg.SettingChanged fires for every entry
            // in the file, so the handler below reacts only when the changed entry is one of
            // these, not to HazeLevel or any other setting.
            var hazeSettings = new ConfigEntryBase[] { NearHaze , NearHazeDistance , FarLandsHaze };
            // Trace of a hand edit: the player sets NearHaze to 0.9, this handler sees NearHaze,
            // and SyncHaze sets HazeLevel to whatever Match returns. HazeLevel's own handler then
            // finds _applying set and leaves the three values alone. When a level is picked
            // instead, ApplyHaze's three writes each come back here with _applying set and are
            // skipped, so Match never sees a half-written set.
            cfg.SettingChanged += ( s , e ) => { if ( !_applying && Array.IndexOf( hazeSettings , e.ChangedSetting ) >= 0 ) SyncHaze(); };
        }

        /// <summary>
        /// A snapshot of the three preset-governed values, used at load and by SyncHaze.
        /// </summary>
        private HazeValues CurrentHaze() => new HazeValues( NearHaze.Value , NearHazeDistance.Value , FarLandsHaze.Value );

        /// <summary>
        /// Writes the three values in turn. The flag is raised first so that each write's
        /// cfg.SettingChanged skips SyncHaze, and the finally lowers it even if a handler throws,
        /// so later hand edits are still tracked.
        /// </summary>
        private void ApplyHaze( HazeValues h )
        {
            _applying = true;
            try { NearHaze.Value = h.NearHaze; NearHazeDistance.Value = h.NearHazeDistance; FarLandsHaze.Value = h.FarLandsHaze; }
            finally { _applying = false; }
        }

        /// <summary>
        /// Sets the level from the values rather than the other way round. With the flag raised,
        /// HazeLevel's handler does not write a preset back over the values that were just edited.
        /// </summary>
        private void SyncHaze()
        {
            _applying = true;
            try { HazeLevel.Value = HazePresets.Match( CurrentHaze() ); }
            finally { _applying = false; }
        }

        // Whether the config file held a saved value for a setting.
        private static bool HasSaved( ConfigFile cfg , string section , string key )
            => ConfigLayout.Saved( cfg ).ContainsKey( new ConfigDefinition( section , key ) );
    }
}
