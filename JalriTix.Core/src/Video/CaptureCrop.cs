namespace JalriTix.Core.Video;

/// <summary>A part of a captured frame, in pixels from its top left corner.</summary>
public record struct CropRect(int X, int Y, int Width, int Height);

/// <summary>
/// The part of a captured frame to keep: the middle screen of a triple-screen setup, cropped to what the encoder
/// takes and to even sides.
/// </summary>
public static class CaptureCrop
{
    public static CropRect For(int width, int height) => For(width, height, out _);

    internal static CropRect For(int width, int height, out string note)
    {
        var x = 0;
        var y = 0;
        note = "";
        if ((double)width / height > CaptureTargets.SurroundAspect)
        {
            var third = width / 3;
            x += third;
            width = third;
            note = ", center screen";
        }

        if (width > CaptureTargets.MaxEncoderSide)
        {
            var cropped = Math.Min(CaptureTargets.MaxEncoderSide, height * 16 / 9);
            x += (width - cropped) / 2;
            width = cropped;
            note += ", cropped to 16:9";
        }

        if (height > CaptureTargets.MaxEncoderSide)
        {
            y += (height - CaptureTargets.MaxEncoderSide) / 2;
            height = CaptureTargets.MaxEncoderSide;
        }

        width &= ~1;
        height &= ~1;
        return new CropRect(x, y, width, height);
    }
}
