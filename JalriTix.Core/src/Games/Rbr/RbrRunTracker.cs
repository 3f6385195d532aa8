using JalriTix.Core.Analysis;
using JalriTix.Core.Telemetry;

namespace JalriTix.Core.Games.Rbr;

/// Turns RBR telemetry packets into runs: works out where a stage starts, notices restarts and the finish, and raises events as runs begin and complete.
public sealed class RbrRunTracker : IRunTracker
{
    public const double MinSavedDistance = 300;

    /// Stage frames are thinned to about this rate rather than kept for every packet.
    public const double FramesPerSecond = 60;
    private const float FrameInterval = 0.014666667f;
    private const double G = 9.80665;
    private const double Kelvin = 273.15;

    private readonly RbrNames _names;
    private readonly Func<string> _driverName;
    private readonly Func<int, IReadOnlyList<RbrNote>> _pacenotes;

    private List<float[]>? _frames;
    private RunMeta? _meta;
    private DateTime _startUtc;
    private int _stageIndex;
    private int _carIndex;
    private float _lastTime;
    private float _lastToEnd;
    private float _lastFrameTime;
    private double _maxDistance;
    private double _finishTime;
    private double _rpmMax;
    private double _driveLineZero;
    private bool _paused;

    /// The last stage reached the finish, so packets that follow it do not start a new run.
    private bool _finishedRun;
    private long _packets;
    private long _unrecognised;
    private string? _unrecognisedDetail;
    private DateTime? _lastPacketUtc;
    public static readonly TimeSpan PauseAfter = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan AbandonAfter = TimeSpan.FromSeconds(90);

    private readonly object _gate = new object();
    private LiveState _live = new() { Game = "rbr" };

    /// Stage indexes from this value up belong to simulated runs, which are marked as demo.
    public const int SimulatedStageBase = 900_000;

    public RbrRunTracker(RbrNames names, Func<string> driverName, Func<int, IReadOnlyList<RbrNote>>? pacenotes = null)
    {
        _names = names;
        _driverName = driverName;
        _pacenotes = pacenotes ?? (_ => Array.Empty<RbrNote>());
    }

    /// A non-consuming copy of the run so far, for analyses over a run still in progress.
    public IReadOnlyList<float[]> FramesSoFar()
    {
        lock (_gate) return _frames == null ? [] : _frames.ToArray();
    }

    public string Game => "rbr";

    public LiveState Live
    {
        get
        {
            lock (_gate)
            {
                return _live with
                {
                    Receiving = _lastPacketUtc is DateTime t && DateTime.UtcNow - t < TimeSpan.FromSeconds(3),
                    Recording = _frames != null,
                    Paused = _paused,
                    Packets = _packets,
                    Unrecognised = _unrecognised,
                    UnrecognisedDetail = _unrecognisedDetail,
                    LastPacketUtc = _lastPacketUtc,
                    AtStart = _frames != null && _live.Time <= 0 && _live.StageKey.Length > 0 && _live.Car.Length > 0,
                };
            }
        }
    }

    public event Action<RunMeta, DateTime>? RunStarted;
    public event Action<Run>? RunCompleted;
    public event Action<string>? RunDiscarded;

    // Raised outside the gate for every recognised packet, with the id of the run in progress.
    public event Action<RbrPacket, string?>? PacketSeen;

    // Events are queued while the gate is held and raised once it is released, so no subscriber runs under the lock.
    private readonly List<Action> _pending = [];

    public bool Handle(ReadOnlySpan<byte> datagram, DateTime nowUtc)
    {
        RbrPacket packet;
        string? runId;
        lock (_gate)
        {
            if (!RbrPacket.TryRead(datagram, out packet))
            {
                // Counted rather than dropped silently, so packets in the wrong format can be told apart from no packets at all.
                _unrecognised++;
                _unrecognisedDetail = $"{datagram.Length} bytes, expected 664";
                return false;
            }
            _packets++;
            _lastPacketUtc = nowUtc;
            _paused = false;
            OnPacket(packet, nowUtc);
            runId = _meta?.Id;
        }
        PacketSeen?.Invoke(packet, runId);
        RaisePending();
        return true;
    }

    /// Pauses the run when the packets stop and finishes it after a longer silence.
    public void Tick(DateTime nowUtc)
    {
        lock (_gate)
        {
            if (_frames != null && _lastPacketUtc is DateTime last)
            {
                var idle = nowUtc - last;
                if (idle > AbandonAfter) { Finish(); }
                else if (idle > PauseAfter) { _paused = true; }
            }
        }
        RaisePending();
    }

    /// RBR exited entirely — stop tracking and finish any run in progress, without consulting packet timing.
    public void GameClosed()
    {
        lock (_gate) { Finish(); }
        RaisePending();
    }

    private void RaisePending()
    {
        Action[] events;
        lock (_gate)
        {
            if (_pending.Count == 0) { return; }
            events = [.. _pending];
            _pending.Clear();
        }
        foreach (var e in events) { e(); }
    }

    private void OnPacket(RbrPacket p, DateTime nowUtc)
    {
        var t = p.RaceTime;
        var toEnd = p.DistanceToEnd;
        var speed = Math.Abs(p.SpeedKmh) / 3.6;
        var gear = p.GearRaw - 1;

        if (_frames != null)
        {
            // A restart is recognised by time going backwards or the stage or car changing, since there is no signal at the moment of the new start.
            if (p.StageIndex != _stageIndex || p.CarIndex != _carIndex || t < _lastTime - 1f)
            {
                Finish();
            }
        }

        // Packets still arriving after a finished stage should not start a run that cannot end until the next event.
        if (_frames == null && _finishedRun && p.StageIndex == _stageIndex && p.CarIndex == _carIndex && t >= _lastTime - 1f)
        {
            UpdateLive(p, t, Math.Max(0, p.DriveLineLocation - _driveLineZero), speed, gear);
            return;
        }

        if (_frames == null) { Begin(p, nowUtc); }

        // Driveline begins at zero for some stages and at the stage's offset along the road for others, which put the distance way off on the second kind.
        var distance = Math.Max(0, p.DriveLineLocation - _driveLineZero);

        if (_frames != null && _meta != null)
        {
            var reachedEnd = toEnd <= 0 && _lastToEnd > 0 && _frames.Count > 0;
            if (reachedEnd)
            {
                // The finish time is interpolated between the last two packets, where the distance to the end crosses zero.
                var span = _lastToEnd - toEnd;
                var fraction = span > 0 ? _lastToEnd / span : 1;
                _finishTime = _lastTime + (t - _lastTime) * Math.Clamp(fraction, 0, 1);
                Finish();
            }
            else if (t > _lastTime && toEnd > 0)
            {
                // Frames are thinned to about the frame rate; everything downstream reads a trace, not a packet.
                if (_frames.Count == 0 || t - _lastFrameTime >= FrameInterval)
                {
                    var clock = (float)(nowUtc - _startUtc).TotalSeconds;
                    _frames.Add(BuildFrame(p, t, (float)distance, (float)speed, gear, clock));
                    _lastFrameTime = t;
                }
                _lastTime = t;
                if (distance > _maxDistance) { _maxDistance = distance; }
            }
            if (!reachedEnd) { _lastToEnd = toEnd; }
        }

        UpdateLive(p, t, distance, speed, gear);
    }

    private void UpdateLive(RbrPacket p, float t, double distance, double speed, int gear)
    {
        if (p.Rpm > _rpmMax) { _rpmMax = p.Rpm; }
        _live = _live with
        {
            Time = t,
            Distance = distance,
            SpeedKmh = speed * 3.6,
            Gear = gear,
            Rpm = p.Rpm,
            RpmMax = Math.Max(_rpmMax, 6000),
            Throttle = p.Throttle,
            Brake = p.Brake,
            Steering = p.Steering,
            Handbrake = p.Handbrake,
        };
    }

    private void Begin(RbrPacket p, DateTime nowUtc)
    {
        _stageIndex = p.StageIndex;
        _carIndex = p.CarIndex;
        var stage = _names.Stage(_stageIndex);
        var car = _names.Car(_carIndex);

        // Room for several minutes of frames before the list has to grow.
        _frames = new List<float[]>(16_384);
        _startUtc = nowUtc;
        _lastTime = -1;
        _lastFrameTime = -1;
        _lastToEnd = p.DistanceToEnd;

        var driveLine = p.DriveLineLocation;
        var toEnd = p.DistanceToEnd;
        // A run picked up mid-stage takes the known stage length, since the distance still to go is no longer the whole stage.
        var fromStart = p.RaceTime < 0.5f;
        var observed = Math.Round(toEnd);
        var stageLength = fromStart && observed > 0 ? observed : (stage.Length > 0 ? stage.Length : observed);
        _driveLineZero = fromStart ? driveLine : driveLine + toEnd - stageLength;
        _maxDistance = 0;
        _finishTime = 0;
        _finishedRun = false;
        _paused = false;
        _rpmMax = 0;

        var meta = _meta = new RunMeta
        {
            Game = "rbr",
            StageKey = $"rbr:{_stageIndex}",
            Location = stage.Country,
            Stage = stage.Name,
            StageLength = stageLength,
            Car = car.Name,
            CarClass = car.Class,
            Driver = _driverName(),
            RecordedUtc = nowUtc,
            Source = _stageIndex >= SimulatedStageBase ? "demo" : "recorded",
        };
        if (stage.Surface.Length > 0) meta.Conditions = new RunConditions { Surface = stage.Surface };

        _live = _live with
        {
            Location = meta.Location,
            Stage = meta.Stage,
            Car = meta.Car,
            StageLength = meta.StageLength,
            StageKey = meta.StageKey,
            Time = 0,
            Note = "",
        };

        _pending.Add(() => RunStarted?.Invoke(meta, nowUtc));
    }

    private static float[] BuildFrame(RbrPacket p, float t, float distance, float speed, int gear, float clock)
    {
        var f = new float[Channels.Count];

        f[(int)Ch.Time] = t;
        f[(int)Ch.Distance] = distance;
        f[(int)Ch.Speed] = speed;
        f[(int)Ch.GameSpeed] = speed;
        f[(int)Ch.Throttle] = Math.Clamp(p.Throttle, 0, 1);
        f[(int)Ch.Brake] = Math.Clamp(p.Brake, 0, 1);
        f[(int)Ch.Clutch] = Math.Clamp(p.Clutch, 0, 1);
        f[(int)Ch.Steering] = Math.Clamp(p.Steering, -1, 1);
        f[(int)Ch.Handbrake] = Math.Clamp(p.Handbrake, 0, 1);
        f[(int)Ch.Gear] = gear;
        f[(int)Ch.Rpm] = p.Rpm;
        f[(int)Ch.X] = p.PositionX;
        // The game is Z-up: height goes to Y, as for the other games.
        f[(int)Ch.Z] = p.PositionY;
        f[(int)Ch.Y] = p.PositionZ;
        f[(int)Ch.LongG] = f[(int)Ch.GameLongG] = p.SurgeAcceleration;
        f[(int)Ch.LatG] = f[(int)Ch.GameLatG] = p.SwayAcceleration;
        f[(int)Ch.SlipAngle] = speed > 3 ? (float)(Math.Atan2(-p.Sway, Math.Abs(p.Surge) < 0.01f ? 0.01f : p.Surge) * 180 / Math.PI) : 0f;
        f[(int)Ch.WheelFL] = f[(int)Ch.WheelFR] = f[(int)Ch.WheelRL] = f[(int)Ch.WheelRR] = speed;

        f[(int)Ch.SuspFL] = p.SpringDeflection(0);
        f[(int)Ch.SuspFR] = p.SpringDeflection(1);
        f[(int)Ch.SuspRL] = p.SpringDeflection(2);
        f[(int)Ch.SuspRR] = p.SpringDeflection(3);

        f[(int)Ch.BrakeTempFL] = Celsius(p.BrakeDiskTemperature(0));
        f[(int)Ch.BrakeTempFR] = Celsius(p.BrakeDiskTemperature(1));
        f[(int)Ch.BrakeTempRL] = Celsius(p.BrakeDiskTemperature(2));
        f[(int)Ch.BrakeTempRR] = Celsius(p.BrakeDiskTemperature(3));

        f[(int)Ch.Clock] = clock;
        f[(int)Ch.DriveLine] = p.DriveLineLocation;
        f[(int)Ch.Roll] = p.Roll;
        f[(int)Ch.Pitch] = p.Pitch;
        f[(int)Ch.Yaw] = p.Yaw;
        f[(int)Ch.RollRate] = p.RollRate;
        f[(int)Ch.PitchRate] = p.PitchRate;
        f[(int)Ch.YawRate] = p.YawRate;
        f[(int)Ch.VertSpeed] = p.Heave;
        f[(int)Ch.VertG] = (float)(p.HeaveAcceleration / G);
        f[(int)Ch.EngineTemp] = Celsius(p.EngineTemperature);
        f[(int)Ch.CoolantTemp] = Celsius(p.EngineCoolantTemperature);
        f[(int)Ch.RadiatorTemp] = Celsius(p.RadiatorCoolantTemperature);
        f[(int)Ch.BrakePressure] = p.FootbrakePressure;
        f[(int)Ch.HandbrakePressure] = p.HandbrakePressure;

        for (var i = 0; i < 4; i++)
        {
            float wear = 0, maxWear = 0;
            float coldest = float.MaxValue, hottest = 0;
            for (var s = 0; s < 8; s++)
            {
                var w = p.TyreSegmentWear(i, s);
                var temp = p.TyreSegmentTemperature(i, s);
                wear += w;
                if (w > maxWear) { maxWear = w; }
                if (temp < coldest) { coldest = temp; }
                if (temp > hottest) { hottest = temp; }
            }

            f[(int)Ch.TyreTempFL + i] = Celsius(p.TyreTemperature(i));
            f[(int)Ch.TyreCarcassTempFL + i] = Celsius(p.TyreCarcassTemperature(i));
            f[(int)Ch.TyreTreadTempFL + i] = Celsius(p.TyreTreadTemperature(i));
            f[(int)Ch.TyrePressureFL + i] = p.TyrePressure(i) / 1000f;           // kPa
            f[(int)Ch.TyreWearFL + i] = wear / 8f;
            f[(int)Ch.TyreWearWorstFL + i] = maxWear;
            f[(int)Ch.TyreSegTempMinFL + i] = Celsius(coldest);
            f[(int)Ch.TyreSegTempMaxFL + i] = Celsius(hottest);
            f[(int)Ch.BrakeLayerTempFL + i] = Celsius(p.BrakeDiskLayerTemperature(i));
            f[(int)Ch.BrakeWearFL + i] = p.BrakeDiskWear(i);
            f[(int)Ch.DamperSpeedFL + i] = p.DamperVelocity(i);
            f[(int)Ch.DamperDamageFL + i] = p.DamperDamage(i);
            f[(int)Ch.SpringForceFL + i] = p.SpringForce(i);
            f[(int)Ch.DamperForceFL + i] = p.DamperForce(i);
            f[(int)Ch.RollbarForceFL + i] = p.RollbarForce(i);
            f[(int)Ch.StrutForceFL + i] = p.StrutForce(i);
        }

        return f;
    }

    private static float Celsius(float kelvin) => kelvin > 1 ? (float)(kelvin - Kelvin) : 0;

    private void AddPacenotes(Run run)
    {
        IReadOnlyList<RbrNote> notes;
        try { notes = _pacenotes(_stageIndex); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return; }
        if (notes.Count == 0) return;

        // The drive line's offset from the distance driven is taken as the median over samples across the run,
        // and is only trusted once there are enough samples.
        var along = new List<float>();
        var driveLine = run[Ch.DriveLine];
        var distance = run[Ch.Distance];
        for (var i = 0; i < run.Count; i += Math.Max(1, run.Count / 200))
            if (driveLine[i] != 0) along.Add(driveLine[i] - distance[i]);
        along.Sort();
        double? observed = along.Count >= 10 ? along[along.Count / 2] : null;

        var stage = RbrPacenotes.ToStageNotes(notes, observed);
        if (stage.Count == 0) return;
        run.Meta.Pacenotes = stage;

        // Where the pacenotes and the road clearly disagree about which way the corners turn, the X axis is mirrored.
        var (agree, against) = StageMap.NoteAgreement(Trace.FromRun(run, 1f), stage);
        if (against >= 5 && against > agree * 3)
            foreach (ref var v in run[Ch.X].AsSpan()) v = -v;
    }

    private void Finish()
    {
        var frames = _frames;
        var meta = _meta;
        _frames = null;
        _meta = null;
        _paused = false;
        if (frames == null || meta == null) { return; }

        var finished = _finishTime > 0;

        // Remembered so that packets arriving after a finished stage do not start a new run.
        _finishedRun = finished;
        if (frames.Count < 50 || (!finished && _maxDistance < MinSavedDistance))
        {
            _pending.Add(() => RunDiscarded?.Invoke(meta.Id));
            return;
        }

        meta.Finished = finished;
        meta.Status = finished ? "finished" : "not_finished";

        meta.TimeSeconds = finished ? _finishTime : _lastTime;
        meta.DistanceCovered = finished && meta.StageLength > 0 ? meta.StageLength : _maxDistance;

        var run = Run.FromFrames(meta, frames);
        GroundSpeed.Apply(run);
        GroundAcceleration.Apply(run);
        AddPacenotes(run);

        _live = _live with { LastSavedRunId = meta.Id };
        _pending.Add(() => RunCompleted?.Invoke(run));
    }
}
