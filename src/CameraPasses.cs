/*
 * Keeps every tracked pass attached to every live camera. Adding a camera attaches all known
 * passes to it, adding a pass attaches it to all known cameras, and removal detaches in the same
 * way through the supplied callbacks. Each operation first drops cameras the alive check rejects.
 * A camera or pass is held at most once, matched by the lists' default equality.
 */
using System;
using System.Collections.Generic;

namespace WeatherOverhaul;

internal sealed class CameraPasses<TCamera, TPass>
    where TCamera : class
    where TPass : class
{
    private readonly Action<TCamera, TPass> _attach;
    private readonly Action<TCamera, TPass> _detach;
    private readonly Func<TCamera, bool> _alive;
    private readonly List<TCamera> _cameras = new();
    private readonly List<TPass> _passes = new();

    public CameraPasses(Action<TCamera, TPass> attach, Action<TCamera, TPass> detach, Func<TCamera, bool> alive)
    {
        _attach = attach;
        _detach = detach;
        _alive = alive;
    }

    /// <summary>
    /// A camera already held is ignored, so calling this every frame never attaches twice.
    /// </summary>
    public void Seen(TCamera camera)
    {
        Prune();
        if (_cameras.Contains(camera))
        {
            return;
        }

        _cameras.Add(camera);
        foreach (var pass in _passes)
        {
            _attach(camera, pass);
        }
    }

    /// <summary>
    /// Detaches only for a camera that was still held, so an unknown camera, or one just pruned as
    /// dead, does nothing.
    /// </summary>
    public void Forget(TCamera camera)
    {
        Prune();
        if (!_cameras.Remove(camera))
        {
            return;
        }

        foreach (var pass in _passes)
        {
            _detach(camera, pass);
        }
    }

    public void Add(TPass pass)
    {
        Prune();
        if (_passes.Contains(pass))
        {
            return;
        }

        _passes.Add(pass);
        foreach (var camera in _cameras)
        {
            _attach(camera, pass);
        }
    }

    /// <summary>
    /// Walks backwards so that RemoveAt does not shift entries not yet visited. Each matching pass
    /// is detached from every camera before it leaves the list, and the method returns how many
    /// were removed.
    /// </summary>
    public int RemoveAll(Predicate<TPass> match)
    {
        Prune();
        var removed = 0;
        for (var i = _passes.Count - 1; i >= 0; i--)
        {
            if (!match(_passes[i]))
            {
                continue;
            }

            foreach (var camera in _cameras)
            {
                _detach(camera, _passes[i]);
            }

            _passes.RemoveAt(i);
            removed++;
        }

        return removed;
    }

    /// <summary>
    /// Detaches every camera-pass pair, then empties both lists so the object can be used again.
    /// </summary>
    public void Clear()
    {
        Prune();
        foreach (var camera in _cameras)
        {
            foreach (var pass in _passes)
            {
                _detach(camera, pass);
            }
        }

        _cameras.Clear();
        _passes.Clear();
    }

    /// <summary>
    /// Dead cameras leave the list without any detach call.
    /// </summary>
    private void Prune()
    {
        for (var i = _cameras.Count - 1; i >= 0; i--)
        {
            if (!_alive(_cameras[i]))
            {
                _cameras.RemoveAt(i);
            }
        }
    }
}
