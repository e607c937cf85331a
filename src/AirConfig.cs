using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using BrateRix.Shared;

namespace WeatherOverhaul
{
    /// <summary>The module's settings (<c>Air.Enabled</c> and the rest under <c>[Air]</c>).</summary>
    internal sealed class AirConfig
    {
        // Section.
        private const string S = "Air";

        private readonly ILog _log;

        public readonly ConfigEntry<bool> Enabled;
        public readonly ConfigEntry<AirStyle> Style;
        /// <summary>What <c>NearHaze</c>, <c>NearHazeDistance</c> and <c>FarLandsHaze</c> add up to, as a word: Clear, Light, Standard or Thick. Changing this sets those three;
        /// changing one of those three by hand makes this whatever word then fits, or <c>Custom</c> (which sets nothing).</summary>
        public readonly ConfigEntry<Haze> HazeLevel;
        public readonly ConfigEntry<float> VisibilityScale;
        public readonly ConfigEntry<float> VanillaFogColour;

        // Volumetric light: the haze and fog lit by the sun and the moon (trees and mountains casting shade), and the game's sun shafts over the clear air.
        public readonly ConfigEntry<bool> VolumetricLight;
        // The shafts of light through gaps: one strength on both suns, with the moon's share, the view-direction falloffs and a limit among the looks below.
        public readonly ConfigEntry<float> ShaftStrength;
        // How much fires, torches and lanterns light the haze round them.
        public readonly ConfigEntry<float> LampGlow;
        /// <summary>The default for <see cref="ShaftStrength"/>.</summary>
        internal const float ShaftStrengthDefault = 2f;
        /// <summary>How dusty today's air is for the shafts: -1 as the day has it, 0 a clean day to 1 a dusty one. With BepInEx's configuration manager it can be pinned,
        /// or any day be put on to compare how it looks.</summary>
        public readonly ConfigEntry<float> ShaftDay;
        /// <summary>How many of the gaps in trees and buildings carry a shaft: -1 as the day has it, 0 none to 1 every one. With BepInEx's
        /// configuration manager it can be pinned, or any share be put on to compare.</summary>
        public readonly ConfigEntry<float> ShaftPlaces;

        /// <summary>How closed round an opening must be for a shaft to come through it: lower, any break in the canopy; higher, only openings in dense cover
        /// (a window, a hole in a thick canopy).</summary>
        public readonly ConfigEntry<float> ShaftGapShade;

        // The day curves, as "day:value" points (cleanest first, dustiest last).
        private ConfigEntry<string> ShaftBrightnessLow, ShaftBrightnessHigh, ShaftOpeningsLow, ShaftOpeningsHigh, ShaftPatchSize;
        // The days, fades and the rest of the shafts' settings (bound in BindShafts, copied to the air's copy below).
        private ConfigEntry<float> ShaftAfterRain, ShaftAfterRainMinutes, ShaftAfterRainFillSeconds, ShaftMistDust, ShaftFadeSeconds;
        private ConfigEntry<float> ShaftMoon, ShaftSide, ShaftBack, ShaftLimit, ShaftDustHeight, ShaftDustRange;
        private ConfigEntry<float> ShaftShadeSeconds, ShaftSmoothing, ShaftShadeRadius, ShaftShadeFrom, ShaftShadeFull, ShaftGapAboveGround, ShaftWindowGain;
        private ConfigEntry<float> VolumetricShadeDay, VolumetricShadeNight, VolumetricGlow;
        /// <summary>The shafts' settings, copied from the <c>[Air]</c> entries whenever one of them changes.</summary>
        public readonly ShaftTuning Shafts = new ShaftTuning();

        public readonly ConfigEntry<float> NearHaze;
        public readonly ConfigEntry<float> NearHazeDistance;
        public readonly ConfigEntry<float> FarLandsHaze;
        public readonly ConfigEntry<float> MistLimit;
        // The sea mist: the shores off the coast sink into it while the water keeps its distance. Off in rain and snow (their haze takes over), on land unless "SeaMistOnlyAtSea".
        public readonly ConfigEntry<bool> SeaMist;
        // While the player is out at sea (the Ocean biome; land masks over); off: everywhere within the radius, on land too.
        public readonly ConfigEntry<bool> SeaMistOnlyAtSea;
        // Off: the far land the water mirrors stays as clear as without the air.
        public readonly ConfigEntry<bool> HazeInReflections;
        /// <summary>How far one sees through the sea mist at the water's level, metres.</summary>
        public readonly ConfigEntry<float> SeaMistVisibility;
        public readonly ConfigEntry<float> SeaMistHeight;
        public readonly ConfigEntry<float> FogDistance;
        public readonly ConfigEntry<int> FogSlices;

        /// <summary>
        /// Set while this class writes the haze entries itself. Without it, ApplyHaze's first write
        /// would raise cfg.SettingChanged and run SyncHaze on a half-written preset, flipping the
        /// level to Custom or another word before the other two values land. SyncHaze's own write
        /// would also have the level handler write the matched word's values back over the three.
        /// </summary>
        bool _applying;

        public AirConfig(ConfigFile cfg, ILog log = null)
        {
            // The log is optional. Without one, curve warnings are dropped.
            this._log = log;
            ConfigLayout.Group(S, "Main");
            Enabled = ConfigLayout.BindListed(cfg, S, nameof(Enabled), true, """Clearer air instead of the game's fog: the game's own fog colours for every biome, weather and time of day, seen 5 to 8 times further (about 6 km on a clear day, 1 km in rain); haze and fog thin out with height, mist lies in the lowlands at dawn, and the distant land and the sky's horizon dissolve into the same haze.""");
            // The key is "AirStyle", not the field's name. Renaming it resets players' saved
            // value.
            Style = ConfigLayout.BindListed(cfg, S, "AirStyle", AirStyle.North, "The sky's atmosphere. North: clean northern air with more ozone (deeper blue at dusk). Earth: the average atmosphere.");
            // Whether the level was saved before decides how it is reconciled with the three settings below.
            bool haveHaze = HasSaved(cfg, S, "Haze");
            // The key is "Haze", not the field's name, and the saved files use it. Renaming it
            // loses players' saved level.
            HazeLevel = ConfigLayout.BindListed(cfg, S, "Haze", Haze.Standard, "How hazy the air is: Clear, Light, Standard or Thick sets NearHaze, NearHazeDistance and FarLandsHaze together (Light and Clear: the near haze reaches farther, the far land is clearer; Thick: more of both). Changing one of them by hand makes it Custom.");
            VisibilityScale = ConfigLayout.BindListed(cfg, S, nameof(VisibilityScale), 1f, new ConfigDescription("Multiplies how far one sees in every weather (below 1 thicker air, above 1 clearer).", new AcceptableValueRange<float>(0.1f, 10f)));
            VanillaFogColour = ConfigLayout.BindListed(cfg, S, nameof(VanillaFogColour), 0.35f, new ConfigDescription("How much the fog and the haze over the land take the game's own fog colours for the biome, weather and time of day (the Plains' warm haze, the Black Forest's green-blue, the Deep North's cold blue; one colour around, another towards the sun) over the colour of the sky behind them: 0 the sky's (the Mistlands keep the game's wholly, the Ashlands half), 1 the game's in every biome. The sky low over the horizon takes the same share of the game's fog, so far land runs into it; with this module off, Sky's HorizonFog does. Around sunrise and sunset the fog gives way to the sky behind it as the sky gives up the game's colour (Sky.VanillaSkyColour), so each day's dawn and dusk keep their own colours. At 0 the haze still carries a little of the game's colour through that sky.", new AcceptableValueRange<float>(0f, 1f)));
            NearHaze = ConfigLayout.BindListed(cfg, S, nameof(NearHaze), 0.6f, new ConfigDescription("How much of the game's own haze stays on things near you (1: the game's density close by, as on its trees; less keeps more contrast), fading out by NearHazeDistance so far views stay clear. 0: the clear air alone.", new AcceptableValueRange<float>(0f, 3f)));
            // The lower bound is 50, so the near haze always fades over at least 50 metres.
            NearHazeDistance = ConfigLayout.BindListed(cfg, S, nameof(NearHazeDistance), 50f, new ConfigDescription("Over how many metres the near haze fades out.", new AcceptableValueRange<float>(50f, 1000f)));
            FarLandsHaze = ConfigLayout.BindListed(cfg, S, nameof(FarLandsHaze), 1f, new ConfigDescription("How much haze stays over FarLands' far land in clear weather: 1 all, 0 none. Rain, snow and fog keep all of theirs. Only with FarLands; this, not FarLands' own setting, is used while this air is on.", new AcceptableValueRange<float>(0f, 1f)));
            // At the default 0.8, at least about 45% of the far land's own look shows through the
            // mist, and at 2 about 14%. 0 removes the limit.
            MistLimit = ConfigLayout.BindListed(cfg, S, nameof(MistLimit), 0.8f, new ConfigDescription("How much the morning mist may hide of the land however far off (the mist's optical depth along a view, softly limited). 0.8: at least about 45% of the far land's own look shows through, so its relief stays; higher thickens the distant mist towards a flat grey wall (2: about 14%). 0: no limit.", new AcceptableValueRange<float>(0f, 10f)));
            ConfigLayout.Group(S, "Sea and water");
            SeaMist = ConfigLayout.BindListed(cfg, S, nameof(SeaMist), true, "A mist over the sea: out on the water the shores a kilometre or two off sink into it while nearer ones stand out, so the sea keeps its distance (without it, with FarLands, every shore is seen for kilometres). Fades out in rain and snow, whose own haze takes over.");
            SeaMistOnlyAtSea = ConfigLayout.BindListed(cfg, S, nameof(SeaMistOnlyAtSea), true, "The sea mist only while you are out at sea (the Ocean biome; not over lakes; it eases in and out over a few seconds); off: everywhere, on land too.");
            SeaMistVisibility = ConfigLayout.BindListed(cfg, S, nameof(SeaMistVisibility), 1500f, new ConfigDescription("How far one sees through the sea mist at the water's level, metres: less is thicker.", new AcceptableValueRange<float>(500f, 20000f)));
            SeaMistHeight = ConfigLayout.BindListed(cfg, S, nameof(SeaMistHeight), 150f, new ConfigDescription("Over how many metres above the sea the sea mist thins out (to about a third): low keeps the hills above it, high hides them too.", new AcceptableValueRange<float>(5f, 200f)));
            HazeInReflections = ConfigLayout.BindListed(cfg, S, nameof(HazeInReflections), true, "The water mirrors the far shores through the same haze you see them through. Off: the reflections stay clear, as without the air (sharper, though a mirrored shore then stands out of the haze over it).");

            ConfigLayout.Group(S, "Light shafts");
            VolumetricLight = ConfigLayout.BindListed(cfg, S, nameof(VolumetricLight), true, "Light shafts in the air: the haze and fog around the view are lit by the sun or the moon with the game's shadows and the clouds' (trees, mountains and gaps in the clouds cast beams, strongest in mist and haze), with the game's own sun shafts, which now take their light from the sun and the clear sky only (the clouds no longer grey the sky through them). Off on the Low profile. Needs compute shaders.");
            ShaftStrength = ConfigLayout.BindListed(cfg, S, nameof(ShaftStrength), ShaftStrengthDefault, new ConfigDescription("How bright the shafts of sun or moonlight are where the light comes through a gap in the trees or between buildings: a thin lit dust in them, seen from any side, in clear air too. The open sky and open fields stay as they are. Higher is brighter, lower fainter. 0: no shafts in the air (the game's sun shafts stay).", new AcceptableValueRange<float>(0f, 20f)));
            // The days drive how much light there is over what the openings light (by day the sun, by night the moon). With
            // BepInEx's configuration manager the day can be pinned, or any day be put on to compare how it looks.
            ShaftDay = ConfigLayout.BindListed(cfg, S, nameof(ShaftDay), -1f, new ConfigDescription("How dusty today's air is for the shafts: -1 as the day has it (each day its own, some clean, some dusty); 0 a clean day (a shaft in few openings) to 1 a dusty one (many, rich shafts), to see how other days look. After rain the air is dustier for a while either way. ShaftBrightnessLow / High and ShaftOpeningsLow / High set what each day gives.", new AcceptableValueRange<float>(-1f, 1f)));
            // How many of the openings carry a shaft. With BepInEx's configuration manager it can be pinned, or any share be put on to compare.
            ShaftPlaces = ConfigLayout.BindListed(cfg, S, nameof(ShaftPlaces), -1f, new ConfigDescription("How many of the gaps in trees and buildings carry a shaft: -1 as the day has it (ShaftOpeningsLow / High); 0 none to 1 every gap. The same places keep or lack theirs.", new AcceptableValueRange<float>(-1f, 1f)));
            ShaftGapShade = ConfigLayout.BindListed(cfg, S, nameof(ShaftGapShade), 0.75f, new ConfigDescription("How closed round a gap must be for a shaft to come through it: lower, any break in the canopy; higher, only openings in dense cover (a window, a hole in a thick canopy), so fewer shafts.", new AcceptableValueRange<float>(0.4f, 0.95f)));
            BindShafts(cfg);
            ConfigLayout.Group(S, "Lamps and reach");
            LampGlow = ConfigLayout.BindListed(cfg, S, nameof(LampGlow), 1f, new ConfigDescription("Fires, torches, braziers and lanterns light the haze and fog round them (seen in mist, fog and rain, most at night). 1: as much as they light the ground; higher is a stronger glow, 0 none. The glow stops at walls and roofs of buildings and at rocks. Needs VolumetricLight.", new AcceptableValueRange<float>(0f, 8f)));
            // -1 means follow the graphics profile. The range starts at -1 so that this sentinel
            // is accepted.
            FogDistance = ConfigLayout.BindListed(cfg, S, nameof(FogDistance), -1f, new ConfigDescription("How far the shafts reach, metres; -1 follows the profile (Medium 128, High 256, Ultra 512).", new AcceptableValueRange<float>(-1f, 1024f)));
            // -1 means follow the profile (Medium 48, High 64, Ultra 96 slices).
            FogSlices = ConfigLayout.BindListed(cfg, S, nameof(FogSlices), -1, new ConfigDescription("Depth slices of the shaft grid; -1 follows the profile (Medium 48, High 64, Ultra 96).", new AcceptableValueRange<int>(-1, 128)));

            // The level is reconciled with the three settings once on load; then
            //  - choosing a level (apart from Custom) writes its three values into the settings;
            //  - changing one of the three settings by hand makes the word whatever then fits.
            HazeLevel.Value = HazePresets.OnLoad(HazeLevel.Value, haveHaze, CurrentHaze(), out bool seeded);
            // The three are written only when OnLoad reports seeded. Otherwise the saved values
            // stand, whatever the level word now is.
            if (seeded) ApplyHaze(HazePresets.Get(HazeLevel.Value));
            // Registered only after the load-time reconciliation, so setting the level there
            // writes no preset. Custom writes nothing and leaves the three as they are.
            HazeLevel.SettingChanged += (s, e) => { if (!_applying && HazeLevel.Value != Haze.Custom) ApplyHaze(HazePresets.Get(HazeLevel.Value)); };
            var hazeSettings = new ConfigEntryBase[] { NearHaze, NearHazeDistance, FarLandsHaze };
            // The file raises this for every entry it holds, so only the three haze entries are
            // let through. Array.IndexOf compares references here, so the array must hold these
            // very entry objects.
            cfg.SettingChanged += (s, e) => { if (!_applying && Array.IndexOf(hazeSettings, e.ChangedSetting) >= 0) SyncHaze(); };
        }

        private void BindShafts(ConfigFile cfg)
        {
            // The numeric entries take their defaults from a fresh ShaftTuning, so changing
            // ShaftTuning's initial values changes these defaults too. The curve defaults are the
            // literal texts below and do not follow ShaftTuning.
            var defaults = new ShaftTuning();

            // Every numeric shaft setting is bound in the module's section with a clamped range.
            // Values outside min..max are clamped by BepInEx on set.
            ConfigEntry<float> Bind(string key, float value, float min, float max, string text)
                => ConfigLayout.BindListed(cfg, S, key, value, new ConfigDescription(text, new AcceptableValueRange<float>(min, max)));

            // The x label defaults to "the day". Only ShaftPatchSize passes its own, the patch's
            // area.
            ConfigEntry<string> BindCurve(string key, string value, CurveLimits limits, string y, string text, string x = "the day")
                => ConfigLayout.BindListed(cfg, S, key, value, new ConfigDescription(text, new AcceptableCurve(limits, x, y)));

            // The day curves: each day falls between a low and a high curve by its dust, so a day of many faint shafts and one of a few bright ones are drawn apart.
            ConfigLayout.Group(S, "Shaft days");
            // Points are "day:value" separated by commas, days from 0 (cleanest) to 1 (dustiest).
            // With the low default, day 0.2 gives 0.4 and day 0.5 gives 0.5; brightness 1 is the
            // shafts at ShaftStrength as set.
            ShaftBrightnessLow = BindCurve("ShaftBrightnessLow", "0:0.2, 0.2:0.4, 0.5:0.5, 0.8:0.6, 1:0.7", ShaftTuning.BrightnessLimits, "the brightness",
                "How bright the shafts are by the day's dust: the low curve the least, the high curve (ShaftBrightnessHigh) the most. Points day:value apart by commas, a smooth curve through them. The day runs from the cleanest (0) to the dustiest (1), the days spread evenly over it: 0.3 is cleaner than seven days in ten. Each patch of light takes its own brightness between the low and the high curve, evenly, and keeps it (the same curves twice: all alike); ShaftPatchSize then scales it by the patch's size. Brightness 1 is the shafts as ShaftStrength sets them, 2 twice as bright (the most), 0 none. After rain and on a misty morning the day counts dustier.", "the day");
            // For a spread between patches the high curve has to lie above the low one. With equal
            // curves every patch gets the same brightness.
            ShaftBrightnessHigh = BindCurve("ShaftBrightnessHigh", "0:0.4, 0.2:0.6, 0.5:0.7, 0.8:0.9, 1:1.1", ShaftTuning.BrightnessLimits, "the brightness",
                "How bright the shafts are by the day's dust, at the most: the high curve. Points day:value apart by commas, a smooth curve through them. The day runs from the cleanest (0) to the dustiest (1), the days spread evenly over it: 0.3 is cleaner than seven days in ten. Each patch of light takes its own brightness between the low and the high curve, evenly, and keeps it (the same curves twice: all alike); ShaftPatchSize then scales it by the patch's size. Brightness 1 is the shafts as ShaftStrength sets them, 2 twice as bright (the most), 0 none. After rain and on a misty morning the day counts dustier.", "the day");
            // The share of openings lies between this and ShaftOpeningsHigh. For day 0.5 the
            // defaults give 0.3 to 0.4 of the openings.
            ShaftOpeningsLow = BindCurve("ShaftOpeningsLow", "0:0.1, 0.2:0.2, 0.5:0.3, 0.8:0.4, 1:0.6", ShaftTuning.OpeningsLimits, "the share", "How many of the openings in trees and buildings carry a shaft by the day's dust: the low curve the least, the high curve (ShaftOpeningsHigh) the most. Points day:value apart by commas, a smooth curve through them. The day runs from the cleanest (0) to the dustiest (1), the days spread evenly over it: 0.3 is cleaner than seven days in ten. Drawn apart from the brightness (a day of many faint shafts, or of a few bright ones). Each day falls somewhere between the low and the high curve, its own place (the same curves twice: no spread). 0 none, 1 every one. The same openings keep or lack theirs. ShaftPlaces, when set, stands for both curves.", "the day");
            ShaftOpeningsHigh = BindCurve("ShaftOpeningsHigh", "0:0.2, 0.2:0.3, 0.5:0.4, 0.8:0.6, 1:0.8", ShaftTuning.OpeningsLimits, "the share",
                "How many of the openings carry a shaft by the day's dust, at the most: the high curve. Points day:value apart by commas, a smooth curve through them. The day runs from the cleanest (0) to the dustiest (1), the days spread evenly over it: 0.3 is cleaner than seven days in ten. Each day falls somewhere between the low and the high curve, its own place (the same curves twice: no spread). 0 none, 1 every one. The same openings keep or lack theirs. ShaftPlaces, when set, stands for both curves.", "the day");
            // How the air feeds the days: dustier for a while after the sky empties out, and along a misty morning.
            ConfigLayout.Group(S, "Shaft after rain and mist");
            ShaftAfterRain = Bind("ShaftAfterRain", defaults.AfterRain, 0f, 1f, "After rain the damp air shows more shafts, as on a dustier day: how dusty just after a downpour (0 no change; 1 as the dustiest day). A shorter or lighter rain gives less, and it fades as the air dries (ShaftAfterRainMinutes).");
            ShaftAfterRainMinutes = Bind("ShaftAfterRainMinutes", defaults.AfterRainMinutes, 0f, 120f, "Minutes the air takes to dry after rain, its extra shafts fading over them (real minutes).");
            ShaftAfterRainFillSeconds = Bind("ShaftAfterRainFillSeconds", defaults.AfterRainFillSeconds, 1f, 600f, "Seconds of a downpour the air takes to become wholly damp.");
            ShaftMistDust = Bind("ShaftMistDust", defaults.MistDust, 0f, 5f, "How much a misty morning brightens the shafts: their light times 1 + this in a full mist (0: no change).");
            // The openings: the brightness by a patch's size, how high gaps are looked for, the window boost and the fade.
            // By default the big sunny patches dim, and past the limit none have a shaft (the clearings a forest opens onto).
            ConfigLayout.Group(S, "Shaft openings");
            // Here x is a patch's area in square metres, not a day. With the default, a single gap
            // of about 9 sq. m and any patch up to 50 keep their full brightness, and a patch of
            // 90 or more gets none.
            ShaftPatchSize = BindCurve("ShaftPatchSize", "0:1, 50:1, 90:0", ShaftTuning.PatchSizeLimits, "the brightness", "How bright a shaft is by the size of its patch of light on the ground (gaps side by side join into one patch, which has a shaft or not as a whole): points area:times apart by commas, the area in square metres (a gap is some 9; a forest's patches some 9 to 300), times the brightness it has (ShaftBrightnessLow / High). 1 no change; lower dims the large patches, or the small ones. By default a patch over 90 sq. m (a clearing, a forest's sunlit edge) has none.", "the patch's area, sq. m");
            ShaftGapAboveGround = Bind("ShaftGapAboveGround", defaults.GapAboveGround, 1f, 24f, "Metres above the ground or a floor up to which gaps in the canopy or a roof are looked for: higher finds openings in a tall canopy too, lower only those close over you.");
            ShaftWindowGain = Bind("ShaftWindowGain", defaults.WindowGain, 0f, 8f, "How much brighter a shaft is through an opening closed all round close by (a window, a hole in a thick canopy) than through a gap at a canopy's edge (0: the same).");
            ShaftFadeSeconds = Bind("ShaftFadeSeconds", defaults.FadeSeconds, 0.1f, 30f, "Seconds a shaft takes to come in or go as the sun moves and openings open or close (longer: calmer, slower to follow).");
            // The look: the moon's brightness, the shafts out by their side (and against the sun), how high a shaft may glare, how high and far they fade, and how they are spread over time.
            ConfigLayout.Group(S, "Shaft look");
            ShaftMoon = Bind("ShaftMoon", defaults.Moon, 0f, 2f, "How bright the moon's shafts are against the sun's (1 as bright).");
            ShaftSide = Bind("ShaftSide", defaults.Side, 0f, 1f, "How bright a shaft looks from its side, against looking along it towards the sun (1 the same; lower, seen mostly towards the light).");
            ShaftBack = Bind("ShaftBack", defaults.Back, 0f, 1f, "How bright a shaft looks with the sun behind you, against looking towards it.");
            ShaftLimit = Bind("ShaftLimit", defaults.Limit, 0.01f, 1f, "The brightest a shaft gets however strong (ShaftStrength), at brightness 1 (ShaftBrightnessLow / High scale it with the rest): higher lets strong shafts glare white.");
            ShaftDustHeight = Bind("ShaftDustHeight", defaults.DustHeight, 1f, 100f, "Metres above the ground over which the shafts fade out upwards (low: bright among the trunks, faint by the treetops).");
            ShaftDustRange = Bind("ShaftDustRange", defaults.DustRange, 1f, 500f, "Metres away over which the shafts fade out along the view (low: only the near ones shine).");
            ShaftShadeSeconds = Bind("ShaftShadeSeconds", defaults.ShadeSeconds, 0.1f, 10f, "Seconds the shafts take to come in as you step into the shade of trees or under a roof, and to go as you step out.");
            ShaftShadeRadius = Bind("ShaftShadeRadius", defaults.ShadeRadius, 1f, 64f, "Metres round you whose shade decides whether the shafts show: they show once you stand among trees or under a roof, not from the open in front of a forest.");
            ShaftShadeFrom = Bind("ShaftShadeFrom", defaults.ShadeFrom, 0f, 1f, "How much of the ground round you must be in shade for the shafts to begin to show (0: they show from the open too).");
            ShaftShadeFull = Bind("ShaftShadeFull", defaults.ShadeFull, 0f, 1f, "How much of the ground round you must be in shade for the shafts to show in full (a forest floor is some 70-90% in shade).");
            ShaftSmoothing = Bind("ShaftSmoothing", defaults.Smoothing, 0f, 2f, "Seconds over which the shafts are smoothed from frame to frame: longer is calmer and softer but lags as leaves sway; 0 none (grainier).");
            ConfigLayout.Group(S, "Volumetric light");
            VolumetricShadeDay = Bind("VolumetricShadeDay", defaults.DayShare, 0f, 1f, "How much of the haze's light by day comes straight from the sun and so goes dark in the shade of trees, hills and buildings: higher, darker shade in the haze and more contrast with the lit air (0.7 darkened forests); 0 an evenly lit haze. Needs VolumetricLight.");
            VolumetricShadeNight = Bind("VolumetricShadeNight", defaults.NightShare, 0f, 1f, "The same by the moon's light.");
            VolumetricGlow = Bind("VolumetricGlow", defaults.Glow, 0f, 5f, "How much brighter the lit air looks towards the sun or the moon than to the side (shafts show as bright beams towards the light; 0 even all round).");
            // Every entry copied in ReadShafts has to be listed here. One left out is read at load
            // but never refreshed when changed in game.
            var all = new ConfigEntryBase[] { ShaftBrightnessLow, ShaftBrightnessHigh, ShaftOpeningsLow, ShaftOpeningsHigh, ShaftPatchSize, ShaftAfterRain, ShaftAfterRainMinutes, ShaftAfterRainFillSeconds, ShaftMistDust, ShaftFadeSeconds,
                ShaftMoon, ShaftSide, ShaftBack, ShaftLimit, ShaftDustHeight, ShaftDustRange, ShaftShadeSeconds, ShaftSmoothing, ShaftShadeRadius, ShaftShadeFrom, ShaftShadeFull, ShaftGapAboveGround, ShaftWindowGain,
                VolumetricShadeDay, VolumetricShadeNight, VolumetricGlow };
            // Read once before the handler is hooked, so Shafts reflects the file from the start
            // rather than only after the first change.
            ReadShafts();
            // Any change among these entries re-reads all of them. ReadShafts writes nothing back
            // to the config, so it needs no _applying guard.
            cfg.SettingChanged += (s, e) => { if (System.Array.IndexOf(all, e.ChangedSetting) >= 0) ReadShafts(); };
        }

        /// <summary>The <c>[Air]</c> settings that tune the shafts, copied into <see cref="Shafts"/>.</summary>
        private void ReadShafts()
        {
            var t = Shafts;
            t.BrightnessLow = ReadCurve(ShaftBrightnessLow, ShaftTuning.BrightnessLimits, t.BrightnessLow);
            t.BrightnessHigh = ReadCurve(ShaftBrightnessHigh, ShaftTuning.BrightnessLimits, t.BrightnessHigh);
            t.OpeningsLow = ReadCurve(ShaftOpeningsLow, ShaftTuning.OpeningsLimits, t.OpeningsLow);
            t.OpeningsHigh = ReadCurve(ShaftOpeningsHigh, ShaftTuning.OpeningsLimits, t.OpeningsHigh);
            t.PatchSize = ReadCurve(ShaftPatchSize, ShaftTuning.PatchSizeLimits, t.PatchSize);
            t.AfterRain = ShaftAfterRain.Value;
            t.AfterRainMinutes = ShaftAfterRainMinutes.Value;
            t.AfterRainFillSeconds = ShaftAfterRainFillSeconds.Value;
            t.MistDust = ShaftMistDust.Value;
            t.FadeSeconds = ShaftFadeSeconds.Value;
            t.Moon = ShaftMoon.Value;
            t.Side = ShaftSide.Value;
            t.Back = ShaftBack.Value;
            t.Limit = ShaftLimit.Value;
            t.DustHeight = ShaftDustHeight.Value;
            t.DustRange = ShaftDustRange.Value;
            t.ShadeSeconds = ShaftShadeSeconds.Value;
            t.Smoothing = ShaftSmoothing.Value;
            t.ShadeRadius = ShaftShadeRadius.Value;
            t.ShadeFrom = ShaftShadeFrom.Value;
            t.ShadeFull = ShaftShadeFull.Value;
            t.GapAboveGround = ShaftGapAboveGround.Value;
            t.WindowGain = ShaftWindowGain.Value;
            t.DayShare = VolumetricShadeDay.Value;
            t.NightShare = VolumetricShadeNight.Value;
            t.Glow = VolumetricGlow.Value;
        }

        /// <summary>Reads <paramref name="entry"/>, keeping <paramref name="kept"/> while the text does not parse and putting one warning in the log per such text.</summary>
        private Curve ReadCurve(ConfigEntry<string> entry, CurveLimits limits, Curve kept)
        {
            if (Curve.TryParse(entry.Value, limits, out var curve, out var why))
            {
                // A successful parse clears the record, so the same faulty text entered after a
                // good one warns again.
                _curveWarned.Remove(entry);
                return curve;
            }
            // Warns once per distinct faulty text of an entry. Entering the same faulty text again
            // logs nothing, while a different faulty text warns again.
            if (!_curveWarned.TryGetValue(entry, out var warned) || warned != entry.Value)
            {
                _curveWarned[entry] = entry.Value;
                // With no log given nothing is written, but the faulty text is still recorded and
                // the kept curve still returned.
                _log?.Warn($"Air.{entry.Definition.Key} \"{entry.Value}\": {why}; keeping {kept}");
            }
            // On the first read the kept curve is the one Shafts started with, not the default
            // text bound for that entry. A faulty curve already in the file at start therefore
            // gives ShaftTuning's own curve.
            return kept;
        }

        /// <summary>
        /// Maps each curve entry to the last faulty text warned about for it. An entry is present
        /// only while its text fails to parse.
        /// </summary>
        private readonly Dictionary<ConfigEntryBase, string> _curveWarned = new Dictionary<ConfigEntryBase, string>();

        private HazeValues CurrentHaze() => new HazeValues(NearHaze.Value, NearHazeDistance.Value, FarLandsHaze.Value);

        /// <summary>What this module seeds once for a fresh install: the three settings of the haze level (none while it is Custom).</summary>
        internal PresetDefaults Defaults => new PresetDefaults()
            .Add(() => HazeLevel.Value != Haze.Custom ? HazeSettings(HazePresets.Get(HazeLevel.Value)) : default);

        /// <summary>
        /// The order is NearHaze, NearHazeDistance, FarLandsHaze. Each value is boxed and assigned
        /// through BoxedValue, so its type must be the entries' float.
        /// </summary>
        private (ConfigEntryBase, object)[] HazeSettings(HazeValues h)
            => new (ConfigEntryBase, object)[] { (NearHaze, h.NearHaze), (NearHazeDistance, h.NearHazeDistance), (FarLandsHaze, h.FarLandsHaze) };

        private void ApplyHaze(HazeValues h)
        {
            // The finally resets the flag even if a SettingChanged subscriber throws. Otherwise
            // haze syncing would stay off for the rest of the session.
            _applying = true;
            // Each write goes through the entry's Value setter, so it is clamped to that entry's
            // range (NearHaze 0-3, NearHazeDistance 50-1000, FarLandsHaze 0-1). A preset value
            // outside a range is stored clamped, and Match may later not find that level from it.
            try { foreach (var (entry, value) in HazeSettings(h)) entry.BoxedValue = value; }
            finally { _applying = false; }
        }

        /// <summary>Something changed one of the three settings: whatever word now fits (Custom when none does).</summary>
        private void SyncHaze()
        {
            _applying = true;
            // Guarded so the level handler does not write the matched word's values back onto the
            // three.
            try { HazeLevel.Value = HazePresets.Match(CurrentHaze()); }
            finally { _applying = false; }
        }

        private static bool HasSaved(ConfigFile cfg, string section, string key)
            => ConfigLayout.Saved(cfg).ContainsKey(new ConfigDefinition(section, key));
    }
}
