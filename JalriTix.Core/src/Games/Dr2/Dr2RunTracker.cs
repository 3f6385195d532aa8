using System;
using System.Collections.Generic;
using System.Linq;
using JalriTix.Core.Analysis;
using JalriTix.Core.Games.Acr;
using JalriTix.Core.Telemetry;

namespace JalriTix.Core.Games.Dr2;

/// <summary>
/// Turns DR2 UDP telemetry into recorded runs. The stage name and the car come from the track length and engine
/// characteristics (see <see cref="Dr2Names"/>); where two cars share those characteristics, the driven wheels
/// decide between them.
/// </summary>
public sealed class Dr2RunTracker : IRunTracker
{
    public string Game => "dr2";

    public event Action<RunMeta, DateTime>? RunStarted;
    public event Action<Run>? RunCompleted;
    public event Action<string>? RunDiscarded;
    public event Action<Dr2Packet, string?, DateTime>? PacketSeen;
    public event Action<AcrAxes.Convention>? AxesLearned;
    public event Action<string, string>? CarDecided;

    /// <summary>The report from settling the most recent saved run; <c>null</c> before the first one.</summary>
    public AcrAxes.Result? LastCalibration { get; private set; }

    private readonly object _gate = new();
    private readonly List<Action> _pending = new();

    private readonly Func<string> _driverName;
    private readonly Func<string, string?> _carChoice;
    private List<float[]>? _frames;
    /// <summary>Velocity projected on the packet's two ground axes, kept only while a run is recording.</summary>
    private List<(float Down, float Across)>? _along;
    private RunMeta? _meta;

    private DateTime _startUtc;
    private float _trackLength;
    private float _lastTime;
    private float _lastFrameTime;
    private float _lastRunTime;
    private float _lastSpeed;
    private double _lastClock;
    private double _lastDistance;
    private double _maxDistance;
    private double _penalty;
    private double _crossedAt;
    private double _official;
    private double _rpmMax;
    private bool _crossed;
    private bool _paused;
    private bool _finishedRun;
    private DateTime _crossedUtc;
    private DateTime _sameSinceUtc;
    private int _sector;
    private Dr2Packet _previous;
    private bool _hasGrid;
    private float _gridZ;
    private float _gridLength;
    private DateTime _gridUtc;
    private bool _waiting;
    private bool _twinOpen;
    private double _nextTwinCheck;
    private string _carSignature = "";
    private List<double> _splits = new();
    private long _packets;
    private long _unrecognised;
    private string? _unrecognisedDetail;
    private DateTime? _lastPacketUtc;
    private string _liveKey = "";
    private IReadOnlyList<Dr2Car> _pair = Array.Empty<Dr2Car>();

    /// <summary>How long without packets before a recording run is shown as paused.</summary>
    public static readonly TimeSpan PauseAfter = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan AbandonAfter = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan ResultWait = TimeSpan.FromSeconds(3);
    public const double MinSavedDistance = 300;
    public const double FramesPerSecond = 60;
    private const float FrameInterval = 0.014666667f;
    internal const float ShortestStage = 2000;
    public const float SimulatedMarker = 31337;
    private const double TrailStep = 5;
    private static readonly TimeSpan StillFor = TimeSpan.FromSeconds(0.5);

    private LiveState _live = new() { Game = "dr2" };

    public AcrAxes.Convention Axes { get; set; } = new AcrAxes.Convention(null, null, null, null, null, null);

    /// <summary>Distance samples of the most recent saved runs (at most 30), so that a replay of a stage
    /// already recorded is told apart from a different run of it.</summary>
    private readonly List<(string Stage, string Car, double[] Distance)> _trails = new();

    public Dr2RunTracker(Func<string> driverName, Func<string, string?>? carChoice = null)
    {
        _driverName = driverName;
        _carChoice = carChoice ?? (_ => null);
    }

    public IReadOnlyList<float[]> FramesSoFar()
    {
        lock (_gate) return _frames is null ? Array.Empty<float[]>() : _frames.ToArray();
    }

    public LiveState Live
    {
        get
        {
            lock (_gate)
            {
                var receiving = _lastPacketUtc is { } at && DateTime.UtcNow - at < TimeSpan.FromSeconds(3);
                return _live with
                {
                    Receiving = receiving,
                    Recording = _frames is not null,
                    Paused = _paused,
                    Packets = _packets,
                    Unrecognised = _unrecognised,
                    UnrecognisedDetail = _unrecognisedDetail,
                    LastPacketUtc = _lastPacketUtc,
                    AtStart = _waiting && _frames is null && _live.StageKey.Length > 0 && _live.Car.Length > 0,
                };
            }
        }
    }

    public bool Handle(ReadOnlySpan<byte> datagram, DateTime nowUtc)
    {
        Dr2Packet packet;
        string? runId;
        lock (_gate)
        {
            if (!Dr2Packet.TryRead(datagram, out packet))
            {
                _unrecognised++;
                _unrecognisedDetail = $"{datagram.Length} bytes, expected 264";
                return false;
            }
            _packets++;
            var previous = _lastPacketUtc;
            _lastPacketUtc = nowUtc;
            OnPacket(packet, nowUtc, previous is { } at ? (nowUtc - at).TotalSeconds : 0);
            runId = _meta?.Id;
        }
        PacketSeen?.Invoke(packet, runId, nowUtc);
        RaisePending();
        return true;
    }

    /// <summary>Handles the stream going quiet: a crossed finish is saved once the result wait is over, a long
    /// silence ends the run, a short one marks it paused.</summary>
    public void Tick(DateTime nowUtc)
    {
        lock (_gate)
        {
            if (_frames is not null && _lastPacketUtc is { } at)
            {
                if (_crossed && nowUtc - _crossedUtc > ResultWait) Finish(finished: true);
                else if (nowUtc - at > AbandonAfter) Finish(finished: NearFinish);
                else if (nowUtc - at > PauseAfter) _paused = true;
            }
        }
        RaisePending();
    }

    public void GameClosed()
    {
        lock (_gate) Finish(finished: _crossed || NearFinish);
        RaisePending();
    }

    private void RaisePending()
    {
        Action[] events;
        lock (_gate)
        {
            if (_pending.Count == 0) return;
            events = _pending.ToArray();
            _pending.Clear();
        }
        foreach (var e in events) e();
    }

    /// <summary>Close enough to the end of the stage that the game will have counted it as a finish.</summary>
    private bool NearFinish => _frames is { Count: > 0 } && _trackLength - _lastDistance <= Math.Max(8, _lastSpeed * 0.25);

    private void OnPacket(Dr2Packet p, DateTime nowUtc, double sinceLastPacket)
    {
        _waiting = false;

        // Nothing there — no stage underway.
        if (p.IsBlank)
        {
            if (_frames is not null) Finish(finished: _crossed || NearFinish);
            _finishedRun = false;
            _previous = default;
            _hasGrid = false;
            return;
        }

        var time = p.StageTime;
        var length = p.TrackLength;
        var stageShown = length >= ShortestStage && !Dr2Names.IsNotAStage(length);

        // Before the clock starts the car stands on the start line; its z position there helps tell apart
        // stages of nearly the same length.
        if (stageShown && time <= 0 && (p.PositionX != 0 || p.PositionZ != 0))
        {
            _hasGrid = true;
            _gridZ = p.PositionZ;
            _gridLength = length;
            _gridUtc = nowUtc;
        }

        var sameMoment = _previous.HasData && p.SameMomentAs(_previous);
        _previous = p;

        if (sameMoment)
        {
            _sameSinceUtc = _sameSinceUtc == default ? nowUtc : _sameSinceUtc;
            if (_frames is not null && nowUtc - _sameSinceUtc > StillFor) _paused = true;
            if (_crossed && nowUtc - _crossedUtc > ResultWait) Finish(finished: true);
            return;
        }
        _sameSinceUtc = default;
        _paused = false;

        // A packet that shows no stage means the menu is showing again.
        var signature = Dr2Names.Signature(p.MaxEngineRate, p.IdleEngineRate, p.MaxGears);
        if (!stageShown)
        {
            if (_frames is not null) Finish(finished: _crossed || NearFinish);
            _finishedRun = false;
            ShowIdle(p, "", "", "", 0);
            return;
        }

        if (_frames is not null)
        {
            var differs = Math.Abs(length - _trackLength) > 0.01f || signature != _carSignature;
            if (differs) Finish(finished: _crossed || NearFinish);
        }

        if (time <= 0)
        {
            // The clock back at zero: the stage is waiting at its start, so any run underway has ended.
            NoteResult(p);
            if (_frames is not null) Finish(finished: _crossed || NearFinish);
            _finishedRun = false;
            ShowWaiting(p, length, signature);
            return;
        }
        if (_frames is not null && time < _lastTime - 1f) Finish(finished: _crossed || NearFinish);

        // The stage just finished still showing its time in the same menu is not a new run.
        if (_frames is null && _finishedRun && Math.Abs(length - _trackLength) <= 0.01f && signature == _carSignature && time >= _lastTime - 1f)
        {
            UpdateLive(p, _lastClock, _trackLength);
            return;
        }

        if (_frames is null) Begin(p, nowUtc, signature);
        if (_frames is null || _meta is null) return;

        // A jump in stage time beyond the time that actually passed is a penalty; near-whole seconds are
        // rounded to whole seconds.
        var dt = time - _lastTime;
        var dRun = p.RunTime - _lastRunTime;

        if (_lastTime >= 0 && dRun >= 0 && dt < 600)
        {
            var extra = dt - Math.Max(dRun, sinceLastPacket);
            if (extra > 2) _penalty += Math.Abs(extra - Math.Round(extra)) < 0.1 ? Math.Round(extra) : extra;
        }

        var clock = time - _penalty;
        var distance = Math.Max(0f, p.Distance);

        // After the finish line, wait for the game's own result before saving.
        if (_crossed)
        {
            NoteResult(p);
            if (_official > 0 || nowUtc - _crossedUtc > ResultWait) Finish(finished: true);
            UpdateLive(p, clock, length);
            return;
        }

        // A split is only taken once frames are being recorded.
        var sector = (int)Math.Round(p.Sector);
        if (sector == _sector + 1 && sector <= 64 && _frames.Count > 0) _splits.Add(Math.Round(clock, 3));
        if (sector >= 0) _sector = Math.Max(_sector, sector);

        // The finish: either the distance reaches the stage length or the game counts the lap.
        var crossed = distance >= length | (p.LapsCompleted >= 1 && p.LastLapTime > 0);
        if (crossed)
        {
            _crossed = true;
            _crossedUtc = nowUtc;
            if (distance >= length && _frames.Count > 0 && distance > _lastDistance && _lastDistance < length)
            {
                var t = Math.Clamp((length - _lastDistance) / (distance - _lastDistance), 0, 1);
                _crossedAt = _lastClock + (clock - _lastClock) * t;
            }
            else
            {
                _crossedAt = _frames.Count > 0 ? ExtrapolatedFinish() : clock;
            }
            NoteResult(p);
            if (_official > 0) Finish(finished: true);
            UpdateLive(p, clock, length);
            return;
        }

        // Timing on game time, so a pause thins nothing: a clock that has not moved means nothing new to record.
        if (time > _lastTime && (_frames.Count == 0 || time - _lastFrameTime >= FrameInterval))
        {
            var real = (float)(nowUtc - _startUtc).TotalSeconds;
            _frames.Add(BuildFrame(p, (float)clock, distance, real, (float)_penalty));
            _along.Add((Dot(p, p.AxisA), Dot(p, p.AxisB)));
            _lastFrameTime = time;
            // Only while the pair of candidate cars is still undecided.
            if (_twinOpen && time >= _nextTwinCheck) DecideTwinLive(time);
        }
        if (time > _lastTime)
        {
            _lastTime = time;
            _lastRunTime = p.RunTime;
            _lastClock = clock;
            _lastDistance = distance;
            _lastSpeed = Math.Abs(p.Speed);
            if (distance > _maxDistance) _maxDistance = distance;
        }
        UpdateLive(p, clock, length);
    }

    private void NoteResult(Dr2Packet p)
    {
        if (_frames is not null && p.LapsCompleted >= 1 && p.LastLapTime > 0) _official = p.LastLapTime;
    }

    /// <summary>The finish projected from the last frame's distance and speed, at most half a second on.</summary>
    private double ExtrapolatedFinish() =>
        _lastClock + Math.Clamp((_trackLength - _lastDistance) / Math.Max(_lastSpeed, 1), 0, 0.5);

    private static float Dot(Dr2Packet p, (float X, float Y, float Z) axis) =>
        p.VelocityX * axis.X + p.VelocityY * axis.Y + p.VelocityZ * axis.Z;

    private static int GearOf(Dr2Packet p)
    {
        var rounded = (int)Math.Round(p.Gear);
        return rounded is >= 0 and < 10 ? rounded : -1;
    }

    /// <summary>Works out the stage and the car. <paramref name="startZ"/> is null when there was no start-line
    /// reading.</summary>
    private (Dr2Stage? Stage, IReadOnlyList<Dr2Car> Candidates, Dr2Car? Car) Identify(float length, double? startZ, Dr2Packet p, string signature)
    {
        var candidates = Dr2Names.Cars(p.MaxEngineRate, p.IdleEngineRate, p.MaxGears);
        var car = candidates.Count switch
        {
            0 => null,
            1 => candidates[0],
            // A remembered pick for these characteristics is looked up by name; otherwise the first candidate.
            _ => _carChoice(signature) is { } chosen
                ? candidates.FirstOrDefault(c => c.Name == chosen) ?? candidates[0]
                : candidates[0],
        };
        return (Dr2Names.Stage(length, startZ), candidates, car);
    }

    /// <summary>The remembered start-line z, used only for a stage of the same length seen within the last ten
    /// minutes.</summary>
    private double? GridFor(float length, DateTime nowUtc) =>
        _hasGrid && Math.Abs(_gridLength - length) <= 0.01f && nowUtc - _gridUtc < TimeSpan.FromMinutes(10)
            ? _gridZ : null;

    private void Begin(Dr2Packet p, DateTime nowUtc, string signature)
    {
        var length = p.TrackLength;
        // A run that begins this close to the start was caught from its start; otherwise it was joined part-way.
        var atStart = p.StageTime < 2 && p.Distance < 80;

        var z = GridFor(length, nowUtc) ?? (atStart ? p.PositionZ : (double?)null);
        var (stage, candidates, car) = Identify(length, z, p, signature);
        var unknown = Dr2Names.UnknownStage(length);
        _trackLength = length;
        _carSignature = signature;
        _frames = new(16384);
        _along = new(16384);
        _startUtc = nowUtc;
        _lastTime = -1;
        _lastFrameTime = -1;
        _lastRunTime = p.RunTime;
        _lastClock = 0;
        _lastDistance = 0;
        _lastSpeed = 0;
        _maxDistance = 0;
        _penalty = 0;
        _crossed = false;
        _crossedAt = 0;
        _official = 0;
        _finishedRun = false;
        _paused = false;
        _rpmMax = 0;
        _sector = Math.Max(0, (int)Math.Round(p.Sector));
        _splits = new();
        _meta = new RunMeta
        {
            Game = "dr2",
            StageKey = stage is not null ? $"dr2:{stage.Id}" : unknown.Id,
            Location = stage?.Location ?? "",
            Stage = stage?.Name ?? unknown.Name,
            StageLength = length,
            Car = car?.Name ?? Dr2Names.UnknownCar(p.MaxEngineRate, p.MaxGears),
            CarClass = car?.Class ?? "",
            Driver = _driverName(),
            RecordedUtc = nowUtc,
            Source = p.Marker == SimulatedMarker ? "demo" : "recorded",
        };
        if (candidates.Count > 1) _meta.CarChoices = candidates.Select(c => c.Name).ToList();
        _pair = candidates is [_, _] ? candidates : Array.Empty<Dr2Car>();
        _twinOpen = Dr2Twins.ByDrive(_pair);
        _nextTwinCheck = 0;
        if (_twinOpen) _meta.CarSource = "remembered";
        if (stage is not null) _meta.Conditions = new RunConditions { Surface = stage.Surface };
        _live = _live with
        {
            Location = _meta.Location,
            Stage = _meta.Stage,
            Car = _meta.Car,
            StageLength = length,
            StageKey = _meta.StageKey,
            Note = atStart ? "" : "Joined part-way through the stage, so this run is missing its start.",
        };
        _liveKey = "";
        var metaForCallback = _meta;
        _pending.Add(() => RunStarted?.Invoke(metaForCallback, nowUtc));
    }

    /// <summary>Tries to tell the two candidate cars apart from the driven wheels in the frames recorded so
    /// far: every second during the first minute of stage time, every ten seconds after.</summary>
    private void DecideTwinLive(double stageTime)
    {
        if (_frames is null || _meta is null) return;
        _nextTwinCheck = stageTime + (stageTime < FramesPerSecond ? 1 : 10);
        Dr2Car? decided;
        try
        {
            decided = Dr2Twins.FromWheels(_pair, WheelSlip.ReadDrive(Dr2Twins.Partial(_meta, _frames, Axes)));
        }
        catch (Exception)
        {
            return;
        }
        if (decided is null) return;
        _twinOpen = false;
        Decided(_meta, decided);
    }

    private void Decided(RunMeta meta, Dr2Car car)
    {
        Dr2Twins.Apply(meta, car.Name, "driven-wheels");
        _live = _live with { Car = car.Name };
        var signature = _carSignature;
        var name = car.Name;
        _pending.Add(() => CarDecided?.Invoke(signature, name));
    }

    private void SettleTwin(Run run)
    {
        _twinOpen = false;
        if (!Dr2Twins.ByDrive(_pair)) return;
        var decided = Dr2Twins.FromWheels(_pair, WheelSlip.ReadDrive(run));
        if (decided is not null) Decided(run.Meta, decided);
    }

    private void ShowWaiting(Dr2Packet p, float length, string signature)
    {
        _waiting = true;
        var key = $"{length}|{signature}|{_hasGrid}";
        if (key != _liveKey)
        {
            _liveKey = key;
            // The start-line z, when there is one, helps pick the stage.
            var (stage, _, car) = Identify(length, _hasGrid ? _gridZ : null, p, signature);
            ShowIdle(p, stage?.Location ?? "", stage?.Name ?? Dr2Names.UnknownStage(length).Name, car?.Name ?? Dr2Names.UnknownCar(p.MaxEngineRate, p.MaxGears), length);
            _live = _live with { StageKey = stage is not null ? $"dr2:{stage.Id}" : Dr2Names.UnknownStage(length).Id };
        }
        else UpdateLive(p, 0, length);
    }

    private void ShowIdle(Dr2Packet p, string location, string stage, string car, float length)
    {
        if (stage.Length == 0) _liveKey = "";
        _live = _live with { Location = location, Stage = stage, Car = car, Note = "", StageKey = stage.Length == 0 ? "" : _live.StageKey };
        UpdateLive(p, 0, length);
    }

    private void UpdateLive(Dr2Packet p, double clock, float length)
    {
        var rpm = p.EngineRate * Dr2Packet.RpmPerRadS;
        if (rpm > _rpmMax) _rpmMax = rpm;
        var max = p.MaxEngineRate * Dr2Packet.RpmPerRadS;
        _live = _live with
        {
            Time = clock,
            Distance = Math.Clamp(p.Distance, 0, Math.Max(length, 0)),
            StageLength = length,
            SpeedKmh = Math.Abs(p.Speed) * 3.6,
            Gear = GearOf(p),
            Rpm = rpm,
            RpmMax = max > 1000 ? max : Math.Max(_rpmMax, 6000),
            Throttle = Math.Clamp(p.Throttle, 0, 1),
            Brake = Math.Clamp(p.Brake, 0, 1),
            Steering = Math.Clamp(p.Steering, -1, 1),
            Handbrake = 0,
        };
    }

    private static float[] BuildFrame(Dr2Packet p, float clock, float distance, float real, float penalty)
    {
        var frame = new float[Channels.Count];
        frame[(int)Ch.Time] = clock;
        frame[(int)Ch.Distance] = distance;
        frame[(int)Ch.Speed] = Math.Abs(p.Speed);
        frame[(int)Ch.Throttle] = Math.Clamp(p.Throttle, 0, 1);
        frame[(int)Ch.Brake] = Math.Clamp(p.Brake, 0, 1);
        frame[(int)Ch.Clutch] = Math.Clamp(p.Clutch, 0, 1);
        frame[(int)Ch.Steering] = Math.Clamp(p.Steering, -1, 1);
        frame[(int)Ch.Gear] = GearOf(p);
        frame[(int)Ch.Rpm] = (float)(p.EngineRate * Dr2Packet.RpmPerRadS);
        frame[(int)Ch.X] = p.PositionX;
        frame[(int)Ch.Y] = p.PositionY;
        frame[(int)Ch.Z] = p.PositionZ;
        frame[(int)Ch.LatG] = p.LateralG;
        frame[(int)Ch.LongG] = p.LongitudinalG;
        // FL FR RL RR.
        frame[(int)Ch.WheelFL] = p.WheelSpeed(2);
        frame[(int)Ch.WheelFR] = p.WheelSpeed(3);
        frame[(int)Ch.WheelRL] = p.WheelSpeed(0);
        frame[(int)Ch.WheelRR] = p.WheelSpeed(1);
        frame[(int)Ch.SuspFL] = p.SuspensionPosition(2);
        frame[(int)Ch.SuspFR] = p.SuspensionPosition(3);
        frame[(int)Ch.SuspRL] = p.SuspensionPosition(0);
        frame[(int)Ch.SuspRR] = p.SuspensionPosition(1);
        frame[(int)Ch.BrakeTempFL] = p.BrakeTemperature(2);
        frame[(int)Ch.BrakeTempFR] = p.BrakeTemperature(3);
        frame[(int)Ch.BrakeTempRL] = p.BrakeTemperature(0);
        frame[(int)Ch.BrakeTempRR] = p.BrakeTemperature(1);
        frame[(int)Ch.Clock] = real;
        frame[(int)Ch.Penalty] = penalty;
        frame[(int)Ch.VertSpeed] = p.VelocityY;
        frame[(int)Ch.DamperSpeedFL] = p.SuspensionVelocity(2);
        frame[(int)Ch.DamperSpeedFR] = p.SuspensionVelocity(3);
        frame[(int)Ch.DamperSpeedRL] = p.SuspensionVelocity(0);
        frame[(int)Ch.DamperSpeedRR] = p.SuspensionVelocity(1);
        return frame;
    }

    /// <summary>Picks the dominant of the two ground axes as the direction of travel and fills in the slip
    /// angle per frame from it, rescales suspension channels that arrive in millimetres, then fits the axes
    /// convention to the run.</summary>
    private static (AcrAxes.Result Calibration, AcrAxes.Convention Axes) Settle(List<float[]> frames, List<(float Down, float Across)> along, AcrAxes.Convention known)
    {
        // Only frames above walking pace count towards choosing the travel axis.
        double down = 0, across = 0, sumDown = 0, sumAcross = 0;
        for (var i = 0; i < frames.Count; i++)
        {
            if (frames[i][(int)Ch.Speed] < 5) continue;
            down += Math.Abs(along[i].Down);
            across += Math.Abs(along[i].Across);
            sumDown += along[i].Down;
            sumAcross += along[i].Across;
        }
        var isYaw = down > across * 1.5;
        var travel = (isYaw ? sumDown : sumAcross) < 0 ? -1 : 1;
        for (var i = 0; i < frames.Count; i++)
        {
            var forward = travel * (isYaw ? along[i].Down : along[i].Across);
            var side = isYaw ? along[i].Across : along[i].Down;
            frames[i][(int)Ch.SlipAngle] = frames[i][(int)Ch.Speed] > 3 ? (float)(Math.Atan2(side, Math.Abs(forward) < 0.01 ? 0.01 : forward) * 180 / Math.PI) : 0;
        }

        Rescale(frames);
        return AcrAxes.Calibrate(frames, known);
    }

    /// <summary>Rescales the suspension channels to metres when they arrive in millimetres.</summary>
    internal static void Rescale(List<float[]> frames)
    {
        Rescale(frames, new[] { Ch.SuspFL, Ch.SuspFR, Ch.SuspRL, Ch.SuspRR }, above: 1.5);
        Rescale(frames, new[] { Ch.DamperSpeedFL, Ch.DamperSpeedFR, Ch.DamperSpeedRL, Ch.DamperSpeedRR }, above: 30);
    }

    /// <summary>Checks the acceleration signs of the run and stamps the result on it; the learned convention
    /// is raised only when it changed.</summary>
    private void CheckSigns(Run run, AcrAxes.Result calibration, AcrAxes.Convention axes)
    {
        var signs = AccelerationSigns.Fix(run);
        run.Signs = signs;
        var flipLat = calibration.FlippedLatG ^ signs.Lateral.Outcome == "flipped";
        var flipLong = calibration.FlippedLongG ^ signs.Longitudinal.Outcome == "flipped";
        if (signs.Lateral.Outcome != "not checked") axes = axes with { FlipLatG = flipLat };
        if (signs.Longitudinal.Outcome != "not checked") axes = axes with { FlipLongG = flipLong };
        LastCalibration = calibration with { FlippedLatG = flipLat, FlippedLongG = flipLong, Signs = signs };
        if (axes != Axes)
        {
            Axes = axes;
            _pending.Add(() => AxesLearned?.Invoke(axes));
        }
    }

    private static void Rescale(List<float[]> frames, Ch[] channels, double above)
    {
        float max = 0;
        foreach (var f in frames) foreach (var ch in channels) max = Math.Max(max, Math.Abs(f[(int)ch]));
        if (max <= above) return;
        foreach (var f in frames) foreach (var ch in channels) f[(int)ch] /= 1000;
    }

    /// <summary>Distance covered at every five seconds of stage clock, interpolated between frames; used to
    /// tell a replay from a new run.</summary>
    private static double[] Trail(List<float[]> frames)
    {
        var trail = new List<double>();
        var j = 1;
        for (var target = TrailStep; j < frames.Count; target += TrailStep)
        {
            while (j < frames.Count && frames[j][(int)Ch.Time] < target) j++;
            if (j >= frames.Count) break;
            var (t0, t1) = (frames[j - 1][(int)Ch.Time], frames[j][(int)Ch.Time]);
            var (d0, d1) = (frames[j - 1][(int)Ch.Distance], frames[j][(int)Ch.Distance]);
            trail.Add(t1 > t0 ? d0 + (d1 - d0) * (target - t0) / (t1 - t0) : d1);
        }
        return trail.ToArray();
    }

    private static bool SameDrive(double[] a, double[] b)
    {
        var n = Math.Min(a.Length, b.Length);
        if (n < 4) return false;
        for (var i = 0; i < n; i++) if (Math.Abs(a[i] - b[i]) > 0.3) return false;
        return true;
    }

    private void Finish(bool finished)
    {
        var frames = _frames;
        var along = _along;
        var meta = _meta;
        _frames = null;
        _along = null;
        _meta = null;
        _paused = false;
        if (frames is null || along is null || meta is null) return;
        _finishedRun = finished;

        // Anything this short is a fragment, not a run in its own right.
        if (frames.Count < 50 || !finished && _maxDistance < MinSavedDistance)
        {
            _pending.Add(() => RunDiscarded?.Invoke(meta.Id));
            return;
        }

        // Replays of a finished stage come back identical apart from the timer and would otherwise pile up.
        // A different car's run of the same stage is allowed through.
        var trail = Trail(frames);
        if (_trails.Any(t => t.Stage == meta.StageKey && t.Car == _carSignature && SameDrive(t.Distance, trail)))
        {
            _live = _live with { Note = "That was a replay of a stage already recorded, so it was not saved again." };
            _pending.Add(() => RunDiscarded?.Invoke(meta.Id));
            return;
        }
        _trails.Add((meta.StageKey, _carSignature, trail));
        if (_trails.Count > 30) _trails.RemoveAt(0);

        var time = _crossedAt > 0 ? _crossedAt : finished ? ExtrapolatedFinish() : _lastClock;
        var penalty = _penalty;

        // The game's own result wins: a gap under a second is taken as timing error, a longer one as penalty,
        // rounded to whole seconds when it is nearly whole.
        if (finished && _official > 0)
        {
            var shortfall = _official - (time + _penalty);
            if (Math.Abs(shortfall) < 1)
            {
                time = _official - _penalty;
            }
            else if (shortfall >= 1 && shortfall < 900)
            {
                var rounded = Math.Round(shortfall);
                if (Math.Abs(shortfall - rounded) < 0.1)
                {
                    time = _official - _penalty - rounded;
                    shortfall = rounded;
                }
                penalty += shortfall;
            }
        }

        meta.Finished = finished;
        meta.Status = finished ? "finished" : "not_finished";
        meta.TimeSeconds = Math.Round(finished ? time : _lastClock, 3);
        meta.PenaltySeconds = Math.Round(penalty, 3);
        meta.DistanceCovered = finished ? meta.StageLength : _maxDistance;
        meta.Splits = _splits.Count > 0 ? _splits : null;

        var (calibration, axes) = Settle(frames, along, Axes);
        var run = Run.FromFrames(meta, frames);
        CheckSigns(run, calibration, axes);
        SettleTwin(run);
        _live = _live with { LastSavedRunId = meta.Id };
        _pending.Add(() => RunCompleted?.Invoke(run));
    }
}
