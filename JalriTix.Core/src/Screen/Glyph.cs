namespace JalriTix.Core.Screen;

/// <summary>
/// A glyph cut out of a reading, with the measures it is recognised by.
/// </summary>
/// <param name="RelativeHeight">Height relative to the other glyphs in the same reading.</param>
/// <param name="RelativeMiddle">How far down the body sits, 0 at the top.</param>
/// <param name="GapBefore">How big the gap is before it.</param>
/// <param name="Cells">The glyph's sampled cells.</param>
/// <param name="Width">Glyph width.</param>
/// <param name="Height">Glyph height.</param>
/// <param name="Top">Glyph top row.</param>
public sealed record Glyph(float[] Cells, int Width, int Height, int Top, double RelativeHeight, double RelativeMiddle, double GapBefore)
{
    /// <summary>Bottom row, inclusive, for lining bodies up when one glyph is taller than its companions.</summary>
    public int Bottom => Top + Height - 1;
}
