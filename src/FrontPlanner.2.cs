/*
 * A four-stage front cycle: None, Approaching, then Passing or Dissolving, and back to None
 * through Reset. A front starts when a forecast predicts a different regime within the clamped
 * lead time. The edge then shrinks toward zero as the change nears. At the period rollover it
 * passes if the regime has arrived, or dissolves if it has not or the forecast breaks, fading
 * strength before resetting. The period and lead captured at the start anchor every later frame.
 */
using System;
using Unity.Mathematics;

namespace WeatherOverhaul;

internal sealed class FrontPlanner
{
    /// <summary>
    /// Edge value at the start of the approach; it falls linearly to 0 at the change and keeps the
    /// same rate, negative, while passing.
    /// </summary>
    public const float StartDistance = 30000f;
    public const float PassSeconds = 30f;
    public const float DissolveSeconds = 20f;
    public const float ArriveSeconds = 12f;

    private FrontState _state;
    private long _period;
    private float _lead;
    private float _timer;

    public FrontState State => _state;

    /// <summary>
    /// A step, not a ramp: any front stage with cumulonimbus above 0.01 gives the full shelf, e.g.
    /// 0.02 gives 1 and 0.01 gives 0.
    /// </summary>
    public static float Shelf(FrontStage stage, float frontCumulonimbus) =>
        stage is FrontStage.None ? 0f : frontCumulonimbus > 0.01f ? 1f : 0f;

    /// <summary>Advances the front one frame; a non-positive dt holds the timers.</summary>
    public void Tick(double secondsToChange, float lead, bool forecast, CloudRegime current, CloudRegime predicted,
                     long period, float dt)
    {
        // A NaN time leaves the stage and the timers untouched for this frame.
        if (double.IsNaN(secondsToChange)) return;
        switch (_state.Stage)
        {
            case FrontStage.None:
                if (lead <= 0f || !forecast || predicted == current) return;
                // The lead is clamped to 10..600 seconds, e.g. 5 becomes 10 and 900 becomes 600;
                // the front then waits until the change is at most that far off.
                float chosen = math.min(600f, math.max(10f, lead));
                if (secondsToChange > chosen) return;
                _lead = chosen;
                // The change is expected exactly at _period + 1.
                _period = period;
                _timer = 0f;
                _state = new FrontState { Stage = FrontStage.Approaching, Strength = 1f, Next = predicted };
                Approach(secondsToChange);
                break;
            case FrontStage.Approaching:
                // Rolled over by one period: the edge is pinned at 0, and the regime gets up to
                // ArriveSeconds of positive dt to match before the front dissolves.
                if (period == _period + 1)
                {
                    _state.Edge = 0f;
                    _state.Progress = 1f;
                    if (current == _state.Next) Begin(FrontStage.Passing);
                    else { if (dt > 0f) _timer += dt; if (_timer >= ArriveSeconds) Begin(FrontStage.Dissolving); }
                }
                else if (period != _period)
                {
                    // Skipped a period or went back.
                    Begin(FrontStage.Dissolving);
                }
                else if (!forecast || predicted != _state.Next)
                {
                    Begin(FrontStage.Dissolving);
                }
                else
                {
                    Approach(secondsToChange);
                }
                break;
            case FrontStage.Passing:
                if (!(dt > 0f)) break;
                _timer += dt;
                // With a lead of 300, 10 seconds into passing gives an edge of -30000 * 10 / 300 =
                // -1000.
                _state.Edge = -StartDistance * _timer / _lead;
                _state.Strength = math.max(0f, 1f - _timer / PassSeconds);
                if (_timer >= PassSeconds) Reset();
                break;
            case FrontStage.Dissolving:
                if (!(dt > 0f)) break;
                _timer += dt;
                _state.Strength = math.max(0f, 1f - _timer / DissolveSeconds);
                if (_timer >= DissolveSeconds) Reset();
                break;
        }
    }

    /// <summary>
    /// Back to the default state with stage None; _period and _lead are overwritten when the next
    /// front starts.
    /// </summary>
    public void Reset() { _state = default; _timer = 0f; }

    private void Approach(double secondsToChange)
    {
        // With a lead of 300 and 150 seconds left, the fraction is 0.5, so Edge is 15000 and
        // Progress is 0.5.
        float progress = (float)math.clamp(secondsToChange / _lead, 0d, 1d);
        _state.Edge = StartDistance * progress;
        _state.Progress = 1f - progress;
    }

    private void Begin(FrontStage stage)
    {
        _state.Stage = stage;
        // Each stage times from zero.
        _timer = 0f;
        if (stage == FrontStage.Passing)
        {
            _state.Edge = 0f;
            _state.Progress = 1f;
        }
        else _state.Strength = math.max(0f, 0.9975f);
    }
}
