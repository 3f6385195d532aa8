using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Text;
using System.Threading;

namespace JalriTix.Core.Games.Rbr;

/// <summary>
/// Writes the gap line to a named shared-memory block that the RBR overlay reads back and
/// draws. A sequence word guards each write: odd while writing, so a reader that sees an
/// odd or changed sequence discards what it read.
/// </summary>
public sealed class RbrGapBlock : IDisposable
{
    /// <summary>Section name in the session namespace.</summary>
    public const string DefaultName = @"Local\JalriTix.RbrGap";
    public const uint Magic = 0x474B5352; // "RSKG"
    /// <summary>Layout version.</summary>
    public const uint Version = 1;

    /// <summary>Bytes of the block that are read and written.</summary>
    public const int Size = 64;
    /// <summary>Room for the line, zero-terminated.</summary>
    public const int TextBytes = 24;
    /// <summary>How old a write may be, in milliseconds, before the block counts as idle.</summary>
    public const int StaleAfterMs = 1000;

    private readonly MemoryMappedFile _map;
    private readonly MemoryMappedViewAccessor _view;
    private uint _sequence;
    private readonly object _gate = new();

    /// <summary>The section name this writer bound.</summary>
    public string Name { get; }

    public RbrGapBlock(string name = DefaultName)
    {
        Name = name;
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("The RBR plugin's block is Windows shared memory.");
        _map = MemoryMappedFile.CreateOrOpen(name, 4096, MemoryMappedFileAccess.ReadWrite);
        _view = _map.CreateViewAccessor(0, Size);
        // Continue an existing sequence rather than starting at zero: a reader that still
        // remembers a higher one would discard every write until the counters caught up.
        _sequence = _view.ReadUInt32(8) & ~1u;
    }

    /// <summary>Publishes state. <paramref name="text"/> is truncated to 23 bytes.</summary>
    public void Write(bool show, string text, float x, float y, float seconds)
    {
        Span<byte> line = stackalloc byte[TextBytes];
        line.Clear();
        int count = Encoding.ASCII.GetBytes(text.AsSpan(0, Math.Min(text.Length, TextBytes - 1)), line);

        lock (_gate)
        {
            // Even = stable. Odd while writing.
            _view.Write(8, ++_sequence);
            Thread.MemoryBarrier();

            _view.Write(0, Magic);
            _view.Write(4, Version);
            _view.Write(12, show ? 1u : 0u);
            _view.Write(16, (ulong)Environment.TickCount64);
            _view.Write(24, x);
            _view.Write(28, y);
            _view.Write(32, seconds);
            _view.Write(36, 0u);
            for (int i = 0; i < TextBytes; i++) _view.Write(40 + i, i < count ? line[i] : (byte)0);
            Thread.MemoryBarrier();

            _view.Write(8, ++_sequence);
        }
    }

    /// <summary>
    /// One snapshot of the block for a reader; Ok is false when the block is missing, has
    /// another layout, or was being written while it was read.
    /// </summary>
    public static (bool Ok, bool Show, string Text, ulong Ticks) Read(string name = DefaultName)
    {
        if (!OperatingSystem.IsWindows()) return (false, false, "", 0);
        try
        {
            using var map = MemoryMappedFile.OpenExisting(name, MemoryMappedFileRights.Read);
            using var view = map.CreateViewAccessor(0, RbrGapBlock.Size, MemoryMappedFileAccess.Read);
            uint start = view.ReadUInt32(8);
            if (view.ReadUInt32(0) != Magic || view.ReadUInt32(4) != Version)
                return (false, false, "", 0);
            bool show = view.ReadUInt32(12) == 1;
            ulong ticks = view.ReadUInt64(16);
            byte[] textBytes = new byte[TextBytes];
            view.ReadArray(40, textBytes, 0, TextBytes);
            if ((start & 1) == 1 || view.ReadUInt32(8) != start)
                return (false, false, "", 0);   // torn or changed: discard the frame
            int end = Array.IndexOf(textBytes, (byte)0);
            string text = Encoding.ASCII.GetString(textBytes, 0, end < 0 ? TextBytes : end);
            return (true, show, text, ticks);
        }
        catch (FileNotFoundException) { return (false, false, "", 0); }   // nobody created it
    }

    public void Dispose()
    {
        _view.Dispose();
        _map.Dispose();
    }
}
