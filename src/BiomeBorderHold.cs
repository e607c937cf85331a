using HarmonyLib;
using UnityEngine;

namespace WeatherOverhaul;

/// Keeps the biome sector the weather was built for while the player, or without a living player
/// the camera, still stands near it, so a border crossing does not flip the weather back and forth.
[HarmonyPatch(typeof(EnvMan), "GetBiome")]
internal static class BiomeBorderHold
{
	// How far around the player, and around the camera, the held sector still counts.
	public const float HoldRadius = 4f;
	public const float CameraHoldRadius = 20f;
	private const int RingSamples = 8;

	private static BiomeSector _held;

	private static void Postfix(ref BiomeSector __result)
	{
		// Even when the hold is off, the held sector follows the game's result, so switching it
		// back on starts from the current sector.
		if (__result == null || !WeatherOverhaulPlugin.On || WeatherDiagnostics.BiomeBorderHoldOff || WorldGenerator.instance == null)
		{
			_held = __result; // the game's border crossing, not a hold's end
			return;
		}
		// The first result, or the same sector again, is only recorded.
		if (_held == null || __result == _held) { _held = __result; return; }

		Player player = Player.m_localPlayer;
		Camera cam = Utils.GetMainCamera();
		// A living player is held within 4 m; a dead or absent one falls back to the camera within
		// 20 m.
		if (player != null && !player.IsDead()
			? Reaches(_held, player.transform.position, HoldRadius)
			: cam != null && Reaches(_held, cam.transform.position, CameraHoldRadius))
		{
			__result = _held;
			WeatherDiagnostics.BiomeBorderHolds++;
			return;
		}
		// Once out of reach, the game's new sector becomes the one held.
		_held = __result;
	}

	private static bool Reaches(BiomeSector sector, Vector3 at, float radius)
	{
		if (WorldGenerator.instance.GetBiomeSector(at, false) == sector) return true;
		// Two rings of eight points 45° apart, at half and full radius: 2 m and 4 m for the
		// player, at most 17 lookups.
		for (int ring = 1; ring <= 2; ring++)
		{
			float d = radius * ring * 0.5f;
			for (int i = 0; i < RingSamples; i++)
			{
				float a = i * (2f * Mathf.PI / RingSamples);
				Vector3 p = new Vector3(at.x + d * Mathf.Cos(a), at.y, at.z + d * Mathf.Sin(a));
				if (WorldGenerator.instance.GetBiomeSector(p, false) == sector) return true;
			}
		}
		return false;
	}
}
