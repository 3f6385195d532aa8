/*
 * Exposes a screen recording's file, start time, exit state, last error and encoder, and can stop
 * it.
 */
namespace JalriTix.Core.Video;

public interface IScreenRecording
{
    string FilePath { get; }

    DateTime? StartUtc { get; }

    bool HasExited { get; }

    string LastError { get; }

    string Encoder { get; }

    Task StopAsync();
}
