namespace JalriTix.Core.Games.Acr;

/// <summary>
/// Turns the reader's stream of snapshots into recorded runs.
///
/// A stage has started when its time is past zero after being seen at zero. It has ended when
/// the time falls back to zero or by more than a second, when another stage or car appears,
/// when the clock stops while the car rolls on, or when the feed goes silent. A stage already
/// under way when recording began is not recorded.
///
/// After each saved run <see cref="AcrAxes.Calibrate"/> checks the axes convention.
/// </summary>
public sealed class AcrRunTracker : Telemetry.IRunTracker
{
    public const double MinSavedDistance = 300;
    const double FinishRollMetres = 10.0;
    const double KelvinOffset = 273.15;
    const double G = 9.80665;
    static readonly TimeSpan SilenceTimeout = TimeSpan.FromSeconds(20);

    readonly object _gate = new();
    readonly Func<string> _driverName;
    readonly List<Action> _pending = new();

    /// <summary>Frames of the run so far, in the recorder's order; <see langword="null"/> while not recording.</summary>
    List<float[]>? _frames;
    Telemetry.RunMeta? _meta;
    DateTime _startUtc;
    bool _armed;          // saw the stage at zero, so the next forward tick is its start
    bool _paused;         // menu, not driving
    bool _finished;       // reached the stage's end; the ending is worth keeping
    bool _joinedMidStage; // stage already under way when recording began: that run is not saved
    double _lastTime;
    double _startDistance; // distance already travelled when the run began
    double _distanceAtTick;
    double _maxDistance;
    double _lastDistance;
    long _snapshots;
    DateTime? _lastUtc;

    public AcrRunTracker(Func<string> driverName) => _driverName = driverName;

    public event Action<Telemetry.RunMeta, DateTime>? RunStarted;
    public event Action<Telemetry.Run>? RunCompleted;
    public event Action<string>? RunDiscarded;

    public string? CurrentRunId { get { lock (_gate) { return _meta?.Id; } } }

    /// <summary>What the last finished run's physics suggests about the axes.</summary>
    public AcrAxes.Result? LastCalibration { get; private set; }

    /// <summary>Raised with the run's convention when <see cref="AcrAxes.Calibrate"/> overrides it.</summary>
    public event Action<AcrAxes.Convention>? AxesLearned;

    public AcrAxes.Convention Axes { get; set; } = new AcrAxes.Convention(null, null, null, null, null, null);

    public string Game => "acr";

    // ---- In-progress feed (driving-screen driver) ----

    string _stageKey = "";
    string _car = "";
    Telemetry.LiveState _live = new() { Game = "acr" };

    /// <summary>The run's frames so far, in the recorder's order, for the driving screen to draw from.</summary>
    public IReadOnlyList<float[]> FramesSoFar()
    {
        lock (_gate)
        {
            return _frames is null ? Array.Empty<float[]>() : _frames.ToArray();
        }
    }

    public Telemetry.LiveState Live
    {
        get
        {
            lock (_gate)
            {
                return _live with
                {
                    Receiving = _lastUtc is { } t && DateTime.UtcNow - t < TimeSpan.FromSeconds(3),
                    Recording = _frames is not null,
                    Paused = _paused,
                    Packets = _snapshots,
                    LastPacketUtc = _lastUtc,
                    Note = _joinedMidStage && _frames is null
                        ? "This stage was already under way when JalriTix started, so it is not being recorded. The next one will be."
                        : "",
                };
            }
        }
    }

    public void Handle(AcrSnapshot s, DateTime nowUtc)
    {
        lock (_gate)
        {
            _snapshots++;
            _lastUtc = nowUtc;

            // The stage time is null or zero before the start and counts up while the stage runs.
            double? clock = s.StageTime;
            bool paused = s.PhysicsBlank;

            if (_frames is null)
            {
                // A time of zero is the stage at rest; a time already under way when the tracker
                // was not armed means the run was joined mid-stage.
                if (clock is null or <= 0) { _armed = true; _joinedMidStage = false; }
                else if (_armed && !paused) { Begin(s, clock.Value, nowUtc); }
                else if (!_armed && !_finished) { _joinedMidStage = true; }
            }
            else
            {
                if (clock is null or <= 0)
                {
                    Finish();
                    _armed = true;
                }
                else if (clock < _lastTime - 1)
                {
                    Finish();
                    _armed = false;
                }
                else if (paused) { _paused = true; }
                else
                {
                    _paused = false;
                    Record(s, clock.Value, nowUtc);
                }
            }

            UpdateLive(s, clock);
        }

        RaisePending();
    }

    public void Tick(DateTime nowUtc)
    {
        lock (_gate)
        {
            if (_frames is not null && !_paused
                && _lastUtc is { } t && nowUtc - t > SilenceTimeout)
            {
                Finish();
            }
        }

        RaisePending();
    }

    /// <summary>The game is no longer running: close any run in progress, and start waiting again.</summary>
    public void GameClosed()
    {
        lock (_gate)
        {
            Finish();
            _armed = false;
            _joinedMidStage = false;
            _finished = false;
            _live = new Telemetry.LiveState { Game = "acr", LastSavedRunId = _live.LastSavedRunId };
        }

        RaisePending();
    }

    // ---- Run lifecycle ----

    void Begin(AcrSnapshot s, double clock, DateTime nowUtc)
    {
        _frames = new List<float[]>(16_384);
        _startUtc = nowUtc;
        _lastTime = -1;
        _maxDistance = 0;
        _lastDistance = 0;
        _distanceAtTick = 0;
        _paused = false;
        _finished = false;
        _armed = false;
        _joinedMidStage = false;
        _startDistance = s.DistanceTraveled - clock * (s.SpeedKmh / 3.6);
        _stageKey = AcrNames.StageKey(s.Track, s.TrackConfiguration);
        _car = s.CarModel;

        var (location, stage) = AcrNames.Stage(s.Track, s.TrackConfiguration);
        _meta = new Telemetry.RunMeta
        {
            Game = "acr",
            StageKey = _stageKey,
            Location = location,
            Stage = stage,
            // A spline below a hundred metres is treated as a length the game has not reported yet.
            StageLength = s.TrackSplineLength > 100 ? s.TrackSplineLength : 0,
            Car = AcrNames.Car(s.CarModel),
            CarClass = AcrNames.CarClass(AcrNames.Car(s.CarModel)),
            Driver = _driverName(),
            RecordedUtc = nowUtc,
            Source = "recorded",
        };
        _live = _live with
        {
            Location = _meta.Location, Stage = _meta.Stage, Car = _meta.Car,
            StageLength = _meta.StageLength,
        };
        var notify = _meta;
        _pending.Add(() => RunStarted?.Invoke(notify, nowUtc));

        Record(s, clock, nowUtc);
    }

    /// <summary>
    /// Append one snapshot while the stage clock moves forward. Distance never falls back.
    /// </summary>
    void Record(AcrSnapshot s, double clock, DateTime nowUtc)
    {
        if (_frames is null) { return; }

        if (AcrNames.StageKey(s.Track, s.TrackConfiguration) != _stageKey || s.CarModel != _car)
        {
            // Another stage or another car began; that is a new run, and seeing it now is
            // enough to know the last one is over.
            Finish();
            _armed = false;
            return;
        }

        double distance = Math.Max(_lastDistance, s.DistanceTraveled - _startDistance);
        if (clock > _lastTime)
        {
            float wall = (float)(nowUtc - _startUtc).TotalSeconds;
            _frames.Add(BuildFrame(s, (float)clock, (float)distance, wall));
            _lastTime = clock;
            _lastDistance = distance;
            _distanceAtTick = distance;
            if (distance > _maxDistance) { _maxDistance = distance; }
        }
        else if (distance > _distanceAtTick + FinishRollMetres)
        {
            // The clock has stopped but the car rolled on: the stage timer stopped at the finish.
            _finished = true;
            Finish();
            _armed = false;
        }
    }

    /// <summary>
    /// Map one decoded snapshot into the recorder's channel layout.
    /// </summary>
    static float[] BuildFrame(AcrSnapshot s, float clock, float distance, float wall)
    {
        float speedMs = s.SpeedKmh / 3.6f;

        double side = s.LocalVelocity[0];   // m/s, sideways
        double fwd = s.LocalVelocity[2];    // m/s, forward
        // Slip angle of the car's travel, in degrees; zero at low speed.
        double slip = speedMs > 3 && Math.Abs(fwd) > 0.5 ? Math.Atan2(side, Math.Abs(fwd)) * 180 / Math.PI : 0;

        var ch = new float[Telemetry.Channels.Count];
        ch[ 0] = clock;
        ch[ 1] = distance;
        ch[ 2] = speedMs;
        ch[ 3] = Clamp01(s.Gas);
        ch[ 4] = Clamp01(s.Brake);
        ch[ 5] = Clamp01(s.Clutch);
        ch[ 6] = Math.Clamp(s.Steer, -1, 1);
        ch[ 7] = 0;                                // no handbrake signal
        ch[ 8] = s.Gear - 1;
        ch[ 9] = s.Rpm;

        // World position.
        ch[10] = s.X;
        ch[11] = s.Y;
        ch[12] = s.Z;

        // G-force, longitudinal and lateral, as the shared memory reports it.
        ch[13] = s.AccG[2];
        ch[14] = s.AccG[0];
        ch[15] = (float)slip;

        // Wheel speeds in m/s: angular velocity times the rolling radius.
        ch[16] = s.WheelAngularSpeed[0] * Radius(s, 0);
        ch[17] = s.WheelAngularSpeed[1] * Radius(s, 1);
        ch[18] = s.WheelAngularSpeed[2] * Radius(s, 2);
        ch[19] = s.WheelAngularSpeed[3] * Radius(s, 3);

        // Suspension travel, and brake temperatures in °C.
        ch[20] = s.SuspensionTravel[0];
        ch[21] = s.SuspensionTravel[1];
        ch[22] = s.SuspensionTravel[2];
        ch[23] = s.SuspensionTravel[3];
        ch[24] = Celsius(s.BrakeTemp[0]);
        ch[25] = Celsius(s.BrakeTemp[1]);
        ch[26] = Celsius(s.BrakeTemp[2]);
        ch[27] = Celsius(s.BrakeTemp[3]);

        // The wall clock since the run began, in seconds.
        ch[28] = wall;

        // The game's penalty time, never negative.
        ch[29] = Math.Max(0, s.PenaltyTime);

        ch[39] = s.LocalAngularVelocity[1];

        // Per-wheel slip and lateral force, as the shared memory reports them.
        for (int i = 0; i < 4; i++)
        {
            ch[112 + i] = s.SlipAngle[i];
            ch[116 + i] = s.SlipRatio[i];
            ch[120 + i] = s.TyreLateralForce[i];
        }

        return ch;
    }

    static float Radius(AcrSnapshot s, int wheel)
    {
        float r = s.TyreRadius[wheel];
        return r is > 0.15f and < 0.6f ? s.TyreRadius[wheel] : 0.32f;
    }

    static float Celsius(float kelvin) => kelvin > 0 ? (float)(kelvin - KelvinOffset) : 0;

    static float Clamp01(float v) => Math.Clamp(v, 0f, 1f);

    void UpdateLive(AcrSnapshot s, double? clock)
    {
        var (location, stage) = AcrNames.Stage(s.Track, s.TrackConfiguration);
        bool named = s.Track.Length > 0;
        _live = _live with
        {
            Location = _meta?.Location ?? (named ? location : ""),
            Stage = _meta?.Stage ?? (named ? stage : ""),
            Car = _meta?.Car ?? AcrNames.Car(s.CarModel),
            StageKey = _meta?.StageKey ?? (named ? AcrNames.StageKey(s.Track, s.TrackConfiguration) : ""),
            AtStart = _frames is null && named && s.CarModel.Length > 0
                && !s.PhysicsBlank && clock is null or <= 0,
            StageLength = _meta?.StageLength ?? (s.TrackSplineLength > 100 ? s.TrackSplineLength : 0),

            // Same hold as the run: accumulated time and distance.
            Time = clock ?? 0,
            Distance = _frames is not null ? _lastDistance : 0,
            SpeedKmh = s.SpeedKmh,
            Gear = s.PhysicsBlank ? 0 : s.Gear - 1,
            Rpm = s.Rpm,
            RpmMax = s.MaxRpm,
            Throttle = s.Gas,
            Brake = s.Brake,
            Steering = s.Steer,
            Handbrake = 0,
        };
    }

    void RaisePending()
    {
        Action[] actions;
        lock (_gate)
        {
            if (_pending.Count == 0) { return; }
            actions = _pending.ToArray();
            _pending.Clear();
        }
        foreach (var a in actions) { a(); }
    }

    void Finish()
    {
        var frames = _frames;
        var meta = _meta;
        _frames = null;
        _meta = null;
        _paused = false;

        if (frames is null || meta is null) { return; }

        bool ended = _finished;
        if (frames.Count < 50 || (!ended && _maxDistance < MinSavedDistance))
        {
            var id = meta.Id;
            _pending.Add(() => RunDiscarded?.Invoke(id));
            return;
        }

        var (calibrationResult, convention) = AcrAxes.Calibrate(frames, Axes);
        LastCalibration = calibrationResult;
        if (convention != Axes)
        {
            Axes = convention;
            _pending.Add(() => AxesLearned?.Invoke(convention));
        }

        // A finished run's length is the distance recorded when its clock stopped.
        if (ended) { meta.StageLength = Math.Round(_distanceAtTick); }
        meta.Finished = ended;
        meta.Status = ended ? "finished" : "not_finished";
        meta.TimeSeconds = _lastTime;
        meta.DistanceCovered = ended ? meta.StageLength : _maxDistance;

        var run = Telemetry.Run.FromFrames(meta, frames);
        _live = _live with { LastSavedRunId = meta.Id };
        _pending.Add(() => RunCompleted?.Invoke(run));
    }
}
