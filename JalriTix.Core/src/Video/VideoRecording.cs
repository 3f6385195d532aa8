using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;

namespace JalriTix.Core.Video;

/// <summary>
/// One FFmpeg encode in progress: `ffmpeg` capturing a region of the
/// display itself (ddagrab, under Direct3D 11) and encoding it in the
/// same pass, as H.264.
/// </summary>
public sealed class VideoRecording : IScreenRecording
{
    private readonly object _gate = new();
    private readonly Process _process;
    private string _lastError = "";

    public string FilePath { get; }
    public CaptureRegion Region { get; }

    /// <summary>True with the NVIDIA encoder; false with the fallback.</summary>
    public bool UsesGpuEncoder { get; }

    public string Encoder => UsesGpuEncoder ? "FFmpeg, NVIDIA encoder" : "FFmpeg, processor (720p)";

    /// <summary>
    /// When the first frame was captured, estimated from FFmpeg's progress
    /// reports. Null until the first report with a time in it.
    /// </summary>
    public DateTime? StartUtc { get; private set; }

    public bool HasExited => _process.HasExited;

    public string LastError
    {
        get
        {
            lock (_gate)
            {
                return _lastError;
            }
        }
    }

    private VideoRecording(Process process, string path, CaptureRegion region, bool gpu)
    {
        _process = process;
        FilePath = path;
        Region = region;
        UsesGpuEncoder = gpu;
    }

    /// <summary>
    /// Start capturing <paramref name="region"/> with <paramref name="ffmpeg"/>,
    /// into <paramref name="path"/>. Null when the process could not start.
    /// </summary>
    /// <param name="gpuEncoder">
    /// The NVIDIA encoder when true, a processor encoder at 720p otherwise.
    /// Both capture on the graphics card.
    /// </param>
    /// <param name="frameRate">
    /// The capture rate, 30 frames a second by default; a keyframe is
    /// written every half second.
    /// </param>
    public static VideoRecording? Start(string ffmpeg, CaptureRegion region, string path, bool gpuEncoder = true, int frameRate = 30)
    {
        // ddagrab names its crop with an offset and a size, not a rectangle,
        // and runs on the graphics card. ffmpeg opens the Direct3D 11 device
        // itself and hands ddagrab's frames to the encoder.
        //
        // `-y`: an existing file at the path is overwritten without asking.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var filter = string.Create(CultureInfo.InvariantCulture,
            $"ddagrab=output_idx={region.Output}:framerate={frameRate}:video_size={region.Width}x{region.Height}:offset_x={region.X}:offset_y={region.Y}:draw_mouse=0");
        var keyframeFrames = frameRate / 2;
        var info = new ProcessStartInfo(ffmpeg)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true, // 'q' to stop, cleanly
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        void args(params string[] a)
        {
            foreach (var arg in a) info.ArgumentList.Add(arg);
        }
        args("-hide_banner", "-loglevel", "error", "-y");
        args("-init_hw_device", $"d3d11va=cap:{region.Adapter}", "-filter_hw_device", "cap");
        if (gpuEncoder)
        {
            args("-filter_complex", filter);
            args("-c:v", "h264_nvenc", "-preset", "p4", "-tune", "ll",
                "-bf", "0", "-rc", "vbr", "-cq", "30", "-b:v", "0",
                "-maxrate", "6M", "-bufsize", "12M");
        }
        else
        {
            // No NVIDIA encoder: the frames are read back into main
            // memory, scaled to 720 lines, and encoded with H.264's
            // fastest preset.
            args("-filter_complex", filter + ",hwdownload,format=bgra,scale=-2:720");
            args("-c:v", "libx264", "-preset", "ultrafast", "-tune", "zerolatency",
                "-crf", "26", "-pix_fmt", "yuv420p");
        }
        args("-g", keyframeFrames.ToString(CultureInfo.InvariantCulture));
        // Progress on standard output, ten times a second, gives the time
        // the first frame was captured.
        args("-progress", "pipe:1", "-stats_period", "0.1", path);

        Process process;
        try
        {
            process = Process.Start(info)!;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // ffmpeg could not be run at all.
            return null;
        }

        var recording = new VideoRecording(process, path, region, gpuEncoder);
        process.OutputDataReceived += (_, e) => recording.OnProgress(e.Data);
        process.ErrorDataReceived += (_, e) =>
        {
            if (!string.IsNullOrWhiteSpace(e.Data))
            {
                lock (recording._gate)
                {
                    recording._lastError = e.Data;
                }
            }
        };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return recording;
    }

    private void OnProgress(string? line)
    {
        if (line is null || !line.StartsWith("out_time_us=", StringComparison.Ordinal))
        {
            return;
        }
        if (!long.TryParse(line.AsSpan("out_time_us=".Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out var us)
            || us <= 0)
        {
            // N/A until the first frame is out; then the time of what has
            // been written, so the first frame is now minus that time.
            return;
        }
        var first = DateTime.UtcNow - TimeSpan.FromMicroseconds(us);
        lock (_gate)
        {
            // The earliest of the first forty estimates is kept: a report
            // delayed by a busy machine only makes the start look later.
            if (_estimates >= 40)
            {
                return;
            }
            _estimates++;
            if (StartUtc is not { } start || first < start)
            {
                StartUtc = first;
            }
        }
    }

    private int _estimates;

    /// <summary>Ask FFmpeg to finish the file ('q' to its standard input) and
    /// wait for it to do so.</summary>
    public async Task StopAsync()
    {
        try
        {
            if (!_process.HasExited)
            {
                await _process.StandardInput.WriteAsync('q');
                await _process.StandardInput.FlushAsync();
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                try
                {
                    await _process.WaitForExitAsync(timeout.Token);
                }
                catch (OperationCanceledException)
                {
                    _process.Kill();
                }
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Already gone, or the pipe is: make sure it is.
            try
            {
                if (!_process.HasExited)
                {
                    _process.Kill();
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
