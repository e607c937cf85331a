// Stand-in for the two HarmonyX forms of HarmonyLib.Harmony that WeatherOverhaul calls (PatchAll(Type), UnpatchSelf);
// they hand on to Lib.Harmony 2.4.3, which lacks them, for building and running WeatherOverhaul off the game's BepInEx.
// In the global namespace: the plug-in names HarmonyLib.Harmony in full, without a using of HarmonyLib.
using System;
using HarmonyLib;

public static class HarmonyXForms
{
    public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();

    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
