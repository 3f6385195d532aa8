/*
 * Polls three read-only shared-memory sections of a running game on a background thread. It
 * decodes them into snapshots and passes each new one to the run tracker and the optional capture.
 * A caller-supplied check, run once a second, decides whether the game is up. Sections are opened
 * lazily while it is, closed on exit or read failure, and reopened on a later pass. `Status`
 * reports the reader's state, the last snapshot and the tracker's calibration to other threads.
 */
using System.IO.MemoryMappedFiles;

namespace JalriTix.Core.Games.Acr;

/// <summary>
/// Reads AC Rally's Assetto Corsa shared memory: the three <c>Local\acpmf_*</c> sections the game
/// maps while it runs. They are plainly named and readable while the game runs, so there is
/// nothing to decrypt — only the layout to work out.
///
/// The reader keeps polling them, and opens them again after losing them.
/// </summary>
public sealed class AcrReader : IDisposable
{
    /// <summary>
    /// Sleep between reads while connected; the real rate is lower, since reading and decoding also
    /// take time.
    /// </summary>
    static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(5);
    /// <summary>
    /// Wait used while the game is not running or its sections cannot be opened.
    /// </summary>
    static readonly TimeSpan IdleInterval = TimeSpan.FromSeconds(1);
    static readonly TimeSpan StaticInterval = TimeSpan.FromSeconds(1);

    readonly AcrRunTracker _tracker;
    readonly Func<bool> _gameRunning;
    readonly AcrCapture? _capture;
    readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Fixed-size buffers reused every read. When a section is smaller than its layout size, the
    /// bytes past its capacity keep their earlier contents, which are zeros at first.
    /// </summary>
    readonly byte[] _physicsBytes = new byte[AcrLayout.PhysicsSize];
    readonly byte[] _graphicsBytes = new byte[AcrLayout.GraphicsSize];
    readonly byte[] _staticBytes = new byte[AcrLayout.StaticSize];
    Thread? _thread;
    MemoryMappedFile? _physicsFile, _graphicsFile, _staticFile;
    MemoryMappedViewAccessor? _physics, _graphics, _static;
    /// <summary>
    /// Written by the reader thread and read by `Status` on other threads, hence volatile.
    /// </summary>
    volatile AcrSnapshot? _last;
    /// <summary>
    /// Set by `Open` and not reset by `Close`, so `Status` shows the last known sizes after a
    /// disconnect.
    /// </summary>
    long _physicsCapacity, _graphicsCapacity, _staticCapacity;
    volatile string _state = "Waiting for Assetto Corsa Rally";

    public AcrReader(AcrRunTracker tracker, Func<bool> gameRunning, AcrCapture? capture = null)
    {
        _tracker = tracker;
        _gameRunning = gameRunning;
        _capture = capture;
    }

    /// <summary>
    /// Built afresh on each read. `connected` is true only while the physics view is open.
    /// </summary>
    public object Status => new
    {
        state = _state,
        connected = _physics is not null,
        capacity = new { physics = _physicsCapacity, graphics = _graphicsCapacity, @static = _staticCapacity },
        snapshot = _last is { } s ? new
        {
            s.Track,
            s.TrackConfiguration,
            s.CarModel,
            s.TrackSplineLength,
            s.CurrentTime,
            s.CurrentTimeMs,
            s.DistanceTraveled,
            s.NormalizedPosition,
            s.Status,
            s.Gear,
            s.Rpm,
            s.SpeedKmh,
            s.Gas,
            s.Brake,
            s.Steer,
            s.Clutch,
            position = new[] { s.X, s.Y, s.Z },
            s.AccG,
            s.LocalVelocity,
            s.PhysicsBlank,
            s.SlipAngle,
            s.SlipRatio,
            s.TyreLateralForce,
            s.LocalAngularVelocity,
            s.PhysicsPacket,
            s.GraphicsPacket,
        } : null,
        axes = _tracker.LastCalibration,
    };

    public void Start()
    {
        // On other platforms no thread starts, so `Status` keeps this message and `Dispose` only
        // cancels the token.
        if (!OperatingSystem.IsWindows())
        {
            _state = "Assetto Corsa Rally can only be read on Windows.";
            return;
        }

        _thread = new Thread(Loop)
        {
            IsBackground = true,
            Name = "AC Rally reader",
            Priority = ThreadPriority.AboveNormal,
        };
        _thread.Start();
    }

    void Loop()
    {
        var token = _cts.Token;
        // `MinValue` makes the tick, static read and liveness check all run on the first pass.
        var lastTick = DateTime.MinValue;
        var lastStatic = DateTime.MinValue;
        var lastLiveness = DateTime.MinValue;
        var gameRunning = false;
        // Starting at `int.MinValue` makes the first decoded snapshot count as new.
        int physicsPacket = int.MinValue, graphicsPacket = int.MinValue;

        while (!token.IsCancellationRequested)
        {
            var now = DateTime.UtcNow;
            if (now - lastTick >= TimeSpan.FromSeconds(1))
            {
                _tracker.Tick(now);
                lastTick = now;
            }

            // Watch for the game exiting once a second, so a run left open mid-stage is closed.
            if (now - lastLiveness >= TimeSpan.FromSeconds(1))
            {
                lastLiveness = now;
                var was = gameRunning;
                // A throwing check is treated as the game being gone.
                try { gameRunning = _gameRunning(); }
                catch (Exception) { gameRunning = false; }

                if (was && !gameRunning)
                {
                    // The views are released before the tracker closes its run. `_last` is then
                    // cleared so `Status` stops showing stale telemetry.
                    Close();
                    _tracker.GameClosed();
                    _last = null;
                    _state = "Assetto Corsa Rally has closed";
                    // Keep waiting for the next instance; `token` still stops the thread on shutdown.
                }
            }

            if (!gameRunning)
            {
                // Keeps the "has closed" message while idling; otherwise it reports waiting.
                if (_state != "Assetto Corsa Rally has closed") { _state = "Waiting for Assetto Corsa Rally"; }
                token.WaitHandle.WaitOne(IdleInterval);
                continue;
            }

            // `Open` runs only when no views are held, that is after start, game exit or a failed
            // read.
            if (_physics is null && !Open())
            {
                token.WaitHandle.WaitOne(IdleInterval);
                continue;
            }

            try
            {
                // Reads no more than the section holds, so a section smaller than the layout does
                // not throw.
                _physics!.ReadArray(0, _physicsBytes, 0, (int)Math.Min(_physicsBytes.Length, _physicsCapacity));
                _graphics!.ReadArray(0, _graphicsBytes, 0, (int)Math.Min(_graphicsBytes.Length, _graphicsCapacity));
                // `_static` is read for its names only, so once a second is enough.
                if (now - lastStatic >= StaticInterval)
                {
                    _static!.ReadArray(0, _staticBytes, 0, (int)Math.Min(_staticBytes.Length, _staticCapacity));
                    lastStatic = now;
                }

                // Between static reads, the names come from the last static bytes read.
                var snapshot = AcrLayout.Decode(_physicsBytes, _graphicsBytes, _staticBytes);

                // Work on each new packet only once.
                if (snapshot.PhysicsPacket != physicsPacket || snapshot.GraphicsPacket != graphicsPacket)
                {
                    physicsPacket = snapshot.PhysicsPacket;
                    graphicsPacket = snapshot.GraphicsPacket;
                    _last = snapshot;
                    _tracker.Handle(snapshot, now);
                    // A null stage time is passed as -1.
                    _capture?.OnPage(_physicsBytes, snapshot.StageTime ?? -1, snapshot.DistanceTraveled, _tracker.CurrentRunId, now);
                    _state = "Connected";
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ObjectDisposedException)
            {
                _state = "Lost the game's shared memory: " + ex.Message;
                // With `_physics` null again, the next pass tries `Open` while the game still
                // runs.
                Close();
            }

            // Waiting on the token's handle returns early on cancellation, so shutdown is not held
            // up by the sleep.
            token.WaitHandle.WaitOne(PollInterval);
        }

        // The sections are released on the reader thread itself once the loop ends.
        Close();
    }

    bool Open()
    {
        if (!OperatingSystem.IsWindows()) { return false; }

        try
        {
            // A view size of 0 maps the whole section.
            _physicsFile = MemoryMappedFile.OpenExisting("Local\\acpmf_physics", MemoryMappedFileRights.Read);
            // Opened in sequence. If a later section is missing, the catch leads to `Close`, which
            // disposes those already opened, and `_physics` stays null for the next attempt.
            _graphicsFile = MemoryMappedFile.OpenExisting("Local\\acpmf_graphics", MemoryMappedFileRights.Read);
            _staticFile = MemoryMappedFile.OpenExisting("Local\\acpmf_static", MemoryMappedFileRights.Read);
            _physics = _physicsFile.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
            _graphics = _graphicsFile.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
            _static = _staticFile.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
            _physicsCapacity = _physics.Capacity;
            _graphicsCapacity = _graphics.Capacity;
            _staticCapacity = _static.Capacity;
            _state = "Connected";
            return true;
        }
        catch (FileNotFoundException)
        {
            // The game is up but has not created its sections yet.
            _state = "Assetto Corsa Rally is running; waiting for its telemetry";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _state = "Could not open the game's shared memory: " + ex.Message;
        }

        Close();
        return false;
    }

    void Close()
    {
        // Views are disposed before the sections they were created from.
        _physics?.Dispose();
        _graphics?.Dispose();
        _static?.Dispose();
        _physicsFile?.Dispose();
        _graphicsFile?.Dispose();
        _staticFile?.Dispose();
        _physics = _graphics = _static = null;
        _physicsFile = _graphicsFile = _staticFile = null;
    }

    public void Dispose()
    {
        _cts.Cancel();
        // Waits at most two seconds for the loop to notice cancellation and run its final `Close`.
        _thread?.Join(TimeSpan.FromSeconds(2));
        _cts.Dispose();
    }
}
