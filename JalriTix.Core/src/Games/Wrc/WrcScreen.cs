namespace JalriTix.Core.Games.Wrc;

/// <summary>
/// What one OCR-read game screen contained.
/// </summary>
/// <param name="Page">Header of the page, e.g. "CAR STATS". Empty when nothing matched.</param>
/// <param name="Rows">Every row read.</param>
/// <param name="Facts">What those rows meant.</param>
public sealed record WrcScreen(
    string Page,
    IReadOnlyList<ScreenRow> Rows,
    IReadOnlyDictionary<string, string> Facts)
{
    /// <summary>Nothing read.</summary>
    public static WrcScreen None { get; } = new("", Array.Empty<ScreenRow>(),
        new Dictionary<string, string>());

    /// <summary>
    /// Whether this page is one of the tuning pages.
    /// </summary>
    public bool IsTuningPage => WrcScreenParser.TuningPages.Contains(Page);
}

/// <param name="Label">The name the screen prints, exactly as printed.</param>
/// <param name="Value">The value as the game shows it, including its unit suffix.</param>
/// <param name="OcrValue">The value as OCR read it.</param>
/// <param name="Key">The canonical setup field the label resolves to.</param>
/// <param name="Range">The game's own ADJUSTMENT RANGE, when the screen showed one.</param>
public sealed record ScreenRow(string Label, string Value, string OcrValue, string Key, string Range = "");
