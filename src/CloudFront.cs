using BrateRix.Shared;
using UnityEngine;
using static System.Math;

namespace WeatherOverhaul
{
    /// The approaching weather's cloud model: while a front is Approaching or Dissolving, the
    /// layer's params are eased toward the predicted weather's by the front's Progress and
    /// Strength.
    internal sealed class CloudFront
    {
        private CloudParams _next;
        private CloudParams _prev;
        private readonly FrontPlanner _planner = new FrontPlanner();

        public FrontState State => _planner.State;
        public CloudRegime NextRegime { get; private set; }
        public string? NextEnvironment { get; private set; }
        /// The predicted weather's params, as captured when the approach began.
        public CloudParams Next => _next;

        public bool Fronting => _planner.State.Stage != FrontStage.None;

        public bool Passing => _planner.State.Stage == FrontStage.Passing;

        /// Advance the lifecycle; `next` is the params of the predicted weather. Returns true
        /// exactly on the Tick the front goes from Approaching to Passing, when `now` is kept as
        /// the passing weather's params.
        public bool Tick(double secondsToChange, float lead, bool forecast,
            CloudRegime current, CloudRegime predicted, in CloudParams next, long period, float dt,
            in CloudParams now, string? nextEnvironment = null)
        {
            FrontStage before = _planner.State.Stage;
            _planner.Tick(secondsToChange, lead, forecast, current, predicted, period, dt);
            FrontStage after = _planner.State.Stage;
            // The predicted params are captured only when the approach begins. The `next` passed
            // on later ticks is ignored until the front ends.
            if (before == FrontStage.None && after == FrontStage.Approaching)
            {
                _next = next;
                NextRegime = predicted;
                NextEnvironment = nextEnvironment;
            }
            // NextEnvironment lives only while a front is under way. LightShare reads it as 0 once
            // it is cleared.
            if (after == FrontStage.None) NextEnvironment = null;
            // The current params are kept at the moment of passing, so BeyondEdge shows the
            // passing weather while the params here change over.
            if (before == FrontStage.Approaching && after == FrontStage.Passing) _prev = now;
            return before == FrontStage.Approaching && after == FrontStage.Passing;
        }

        /// The params beyond the front's edge: the passing weather's while passing, the predicted
        /// weather's while fronting, otherwise home's.
        public CloudParams BeyondEdge(in CloudParams now) =>
            Passing ? _prev : Fronting ? _next : now;

        /// The layer's params: home's, eased toward the predicted weather's by Progress x Strength
        /// while approaching or dissolving.
        public CloudParams Model(in CloudParams here)
        {
            FrontState s = _planner.State;
            // Passing and None are not blended, so the Passing stage eases nothing here.
            return s.Stage == FrontStage.Approaching || s.Stage == FrontStage.Dissolving
                ? CloudParams.Lerp(in here, in _next, s.Progress * s.Strength)
                : here;
        }

        /// The predicted weather's share of the light: Progress x Strength while approaching or
        /// dissolving, then full while passing once the game's environment reads the predicted one.
        public float LightShare(string? gameEnvironment)
        {
            FrontState s = _planner.State;
            // With no NextEnvironment the share is 0 in every stage. Passing counts as full only
            // once the game reports the same environment string.
            return NextEnvironment == null ? 0f
                : s.Stage == FrontStage.Approaching || s.Stage == FrontStage.Dissolving
                    ? Max(0f, Min(1f, s.Progress * s.Strength))
                : s.Stage == FrontStage.Passing && gameEnvironment == NextEnvironment ? 1f
                    : 0f;
        }

        public void Reset()
        {
            _planner.Reset();
            _prev = _next = default;
            NextRegime = CloudRegime.Fair;
            NextEnvironment = null;
        }
    }
}
