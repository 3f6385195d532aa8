namespace JalriTix.Core.Video;

/// <summary>
/// Which part of the picture is the game. <see cref="CaptureRegion.Description"/> holds the
/// human-readable form.
/// </summary>
public sealed record CaptureRegion(int Adapter, int Output, int X, int Y, int Width, int Height,
    string Description);
