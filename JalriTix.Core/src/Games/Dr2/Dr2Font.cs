namespace JalriTix.Core.Games.Dr2;

/// <summary>
/// Glyph templates for the tuning screen's digits (8 x 12 cells each, as GlyphReader.Segment gives them).
/// None are shipped: with an empty set the parser reads the OCR text instead.
/// </summary>
public static class Dr2Font
{
    public static IReadOnlyDictionary<char, float[]> Templates { get; } = new Dictionary<char, float[]>();
}
