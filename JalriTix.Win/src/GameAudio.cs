/*
 * Records one process tree's audio through WASAPI process loopback at 48 kHz stereo 16-bit, queues
 * each capture buffer with its timestamp, and turns the queue into a gap-free stream on demand.
 * StartAsync builds the recorder, attaches the queueing handler and starts it; the capture thread
 * then fills a concurrent queue that Pump drains on the caller's thread. Pump places packets by
 * timestamp against a caller-held frame count, so the caller owns the stream position and must
 * pass the same origin and counter on every call. Dispose stops and releases the recorder.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace JalriTix.Win;

/// <summary>Audio of one process (and its child processes) through WASAPI process loopback, 48 kHz stereo 16-bit, queued as timestamped packets</summary>
public sealed class GameAudio : IDisposable
{
	public const int SampleRate = 48_000;
	public const int Channels = 2;
	/// <summary>
	/// Two channels of 16-bit samples, so 4 bytes per frame.
	/// </summary>
	public const int BytesPerFrame = 4;

	/// <summary>Why StartAsync last returned null</summary>
	public static string LastError { get; private set; } = "";

	readonly WasapiRecorder _recorder;
	int _packetCount;
	/// <summary>
	/// Filled by the capture thread and drained by Pump; _packetCount tracks its length because
	/// ConcurrentQueue.Count is costlier.
	/// </summary>
	readonly ConcurrentQueue<(byte[] Data, TimeSpan Qpc)> _packets = new();
	static readonly TimeSpan Tolerance = TimeSpan.FromMilliseconds(40);
	/// <summary>Silence is filled up to this far behind now</summary>
	static readonly TimeSpan FillBehind = TimeSpan.FromMilliseconds(250);

	GameAudio(WasapiRecorder recorder)
	{
		_recorder = recorder;
		_recorder.DataAvailable += (buffer, flags, devicePosition, qpc) =>
		{
			// Each packet gets its own array; a buffer flagged silent becomes zeros of the same
			// length whatever it holds.
			var copy = (flags & AudioClientBufferFlags.Silent) != 0 ? new byte[buffer.Length] : buffer.ToArray();
			// The timestamp is read as 100 ns ticks and must be on the same clock as Now, since
			// Pump subtracts origin from both.
			_packets.Enqueue((copy, TimeSpan.FromTicks(qpc)));
			// Beyond 3000 packets the oldest is dropped, so if Pump stops being called memory
			// stays bounded and old audio is lost.
			if (Interlocked.Increment(ref _packetCount) > 3000 && _packets.TryDequeue(out _))
				Interlocked.Decrement(ref _packetCount); // keep the queue bounded
		};
	}

	/// <summary>Capture clock, WindowsCapture.SystemNow</summary>
	public static TimeSpan Now => WindowsCapture.SystemNow;

	/// <summary>Starts capturing the audio of a process and its child processes -- null if the process id is 0 or capture can't start, LastError tells why</summary>
	public static async Task<GameAudio?> StartAsync(uint processId)
	{
		if (processId == 0) return null;
		WasapiRecorder? recorder = null;
		try
		{
			recorder = await new WasapiRecorderBuilder().WithProcessLoopback(processId, ProcessLoopbackMode.IncludeTargetProcessTree).WithFormat(new WaveFormat(SampleRate, 16, Channels)).BuildAsync();
			// The handler is attached before StartRecording so the first buffers are not missed.
			var game = new GameAudio(recorder);
			recorder.StartRecording();
			return game;
		}
		catch (Exception caught)
		{
			// LastError is static, so it holds the latest failure of any instance; a success does
			// not clear it.
			LastError = $"{caught.GetType().Name} 0x{caught.HResult:X8}: {caught.Message}";
			try { recorder?.Dispose(); } catch (Exception) { }
			return null;
		}
	}

	/// <summary>Drain queued packets into write, each placed at its timestamp relative to origin -- gaps are filled with silence, overlap is trimmed -- then silence is filled up to FillBehind before now</summary>
	public void Pump(TimeSpan origin, ref long framesWritten, Action<byte[], int, TimeSpan> write)
	{
		while (_packets.TryDequeue(out var packet))
		{
			Interlocked.Decrement(ref _packetCount);
			int frames = packet.Data.Length / BytesPerFrame;
			if (frames == 0) continue;
			// Example: a packet stamped 1.0 s after origin starts at frame 48000. Tolerance is
			// 1920 frames; with framesWritten 45000 the gap of 3000 is filled with silence first,
			// with 47000 the gap of 1000 is absorbed and the packet follows directly, and with
			// 50000 the first 2000 frames are skipped.
			long start = FramesAt(packet.Qpc - origin);
			long gap = start - framesWritten;
			int skip = 0;
			if (gap > FramesAt(Tolerance))
				WriteSilence(gap, ref framesWritten, write); // packet starts after the stream -- fill the gap
			else if (gap < -FramesAt(Tolerance))
				skip = (int)Math.Min(frames, -gap); // packet starts before the stream -- drop what is already covered
			// A packet wholly behind the stream is dropped.
			if (skip >= frames) continue;
			if (skip > 0)
			{
				var trimmed = new byte[(frames - skip) * BytesPerFrame];
				Buffer.BlockCopy(packet.Data, skip * BytesPerFrame, trimmed, 0, trimmed.Length);
				write(trimmed, trimmed.Length, TimeAt(framesWritten));
				framesWritten += frames - skip;
			}
			else
			{
				write(packet.Data, frames * BytesPerFrame, TimeAt(framesWritten));
				framesWritten += frames;
			}
		}

		// Example: with now 10 s after origin, silence fills up to 9.75 s, frame 468000, so the
		// stream keeps moving while the game is quiet but audio arriving late still has 250 ms to
		// land in place.
		long behind = FramesAt(Now - origin - FillBehind) - framesWritten;
		if (behind > 0)
			WriteSilence(behind, ref framesWritten, write);
	}

	static void WriteSilence(long frames, ref long framesWritten, Action<byte[], int, TimeSpan> write)
	{
		// One 0.1 s zero buffer is passed to write for every chunk, so write sees the same array
		// repeatedly.
		var zeros = new byte[4800 * BytesPerFrame];
		while (frames > 0)
		{
			int count = (int)Math.Min(frames, 4800);
			write(zeros, count * BytesPerFrame, TimeAt(framesWritten));
			framesWritten += count;
			frames -= count;
		}
	}

	static long FramesAt(TimeSpan t) => (long)Math.Round(t.TotalSeconds * SampleRate);
	/// <summary>
	/// Example: 48000 frames give 10,000,000 ticks, one second; the multiply comes first to keep
	/// precision.
	/// </summary>
	public static TimeSpan TimeAt(long frames) => TimeSpan.FromTicks(frames * TimeSpan.TicksPerSecond / SampleRate);

	public void Dispose()
	{
		// Errors are swallowed so Dispose never throws, and the recorder is disposed even when
		// stopping fails.
		try { _recorder.StopRecording(); } catch (Exception) { }
		try { _recorder.Dispose(); } catch (Exception) { }
	}
}
