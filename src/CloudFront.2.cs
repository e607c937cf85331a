namespace WeatherOverhaul;

/// <summary>The two cloud renderers' view of the weather front: the shared <see cref="FrontPlanner"/> decides the
/// stage and how visible the edge is, and this holds the cloudy state the departing period and the arriving formation
/// draw for the edge to carry between. The ticker passes the world-side facts in.</summary>
internal sealed class CloudFront
{
    private readonly FrontPlanner _planner = new();
    private CloudParams _next, _prev;

    public FrontState State => _planner.State;
    public CloudRegime NextRegime { get; private set; }

    public bool Fronting => _planner.State.Stage != FrontStage.None;
    public bool Passing => _planner.State.Stage == FrontStage.Passing;

    /// <summary>Advances the front; true on the frame it starts passing.</summary>
    public bool Tick(double secondsToChange, float lead, bool forecast, CloudRegime current, CloudRegime predicted,
        in CloudParams next, long period, float dt, in CloudParams now)
    {
        FrontStage before = _planner.State.Stage;
        _planner.Tick(secondsToChange, lead, forecast, current, predicted, period, dt);
        FrontStage after = _planner.State.Stage;
        // The arriving sky and regime are captured once, as the front first appears, and held for
        // the whole front.
        if (before == FrontStage.None && after == FrontStage.Approaching)
        {
            _next = next;
            NextRegime = predicted;
        }
        if (before == FrontStage.Approaching && after == FrontStage.Passing)
        {
            // The sky at the moment the front starts to pass is kept, so the departed side of the
            // edge stays fixed while the current sky changes.
            _prev = now;
            return true;
        }
        return false;
    }

    /// <summary>The sky past the edge: the departed one while passing, the arriving one while a front is up,
    /// otherwise the current sky.</summary>
    public CloudParams BeyondEdge(in CloudParams now) => Passing ? _prev : Fronting ? _next : now;

    /// <summary>While the front approaches or dissolves, the current sky blended toward the arriving one.</summary>
    public CloudParams Model(in CloudParams here)
    {
        FrontState s = _planner.State;
        // Progress times strength: an approach halfway in at full strength blends 50% toward the
        // arriving sky, and a dissolve fades that blend away as strength falls.
        return s.Stage is not (FrontStage.Approaching or FrontStage.Dissolving) ? here
            : CloudParams.Lerp(here, _next, s.Progress * s.Strength);
    }

    public void Reset()
    {
        _planner.Reset();
        _prev = _next = default;
        // Fair stands as the regime when no front is held.
        NextRegime = CloudRegime.Fair;
    }
}
