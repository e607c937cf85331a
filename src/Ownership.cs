/*
 * Holds the currently owned flags and raises Changed only when the value actually changes, sending
 * handler exceptions to HandlerFailed.
 */
using System;

namespace WeatherOverhaul;

public static class Ownership
{
    public static OwnershipFlags Current { get; private set; }

    public static event Action Changed;

    internal static event Action<Delegate, Exception> HandlerFailed;

    public static bool Owns(OwnershipFlags flags)
    {
        // None is never owned; any other request needs every one of its bits set.
        return flags != OwnershipFlags.None && (Current & flags) == flags;
    }

    internal static void Set(OwnershipFlags flags)
    {
        if (flags == Current)
        {
            return;
        }

        Current = flags;
        SafeEvents.Raise(Changed, HandlerFailed);
    }
}
