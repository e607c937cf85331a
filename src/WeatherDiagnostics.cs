/*
 * Holds process-wide diagnostic readings and switches as plain public static fields, shared by
 * every module with no locking and no reset of their own. Some fields are written as measurements:
 * TerrainGrid.Sample stores its timing, and ThunderPatch counts skipped and run game flashes.
 * Others are read as switches: SkyLightingPatch.Apply checks OvercastLightOff and
 * SkyAmbientScaleOff before working out cover and ambient scale. Fields without an initializer
 * take the language default of zero, false, null or a zeroed struct, while the ones at the end
 * start at explicit values such as white, NaN, one or an empty array.
 */
using System;
using UnityEngine;

namespace WeatherOverhaul;

public static class WeatherDiagnostics
{
    public static WeatherState Last;
    public static HardwareTier Tier;
    public static int PuddleCount;
    /// <summary>
    /// Wall time in milliseconds of the last height sampling in TerrainGrid.Sample, from a
    /// Stopwatch started once a heightmap is found; a scan that finds none leaves the previous
    /// figure in place.
    /// </summary>
    public static float LastScanMainMs;
    public static float LastScanWorkerMs;
    public static int ScanCount;
    public static int ReflectionStepsInUse;
    public static float WindowHalfInUse;
    public static int PrecipitationParticles;
    public static int NativeSnowHidden;
    public static int SnowUnseenKills;
    public static int SnowSupportKills;
    public static int SnowGroundWraps;
    public static int SnowPlainWraps;
    public static float PrecipitationDensity;
    public static bool GroundDriftVolume;
    public static float FogSkyCpuMs;
    /// <summary>
    /// Raised by one in the thunder patch's prefix each time suppression skips the game's flash;
    /// that prefix also rolls a fresh strike timer between the game's minimum and maximum interval.
    /// </summary>
    public static int GameFlashesSkipped;
    /// <summary>
    /// Raised in the postfix only when the flash ran unsuppressed. The flash position is queued as
    /// well, but at most eight wait until taken, so this count can run ahead of the queue.
    /// </summary>
    public static int GameFlashesRun;
    /// <summary>
    /// Like the other int counters here, these wrap negative past int.MaxValue under C#'s default
    /// unchecked arithmetic, and ++ is not atomic if two threads write at once.
    /// </summary>
    public static int LightningGround;
    public static int LightningCloudToCloud;
    public static int LightningInCloud;
    public static int ThunderStarted;
    public static int ThunderLoud;
    /// <summary>
    /// Delegate slots are null until assigned, so a caller must null-check or use ?.Invoke; the
    /// type fixes six arguments in the order double, int, float, float, int, float.
    /// </summary>
    public static Action<double, int, float, float, int, float> RecordStrike;
    public static Action<int, string, float, float, float> RecordThunder;
    public static float LightningBaseY;
    public static bool SkyLayerActive;
    public static float MoonAgeNow;
    public static int SkyLutRebuilds;
    public static float SkySunIlluminance;
    public static float SkyMoonIlluminance;
    /// <summary>
    /// Colour fields without an initializer start with all channels zero, which is transparent
    /// black, not white like the tints further down.
    /// </summary>
    public static Color SkyFogColor;
    public static Color SkySunFogColor;
    public static bool SkyFogApplied;
    public static int SkyMaxSamplesInUse;
    public static float SkyExposure;
    public static Vector3 SkyExposureViews;
    public static float SkyMeterVanilla;
    public static float SkyMeterOurs;
    public static bool CloudsActive;
    /// <summary>
    /// Strings with no initializer are null, unlike SkyMeterColours, which starts as a real string.
    /// </summary>
    public static string CloudRegimeName;
    public static Vector4 CloudAmounts;
    public static Vector4 CloudWind;
    public static Vector2 CloudLayer;
    public static float CloudStorminess;
    public static float CloudOvercast;
    public static string SkyLookName;
    public static int CloudMapRenders;
    public static int VanillaCloudsHidden;
    public static string CloudQualityInUse;
    /// <summary>
    /// Texture references are null until assigned; a Unity object that is later destroyed also
    /// compares equal to null through Unity's overloaded equality.
    /// </summary>
    public static Texture CloudMapTexture;
    public static Texture CloudTraceTexture;
    public static int CloudDomeSize;
    public static int CloudDomeRenders;
    public static bool CloudShadowsActive;
    public static int CloudShadowSize;
    public static string CloudCookie;
    public static int YggdrasilBehindClouds;
    public static int YggdrasilDrawn;
    public static int YggdrasilRestores;
    public static int YggdrasilSearches;
    public static int BiomeBorderHolds;
    public static bool ForecastAvailable;
    public static string ForecastNext;
    public static string FrontStage;
    public static string FrontWeather;
    public static float FrontEdge;
    public static float FrontStrength;
    public static int FlashesStarted;
    public static int FlashesLit;
    public static bool AirActive;
    public static bool AirSkyDrawn;
    public static bool AirPostFogOff;
    public static float AirVisibility;
    public static float AirHeight;
    public static float AirMist;
    public static float AirSea;
    public static float AirDensityAtCamera;
    public static float AirFadeStart;
    public static float AirFadeEnd;
    public static float AirTerrainSize;
    public static float AirGameFog;
    public static bool AirVolumetric;
    public static bool AirVolumeShadows;
    public static float AirVolumeRange;
    public static float AirVolumeShare;
    public static int AirVolumeSlices;
    public static float AirLodHide;
    public static float VanillaCloudsHideMs;
    public static Color SkyVanillaFog;
    public static float AirAfterRain;
    public static int AirLamps;
    public static int AirLampShadows;
    /// <summary>
    /// A function rather than a stored count, so each reader gets the figure computed at the moment
    /// of the call; it is null until something assigns it.
    /// </summary>
    public static Func<int> AirLampMapsDrawn;
    public static int AirLampCached;
    public static int AirLampKeptSlots;
    public static int AirLampCacheRenders;
    public static int AirLampCacheCasters;
    public static float AirLampCacheLastMs;
    public static float AirLampCacheMaxMs;
    public static float CloudSunView;
    public static float CloudSunShade;
    public static Vector4 CloudLayerShade;
    public static Vector4 CloudColumnDepths;
    public static float DayAirShare;
    public static float Stratosphere;
    public static float StratosphereDrawn;
    public static float NewColours;
    public static float WorldWetness;
    public static int RoofDripsLive;
    public static int FireSteamLive;
    public static int FlamesWatched;
    public static int RainLightsLive;
    public static int RainLightsMapped;
    public static int RainLightsHidden;
    public static int RainParticles;
    public static int NativeRainHidden;
    public static float RainDensity;
    public static OwnershipFlags OwnershipOverride;
    public static string FailModule;
    public static bool TestPass;
    /// <summary>
    /// From here on the nullable fields default to null, which HasValue tells apart from any real
    /// value including zero, while the plain bools default to false.
    /// </summary>
    public static float? PuddleFillOverride;
    /// <summary>
    /// Read by SkyLightingPatch.Apply: when true the cover counts as zero, so the directional light
    /// is scaled by the tune's strength alone and the overcast share added to the ambient is zero.
    /// </summary>
    public static bool OvercastLightOff;
    /// <summary>
    /// Also read there: when true the ambient scale stays 1 instead of easing from SkyScale to 1 as
    /// cover rises. With SkyScale 0.5 and cover 0.4, the eased value would be 1 + (0.5 - 1) * 0.6 =
    /// 0.7. With both switches on and a neutral tune, Apply returns before touching the light.
    /// </summary>
    public static bool SkyAmbientScaleOff;
    public static int? SkyBiomeOverride;
    public static float? DayAirOverride;
    public static float? SkyHazeScale;
    public static float? SkyOzoneScale;
    public static float? SkyHazeAngstrom;
    public static bool DayAirOff;
    public static bool SunSideCapOff;
    public static int? SkyRainVariant;
    public static int? SkyHighLayer;
    public static float? SkyHighLayerAmount;
    public static float? SkyDeckDarkness;
    public static float? SkyDeckDensity;
    public static float? SkyBaseShape;
    public static float? SkyBaseScale;
    public static float? SkyCloudBottom;
    public static float? SkyDeckShape;
    public static float? SkyDeckErosion;
    public static float? SkyVariety;
    public static Vector4? SkyBiomeClouds;
    public static float? MoonAge;
    public static int SkyLookShift;
    public static long? SkyLookPeriod;
    public static float? SkyVeil;
    public static float? SkyVeilStructure;
    public static float? SkyVeilBrightness;
    public static bool CloudWindHold;
    public static bool CloudMicroErosionOff;
    public static float? CloudAltitudeDistortion;
    public static bool SkyVariationOff;
    public static bool SnowKeepMeshData;
    public static bool AirBelowHorizonAsSky;
    public static bool AirShaftsOff;
    public static bool CloudAirOff;
    public static bool AirReflectionsOff;
    public static bool GameSunShaftsRawSource;
    public static bool AirShaftsView;
    public static bool AirShaftsLitView;
    public static bool SkyExposureFreeze;
    public static bool AirSkyHazeOff;
    public static float? AirGameSkyFog;
    public static bool AirSkyPixelsOff;
    public static bool FogSkyOff;
    public static bool FogSkyFreeze;
    public static bool BuiltInFogSkyOff;
    public static bool CloudGroundSunOff;
    public static int? CloudRegimeOverride;
    public static int? CloudPresetOverride;
    public static bool CloudHistoryOff;
    public static float? CloudYoungSamples;
    public static bool CloudHistoryBilinear;
    public static bool? CloudNoiseSteppedPixel;
    public static bool CloudClipOff;
    public static bool CloudHistoryLinear;
    public static bool CloudMotionView;
    public static float? CloudMotionLean;
    public static float? CloudMotionLeanPixels;
    public static float? CloudGainScale;
    public static float? CloudMinAgainstGame;
    public static float? CloudGameFloor;
    public static float? CloudShareScale;
    public static float? CloudMultiScattering;
    public static bool SnapTransitions;
    public static float? CirrusOverride;
    public static int? ExtraLayers;
    public static float? AltocumulusOverride;
    public static float? AltostratusBlendOverride;
    public static float? CongestusOverride;
    public static bool ExtraLayersOnly;
    public static bool CloudEvolveFreeze;
    public static bool BiomeBorderHoldOff;
    public static float? DayCoverOverride;
    public static float? DayCloudTypeOverride;
    public static int CloudDebugView;
    public static int CongestusBits;
    public static bool CloudDomeOff;
    public static bool CloudMapsEveryFrame;
    public static float CloudShadowDisc;
    public static float CloudShadowDiscX;
    public static float CloudShadowDiscPlane;
    public static bool YggdrasilBehindCloudsOff;
    public static bool YggdrasilHazeOn;
    public static float? YggdrasilFogScale;
    public static double? ForecastTimeOverride;
    public static float? FrontLeadOverride;
    public static bool RainShaftsOff;
    public static float? RainShaftsDensity;
    public static bool BuiltInFogGameLevel;
    public static Vector4? FlashHold;
    public static float? AirMistOverride;
    public static float? AirMistCap;
    public static bool AirMistLog;
    public static bool CloudAirWithMist;
    public static bool AirForcePostFogOn;
    public static float? LightningRate;
    public static float? LightningNearBoost;
    /// <summary>
    /// One nullable tuple, so all six values are present together or absent together, read through
    /// Value.Item1 to Item6.
    /// </summary>
    public static (int, float, float, float, float, int)? LightningStrike;
    public static Vector4? LightningGlow;
    public static float? LightningImpactPeak;
    public static float? AirAfterRainOverride;
    public static bool AirMaskView;
    public static bool AirWaterPassOff;
    public static bool CloudAirOverhead;
    public static float? SkyBaseBand;
    public static float? AltostratusOverride;
    public static float? TowersOverride;
    public static float? StratosphereOverride;
    public static float? SkyNewColours;
    /// <summary>
    /// An array with no initializer, so it is null, not empty, until assigned, unlike Modules and
    /// Puddles below.
    /// </summary>
    public static double[] CloudWindSet;
    public static bool FrontRestart;
    public static bool FrontLightOff;
    public static bool CloudStateLog;
    public static float? CloudDensityOverride;
    public static float? CloudLightStepsTemp;
    public static bool? LightStepsSquare;
    public static bool FarLightOff;
    public static bool CloudShapeBSpline;
    public static bool CloudMapBSpline;
    public static bool CloudLightNear;
    public static bool? FarCloudsStraight;
    public static bool FogSkyAsSky;
    public static bool CloudStandShader;
    public static bool LayerLowPathOff;
    public static float? LayerLowReach;
    public static bool? CloudClipByTurn;
    public static float? CloudClipFullPixels;
    public static bool? CloudClipStill;
    public static bool CloudShadowFreeze;
    public static bool CloudShadowWhole;
    public static bool CloudShadowViaCookie;
    public static bool CloudShadowWaterOff;
    public static bool CloudSunViewOff;
    public static bool SkyShadeOff;
    public static bool FogSkyLitOff;
    public static bool FogSkyNoClouds;
    public static int FogSkyRepeat;
    public static int FogSkyAirTableRepeat;
    public static bool GameSunShaftsDrawnAir;
    public static bool GameSunShaftsSunInGap;
    /// <summary>
    /// 0 draws as usual; 1 shows the shafts' source before the blur, 2 after it.
    /// </summary>
    public static int GameSunShaftsView;
    public static bool SnowCapShapeOff;
    /// <summary>
    /// Starts as a zero-length array rather than null, so Length and foreach work before any module
    /// status is stored.
    /// </summary>
    public static ModuleStatus[] Modules = new ModuleStatus[0];
    public static Vector4[] Puddles = new Vector4[0];
    /// <summary>
    /// These colours start at white, the identity under Color multiplication, the same value
    /// SkyLightingPatch uses for a neutral tint.
    /// </summary>
    public static Color SkyTint = Color.white;
    public static Color CloudSkyTint = Color.white;
    public static Color CloudSkyTintAway = Color.white;
    public static string SkyMeterColours = "";
    public static Color SkyTintAway = Color.white;
    /// <summary>
    /// Starts at NaN, which compares false with everything including itself, so test it with
    /// float.IsNaN rather than ==.
    /// </summary>
    public static float DayAir = float.NaN;
    public static float DayHue = 1f;
    /// <summary>
    /// Starts at -1, where the other int fields start at zero.
    /// </summary>
    public static int SkyMeterColourLayer = -1;
    public static float CloudGain = 1f;
    /// <summary>
    /// These counts start at 1 rather than zero, and BoltLayers starts at 3.
    /// </summary>
    public static int TestPassRepeats = 1;
    public static int CloudTraceRepeats = 1;
    public static int CloudReprojectRepeats = 1;
    public static int CloudUpsampleRepeats = 1;
    public static int BoltLayers = 3;
}
