using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace JalriTix.Core.Games.Rbr;

/// <summary>
/// Keeps the raw packets of recent stages on disk so a run can be replayed later.
///
/// One file per run, named by its run id, bounded: the newest <see cref="Keep"/> runs
/// survive and the rest are deleted as the next run begins.
/// </summary>
public sealed class RbrCapture : System.IDisposable
{
    /// <summary>How many runs of raw packets are kept.</summary>
    public const int Keep = 5;

    /// <summary>Safety cap per file; a file that reaches it takes no more packets.</summary>
    public const long MaxBytes = 80L << 20;

    /// <summary>
    /// Reduced capture rate: a packet is stored only once at least this many steps have
    /// passed since the last kept one. A step count that went back is stored at once.
    /// </summary>
    public const int EverySteps = 6;

    private const int PacketBytes = RbrPacket.Size;

    private readonly string _dir;
    private readonly object _gate = new();
    private FileStream? _file;
    private string? _runId;
    private long _lastSteps;

    public RbrCapture(string directory) => _dir = directory;

    public string PathFor(string runId) => Path.Combine(_dir, runId + ".rbrcap");

    /// <summary>Call for every packet, with the id of the run in progress (null when there is
    /// none). The packet's bytes are written out at once, so its buffer may be reused.</summary>
    public void OnPacket(RbrPacket packet, string? runId)
    {
        lock (_gate)
        {
            try
            {
                if (runId != _runId)
                {
                    _file?.Dispose();
                    _file = null;
                    _runId = runId;
                    if (runId is null) return;
                    Directory.CreateDirectory(_dir);
                    Prune();
                    _file = new FileStream(PathFor(runId), FileMode.Create, FileAccess.Write, FileShare.Read, 1 << 16);
                }

                if (_file is null || _file.Length >= MaxBytes) return;

                long steps = packet.TotalSteps;
                long elapsed = steps - _lastSteps;
                if (_file.Length > 0 && elapsed > 0 && elapsed < EverySteps) return;
                _lastSteps = steps;
                // 8-byte stamp: UTC ticks at capture, ahead of the packet.
                Span<byte> stamp = stackalloc byte[8];
                System.BitConverter.TryWriteBytes(stamp, System.DateTime.UtcNow.Ticks);
                _file.Write(stamp);
                _file.Write(packet.Bytes);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A full disk or a locked folder just stops the capture.
                _file?.Dispose();
                _file = null;
            }
        }
    }

    /// <summary>
    /// Deletes a run's packets, closing its file first if it is the one being written.
    /// </summary>
    public void Discard(string runId)
    {
        lock (_gate)
        {
            if (_runId == runId)
            {
                _file?.Dispose();
                _file = null;
                _runId = null;
            }
            try { File.Delete(PathFor(runId)); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    private void Prune()
    {
        var files = new DirectoryInfo(_dir).GetFiles("*.rbrcap").OrderByDescending(f => f.LastWriteTimeUtc).Skip(Keep - 1);
        foreach (var old in files) try { old.Delete(); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Every packet in a kept file, in capture order, each paired with the UTC time at which
    /// it was taken. Stops at a torn trailing record.
    /// </summary>
    public static IEnumerable<(System.DateTime At, byte[] Packet)> Read(string path)
    {
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var stamp = new byte[8];
        while (true)
        {
            var packet = new byte[PacketBytes];
            if (file.ReadAtLeast(stamp, 8, throwOnEndOfStream: false) < 8) yield break;
            if (file.ReadAtLeast(packet, PacketBytes, throwOnEndOfStream: false) < PacketBytes) yield break;
            yield return (new System.DateTime(System.BitConverter.ToInt64(stamp), System.DateTimeKind.Utc), packet);
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _file?.Dispose();
            _file = null;
        }
    }
}
