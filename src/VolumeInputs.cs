using UnityEngine;
using BrateRix.Shared;

namespace WeatherOverhaul
{
    internal struct VolumeInputs
    {
        // Air: haze, mist, the maritime layer. The volume composites whatever it was handed.
        public AirLayer Haze;
        public AirLayer Mist;
        public AirLayer Sea;
        /// <summary>
        /// Limits Mist; Haze and Sea have no matching cap.
        /// </summary>
        public float MistCap;

        public float Water;
        /// <summary>
        /// Already linear, so no gamma conversion is needed where it is used.
        /// </summary>
        public Color FogLinear;                                 // far fog's colour, linear
        public Color SunFogLinear;

        // The haze tint's light source.
        public float GameLight;
        public Vector3 Glow;

        // The sun key's per-cell state, and its shafts.
        public Vector3 Light;
        public float Share;
        public bool Shafts;
        public Color SunLinear;
        public float PhaseG;
        public float ShaftStrength;
        public bool ShadowsOn;

        // The cookie this render's light rays are filtered through.
        public Texture Cookie;
        /// <summary>
        /// Must match the pass that drew the cookie, or the rays fall out of line with it.
        /// </summary>
        public Matrix4x4 CookieMatrix;      // the transform the state pass rendered it through
        public float CookieSize;            // world metres the cookie spans
        public Vector2 Wind;                // the cookie's, so its scrolling lines up

        public float Near, NearReach;
        public Texture FogSky;
        public Texture FogSkyRing;
        public Texture FogSkyLit;
        public Vector4 FogSkyParams;
        public Texture AirTable;
        public Texture AirHorizon;
        public Vector4 AirTableParams;

        // The game's sky fog: its level, its height band on the skybox and its share behind.
        public float GameSky, GameSkyMin, GameSkyMax;
        public float GameSkyBehind;
        // The camera's cloud layer data, so the volume sees the deck it sits in.
        public Texture CloudData;

        // The lamps' glow in the haze, 0 none.
        public float LampGlow;
        // The day's dust and the gaps of light on the ground.
        public float Dust, GapShare, GapLowLight, GapShade;
        public ShaftTuning Tuning;
        // The ground under the camera, never below the water.
        public float Ground;
        public bool Night;
        public bool Roofed;
    }
}
