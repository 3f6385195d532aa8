using JalriTix.Core.Telemetry;

namespace JalriTix.Core.Games.Wrc;

/// <summary>
/// Assembles WRC runs from telemetry packets.
///
/// A run is one attempt at a stage: the first frame with a running stage clock starts
/// it, and a restart of the same stage (clock back to zero) ends the attempt in
/// progress. The run is saved when it finished (stage reported done, or the finish line
/// crossed), or when enough distance was covered.
/// </summary>
public sealed class WrcRunTracker : IRunTracker
{
    public const double MinSavedDistance = 300;
    private static readonly TimeSpan SilenceTimeout = TimeSpan.FromSeconds(20);
    private const double G = 9.80665;

    private readonly WrcPacketLayout _layout;
    private readonly WrcIds _ids;
    private readonly Func<string> _driverName;
    private readonly object _gate = new();
    private readonly List<Action> _pending = new();

    private List<float[]>? _frames;
    private RunMeta? _meta;
    private DateTime _startUtc;
    private int _routeId, _vehicleId, _status;
    private float _lastTime;
    private double _maxDistance, _resultTime, _penalty, _lineCrossedAt;
    private bool _paused;
    private long _packets, _unrecognised;
    private string? _unrecognisedDetail;
    private DateTime? _lastPacketUtc;
    private LiveState _live = new() { Game = "wrc" };

    public WrcRunTracker(WrcPacketLayout layout, WrcIds ids, Func<string> driverName)
    {
        _layout = layout;
        _ids = ids;
        _driverName = driverName;
    }

    public string Game => "wrc";

    /// <summary>A stage attempt began capturing.</summary>
    public event Action<RunMeta, DateTime>? RunStarted;

    /// <summary>A finished attempt was completed and is ready to save.</summary>
    public event Action<Run>? RunCompleted;

    /// <summary>An attempt ended without enough data to be worth saving.</summary>
    public event Action<string>? RunDiscarded;

    /// <summary>
    /// Samples of the attempt in progress, or none.
    /// </summary>
    public IReadOnlyList<float[]> FramesSoFar()
    {
        lock (_gate)
        {
            return _frames?.ToArray() ?? Array.Empty<float[]>();
        }
    }

    public LiveState Live
    {
        get
        {
            lock (_gate)
            {
                var receiving = _lastPacketUtc is { } t && DateTime.UtcNow - t < TimeSpan.FromSeconds(3);
                return _live with
                {
                    Receiving = receiving,
                    Recording = _frames != null,
                    Paused = _paused,
                    Packets = _packets,
                    Unrecognised = _unrecognised,
                    UnrecognisedDetail = _unrecognisedDetail,
                    LastPacketUtc = _lastPacketUtc,
                    // At the start of a stage the clock has not moved yet.
                    AtStart = _frames != null && _live.Time <= 0 && _live.StageKey.Length > 0 && _live.Car.Length > 0,
                };
            }
        }
    }

    public bool Handle(ReadOnlySpan<byte> datagram, DateTime nowUtc)
    {
        lock (_gate)
        {
            var def = _layout.Identify(datagram);
            if (def is null)
            {
                _unrecognised++;
                _unrecognisedDetail = _layout.Describe(datagram);
                return false;
            }
            _packets++;
            _lastPacketUtc = nowUtc;
            switch (def.Id)
            {
                case "session_start":
                    Finish();   // a session start with a run in progress ends it
                    Begin(def, datagram, nowUtc);
                    break;
                case "session_update":
                    OnUpdate(def, datagram, nowUtc);
                    break;
                case "session_pause": _paused = true; break;
                case "session_resume": _paused = false; break;
                case "session_end": Finish(); break;
            }
        }
        RaisePending();
        return true;
    }

    /// <summary>Time has passed with no packets: a long silence claims the session is over.</summary>
    public void Tick(DateTime nowUtc)
    {
        lock (_gate)
        {
            if (_frames != null && !_paused && _lastPacketUtc is { } t && nowUtc - t > SilenceTimeout)
            {
                Finish();
            }
        }
        RaisePending();
    }

    private void RaisePending()
    {
        Action[] actions;
        lock (_gate)
        {
            if (_pending.Count == 0) return;
            actions = _pending.ToArray();
            _pending.Clear();
        }
        foreach (var a in actions)
        {
            a();
        }
    }

    private void Begin(WrcPacketLayout.PacketDef def, ReadOnlySpan<byte> d, DateTime nowUtc)
    {
        _routeId = (int)def.Get(d, "route_id");
        _vehicleId = (int)def.Get(d, "vehicle_id");
        var location = (int)def.Get(d, "location_id");
        _frames = new List<float[]>(16384);
        _startUtc = nowUtc;
        _lastTime = -1;
        _maxDistance = 0;
        _status = (int)WrcResultStatus.None;
        _resultTime = 0;
        _penalty = 0;
        _lineCrossedAt = 0;
        _paused = false;
        _meta = new RunMeta
        {
            Game = Game,
            StageKey = $"wrc:{location}:{_routeId}",
            Location = _ids.Location(location),
            Stage = _ids.Route(_routeId),
            StageLength = def.Get(d, "stage_length"),
            Car = _ids.Vehicle(_vehicleId),
            CarClass = _ids.VehicleClass((int)def.Get(d, "vehicle_class_id")),
            Driver = _driverName(),
            RecordedUtc = nowUtc,
            Source = location >= 60000 ? "demo" : "recorded",
        };
        var meta = _meta;
        _live = _live with
        {
            Location = meta.Location, Stage = meta.Stage, Car = meta.Car,
            StageLength = meta.StageLength, StageKey = meta.StageKey, Time = 0,
        };
        _pending.Add(() => RunStarted?.Invoke(meta, nowUtc));
    }

    private void OnUpdate(WrcPacketLayout.PacketDef def, ReadOnlySpan<byte> d, DateTime nowUtc)
    {
        var time = def.Get(d, "stage_current_time");
        var distance = def.Get(d, "stage_current_distance");
        var stageLength = def.Get(d, "stage_length");
        var routeId = (int)def.Get(d, "route_id");
        var vehicle = (int)def.Get(d, "vehicle_id");

        // Attempt lifecycle. A running clock that starts over is a new attempt at the
        // same stage; a stage or vehicle change mid-attempt also ends the one in progress.
        if (_frames is null)
        {
            if (time > 0) Begin(def, d, nowUtc);
        }
        else if (routeId != _routeId || vehicle != _vehicleId || time < _lastTime - 1.0)
        {
            Finish();
            Begin(def, d, nowUtc);
        }

        var speedMs = def.Get(d, "vehicle_speed");
        var rawGear = (int)def.Get(d, "vehicle_gear_index");
        var gear = rawGear == (int)def.Get(d, "vehicle_gear_index_neutral") ? 0
            : rawGear == (int)def.Get(d, "vehicle_gear_index_reverse") ? -1 : rawGear;

        if (_frames != null && _meta != null)
        {
            _status = (int)def.Get(d, "stage_result_status");
            var resultTime = def.Get(d, "stage_result_time");
            if (resultTime > 0) _resultTime = resultTime;
            _penalty = def.Get(d, "stage_result_time_penalty");
            if (_meta.StageLength <= 0 && stageLength > 0) _meta.StageLength = stageLength;
            _meta.GameMode = _ids.GameMode((int)def.Get(d, "game_mode"));

            var atLine = stageLength > 0 && distance >= stageLength;
            if (atLine && _lineCrossedAt <= 0) _lineCrossedAt = time;

            // Sample only while the stage is running, the line is not yet crossed and
            // the clock has moved on.
            if (_status == (int)WrcResultStatus.None && !atLine && time > _lastTime)
            {
                var clock = (float)(nowUtc - _startUtc).TotalSeconds;
                _frames.Add(BuildFrame(def, d, (float)time, (float)distance, (float)speedMs, gear, clock));
                _lastTime = (float)time;
                if (distance > _maxDistance) _maxDistance = distance;
            }
        }

        _live = _live with
        {
            Time = time,
            Distance = distance,
            StageLength = stageLength,
            SpeedKmh = speedMs * KmhPerMetrePerSecond,
            Gear = gear,
            Rpm = def.Get(d, "vehicle_engine_rpm_current"),
            RpmMax = def.Get(d, "vehicle_engine_rpm_max"),
            Throttle = def.Get(d, "vehicle_throttle"),
            Brake = def.Get(d, "vehicle_brake"),
            Steering = def.Get(d, "vehicle_steering"),
            Handbrake = def.Get(d, "vehicle_handbrake"),
        };
    }

    private static float[] BuildFrame(WrcPacketLayout.PacketDef def, ReadOnlySpan<byte> d,
        float t, float dist, float speed, int gear, float clock)
    {
        // Slip angle: the angle between the velocity and where the car points.
        double vx = def.Get(d, "vehicle_velocity_x"), vy = def.Get(d, "vehicle_velocity_y"), vz = def.Get(d, "vehicle_velocity_z");
        double ax = def.Get(d, "vehicle_acceleration_x"), ay = def.Get(d, "vehicle_acceleration_y"), az = def.Get(d, "vehicle_acceleration_z");
        double fx = def.Get(d, "vehicle_forward_direction_x"), fy = def.Get(d, "vehicle_forward_direction_y"), fz = def.Get(d, "vehicle_forward_direction_z");
        double lx = def.Get(d, "vehicle_left_direction_x"), ly = def.Get(d, "vehicle_left_direction_y"), lz = def.Get(d, "vehicle_left_direction_z");
        var forward = vx * fx + vy * fy + vz * fz;
        var across = vx * lx + vy * ly + vz * lz;
        double slip = speed > 3 ? Math.Atan2(across, forward) * 180.0 / Math.PI : 0;

        var r = new float[Channels.Count];
        r[0] = t;                                                     // T      stage time [s]
        r[1] = dist;                                                  // D      distance [m]
        r[2] = speed;                                                 // SPD    speed [m/s]
        r[3] = (float)def.Get(d, "vehicle_throttle");                 // THR
        r[4] = (float)def.Get(d, "vehicle_brake");                    // BRK
        r[5] = (float)def.Get(d, "vehicle_clutch");                   // CLT
        r[6] = (float)def.Get(d, "vehicle_steering");                 // STR
        r[7] = (float)def.Get(d, "vehicle_handbrake");                // HBK
        r[8] = gear;                                                  // GEAR   -1 reverse, 0 neutral
        r[9] = (float)def.Get(d, "vehicle_engine_rpm_current");       // RPM
        r[10] = -(float)def.Get(d, "vehicle_position_x");             // WX     world position [m], mirrored
        r[11] = (float)def.Get(d, "vehicle_position_y");              // WY     elevation [m]
        r[12] = (float)def.Get(d, "vehicle_position_z");              // WZ     world position [m]
        r[13] = (float)((ax * fx + ay * fy + az * fz) / G);           // LONG   longitudinal accel [g]
        r[14] = (float)(-(ax * lx + ay * ly + az * lz) / G);          // LAT    lateral accel [g]
        r[15] = (float)slip;                                          // SLIP   [deg]
        r[16] = (float)def.Get(d, "vehicle_cp_forward_speed_fl");     // SFL    wheel speed [m/s]
        r[17] = (float)def.Get(d, "vehicle_cp_forward_speed_fr");     // SFR
        r[18] = (float)def.Get(d, "vehicle_cp_forward_speed_bl");     // SRL
        r[19] = (float)def.Get(d, "vehicle_cp_forward_speed_br");     // SRR
        r[20] = (float)def.Get(d, "vehicle_hub_position_fl");         // SUSFL  suspension travel [m]
        r[21] = (float)def.Get(d, "vehicle_hub_position_fr");         // SUSFR
        r[22] = (float)def.Get(d, "vehicle_hub_position_bl");         // SUSRL
        r[23] = (float)def.Get(d, "vehicle_hub_position_br");         // SUSRR
        r[24] = (float)def.Get(d, "vehicle_brake_temperature_fl");    // BTFL   brake temperature
        r[25] = (float)def.Get(d, "vehicle_brake_temperature_fr");    // BTFR
        r[26] = (float)def.Get(d, "vehicle_brake_temperature_bl");    // BTRL
        r[27] = (float)def.Get(d, "vehicle_brake_temperature_br");    // BTRR
        r[28] = clock;                                                // CLOCK  time since this attempt began [s]
        r[29] = (float)def.Get(d, "stage_result_time_penalty");       // PEN    penalty so far [s]
        r[30] = (float)def.Get(d, "vehicle_tyre_state_fl");           // TFL    tyre state
        r[31] = (float)def.Get(d, "vehicle_tyre_state_fr");           // TFR
        r[32] = (float)def.Get(d, "vehicle_tyre_state_bl");           // TRL
        r[33] = (float)def.Get(d, "vehicle_tyre_state_br");           // TRR
        return r;
    }

    private const double KmhPerMetrePerSecond = 3.6;

    private void Finish()
    {
        var frames = _frames;
        var meta = _meta;
        _frames = null;
        _meta = null;
        _paused = false;
        if (frames is null || meta is null) return;

        // A finish time only exists when the stage was completed: the game reported it
        // done, or the line was crossed while the stage was still running.
        var finished = _status == (int)WrcResultStatus.Ok
            || (_status == (int)WrcResultStatus.None && _lineCrossedAt > 0);

        if (frames.Count < 50 || (!finished && _maxDistance < MinSavedDistance))
        {
            _pending.Add(() => RunDiscarded?.Invoke(meta.Id));
            return;
        }
        meta.Finished = finished;
        meta.Status = finished ? "finished"
            : _status == (int)WrcResultStatus.None ? "not_finished" : _ids.ResultStatus(_status);
        meta.TimeSeconds = finished
            ? (_resultTime > 0 ? _resultTime : _lineCrossedAt > 0 ? _lineCrossedAt : _lastTime)
            : _lastTime;
        meta.PenaltySeconds = _penalty;
        meta.DistanceCovered = finished && meta.StageLength > 0 ? meta.StageLength : _maxDistance;
        var run = Run.FromFrames(meta, frames);
        _live = _live with { LastSavedRunId = meta.Id };
        _pending.Add(() => RunCompleted?.Invoke(run));
    }
}
