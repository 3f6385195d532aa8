/*
 * Records each incoming physics page into a capture file for its run, with the UTC ticks, stage
 * time and distance in front of it, and reads such files back as a sequence of records. The caller
 * drives OnPage once per page. A new run id closes the previous file, prunes older captures and
 * opens a new one, while a null run id closes the current file. Writes are limited to about fifty
 * a second, capped at 80 MiB per file and flushed every fifty records. Flush, Discard and Dispose
 * take the same lock as OnPage, so their calls are serialised with it. Read yields fixed 820-byte
 * records.
 */
using System.Buffers.Binary;

namespace JalriTix.Core.Games.Acr;

/// <summary>
/// Writes the shared-memory physics page to a file for the duration of a stage, so a
/// problem can be recreated exactly: the parsing is replayed against these bytes
/// instead of guessing at them. 820 bytes a record at 50 Hz is about 2.5 MB a minute.
/// </summary>
public sealed class AcrCapture : IDisposable
{
    /// <summary>
    /// A record is 20 header bytes (8 for ticks, 8 for stage time, 4 for distance) plus 800 bytes
    /// of page; Keep is how many capture files remain after a new one opens, the new one included.
    /// </summary>
    public const int RatePerSecond = 50, RecordSize = 820, Keep = 3;
    /// <summary>
    /// 80L &lt;&lt; 20 is 83,886,080 bytes; once a file reaches it, later pages of that run are
    /// dropped.
    /// </summary>
    public const long MaxBytes = 80L << 20;
    /// <summary>
    /// 10,000,000 ticks a second / 50 = 200,000 ticks, so kept records are at least 20 ms apart.
    /// </summary>
    static readonly long MinGapTicks = TimeSpan.TicksPerSecond / RatePerSecond;

    readonly string _dir;
    /// <summary>
    /// Guards every field below.
    /// </summary>
    readonly object _gate = new();
    FileStream? _file;
    string? _runId;
    /// <summary>
    /// UTC ticks of the last written record; set to 0 for a new run so its first page passes the
    /// spacing check.
    /// </summary>
    long _lastTicks;
    /// <summary>
    /// Records written since the last flush.
    /// </summary>
    int _unflushed;

    public AcrCapture(string directory) => _dir = directory;

    public string PathFor(string runId) => Path.Combine(_dir, runId + ".acrcap");

    public void OnPage(ReadOnlySpan<byte> physics, double stageTime, float distance, string? runId, DateTime utc)
    {
        lock (_gate)
        {
            try
            {
                if (runId is null)
                {
                    if (_file is not null)
                    {
                        _file.Dispose();
                        _file = null;
                        _runId = null;
                    }
                    return;
                }
                // Prune runs before the new file is created, so it leaves Keep - 1 older captures
                // beside the new one.
                if (runId != _runId)
                {
                    _file?.Dispose();
                    _runId = runId;
                    _lastTicks = 0;
                    Directory.CreateDirectory(_dir);
                    Prune();
                    // FileMode.Create truncates an earlier capture of the same run id;
                    // FileShare.Read lets Read open the file while it is being written.
                    _file = new FileStream(PathFor(runId), FileMode.Create, FileAccess.Write, FileShare.Read, 1 << 16);
                }
                // After a disk error _file is null while _runId still matches, so the run stays
                // unrecorded until the run id changes.
                if (utc.Ticks - _lastTicks < MinGapTicks || _file is null || _file.Length >= MaxBytes)
                {
                    return;
                }
                _lastTicks = utc.Ticks;
                Span<byte> record = stackalloc byte[RecordSize];
                // Zeroes whatever the copy below leaves untouched, such as the tail when the page
                // is shorter than 800 bytes.
                record.Clear();
                BinaryPrimitives.TryWriteInt64LittleEndian(record, utc.Ticks);
                BinaryPrimitives.TryWriteDoubleLittleEndian(record[8..], stageTime);
                BinaryPrimitives.TryWriteSingleLittleEndian(record[16..], distance);
                // At most 800 bytes are kept; a 1,000-byte span keeps its first 800.
                physics[..Math.Min(physics.Length, RecordSize - 20)].CopyTo(record[20..]);
                _file.Write(record);
                // At 50 records a second this flushes about once per second of captured time.
                if (++_unflushed >= RatePerSecond)
                {
                    _file.Flush();
                    _unflushed = 0;
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // The recorder is a debugging aid. If the disk fails, everything else
                // carries on without it.
                _file?.Dispose();
                _file = null;
            }
        }
    }

    public void Flush()
    {
        lock (_gate)
        {
            try
            {
                _file?.Flush();
                _unflushed = 0;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>A run with no committed time leaves nothing to recreate.</summary>
    public void Discard(string runId)
    {
        lock (_gate)
        {
            // The open file is closed before the delete when it belongs to this run; any other
            // run's file is deleted directly.
            if (_runId == runId)
            {
                _file?.Dispose();
                _file = null;
                _runId = null;
            }
            try
            {
                File.Delete(PathFor(runId));
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    void Prune()
    {
        // Newest first by last write time; skipping Keep - 1 = 2 leaves the two newest and deletes
        // the rest, each failure ignored so one locked file does not stop the others.
        foreach (var stale in new DirectoryInfo(_dir).GetFiles("*.acrcap").OrderByDescending(f => f.LastWriteTimeUtc).Skip(Keep - 1))
        {
            try
            {
                stale.Delete();
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>Records in order: UTC ticks, session time, distance along, and the raw page.</summary>
    public static IEnumerable<(DateTime Utc, double StageTime, float Distance, byte[] Physics)> Read(string path)
    {
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var record = new byte[RecordSize];
        // Without throwing, ReadAtLeast returns fewer bytes at the end of the file, so a trailing
        // partial record ends the sequence instead of failing.
        while (file.ReadAtLeast(record, RecordSize, throwOnEndOfStream: false) == RecordSize)
        {
            // record[20..] copies the page into a new array, so each tuple keeps its own bytes
            // although the buffer is reused.
            yield return (new DateTime(BinaryPrimitives.ReadInt64LittleEndian(record), DateTimeKind.Utc),
                BinaryPrimitives.ReadDoubleLittleEndian(record.AsSpan(8)),
                BinaryPrimitives.ReadSingleLittleEndian(record.AsSpan(16)),
                record[20..]);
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
