using UnityEngine;

namespace WeatherOverhaul
{
    /// <summary>
    /// The moon's phase on the game's own moon layer: the game's moon is
    /// hidden and its size, colour and the phase's age are handed to the
    /// shader as _WO_Moon, _WO_MoonColor and _WO_MoonAxis. Off or not
    /// applicable, the game's moon stands.
    /// </summary>
    internal static class MoonPhases
    {
        public const float Ashen = 0.06f; // the dark side's faint grey

        private static readonly int MoonId = Shader.PropertyToID("_WO_Moon");
        private static readonly int MoonColorId = Shader.PropertyToID("_WO_MoonColor");
        private static readonly int MoonAxisId = Shader.PropertyToID("_WO_MoonAxis");
        private static readonly int GameMoonSize = Shader.PropertyToID("_MoonSize");
        private static readonly int GameMoonColor = Shader.PropertyToID("_MoonColor");

        /// <summary>Hides the game's moon and sets the phased moon's values, or turns it off.</summary>
        public static void Tick(VanillaSkyLayer layer, bool on)
        {
            Material mat = layer.Original;
            EnvMan env = EnvMan.instance;
            // If any of these is missing, the game's moon is shown and _WO_Moon is zeroed.
            bool any = on && layer.Active && !layer.GivenWay
                       && env != null && env.m_dirLight != null
                       && ZNet.instance != null && mat != null && mat.HasProperty(GameMoonSize) && mat.HasProperty(GameMoonColor);
            // This runs before the early return, so turning the phases off shows the game's moon
            // again.
            layer.HideMoon(any);
            if (!any) { Off(); return; }

            // the world clock in game days, the same for every player
            double worldDay = ZNet.instance.GetTimeSeconds() / System.Math.Max(1L, env.m_dayLengthSec);
            // A diagnostics override, when set, takes precedence over the world clock.
            float age = WeatherDiagnostics.MoonAge ?? MoonCycle.Age(worldDay);
            WeatherDiagnostics.MoonAgeNow = age; // the phase-key writer's (PhaseKeys)
            Color moonColor = mat.GetColor(GameMoonColor);
            Vector3 axis = env.m_dirLight.transform.right;
            // x is the game's moon size, y the age, z the dark side's grey, and w is 1. Off writes
            // w as 0.
            Shader.SetGlobalVector(MoonId, new Vector4(mat.GetFloat(GameMoonSize), age, Ashen, 1f));
            Shader.SetGlobalVector(MoonColorId, new Vector4(moonColor.r, moonColor.g, moonColor.b, 0f));
            Shader.SetGlobalVector(MoonAxisId, new Vector4(axis.x, axis.y, axis.z, 0f));
        }

        public static void Off() { Shader.SetGlobalVector(MoonId, Vector4.zero); }
    }
}
