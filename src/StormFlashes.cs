using System;

namespace WeatherOverhaul;

// Every storm flash raised, for other modules to follow.
public static class StormFlashes
{
    public static event Action<StormFlash> Flashed;
    internal static event Action<Delegate, Exception> HandlerFailed;
    /// <summary>
    /// A handler that throws goes to HandlerFailed by way of SafeEvents, with the delegate and the
    /// exception.
    /// </summary>
    internal static void Raise(StormFlash flash) => SafeEvents.Raise(Flashed, flash, HandlerFailed);
}
