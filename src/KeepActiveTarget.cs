/*
 * Captures the active render target at Begin and reassigns it on Dispose, so work inside the block
 * leaves the caller's target as it was.
 */
using System;
using UnityEngine;

namespace WeatherOverhaul;

// Restores RenderTexture.active when disposed: `using (KeepActiveTarget.Begin()) { ... }`.
internal readonly struct KeepActiveTarget : IDisposable
{
    private readonly RenderTexture _was;

    private KeepActiveTarget(RenderTexture was) => _was = was;

    public static KeepActiveTarget Begin() => new KeepActiveTarget(RenderTexture.active);

    public void Dispose() => RenderTexture.active = _was;
}
