namespace JalriTix.Core.Games.Wrc;

/// <summary>
/// Glyph templates for the game's value and range digits (8 x 12 cells each, as GlyphReader.Segment gives them).
/// None are shipped: with an empty set the parser reads the OCR text instead.
/// </summary>
public static class WrcFont
{
    public static IReadOnlyDictionary<char, float[]> Templates { get; } = new Dictionary<char, float[]>();
    public static IReadOnlyDictionary<char, float[]> RangeTemplates { get; } = new Dictionary<char, float[]>();
}
