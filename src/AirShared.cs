using UnityEngine;
using BrateRix.Shared;

namespace WeatherOverhaul;

/// <summary>
/// The air style in use, shared with what reads it outside the module.
/// </summary>
internal static class AirShared
{
    /// <summary>
    /// This is Earth until the module sets it. Disable puts it back to Earth.
    /// </summary>
    public static AirStyle Style = AirStyle.Earth;
}
