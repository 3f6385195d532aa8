using System;
using System.Buffers;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Vortice.MediaFoundation;

namespace JalriTix.Win;

///<summary>Cuts a part of a video into a new H.264 MP4 file, reading it through Windows' source
///reader and writing it through its sink writer.</summary>
public static class ClipMaker
{
  ///<summary>What a video is made of, before anyone has cut it,</summary>
  ///<param name="Width">The pixels across a frame.</param>
  ///<param name="Height">The pixels down it.</param>
  ///<param name="FrameRate">Frames a second.</param>
  ///<param name="Duration">How long it runs.</param>
  ///<param name="HasAudio">Whether there is anything to hear doing it.</param>
  ///<param name="IsH264">Whether it is H.264 video, which is all this can cut.</param>
  public sealed record Info(int Width, int Height, double FrameRate,
    TimeSpan Duration, bool HasAudio, bool IsH264, uint Bitrate);

  ///<summary>What to cut, and what the picture should be when it is done.</summary>
  ///<param name="Source">The video to take it from.</param>
  ///<param name="Destination">The file to make it as.</param>
  ///<param name="Start">Where the part begins, from the start of the video.</param>
  ///<param name="Length">How long the part is.</param>
  ///<param name="Width">The size of the new video, pixels.</param>
  ///<param name="Height">The size of the new video, pixels.</param>
  ///<param name="FrameRate">Frames a second, which may differ from the source's -
  /// the timestamps are what the reader gives back, so a smaller rate simply asks
  /// for fewer of them (and a smaller file follows).</param>
  ///<param name="VideoBitrate">The size of the new picture, bits a second.</param>
  ///<param name="Sound">Whether to keep the sound.</param>
  ///<param name="Overlay">Something to draw on each frame as it goes through, or nothing.</param>
  ///<param name="HoldBitrate">Whether the encoder is told to keep to the bitrate.</param>
  public sealed record Request(string Source, string Destination, TimeSpan Start,
    TimeSpan Length, int Width, int Height, int FrameRate, uint VideoBitrate,
    bool Sound = true, IClipOverlay? Overlay = null, bool HoldBitrate = false);

  ///<summary>What came out,</summary>
  ///<param name="Encoder">Which H.264 encoder did the work.</param>
  ///<param name="Bytes">How big the new file is.</param>
  ///<param name="Frames">How many pictures are in it.</param>
  public sealed record Result(string Encoder, long Bytes, int Frames);

  static int _started;

  const uint AacBytesPerSecond = 16000u;
  const uint RateControlConstant = 0u;

  static readonly Guid RateControlMode = new Guid("1c0608e9-370c-4710-8a58-cb6181c42423");
  static readonly Guid MeanBitRate = new Guid("f7222374-2144-4815-b550-a37f8e12ee52");

  static void Startup()
  {
    if (Interlocked.Exchange(ref _started, 1) == 0) MediaFactory.MFStartup(true).CheckError();
  }

  ///<summary>What the file holds, without decoding a frame of it.</summary>
  public static Info Probe(string path)
  {
    Startup();
    using var r = MediaFactory.MFCreateSourceReaderFromURL(path, null);
    using var video = r.GetNativeMediaType(SourceReaderIndex.FirstVideoStream, 0);
    (int w, int h) = Unpack(video.GetUInt64(MediaTypeAttributeKeys.FrameSize));
    (int fn, int fd) = Unpack(video.GetUInt64(MediaTypeAttributeKeys.FrameRate));
    bool h264 = video.GetGUID(MediaTypeAttributeKeys.Subtype) == VideoFormatGuids.H264;
    uint bitrate = 0;
    try { bitrate = video.GetUInt32(MediaTypeAttributeKeys.AvgBitrate); } catch (SharpGen.Runtime.SharpGenException) { }
    bool audio;
    try { using var a = r.GetNativeMediaType(SourceReaderIndex.FirstAudioStream, 0); audio = true; }
    catch (SharpGen.Runtime.SharpGenException) { audio = false; }
    var length = r.GetPresentationAttribute(SourceReaderIndex.MediaSource,
      PresentationDescriptionAttributeKeys.Duration);
    return new Info(w, h, fd == 0 ? 0 : (double)fn / fd,
      TimeSpan.FromTicks(Convert.ToInt64(length.Value)), audio, h264, bitrate);
  }

  ///<summary>Makes the clip.</summary>
  public static Result Make(Request r, Action<double>? progress, CancellationToken stop)
  {
    Startup();
    Info info = Probe(r.Source);
    bool audio = r.Sound && info.HasAudio;

    //the reader converts whatever colour space the video is in rather than being told
    using var readerAttr = MediaFactory.MFCreateAttributes(2);
    readerAttr.Set(SourceReaderAttributeKeys.EnableAdvancedVideoProcessing, 1u);
    using var reader = MediaFactory.MFCreateSourceReaderFromURL(r.Source, readerAttr);
    reader.SetStreamSelection(SourceReaderIndex.AllStreams, false);
    reader.SetStreamSelection(SourceReaderIndex.FirstVideoStream, true);

    using (var vt = MediaFactory.MFCreateMediaType())
    {
      vt.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
      vt.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.Rgb32);
      vt.Set(MediaTypeAttributeKeys.FrameSize, Pack(r.Width, r.Height));
      vt.Set(MediaTypeAttributeKeys.PixelAspectRatio, Pack(1, 1));
      reader.SetCurrentMediaType(SourceReaderIndex.FirstVideoStream, vt);
    }

    //the sound comes back as 16 bit PCM at whatever rate and channels it came with,
    //and only AAC's rates in mono or stereo are taken - otherwise it is simply not there
    int rate = 0, channels = 0;
    if (audio)
    {
      reader.SetStreamSelection(SourceReaderIndex.FirstAudioStream, true);
      using (var at = MediaFactory.MFCreateMediaType())
      {
        at.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
        at.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Pcm);
        at.Set(MediaTypeAttributeKeys.AudioBitsPerSample, 16u);
        reader.SetCurrentMediaType(SourceReaderIndex.FirstAudioStream, at);
        using var back = reader.GetCurrentMediaType(SourceReaderIndex.FirstAudioStream);
        rate = (int)back.GetUInt32(MediaTypeAttributeKeys.AudioSamplesPerSecond);
        channels = (int)back.GetUInt32(MediaTypeAttributeKeys.AudioNumChannels);
        if (rate is not (44100 or 48000) || channels is not (1 or 2))
        { reader.SetStreamSelection(SourceReaderIndex.FirstAudioStream, false); audio = false; }
      }
    }

    //what the reader settled on for the rows of a frame
    int stride;
    using (var got = reader.GetCurrentMediaType(SourceReaderIndex.FirstVideoStream))
      try { stride = (int)got.GetUInt32(MediaTypeAttributeKeys.DefaultStride); }
      catch (SharpGen.Runtime.SharpGenException) { stride = r.Width * 4; }
    long start = r.Start.Ticks, end = (r.Start + r.Length).Ticks;
    reader.SetCurrentPosition(start);

    using var sinkAttr = MediaFactory.MFCreateAttributes(3);
    sinkAttr.Set(SinkWriterAttributeKeys.ReadwriteEnableHardwareTransforms, 1u);
    sinkAttr.Set(TranscodeAttributeKeys.TranscodeContainertype, TranscodeContainerTypeGuids.Mpeg4);
    using var writer = MediaFactory.MFCreateSinkWriterFromURL(r.Destination, null, sinkAttr);
    int video = -1;
    using (var vt = MediaFactory.MFCreateMediaType())
    {
      vt.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
      vt.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.H264);
      vt.Set(MediaTypeAttributeKeys.AvgBitrate, r.VideoBitrate);
      vt.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
      vt.Set(MediaTypeAttributeKeys.FrameSize, Pack(r.Width, r.Height));
      vt.Set(MediaTypeAttributeKeys.FrameRate, Pack(r.FrameRate, 1));
      vt.Set(MediaTypeAttributeKeys.PixelAspectRatio, Pack(1, 1));
      vt.Set(MediaTypeAttributeKeys.Mpeg2Profile, HardwareEncoder.H264ProfileHigh);
      vt.Set(MediaTypeAttributeKeys.MaxKeyframeSpacing, (uint)r.FrameRate);
      video = writer.AddStream(vt);
    }
    using (var vt = MediaFactory.MFCreateMediaType())
    {
      vt.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
      vt.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.Rgb32);
      vt.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
      vt.Set(MediaTypeAttributeKeys.FrameSize, Pack(r.Width, r.Height));
      vt.Set(MediaTypeAttributeKeys.FrameRate, Pack(r.FrameRate, 1));
      vt.Set(MediaTypeAttributeKeys.PixelAspectRatio, Pack(1, 1));
      vt.Set(MediaTypeAttributeKeys.DefaultStride, (uint)stride);
      if (r.HoldBitrate)
      {
        using var cfg = MediaFactory.MFCreateAttributes(2);
        cfg.Set(RateControlMode, RateControlConstant);
        cfg.Set(MeanBitRate, r.VideoBitrate);
        writer.SetInputMediaType(video, vt, cfg);
      }
      else
        writer.SetInputMediaType(video, vt, null);
    }

    int sound = -1;
    if (audio)
    {
      using (var at = MediaFactory.MFCreateMediaType())
      {
        at.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
        at.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Aac);
        at.Set(MediaTypeAttributeKeys.AudioNumChannels, (uint)channels);
        at.Set(MediaTypeAttributeKeys.AudioSamplesPerSecond, (uint)rate);
        at.Set(MediaTypeAttributeKeys.AudioBitsPerSample, 16u);
        at.Set(MediaTypeAttributeKeys.AudioAvgBytesPerSecond, AacBytesPerSecond);
        sound = writer.AddStream(at);
      }
      using var pcm = MediaFactory.MFCreateMediaType();
      pcm.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
      pcm.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Pcm);
      pcm.Set(MediaTypeAttributeKeys.AudioNumChannels, (uint)channels);
      pcm.Set(MediaTypeAttributeKeys.AudioSamplesPerSecond, (uint)rate);
      pcm.Set(MediaTypeAttributeKeys.AudioBitsPerSample, 16u);
      pcm.Set(MediaTypeAttributeKeys.AudioBlockAlignment, (uint)(channels * 2));
      pcm.Set(MediaTypeAttributeKeys.AudioAvgBytesPerSecond, (uint)(rate * channels * 2));
      writer.SetInputMediaType(sound, pcm, null);
    }

    writer.BeginWriting();
    long step = 10_000_000 / r.FrameRate, nextDue = start;
    int frames = 0;
    bool videoDone = false, soundDone = !audio;
    long vTime = start, sTime = start;
    int pcmFrame = Math.Max(1, channels * 2);

    while (!videoDone || !soundDone)
    {
      stop.ThrowIfCancellationRequested();
      //whichever stream is behind is read next, which is what keeps the writer's two
      //clocks from needing the buffering - and a behind audio stream that has ended
      //must not drag the rest of the video along with it
      bool readVideo = !videoDone && (soundDone || vTime <= sTime);
      var stream = readVideo ? SourceReaderIndex.FirstVideoStream : SourceReaderIndex.FirstAudioStream;
      using var sample = reader.ReadSample(stream, 0, out _, out var flags, out long time);
      if (flags.HasFlag(SourceReaderFlag.EndOfStream) || flags.HasFlag(SourceReaderFlag.Error))
      { if (readVideo) videoDone = true; else soundDone = true; continue; }
      if (sample is null) continue;
      if (readVideo)
      {
        vTime = time;
        if (time >= end) { videoDone = true; continue; }
        if (time < nextDue - step / 2) continue;
        nextDue = Math.Max(nextDue + step, time + step / 2);
        if (r.Overlay is not null) DrawOn(sample, r.Overlay, r.Width, r.Height, stride, TimeSpan.FromTicks(time));
        sample.SampleTime = Math.Max(0, time - start);
        sample.SampleDuration = step;
        writer.WriteSample(video, sample);
        frames++;
        progress?.Invoke(Math.Clamp((double)(time - start) / (end - start), 0, 1));
      }
      else
      {
        //audio is read in blocks: a block that ends before the start is skipped
        //whole, and one that straddles it is trimmed frame by frame when written
        sTime = time;
        if (time >= end) { soundDone = true; continue; }
        long span = sample.SampleDuration;
        if (time + span <= start) continue;
        WriteSound(writer, sound, sample, time, start, end, rate, pcmFrame);
      }
    }
    if (frames == 0) throw new InvalidDataException("There was no picture in that part of the video.");
    writer.Finalize();
    writer.Dispose();
    return new Result(EncoderName(info, r), new FileInfo(r.Destination).Length, frames);
  }

  ///<summary>Writes what of a sound block lies between the marks to the file's writer,</summary>
  ///<remarks>cutting off what lies before the start and after the end, and stamping what is
  ///left from the start of the clip.</remarks>
  static unsafe void WriteSound(IMFSinkWriter writer, int stream, IMFSample sample, long time,
    long start, long end, int sampleRate, int bytesPerFrame)
  {
    using var whole = sample.ConvertToContiguousBuffer();
    whole.Lock(out nint p, out int _, out int have);
    try
    {
      //anything before the start has to come off the front of the block - trimming
      //the end mark is the same sum taken from the other way round
      long ticks = TimeSpan.TicksPerSecond / sampleRate;
      int skip = time >= start ? 0
        : (int)Math.Min(have / bytesPerFrame, (start - time + ticks - 1) / ticks) * bytesPerFrame;
      long lands = time + (skip / bytesPerFrame) * TimeSpan.TicksPerSecond / sampleRate;
      int take = have - skip;
      long left = (end - lands) * sampleRate / TimeSpan.TicksPerSecond;
      take = (int)Math.Min(take, Math.Max(0, left) * bytesPerFrame);
      if (take <= 0) return;
      using var part = MediaFactory.MFCreateMemoryBuffer(take);
      part.Lock(out nint q, out _, out _);
      try { Buffer.MemoryCopy((void*)(p + skip), (void*)q, take, take); }
      finally { part.Unlock(); }
      part.CurrentLength = take;
      using var cut = MediaFactory.MFCreateSample();
      cut.AddBuffer(part);
      //the block's own ticks minus the moment the clip starts
      cut.SampleTime = Math.Max(0, lands - start);
      cut.SampleDuration = (take / bytesPerFrame) * TimeSpan.TicksPerSecond / sampleRate;
      writer.WriteSample(stream, cut);
    }
    finally { whole.Unlock(); }
  }

  ///<summary>Lets something draw on the frame in the sample - through its two-dimensional buffer
  ///where it has one, because a picture coming out the decoder usually has rows padded past its
  ///width and overlaying in a flat-buffer view would write across those pads.</summary>
  static void DrawOn(IMFSample sample, IClipOverlay overlay, int width, int height, int flatStride, TimeSpan time)
  {
    using var buffer = sample.GetBufferByIndex(0);
    IMF2DBuffer? buffer2d = null;
    try { buffer2d = buffer.QueryInterfaceOrNull<IMF2DBuffer>(); }
    catch (SharpGen.Runtime.SharpGenException) { }
    if (buffer2d is not null)
    {
      using (buffer2d)
      {
        buffer2d.Lock2D(out nint p, out int stride);
        try { overlay.Draw(p, width, height, stride, time); }
        finally { buffer2d.Unlock2D(); }
      }
      return;
    }
    buffer.Lock(out nint scan, out _, out _);
    nint first = flatStride < 0 ? scan - (nint)(height - 1) * flatStride : scan;
    try { overlay.Draw(first, width, height, flatStride, time); }
    finally { buffer.Unlock(); }
  }

  static string EncoderName(Info info, Request r)
    => $"Windows' H.264 encoder, {r.Width}x{r.Height} at {r.FrameRate} a second";

  static ulong Pack(int high, int low) => ((ulong)(uint)high << 32) | (uint)low;
  static (int High, int Low) Unpack(ulong value) => ((int)(value >> 32), (int)(value & 0xffffffff));
}
