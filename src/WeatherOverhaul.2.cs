/*
 * Defines types the weather modules share: four hardware tiers, a profile setting adding Auto and
 * Custom to them, module run states with a status record, flags for the scene parts a module takes
 * over, and interfaces for modules, logging and a fog switch. A module exposes its name, config
 * gate, required shaders and owned parts, and is driven through Enable, Disable, Tick and
 * ApplyProfile.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using Object = UnityEngine.Object;

namespace WeatherOverhaul
{
    public enum HardwareTier
    {
        Low,
        Medium,
        High,
        Ultra,
    }

    public enum ProfileSetting
    {
        Auto,
        Low,
        Medium,
        High,
        Ultra,
        Custom,
    }

    public enum ModuleState
    {
        Off,
        Running,
        Failed,
        Unsupported,
    }

    public struct ModuleStatus
    {
        public string Name;
        public ModuleState State;
        public string Error;
    }

    /// <summary>Which parts of the scene a weather module takes over.</summary>
    [Flags]
    public enum OwnershipFlags
    {
        /// <summary>
        /// Each value is a power of two, so parts combine with bitwise OR; None is the empty set.
        /// </summary>
        None = 0,
        Sky = 1,
        Clouds = 2,
        Fog = 4,
        ColorGrading = 8,
        WaterSurface = 16,
        WetSurfaces = 32,
        Snow = 64,
        ReflectionProbes = 128,
        Precipitation = 256,
        WetLook = 512,
    }

    internal interface IWeatherModule
    {
        string Name { get; }
        bool ConfigEnabled { get; }
        string[] ShadersRequired { get; }
        OwnershipFlags Owns { get; }
        void Enable();
        void Disable();
        void Tick(in WeatherState state);
        void ApplyProfile(HardwareTier tier);
    }

    internal interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
    }

    internal interface IFogSwitch
    {
        bool FogEnabled { get; set; }
        object Key { get; }
    }
}
