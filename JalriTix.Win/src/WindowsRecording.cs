using System.Threading.Channels;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using JalriTix.Core.Video;

namespace JalriTix.Win;

/// <summary>
/// Records a set's video on a thread of its own, while the replay and the signals carry on.
/// The capture hands over the GPU surface of each frame it draws. The frames are encoded to H.264,
/// on the graphics card where it will take them and with Windows' software encoder otherwise,
/// and written to an .mp4.
/// </summary>
public sealed class WindowsRecording : IScreenRecording
{
    // A small buffer: when the encoder stalls, the capture drops frames rather than blocking.
    private readonly Channel<(Windows.Graphics.DirectX.Direct3D11.IDirect3DSurface surface, TimeSpan time)> _frames =
        Channel.CreateBounded<(Windows.Graphics.DirectX.Direct3D11.IDirect3DSurface, TimeSpan)>(
            new BoundedChannelOptions(4) { FullMode = BoundedChannelFullMode.Wait });

    // How often the capture is asked for a frame.
    private const int FrameRate = 60;

    // The rate the software fallback records at.
    private const int SoftwareFrameRate = 30;

    private readonly TaskCompletionSource<CropRect> _firstFrame =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly object _gate = new();

    private WindowsCapture? _capture;
    private Task? _encoding;
    private Task<GameAudio?> _audioStarting = Task.FromResult<GameAudio?>(null);
    private GameAudio? _audio;
    private TimeSpan _origin = TimeSpan.MinValue;
    private TimeSpan _lastQueued = TimeSpan.MinValue;
    private volatile bool _restartClock;
    private volatile bool _stopping;
    private volatile bool _halfRate;
    private volatile bool _fellBack;
    private bool _withSound;
    private CropRect _size;
    private int _arrived;
    private string _lastError = "";

    /// <summary>Raised, off the encode thread, whenever the recording had to step down or give up
    /// on part of what was asked for - the sound, or an encoder at a given size - with the reason,
    /// so the app can log it.</summary>
    public static event Action<string>? Problem;

    public string FilePath { get; }
    public DateTime? StartUtc { get; private set; }
    public string Encoder { get; private set; } = "starting";
    public VideoSizes.Choice Size { get; private set; } = VideoSizes.P1080;
    public string LastError { get { lock (_gate) return _lastError; } }

    /// <summary>True once the encoding has finished, or the capture has closed.</summary>
    public bool HasExited => (_encoding?.IsCompleted ?? false) || (_capture?.Closed ?? false);

    /// <summary>What captured the picture.</summary>
    public string Description { get; }

    /// <summary>True when the video carries the game's sound.</summary>
    public bool HasAudio { get; private set; }

    /// <summary>True once the recording plan had to fall back from what was asked for.</summary>
    public bool FellBack => _fellBack;

    /// <summary>The window or display that was recorded.</summary>
    public CaptureTarget Target { get; }

    /// <summary>The size the video is encoded at, once an encoder has started.</summary>
    public (int width, int height)? VideoSize { get; private set; }

    /// <summary>Frames the capture delivered to this recording, for the diagnostics the app logs.</summary>
    public int Frames => Volatile.Read(ref _arrived);

    /// <summary>Frames the capture has been handed, whether or not the encoder would take them.</summary>
    public int Offered => _capture?.Offered ?? 0;

    private WindowsRecording(string path, CaptureTarget target)
    {
        FilePath = path;
        Target = target;
        Description = target.Description;
    }

    /// <summary>Starts recording <paramref name="target" /> into <paramref name="path" />, creating its
    /// directory first. Returns null when the capture could not be started.</summary>
    /// <param name="withSound">Record the game's sound into the video as well.</param>
    /// <param name="size">The size asked for; 1080p when none is given.</param>
    public static WindowsRecording? Start(CaptureTarget target, string path, bool withSound = false, VideoSizes.Choice? size = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        var recording = new WindowsRecording(path, target) { Size = size ?? VideoSizes.P1080, _withSound = withSound };
        if (withSound) recording._audioStarting = GameAudio.StartAsync(target.ProcessId);
        recording._capture = WindowsCapture.Start(
            target, recording.OnFrame, TimeSpan.FromSeconds(1.0 / FrameRate), false);
        if (recording._capture is null)
        {
            // The game's sound may already be opening: close it when it has.
            recording._audioStarting.ContinueWith(t => t.Result?.Dispose(), TaskContinuationOptions.OnlyOnRanToCompletion);
            return null;
        }

        recording._encoding = Task.Run(recording.EncodeAsync);
        return recording;
    }

    // Runs on the capture's free-threaded frame pool, and must not block.

    private bool OnFrame(Windows.Graphics.DirectX.Direct3D11.IDirect3DSurface surface,
        CropRect crop, TimeSpan time)
    {
        Interlocked.Increment(ref _arrived);

        // The first frame starts the clock, and so does the first frame after an attempt was
        // restarted. The size is fixed by the very first frame; a frame of another size is dropped.
        if (_origin == TimeSpan.MinValue || _restartClock)
        {
            var restarting = _origin != TimeSpan.MinValue;

            _restartClock = false;
            _origin = time;
            if (!restarting) _size = crop;
            StartUtc = DateTime.UtcNow - (WindowsCapture.SystemNow - time);
            _firstFrame.TrySetResult(crop);
        }

        if (crop.Width != _size.Width || crop.Height != _size.Height) return false;

        // The software fallback records at half the capture's rate: a frame arriving too soon
        // after the last queued one is dropped.
        if (_halfRate && _lastQueued != TimeSpan.MinValue && time - _lastQueued < TimeSpan.FromSeconds(0.9 / SoftwareFrameRate))
            return false;

        _lastQueued = time;
        return _frames.Writer.TryWrite((surface, time - _origin));
    }

    // The encoding thread: waits for the game's first frame, works out the plan of attempts for its
    // size and runs them until one of them records the video.

    private async Task EncodeAsync()
    {
        try
        {
            CropRect first;
            try
            {
                first = await _firstFrame.Task.WaitAsync(TimeSpan.FromSeconds(15));

                // Machines with twelve or more processors count as roomy.
                var roomy = Environment.ProcessorCount >= 12;
                var attempts = RecordingPlan.For(first.Width, first.Height, Size, roomy);

                await RecordingPlan.RunAsync(attempts, async (attempt, index) =>
                {
                    if (index > 0)
                    {
                        if (RecordingPlan.FellBack(attempts, index)) _fellBack = true;
                        lock (_gate) _lastError = "";
                        Drain();
                        _restartClock = true;
                        _halfRate = !attempt.Hardware;

                        // The sound of a failed attempt has been dropped, so the next hardware
                        // attempt gets a fresh one.
                        if (attempt.Hardware && _withSound) _audioStarting = GameAudio.StartAsync(Target.ProcessId);
                    }

                    if (attempt.Hardware)
                        return await EncodeOnGraphicsCardAsync(first, attempt);

                    Encoder = roomy ? "Windows software encoder, 1080p" : "Windows software encoder, 720p";
                    VideoSize = (attempt.Width, attempt.Height);
                    await EncodeOnceAsync(first, hardware: false, attempt.Width, attempt.Height);
                    return true;
                }, () => _stopping);
            }
            catch (TimeoutException)
            {
                Fail("No picture arrived from the game. If it is in exclusive fullscreen, switch it to borderless.");
                return;
            }
            catch (Exception ex)
            {
                Fail("Video encoding stopped: " + Describe(ex));
                return;
            }
        }
        finally
        {
            Drain();
        }
    }

    /// <summary>Encodes the capture's frames on the graphics card at the attempt's size, rate and bit
    /// rate, with the game's sound when it is available. Returns true when the file was written
    /// (possibly cut short by an error after the first frame); false when the encoder would not start
    /// or refused the first frame, in which case any half-written file is removed.</summary>
    private async Task<bool> EncodeOnGraphicsCardAsync(CropRect first, VideoAttempt attempt)
    {
        var size = (attempt.Width, attempt.Height);
        var otherwise = attempt.Chosen ? "recording as at 1080p" : "using Windows' software encoder";

        HardwareEncoder encoder;
        try
        {
            _audio = await WaitForAudioAsync();

            try
            {
                encoder = HardwareEncoder.Create(
                    _capture!.Device, FilePath, (first.Width, first.Height), size,
                    attempt.FrameRate, attempt.Bitrate, attempt.FrameRate / 2,
                    withAudio: _audio is not null, hardwareOnly: attempt.Chosen);
            }
            catch (Exception ex) when (_audio is not null && ex is not HardwareEncoder.NotHardwareException)
            {
                // The sound track would not start: record the picture without it.
                ProblemLog("The video could not be given a sound track (" + Describe(ex) + "); recording the picture only.");
                DropAudio();
                TryDelete();
                encoder = HardwareEncoder.Create(
                    _capture!.Device, FilePath, (first.Width, first.Height), size,
                    attempt.FrameRate, attempt.Bitrate, attempt.FrameRate / 2,
                    withAudio: false, hardwareOnly: attempt.Chosen);
            }

            HasAudio = encoder.HasAudio;
            Encoder = "graphics card encoder, " + $"{attempt.Width}x{attempt.Height}" + (HasAudio ? ", with game sound" : "");
            VideoSize = size;
        }
        catch (Exception ex)
        {
            ProblemLog("The graphics card's video encoder could not start at " + $"{attempt.Width}x{attempt.Height}" + " (" + Describe(ex) + "); " + otherwise + ".");
            DropAudio();
            TryDelete();
            return false;
        }

        var written = 0;

        // Pumping the game's sound runs on its own, never waiting behind a stalled encoder.
        using var pumping = new CancellationTokenSource();
        var pump = HasAudio ? Task.Run(() => PumpAudioAsync(encoder, pumping.Token)) : Task.CompletedTask;

        using (encoder)
        {
            try
            {
                await foreach (var (surface, time) in _frames.Reader.ReadAllAsync())
                {
                    using (surface)
                    using (var texture = WindowsCapture.TextureOf(surface))
                        encoder.Write(texture, time);
                    written++;
                }

                await StopPumpAsync(pumping, pump);
                encoder.Finish();
                return true;
            }
            catch (Exception ex) when (written == 0)
            {
                // Nothing had been written, so the next attempt can start over.
                ProblemLog("The graphics card's video encoder refused the first frame at " + $"{attempt.Width}x{attempt.Height}" + " (" + Describe(ex) + "); " + otherwise + ".");
            }
            catch (Exception ex)
            {
                Fail("Video encoding stopped: " + Describe(ex));
                await StopPumpAsync(pumping, pump);
                try { encoder.Finish(); } catch (Exception) { /* the file may be truncated */ }
                return true;
            }

            await StopPumpAsync(pumping, pump);
        }

        DropAudio();
        TryDelete();
        return false;
    }

    /// <summary>The game's sound, if it is ready within a second. Null: not ready in time, or it
    /// could not be opened (the picture is recorded without it).</summary>
    private async Task<GameAudio?> WaitForAudioAsync()
    {
        try
        {
            var audio = await _audioStarting.WaitAsync(TimeSpan.FromSeconds(1));
            if (audio is null && GameAudio.LastError.Length > 0)
                ProblemLog("The game's sound could not be recorded (" + GameAudio.LastError + "); recording the picture only.");
            return audio;
        }
        catch (TimeoutException)
        {
            ProblemLog("Windows took too long to hand over the game's sound; recording the picture only.");
            _audioStarting.ContinueWith(t => t.Result?.Dispose(), TaskContinuationOptions.OnlyOnRanToCompletion);
            return null;
        }
    }

    /// <summary>Keeps feeding the game's sound into the encoder every 20 ms until told to stop
    /// or until the sound cannot be read any more.</summary>
    private async Task PumpAudioAsync(HardwareEncoder encoder, CancellationToken stop)
    {
        long frames = 0;

        try
        {
            while (true)
            {
                _audio!.Pump(_origin, ref frames, encoder.WriteAudio);
                if (stop.IsCancellationRequested) return;

                try { await Task.Delay(20, stop); }
                catch (OperationCanceledException) { }
            }
        }
        catch (Exception ex)
        {
            ProblemLog("Recording the game's sound stopped (" + Describe(ex) + ").");
        }
    }

    private async Task StopPumpAsync(CancellationTokenSource pumping, Task pump)
    {
        pumping.Cancel();
        try { await pump.WaitAsync(TimeSpan.FromSeconds(3)); }
        catch (TimeoutException) { }
        DropAudio();
    }

    private void DropAudio()
    {
        _audio?.Dispose();
        _audio = null;
    }

    // Removes a file that was not written whole; one that cannot be removed is left.
    private void TryDelete()
    {
        try { File.Delete(FilePath); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private static void ProblemLog(string what) => Problem?.Invoke(what);

    /// <summary>Drives one attempt at Media Foundation's H.264 encoder: the capture's frames are
    /// pulled by a media stream source, and <see cref="MediaTranscoder" /> writes them to the .mp4 at
    /// <paramref name="outWidth" />x<paramref name="outHeight" /> and 30fps, without sound.</summary>
    private async Task EncodeOnceAsync(CropRect first, bool hardware, int outWidth, int outHeight)
    {
        try
        {
            var descriptor = new VideoStreamDescriptor(
                VideoEncodingProperties.CreateUncompressed(MediaEncodingSubtypes.Bgra8, (uint)first.Width, (uint)first.Height));
            var source = new MediaStreamSource(descriptor)
            {
                // Start at zero, with no buffer ahead of it.
                BufferTime = TimeSpan.Zero,
            };
            source.Starting += (_, args) => args.Request.SetActualStartPosition(TimeSpan.Zero);
            source.SampleRequested += OnSampleRequested;

            var profile = new MediaEncodingProfile
            {
                Container = new ContainerEncodingProperties { Subtype = MediaEncodingSubtypes.Mpeg4 },
                Video = VideoEncodingProperties.CreateH264(),
            };
            profile.Video.Width = (uint)outWidth;
            profile.Video.Height = (uint)outHeight;

            // Ten megabits a second at thirty frames a second.
            profile.Video.Bitrate = 10_000_000;
            profile.Video.FrameRate.Numerator = SoftwareFrameRate;
            profile.Video.FrameRate.Denominator = 1;
            profile.Video.PixelAspectRatio.Numerator = 1;
            profile.Video.PixelAspectRatio.Denominator = 1;

            // A GOP every half second, so players have I-frames to seek to.
            profile.Video.Properties[new Guid("95f31b26-95a4-41aa-9303-246a7fc6eef1")] = (uint)(SoftwareFrameRate / 2);

            using var output = new FileStream(FilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
            var transcoder = new MediaTranscoder { HardwareAccelerationEnabled = hardware };
            var result = await transcoder.PrepareMediaStreamSourceTranscodeAsync(source, output.AsRandomAccessStream(), profile);
            if (!result.CanTranscode)
            {
                Fail("Windows could not set up a video encoder: " + result.FailureReason);
                return;
            }

            // Transcoding runs for as long as the recording does: it ends when the frames run out.
            await result.TranscodeAsync();
        }
        catch (Exception ex) when (ex is not TimeoutException)
        {
            Fail("Video encoding stopped: " + Describe(ex));
        }
    }

    private async void OnSampleRequested(MediaStreamSource sender, MediaStreamSourceSampleRequestedEventArgs args)
    {
        var request = args.Request;
        var deferral = request.GetDeferral();
        try
        {
            var (surface, time) = await _frames.Reader.ReadAsync();
            request.Sample = MediaStreamSample.CreateFromDirect3D11Surface(surface, time);
            surface.Dispose();
        }
        catch (ChannelClosedException)
        {
            request.Sample = null;
        }
        catch (Exception ex)
        {
            Fail("Video encoding stopped: " + Describe(ex));
            request.Sample = null;
        }
        finally
        {
            deferral.Complete();
        }
    }

    /// <summary>Fits a video frame inside a frame size without cropping it or adding bars.</summary>
    public static (int width, int height) FitWithin(int width, int height, int maxWidth, int maxHeight) =>
        VideoSizes.FitWithin(width, height, maxWidth, maxHeight);

    private static string Describe(Exception ex) =>
        $"{ex.GetType().Name} 0x{ex.HResult:X8}" + (string.IsNullOrWhiteSpace(ex.Message) ? "" : ": " + ex.Message.Trim());

    private void Fail(string message)
    {
        lock (_gate)
        {
            if (_lastError.Length == 0) _lastError = message;
        }
    }

    private void Drain()
    {
        while (_frames.Reader.TryRead(out var frame)) frame.surface.Dispose();
    }

    /// <summary>Stops the capture, lets the encoder write the file out and waits up to fifteen seconds
    /// for it. Anything still queued is released. The file may not exist.</summary>
    public async Task StopAsync()
    {
        _stopping = true;
        _capture?.Dispose();
        if (_encoding is null)
            // No encoder will take the game's sound: dispose it once it has started.
            _audioStarting.ContinueWith(t => t.Result?.Dispose(), TaskContinuationOptions.OnlyOnRanToCompletion);
        _frames.Writer.TryComplete();
        _firstFrame.TrySetCanceled();

        if (_encoding is not null)
        {
            try { await _encoding.WaitAsync(TimeSpan.FromSeconds(15)); }
            catch (TimeoutException) { Fail("The video file took too long to finish."); }
        }

        Drain();
    }
}
