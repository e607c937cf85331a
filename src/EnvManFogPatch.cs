/*
 * Stores the game's fog colour, sun fog colour and density so they can be put back, and lets
 * modules hear when a capture has happened. Handlers are raised through SafeEvents, and any
 * handler that throws is unsubscribed and logged.
 */
using System;
using UnityEngine;

namespace WeatherOverhaul;

/// <summary>The game's own fog, kept before the mod draws over it.</summary>
internal static class EnvManFogPatch
{
	/// <summary>
	/// These stay gray until the first capture and return to gray in LeaveWorld.
	/// </summary>
	public static Color VanillaFog = Color.gray;
	public static Color VanillaSunFog = Color.gray;
	public static float VanillaDensity;
	public static bool Have;

	internal static ILog Log;

	public static event Action Captured;

	static readonly int SunFogId = Shader.PropertyToID("_SunFogColor");
	static readonly HandlerList CapturedList = new();

	internal static void Capture(EnvMan env)
	{
		VanillaFog = RenderSettings.fogColor;
		VanillaDensity = RenderSettings.fogDensity;
		// Capture reads the sun fog from EnvMan, while CaptureScene reads the shader global
		// instead.
		VanillaSunFog = env.GetSunFogColor();
		Have = true;
	}

	internal static void CaptureScene()
	{
		VanillaFog = RenderSettings.fogColor;
		VanillaDensity = RenderSettings.fogDensity;
		VanillaSunFog = Shader.GetGlobalColor(SunFogId);
		Have = true;
	}

	internal static void RestoreScene()
	{
		// Before any capture there is nothing to restore, so the scene is left alone.
		if (!Have)
			return;
		RenderSettings.fogColor = VanillaFog;
		RenderSettings.fogDensity = VanillaDensity;
		Shader.SetGlobalColor(SunFogId, VanillaSunFog);
	}

	internal static void RaiseCaptured() =>
		SafeEvents.Raise(Captured, Dropped, CapturedList);

	static void Dropped(Delegate handler, Exception e)
	{
		// The throwing handler is taken off the event, so later raises skip it.
		Captured -= (Action)handler;
		Log?.Error($"[core] a fog handler ({handler.Method.DeclaringType?.Name}.{handler.Method.Name}) " +
			$"threw {e.GetType().Name}: {e.Message}; it is dropped until its module is turned off and on " +
			"again or a new world is entered.");
	}

	internal static void LeaveWorld()
	{
		// With Have cleared, RestoreScene does nothing until the next world captures again.
		Have = false;
		VanillaFog = VanillaSunFog = Color.gray;
		VanillaDensity = 0f;
	}
}
