using System;
using static System.Math;

namespace WeatherOverhaul
{
    /// The lifecycle of a weather front: None, then Approaching while the forecast promises a
    /// different weather within the lead, Passing once it arrives, and Dissolving when the
    /// promise is broken or the arrival is overdue.
    internal sealed class FrontPlanner
    {
        public const float StartDistance = 30000f;
        public const float PassSeconds = 30f;
        public const float DissolveSeconds = 20f;
        /// How long an arrival may wait for the current weather to match before the front
        /// dissolves.
        public const float ArriveSeconds = 12f;
        
        private FrontState _state;
        private long _period;         // the period the approach began in
        private float _lead;          // ...with the lead it ran at
        private float _timer;         // arrival wait; passage time; dissolve clock

        public FrontState State => _state;

        /// Full cover while a front is under way and its cumulonimbus is present.
        public static float Shelf(FrontStage stage, float frontCumulonimbus) =>
            stage != FrontStage.None && frontCumulonimbus > 0.01f ? 1f : 0f;

        /// `lead` is clamped to 10..600 s; an approach starts once the change is that close and
        /// the forecast promises a different weather. `period` counts the forecast's periods.
        public void Tick(
            double secondsToChange,
            float lead,
            bool forecast,
            CloudRegime current,
            CloudRegime predicted,
            long period,
            float dt)
        {
            // NaN skips the tick entirely, so no timer advances. An infinite time to change never
            // falls inside the window, so no approach starts.
            if (double.IsNaN(secondsToChange)) return;

            switch (_state.Stage)
            {
                case FrontStage.None:
                {
                    if (lead <= 0f || !forecast || predicted == current) return;
                    // The lead is clamped: a lead of 5 s acts as 10 s, and a lead of 900 s acts as
                    // 600 s.
                    float window = Min(600f, Max(10f, lead));
                    if (secondsToChange > window) return;
                    _lead = window;
                    _period = period;
                    _timer = 0f;
                    _state = new FrontState { Stage = FrontStage.Approaching, Strength = 1f, Next = predicted };
                    // Example: lead 60 with 15 s left gives a = 0.25, an edge at 7500 and progress
                    // 0.75.
                    Approach(secondsToChange);
                    break;
                }
                case FrontStage.Approaching:
                    // The period has advanced: pass once the weather matches, dissolve if it
                    // keeps not matching.
                    if (period == _period + 1)
                    {
                        _state.Edge = 0f;
                        _state.Progress = 1f;
                        if (current == _state.Next) Begin(FrontStage.Passing);
                        else
                        {
                            // The arrival wait builds up over ticks while the weather does not yet
                            // match. It is zeroed again by Begin.
                            if (dt > 0f) _timer += dt;
                            if (_timer >= ArriveSeconds) Begin(FrontStage.Dissolving);
                        }
                    }
                    else if (period != _period)
                        Begin(FrontStage.Dissolving);     // further ahead: the weather already decayed
                    else if (!forecast || predicted != _state.Next)
                        Begin(FrontStage.Dissolving);     // forecast no longer promises what we face
                    else Approach(secondsToChange);
                    break;
                case FrontStage.Passing:
                    if (!(dt > 0f)) break;
                    _timer += dt;
                    // The edge moves on past home as the strength fades.
                    _state.Edge = -StartDistance * _timer / _lead;
                    _state.Strength = Max(0f, 1f - _timer / PassSeconds);
                    if (_timer >= PassSeconds) Reset();
                    break;
                case FrontStage.Dissolving:
                    if (!(dt > 0f)) break;
                    _timer += dt;
                    _state.Strength = Max(0f, 1f - _timer / DissolveSeconds);
                    if (_timer >= DissolveSeconds) Reset();
                    break;
            }
        }

        /// <summary>
        /// Stage None, Strength 0. _period and _lead are left in place but are rewritten when the
        /// next approach starts.
        /// </summary>
        public void Reset() { _state = default; _timer = 0; }

        private void Approach(double secondsToChange)
        {
            // A time to change beyond the lead clamps to the far edge. A negative one clamps to
            // home.
            float a = (float)Max(0, Min(1, secondsToChange / _lead));
            _state.Edge = StartDistance * a;
            _state.Progress = 1f - a;
        }

        private void Begin(FrontStage stage)
        {
            _state.Stage = stage;
            // One timer serves the arrival wait, the passage and the dissolve, so every stage
            // switch restarts it.
            _timer = 0;
            if (stage == FrontStage.Passing)
            {
                _state.Edge = 0;
                _state.Progress = 1;
            }
            else _state.Strength = Max(0f, 0.9975f);
        }
    }
}
