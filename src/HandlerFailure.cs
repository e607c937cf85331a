/*
 * Wraps handlers so the first exception is stored instead of thrown, and ThrowIfFailed rethrows it
 * later at a point the caller chooses.
 */
using System;

namespace WeatherOverhaul;

internal sealed class HandlerFailure
{
    private Exception _failure;

    /// <summary>
    /// Once a failure is stored, every wrapped handler is skipped until Clear or ThrowIfFailed
    /// resets it, so the first exception is never overwritten.
    /// </summary>
    public Action Guard(Action handler) => () =>
    {
        if (_failure is not null)
        {
            return;
        }

        try
        {
            handler();
        }
        catch (Exception ex)
        {
            _failure = ex;
        }
    };

    public Action<T> Guard<T>(Action<T> handler) => arg =>
    {
        if (_failure is not null)
        {
            return;
        }

        try
        {
            handler(arg);
        }
        catch (Exception ex)
        {
            _failure = ex;
        }
    };

    public void Clear()
    {
        _failure = null;
    }

    /// <summary>
    /// Clears the stored failure before throwing, so the next call does not throw the same one
    /// again. The original exception becomes the inner exception.
    /// </summary>
    public void ThrowIfFailed(string what)
    {
        if (_failure is null)
        {
            return;
        }

        var failure = _failure;
        _failure = null;
        throw new InvalidOperationException(what + " threw " + failure.GetType().Name + ": " + failure.Message, failure);
    }
}
