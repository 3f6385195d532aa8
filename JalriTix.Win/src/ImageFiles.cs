using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using JalriTix.Core.Screen;

namespace JalriTix.Win;

/// <summary>
/// Loads image files off disk into BGRA pixel buffers using WIC via Windows.Graphics.Imaging.
/// No external imaging library; the app already carries WinRT.
/// </summary>
public static class ImageFiles
{
    /// <summary>
    /// Decodes the file into BGRA with alpha ignored. The first pixel is the top-left pixel,
    /// which is what the Core loader expects.
    /// </summary>
    public static async Task<(byte[] Bgra, int Width, int Height)> LoadBgraAsync(string path)
    {
        using var stream = File.OpenRead(path);
        using var random = stream.AsRandomAccessStream();
        var decoder = await BitmapDecoder.CreateAsync(random);

        var pixels = await decoder.GetPixelDataAsync(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Ignore,
            new BitmapTransform(),
            ExifOrientationMode.IgnoreExifOrientation,
            ColorManagementMode.DoNotColorManage);

        return (pixels.DetachPixelData(), (int)decoder.PixelWidth, (int)decoder.PixelHeight);
    }

    /// <summary>
    /// Decodes the file into premultiplied BGRA. Target art is composited onto a
    /// transparent layer, so a straight alpha PNG would blend twice against black —
    /// outlines darker than they are, and every overlap edge showing a black seam.
    /// </summary>
    public static async Task<(byte[] Bgra, int Width, int Height)> LoadPremultipliedAsync(string path)
    {
        using var stream = File.OpenRead(path);
        using var random = stream.AsRandomAccessStream();
        var decoder = await BitmapDecoder.CreateAsync(random);

        var pixels = await decoder.GetPixelDataAsync(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Premultiplied,
            new BitmapTransform(),
            ExifOrientationMode.IgnoreExifOrientation,
            ColorManagementMode.DoNotColorManage);

        return (pixels.DetachPixelData(), (int)decoder.PixelWidth, (int)decoder.PixelHeight);
    }

    /// <summary>
    /// Writes the [crop.x,crop.y,crop.x2,crop.y2] sub-rect of a frame as a JPEG,
    /// scaled down to at most maxWidth pixels wide.
    /// </summary>
    public static async Task SaveJpegAsync(
        byte[] bgra, int width, int height,
        (double X, double Y, double X2, double Y2) region,
        int maxWidth, string path)
    {
        // Crop to the region before handing to the encoder.
        var x0 = Math.Clamp((int)(region.X * width), 0, width - 2);
        var x1 = Math.Clamp((int)(region.X2 * width), x0 + 2, width);
        var y0 = Math.Clamp((int)(region.Y * height), 0, height - 2);
        var y1 = Math.Clamp((int)(region.Y2 * height), y0 + 2, height);
        var cw = x1 - x0;
        var ch = y1 - y0;

        var cropped = new byte[cw * ch * 4];
        for (var row = 0; row < ch; row++)
            System.Buffer.BlockCopy(bgra, ((y0 + row) * width + x0) * 4, cropped, row * cw * 4, cw * 4);

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tempPath = path + ".tmp";
        using (var file = File.Create(tempPath))
        using (var random = file.AsRandomAccessStream())
        {
            var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, random);
            encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore,
                                 (uint)cw, (uint)ch, 96, 96, cropped);

            // Cap the width, keeping the aspect ratio.
            if (cw > maxWidth)
            {
                encoder.BitmapTransform.ScaledWidth = (uint)maxWidth;
                encoder.BitmapTransform.ScaledHeight = (uint)Math.Max(1, ch * maxWidth / cw);
                encoder.BitmapTransform.InterpolationMode = BitmapInterpolationMode.Fant;
            }

            await encoder.FlushAsync();
        }

        File.Move(tempPath, path, overwrite: true);
    }

    /// <summary>Decodes straight to a gray float grid for the Core matcher.</summary>
    public static async Task<GrayImage> LoadGrayAsync(string path)
    {
        var (bgra, w, h) = await LoadBgraAsync(path);
        return GrayImage.FromBgra(bgra, w, h);
    }
}
