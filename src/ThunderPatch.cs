using System;
using HarmonyLib;
using UnityEngine;

namespace WeatherOverhaul;

// The game's own thunder flash: skipped while suppressed, otherwise counted and its position
// kept for the lightning module to take.
[HarmonyPatch(typeof(Thunder), "DoFlash")]
internal static class ThunderPatch
{
    public static bool Suppress;

    [HarmonyPrefix]
    private static bool Prefix(ref float ___m_strikeTimer, float ___m_strikeIntervalMin, float ___m_strikeIntervalMax)
    {
        // Not suppressed: the game's flash runs and the postfix counts it.
        if (!Suppress) return true;
        // A fresh strike timer, as the skipped flash would have set.
        ___m_strikeTimer = UnityEngine.Random.Range(___m_strikeIntervalMin, ___m_strikeIntervalMax);
        WeatherDiagnostics.GameFlashesSkipped++;
        return false;
    }

    [HarmonyPostfix]
    private static void Postfix(Vector3 ___m_flashPos)
    {
        // A skipped flash never ran, so there is no position to keep.
        if (Suppress) return;
        WeatherDiagnostics.GameFlashesRun++;
        // At most 8 wait; further flashes before the next Take are counted but their positions
        // dropped.
        if (Pending.Count < 8) Pending.Add(___m_flashPos);
    }

    private static readonly System.Collections.Generic.List<Vector3> Pending = new System.Collections.Generic.List<Vector3>();

    public static void Take(System.Collections.Generic.List<Vector3> into)
    {
        // Take hands over everything pending and empties the list, so each flash is delivered
        // once.
        into.AddRange(Pending);
        Pending.Clear();
    }

    public static void Clear() => Pending.Clear();
}
