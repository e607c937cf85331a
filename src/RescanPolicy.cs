/*
 * Decides when the terrain scan around the player must be redone, from the last scan center, the
 * config version and pending terrain edits. Decide is asked on each update, Started records a new
 * scan, and MarkTerrainChanged flags edits that touch the window.
 */
using System;

namespace WeatherOverhaul;

internal sealed class RescanPolicy
{
    public float WindowHalf = 64f;
    public const float TeleportDistance = 200f;
    public const float TerrainSettleSeconds = 0.75f;

    private bool _hasCenter;
    private float _cx;
    private float _cz;
    private int _configVersion;
    private bool _dirty;
    private float _lastChange;

    /// <summary>
    /// A running scan always wins. A missing center or a jump of 200 or more asks for a rescan and
    /// hide. Otherwise a plain rescan follows a move of half of WindowHalf (32 by default), a new
    /// config version, or an edit that has been quiet for 0.75 seconds.
    /// </summary>
    public RescanDecision Decide(float px, float pz, int configVersion, bool scanRunning, float now)
    {
        if (scanRunning)
        {
            return RescanDecision.None;
        }

        if (!_hasCenter)
        {
            return RescanDecision.RescanAndHide;
        }

        var dx = px - _cx;
        var dz = pz - _cz;
        var distance = (float)Math.Sqrt(dx * dx + dz * dz);
        if (distance >= TeleportDistance)
        {
            return RescanDecision.RescanAndHide;
        }

        var settled = _dirty && now - _lastChange >= TerrainSettleSeconds;
        return distance >= WindowHalf * 0.5f || configVersion != _configVersion || settled
            ? RescanDecision.Rescan
            : RescanDecision.None;
    }

    public void Started(float px, float pz, int configVersion)
    {
        _hasCenter = true;
        _cx = px;
        _cz = pz;
        _configVersion = configVersion;
        _dirty = false;
    }

    /// <summary>
    /// Edits outside the square of half-width WindowHalf around the center are ignored, and each
    /// new edit restarts the settle timer.
    /// </summary>
    public void MarkTerrainChanged(float minX, float maxX, float minZ, float maxZ, float now)
    {
        if (!_hasCenter)
        {
            return;
        }

        if (maxX < _cx - WindowHalf || minX > _cx + WindowHalf
            || maxZ < _cz - WindowHalf || minZ > _cz + WindowHalf)
        {
            return;
        }

        _dirty = true;
        _lastChange = now;
    }

    /// <summary>
    /// Without a center, the next Decide asks for a rescan and hide.
    /// </summary>
    public void Reset()
    {
        _hasCenter = false;
        _dirty = false;
    }
}
