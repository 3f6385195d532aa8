using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using JalriTix.Core.Screen;

namespace JalriTix.Win;

/// <summary>
/// Reads the text on the screen, line by line, with each line's position.
/// Built into Windows 10+, so no install and no model download.
/// </summary>
public sealed class ScreenOcr
{
    private readonly OcrEngine _engine;

    private ScreenOcr(OcrEngine engine) => _engine = engine;

    /// <summary>Null when no OCR language pack is installed.</summary>
    public static ScreenOcr? Create()
    {
        var engine = OcrEngine.TryCreateFromLanguage(new Windows.Globalization.Language("en-US"))
                     ?? OcrEngine.TryCreateFromUserProfileLanguages();
        return engine is null ? null : new ScreenOcr(engine);
    }

    public string Language => _engine.RecognizerLanguage.LanguageTag;

    public async Task<ScreenText> ReadAsync(byte[] bgra, int width, int height)
    {
        using var bitmap = SoftwareBitmap.CreateCopyFromBuffer(
            bgra.AsBuffer(), BitmapPixelFormat.Bgra8, width, height, BitmapAlphaMode.Ignore);

        return await ReadAsync(bitmap);
    }

    /// <summary>
    /// Decodes the image file to a SoftwareBitmap with WIC and reads it.
    /// </summary>
    public async Task<ScreenText> ReadFileAsync(string path)
    {
        using var stream = File.OpenRead(path);
        using var random = stream.AsRandomAccessStream();
        var decoder = await BitmapDecoder.CreateAsync(random);
        using var bitmap = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore);
        return await ReadAsync(bitmap);
    }

    private async Task<ScreenText> ReadAsync(SoftwareBitmap bitmap)
    {
        var width = (double)bitmap.PixelWidth;
        var height = (double)bitmap.PixelHeight;

        var result = await _engine.RecognizeAsync(bitmap);

        // Each OCR line keeps its text, and its bounds are the union of its words'
        // bounds, normalised to the bitmap size.
        var lines = new List<TextLine>(result.Lines.Count);
        foreach (var line in result.Lines)
        {
            if (line.Words.Count == 0) continue;

            var left = line.Words.Min(word => word.BoundingRect.Left);
            var top = line.Words.Min(word => word.BoundingRect.Top);
            var right = line.Words.Max(word => word.BoundingRect.Right);
            var bottom = line.Words.Max(word => word.BoundingRect.Bottom);

            lines.Add(new TextLine(
                Text: line.Text.Trim(),
                X: left / width,
                Y: top / height,
                Width: (right - left) / width,
                Height: (bottom - top) / height));
        }

        return new ScreenText(lines.OrderBy(l => l.Y).ThenBy(l => l.X).ToList());
    }
}
