using HarmonyLib;
using UnityEngine;

namespace WeatherOverhaul
{
    // Keeps the weather biome from flipping at a border: while the game demands a different
    // biome sector but the player (or, when there is no living player, the camera) still
    // reaches the previous one within the hold radius, the previous sector is returned.
    [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.GetBiome))]
    internal static class BiomeBorderHold
    {
        public const float HoldRadius = 4f;
        // The camera holds across a wider band than the player.
        public const float CameraHoldRadius = 20f;

        private const int RingSamples = 8;

        private static BiomeSector _held;

        /// <summary>
        /// Any null result, disabled hold or missing generator resets the held sector to whatever
        /// the game returned.
        /// </summary>
        private static void Postfix(ref BiomeSector __result)
        {
            if (__result == null || WeatherDiagnostics.BiomeBorderHoldOff || WorldGenerator.instance == null)
            {
                _held = __result;
                return;
            }
            // The first sector seen, or the same sector again, just becomes the held one.
            if (_held == null || __result == _held) { _held = __result; return; }

            var player = Player.m_localPlayer;
            var camera = Utils.GetMainCamera();
            // A living player decides; otherwise the camera does.
            bool holds = player != null && !player.IsDead()
                ? Reaches(_held, player.transform.position, HoldRadius)
                : camera != null && Reaches(_held, camera.transform.position, CameraHoldRadius);
            // While held the game's answer is replaced, and the count shows how often that
            // happened.
            if (holds) { __result = _held; WeatherDiagnostics.BiomeBorderHolds++; return; }
            // Once the old sector is out of reach the new one is taken and held from then on.
            _held = __result;
        }

        // The point itself, then two rings of samples at half and full radius.
        private static bool Reaches(BiomeSector sector, Vector3 at, float radius)
        {
            if (WorldGenerator.instance.GetBiomeSector(at, false) == sector) return true;
            for (int ring = 1; ring <= 2; ring++)
            {
                // Ring 1 samples at half the radius and ring 2 at the full radius: 2 and 4 for the
                // player, 10 and 20 for the camera.
                float r = radius * ring * 0.5f;
                for (int k = 0; k < RingSamples; k++)
                {
                    // Eight points per ring, 45 degrees apart, so up to 17 sector lookups per
                    // call.
                    float angle = k * (2f * Mathf.PI / RingSamples);
                    var probe = new Vector3(at.x + r * Mathf.Cos(angle), at.y, at.z + r * Mathf.Sin(angle));
                    if (WorldGenerator.instance.GetBiomeSector(probe, false) == sector) return true;
                }
            }
            return false;
        }
    }
}
