namespace JalriTix.Win;

/// <summary>Draws a highlight over a clip's frames.</summary>
public interface IClipOverlay
{
    /// <summary>
    /// Paints the frame in place.
    /// </summary>
    void Draw(nint pixels, int width, int height, int stride, TimeSpan videoTime);
}
