using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.MediaFoundation;

namespace JalriTix.Win;

/// <summary>
/// Turns the frames the compositor already holds on the graphics card into an H.264 video.
///
/// The frames are handed over without ever reaching the processor: they are wrapped
/// in Media Foundation buffers, and the hardware encoder reads them from the graphics
/// card like the monitor does.
///
/// Progressive video is forced. The sink writer gave the same format to every encoder
/// it could find, including an interlaced variant: the file was then interlaced and
/// tagged as such without a frame ever having been interlaced. Some players bob such a
/// file, which doubles every row and turns a thin line into a band.
/// </summary>
public sealed class HardwareEncoder : IDisposable
{
    const int VideoInterlaceProgressive = 2;
    internal const uint H264ProfileHigh = 100;

    static int _started;

    readonly IMFDXGIDeviceManager _manager;
    readonly IMFSinkWriter _writer;
    readonly int _stream;
    readonly int _audioStream = -1;
    readonly long _frameDuration;
    readonly object _gate = new();

    // AAC at this bitrate sounds like source audio; the sink writer encodes to it.
    const uint AacBytesPerSecond = 20_000;

    HardwareEncoder(IMFDXGIDeviceManager manager, IMFSinkWriter writer, int stream,
        int audioStream, int frameRate)
    {
        _manager = manager;
        _writer = writer;
        _stream = stream;
        _audioStream = audioStream;
        _frameDuration = 10_000_000L / frameRate;
    }

    public bool HasAudio => _audioStream >= 0;

    /// <summary>
    /// Test only: refuse an encoder for a video larger than these dimensions.
    /// </summary>
    public static (int Width, int Height)? RefuseAbove { get; set; }

    /// <summary>
    /// Whether a short video of this size can be encoded on the graphics card. The
    /// reason is null when it can, and says why otherwise.
    /// </summary>
    public static string? CannotRecord(int width, int height, int frameRate,
        uint bitrate)
    {
        var path = Path.Combine(Path.GetTempPath(),
            $"jalritix-encoder-check-{Guid.NewGuid():n}.mp4");
        try
        {
            D3D11.D3D11CreateDevice((IDXGIAdapter?)null, Vortice.Direct3D.DriverType.Hardware,
                DeviceCreationFlags.BgraSupport,
                new[] { Vortice.Direct3D.FeatureLevel.Level_11_1,
                        Vortice.Direct3D.FeatureLevel.Level_11_0 },
                out var made).CheckError();

            {
                using var device = made!;
                using (var multithread = device.QueryInterface<ID3D11Multithread>())
                    multithread.SetMultithreadProtected(true);

                // Every frame the recording writes is from D3D11 too, and the graphics
                // card reads a blank one as readily as a real one: only the frame's size
                // and format are asked of hardware.
                var description = new Texture2DDescription(Format.B8G8R8A8_UNorm,
                    (uint)width, (uint)height, 1, 1,
                    BindFlags.RenderTarget | BindFlags.ShaderResource);
                using var frame = device.CreateTexture2D(description);
                using (var target = device.CreateRenderTargetView(frame))
                    device!.ImmediateContext.ClearRenderTargetView(target,
                        new Vortice.Mathematics.Color4(0f, 0f, 0f, 1f));

                using var recording = Create(device, path, (width, height), (width, height),
                    frameRate, bitrate, frameRate / 2, hardwareOnly: true);
                for (var i = 0; i < frameRate / 2; i++)
                    recording.Write(frame, TimeSpan.FromSeconds((double)i / frameRate));
                recording.Finish();
            }
            return new FileInfo(path).Length > 0 ? null : "the encoder wrote nothing";
        }
        // Anything at all: the reason is only ever shown, never acted on, and the
        // message of a COM failure is blank - its code is the useful part.
        catch (Exception e)
        {
            return $"{e.GetType().Name} 0x{e.HResult:X8}: {e.Message}".Trim();
        }
        finally
        {
            try { File.Delete(path); } catch (Exception ex) when (ex is IOException
                                                                or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// The video encoder Windows routes this stream to, and whether it runs on the
    /// graphics card - read from the stream's transforms.
    /// </summary>
    static (bool Hardware, string Name)? EncoderOf(IMFSinkWriter writer, int stream)
    {
        using var ex = writer.QueryInterfaceOrNull<IMFSinkWriterEx>();
        if (ex is null) return null;

        for (var i = 0; i < 8; i++)
        {
            IMFTransform? transform;
            Guid category;
            try { ex.GetTransformForStream(stream, i, out category, out transform); }
            catch (SharpGen.Runtime.SharpGenException) { break; }
            if (transform is null) break;

            using (transform)
            {
                if (category != TransformCategoryGuids.VideoEncoder) continue;
                using var attributes = transform.Attributes;
                var hardware = false;
                string name = "an encoder";
                try { hardware = attributes.GetString(TransformAttributeKeys.MftEnumHardwareUrlAttribute).Length > 0; }
                catch (SharpGen.Runtime.SharpGenException) { }
                try { name = attributes.GetString(TransformAttributeKeys.MftFriendlyNameAttribute); }
                catch (SharpGen.Runtime.SharpGenException) { }
                return (hardware, name);
            }
        }
        return null;
    }

    public static HardwareEncoder Create(ID3D11Device device, string path,
        (int Width, int Height) input, (int Width, int Height) output,
        int frameRate, uint bitrate, int keyframeEvery,
        bool withAudio = false, bool hardwareOnly = false)
    {
        if (RefuseAbove is (int maxWidth, int maxHeight)
            && (output.Width > maxWidth || output.Height > maxHeight))
            throw new NotSupportedException(
                $"A video of {output.Width} by {output.Height} is refused for this check (--video-encoder-limit).");

        if (Interlocked.Exchange(ref _started, 1) == 0)
            MediaFactory.MFStartup(true).CheckError();

        var manager = MediaFactory.MFCreateDXGIDeviceManager();
        IMFSinkWriter writer;
        try
        {
            manager.ResetDevice(device);

            using var attributes = MediaFactory.MFCreateAttributes(4);
            attributes.Set(SinkWriterAttributeKeys.D3DManager, manager);
            attributes.Set(SinkWriterAttributeKeys.ReadwriteEnableHardwareTransforms, 1u);
            attributes.Set(SinkWriterAttributeKeys.DisableThrottling, 1u);
            attributes.Set(SinkWriterAttributeKeys.LowLatency, 1u);

            writer = MediaFactory.MFCreateSinkWriterFromURL(path, null, attributes);
        }
        catch
        {
            manager.Dispose();
            throw;
        }
        try
        {
            using (var output264 = MediaFactory.MFCreateMediaType())
            {
                output264.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
                output264.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.H264);
                output264.Set(MediaTypeAttributeKeys.AvgBitrate, bitrate);
                output264.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceProgressive);
                output264.Set(MediaTypeAttributeKeys.FrameSize, Pack(output.Width, output.Height));
                output264.Set(MediaTypeAttributeKeys.FrameRate, Pack(frameRate, 1));
                output264.Set(MediaTypeAttributeKeys.PixelAspectRatio, Pack(1, 1));
                output264.Set(MediaTypeAttributeKeys.Mpeg2Profile, H264ProfileHigh);
                output264.Set(MediaTypeAttributeKeys.MaxKeyframeSpacing, (uint)keyframeEvery);
                int stream = writer.AddStream(output264);

                using var input264 = MediaFactory.MFCreateMediaType();
                input264.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
                input264.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.Argb32);
                input264.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceProgressive);
                input264.Set(MediaTypeAttributeKeys.FrameSize, Pack(input.Width, input.Height));
                input264.Set(MediaTypeAttributeKeys.FrameRate, Pack(frameRate, 1));
                input264.Set(MediaTypeAttributeKeys.PixelAspectRatio, Pack(1, 1));
                writer.SetInputMediaType(stream, input264, null);

                int audioStream = withAudio ? AddAudioStream(writer) : -1;
                writer.BeginWriting();
                if (hardwareOnly)
                {
                    var encoder = EncoderOf(writer, stream);
                    if (encoder is (false, var name))
                        throw new NotHardwareException(name);
                }
                return new HardwareEncoder(manager, writer, stream, audioStream, frameRate);
            }
        }
        catch
        {
            writer.Dispose();
            manager.Dispose();
            throw;
        }
    }

    /// <summary>
    /// AAC is what every player reads without a codec of its own. PCM would play
    /// nowhere but Windows's own player and make the file useless everywhere a
    /// recording is shared.
    /// </summary>
    static int AddAudioStream(IMFSinkWriter writer)
    {
        using (var output = MediaFactory.MFCreateMediaType())
        {
            output.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
            output.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Aac);
            output.Set(MediaTypeAttributeKeys.AudioNumChannels, 2u);
            output.Set(MediaTypeAttributeKeys.AudioSamplesPerSecond, 48000u);
            output.Set(MediaTypeAttributeKeys.AudioBitsPerSample, 16u);
            output.Set(MediaTypeAttributeKeys.AudioAvgBytesPerSecond, AacBytesPerSecond);
            int stream = writer.AddStream(output);

            using var input = MediaFactory.MFCreateMediaType();
            input.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
            input.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Pcm);
            input.Set(MediaTypeAttributeKeys.AudioNumChannels, 2u);
            input.Set(MediaTypeAttributeKeys.AudioSamplesPerSecond, 48000u);
            input.Set(MediaTypeAttributeKeys.AudioBitsPerSample, 16u);
            input.Set(MediaTypeAttributeKeys.AudioBlockAlignment, 4u);
            input.Set(MediaTypeAttributeKeys.AudioAvgBytesPerSecond, 192_000u);
            writer.SetInputMediaType(stream, input, null);
            return stream;
        }
    }

    /// <summary>
    /// PCM straight from the game's channels, at the time it was mixed at. The sink
    /// writer encodes to AAC; nothing is re-timed, so the sounds land when they
    /// sounded even where the frames come out faster or slower than the cadence.
    /// </summary>
    public void WriteAudio(byte[] pcm, int length, TimeSpan time)
    {
        if (_audioStream < 0 || length <= 0) return;
        using var buffer = MediaFactory.MFCreateMemoryBuffer(length);
        buffer.Lock(out nint data, out _, out _);
        try { Marshal.Copy(pcm, 0, data, length); }
        finally { buffer.Unlock(); }
        buffer.CurrentLength = length;

        using var sample = MediaFactory.MFCreateSample();
        sample.AddBuffer(buffer);
        sample.SampleTime = time.Ticks;
        sample.SampleDuration = GameAudio.TimeAt(length / GameAudio.BytesPerFrame).Ticks;
        lock (_gate) _writer.WriteSample(_audioStream, sample);
    }

    /// <summary>
    /// Hands a frame on the graphics card to the encoder. The texture is not copied
    /// and not read: the encoder reads it from the graphics card while it works, and
    /// the frame is no longer needed when this returns - the compositor owns it again
    /// the moment it is written into.
    /// </summary>
    public void Write(ID3D11Texture2D frame, TimeSpan time)
    {
        using var buffer = MediaFactory.MFCreateDXGISurfaceBuffer(
            typeof(ID3D11Texture2D).GUID, frame, 0, false);
        using (var buffer2d = buffer.QueryInterface<IMF2DBuffer>())
        {
            // The frame is pitched and padded: everything the picture holds must go
            // through, and nothing past its rows.
            buffer.CurrentLength = buffer2d.ContiguousLength;
        }

        using var sample = MediaFactory.MFCreateSample();
        sample.AddBuffer(buffer);
        sample.SampleTime = time.Ticks;
        sample.SampleDuration = _frameDuration;
        lock (_gate) _writer.WriteSample(_stream, sample);
    }

    /// <summary>
    /// A hardware transform Media Foundation passed over in favour of a software one.
    /// The sink writer does not refuse on its own: it falls back to the processor and
    /// writes the file anyway.
    /// </summary>
    public sealed class NotHardwareException : Exception
    {
        public NotHardwareException(string encoder) : base(
            "Windows would encode this size on the processor (" +
            (encoder.Length > 0 ? encoder : "its software encoder") +
            "), not on the graphics card.")
        { }
    }

    public void Finish()
    {
        lock (_gate) _writer.Finalize();
    }

    public void Dispose()
    {
        _writer.Dispose();
        _manager.Dispose();
    }

    static ulong Pack(int high, int low) => ((ulong)(uint)high << 32) | (uint)low;
}
