using JalriTix.Core.Video;

namespace JalriTix.Win;

/// <summary>
/// Draws a clip's <see cref="ClipStrip"/> across the bottom of each frame: a darkened band holding the throttle
/// (green), brake (red) and speed (white) traces of the <see cref="ClipStrip.WindowSeconds"/> around the frame,
/// scrolling past a playhead at <see cref="ClipStrip.Playhead"/> of the width.
/// </summary>
/// <remarks>Frames are BGRA, four bytes a pixel, row r of the picture starting at pixels + r * stride; a bottom-up
/// buffer gives a negative stride with pixels at the top row.</remarks>
public sealed class ClipStripOverlay(ClipStrip strip) : IClipOverlay
{
    /// <summary>How much of the picture shows through the band, in 256ths.</summary>
    private const int ShowThrough = 100;

    public unsafe void Draw(nint pixels, int width, int height, int stride, TimeSpan videoTime)
    {
        byte* Pixel(int x, int y) => (byte*)pixels + (nint)y * stride + x * 4;

        var band = Math.Max(4, (int)(height * ClipStrip.BandShare));
        var top = height - band;
        for (var y = top; y < height; y++)
        {
            var p = Pixel(0, y);
            for (var i = 0; i < width * 4; i++) p[i] = (byte)(p[i] * ShowThrough >> 8);
        }

        // One column of each trace at a time, joined to the column before by a vertical run, so a line never breaks
        // however steeply it moves.
        void Trace(int x, double share, ref int last, byte b, byte g, byte r)
        {
            var y = top + 1 + (int)Math.Round((1 - Math.Clamp(share, 0, 1)) * (band - 3));
            var from = x == 0 ? y : Math.Min(last, y);
            var to = x == 0 ? y : Math.Max(last, y);
            for (var row = from; row <= to + 1; row++)
            {
                var p = Pixel(x, row);
                (p[0], p[1], p[2], p[3]) = (b, g, r, 255);
            }
            last = y;
        }

        int throttle = 0, brake = 0, speed = 0;
        var now = videoTime.TotalSeconds;
        for (var x = 0; x < width; x++)
        {
            var at = strip.At(now + ((double)x / width - ClipStrip.Playhead) * ClipStrip.WindowSeconds);
            if (strip.HasSpeed) Trace(x, at.Speed / strip.TopSpeed, ref speed, 255, 255, 255);
            if (strip.HasBrake) Trace(x, at.Brake / 100, ref brake, 40, 40, 230);
            if (strip.HasThrottle) Trace(x, at.Throttle / 100, ref throttle, 40, 210, 40);
        }

        var head = (int)(width * ClipStrip.Playhead);
        for (var y = top; y < height; y++)
        {
            var p = Pixel(head, y);
            (p[0], p[1], p[2], p[3]) = (200, 200, 200, 255);
        }
    }
}
