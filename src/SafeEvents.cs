/*
 * Calls each handler of a multicast delegate in turn and catches exceptions one handler at a time,
 * so a failing subscriber does not stop the rest. The failing handler and its exception go to the
 * failed callback when one is given.
 */
using System;

namespace WeatherOverhaul;

internal static class SafeEvents
{
    /// <summary>
    /// Passing a HandlerList reuses a cached invocation list until the delegate instance changes,
    /// which avoids building a new array on every raise.
    /// </summary>
    public static void Raise<T>(Action<T> handlers, T arg, Action<Delegate, Exception> failed, HandlerList list = null)
    {
        if (handlers is null)
        {
            return;
        }

        foreach (var handler in list is null ? handlers.GetInvocationList() : list.Of(handlers))
        {
            try
            {
                ((Action<T>)handler)(arg);
            }
            catch (Exception ex)
            {
                failed?.Invoke(handler, ex);
            }
        }
    }

    public static void Raise(Action handlers, Action<Delegate, Exception> failed, HandlerList list = null)
    {
        if (handlers is null)
        {
            return;
        }

        foreach (var handler in list is null ? handlers.GetInvocationList() : list.Of(handlers))
        {
            try
            {
                ((Action)handler)();
            }
            catch (Exception ex)
            {
                failed?.Invoke(handler, ex);
            }
        }
    }
}

/// <summary>
/// Delegates are immutable, so every subscribe or unsubscribe produces a new instance, and the
/// reference check catches it.
/// </summary>
internal sealed class HandlerList
{
    private static readonly Delegate[] Empty = Array.Empty<Delegate>();

    private Delegate _of;
    private Delegate[] _list = Empty;

    /// <summary>
    /// Rebuilds the list only when given a different delegate instance. The returned array is
    /// shared between calls.
    /// </summary>
    public Delegate[] Of(Delegate handlers)
    {
        if (!ReferenceEquals(handlers, _of))
        {
            _of = handlers;
            _list = handlers.GetInvocationList();
        }

        return _list;
    }
}
