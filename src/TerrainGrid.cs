/*
 * Keeps a grid of terrain heights in a square window around the player, and resamples only on a
 * Tick that follows a Demand call and gets a rescan decision from the policy. Tick clears the hide
 * flag, spends the demand and samples the heightmaps. It then reports the scan to the policy with
 * the player position and layout version, and publishes a snapshot one version higher. Window-size
 * changes and terrain edits only inform the policy; Reset clears it along with the snapshot and
 * flags.
 */
using System;
using System.Diagnostics;
using UnityEngine;

namespace WeatherOverhaul;

// Samples the terrain heights around the player into a grid snapshot, rescanning when the
// rescan policy asks for it.
internal sealed class TerrainGrid
{
    public HeightSnapshot Snapshot { get; private set; }
    /// <summary>
    /// True only for the tick whose decision was RescanAndHide and whose sampling succeeded; every
    /// Tick clears it first.
    /// </summary>
    public bool HideRequested { get; private set; }

    private bool _demanded;
    /// <summary>
    /// Raised on each window-size change and passed to Decide and Started, so a new size reaches
    /// the policy as a different layout number.
    /// </summary>
    private int _layoutVersion;

    private readonly RescanPolicy _policy = new RescanPolicy();
    private float _windowHalf = 64f;

    public TerrainGrid()
    {
        _policy.WindowHalf = _windowHalf;
    }

    public void Demand() => _demanded = true;

    // A new window size changes the layout, so the next tick rescans.
    public void RequestWindowHalf(float half)
    {
        if (Mathf.Approximately(half, _windowHalf)) return;
        _windowHalf = half;
        _policy.WindowHalf = half;
        _layoutVersion++;
    }

    public void MarkTerrainChanged(float minX, float maxX, float minZ, float maxZ) =>
        _policy.MarkTerrainChanged(minX, maxX, minZ, maxZ, Time.realtimeSinceStartup);

    public void Reset()
    {
        _policy.Reset();
        Snapshot = null;
        HideRequested = false;
        _demanded = false;
    }

    public void Tick(Vector3 player)
    {
        HideRequested = false;
        // Without a prior Demand nothing is sampled, and the demand is spent even when the policy
        // answers None or no heightmap is found.
        if (!_demanded) return;
        _demanded = false;

        var decision = _policy.Decide(player.x, player.z, _layoutVersion, false, Time.realtimeSinceStartup);
        if (decision == RescanDecision.None) return;

        var snap = Sample(player);
        if (snap == null) return;

        HideRequested = decision == RescanDecision.RescanAndHide;
        _policy.Started(player.x, player.z, _layoutVersion);
        // Versions run 1, 2, 3 across scans and restart at 1 after Reset nulls the snapshot.
        snap.Version = (Snapshot?.Version ?? 0) + 1;
        Snapshot = snap;
    }

    private HeightSnapshot Sample(Vector3 player)
    {
        var hm = Heightmap.FindHeightmap(player);
        if (hm == null) return null;

        var sw = Stopwatch.StartNew();

        var step = hm.m_scale;
        var hp = hm.transform.position;
        HeightGridBuilder.Align(hp.x, hp.z, hm.m_width, step,
            player.x, player.z, _windowHalf, out var originX, out var originZ, out var n);

        var heights = new float[n * n];
        for (var i = 0; i < heights.Length; i++) heights[i] = float.NaN;

        foreach (var h in Heightmap.GetAllHeightmaps())
        {
            if (h == null || h.IsDistantLod) continue;
            if (!Mathf.Approximately(h.m_scale, step)) continue;

            var cp = h.transform.position;
            if (!HeightGridBuilder.Overlaps(cp.x, cp.z, h.m_width, step, originX, originZ, n)) continue;

            // Half-built chunks hold stale heights.
            if (h.HaveQueuedRebuild()) continue;

            var captured = h;
            HeightGridBuilder.Write(heights, n, step, originX, originZ,
                cp.x, cp.y, cp.z, h.m_width,
                (x, y) => captured.GetHeight(x, y));
        }

        WeatherDiagnostics.LastScanMainMs = (float)sw.Elapsed.TotalMilliseconds;

        return new HeightSnapshot
        {
            Heights = heights, N = n, Step = step, OriginX = originX, OriginZ = originZ,
        };
    }
}
