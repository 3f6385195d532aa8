namespace JalriTix.Core.Screen;

/// <summary>
/// A single channel image, one byte a pixel, with luma taken as about 0.30 R + 0.59 G + 0.11 B.
/// </summary>
public sealed class GrayImage
{
    public byte[] Pixels { get; }
    public int Width { get; }
    public int Height { get; }

    public GrayImage(byte[] pixels, int width, int height)
    {
        Pixels = pixels;
        Width = width;
        Height = height;
    }

    /// <summary>From a BGRA byte array, the order a Windows screen capture returns, without allocating a Bitmap.</summary>
    public static GrayImage FromBgra(byte[] bgra, int width, int height)
    {
        var pixels = new byte[width * height];
        for (int i = 0, j = 0; i < pixels.Length; i++, j += 4)
        {
            int b = bgra[j], g = bgra[j + 1], r = bgra[j + 2];
            pixels[i] = (byte)((b * 29 + g * 150 + r * 77) >> 8);
        }
        return new GrayImage(pixels, width, height);
    }
}
