using System;
using System.Collections.Generic;
using System.Linq;

namespace JalriTix.Core.Screen;

/// <summary>
/// Screen-coordinate text as the platform's OCR layer reports it.
/// </summary>
public sealed record TextLine(
    string Text,
    /// Left edge of the ink box.
    double X,
    /// Top edge of the ink box.
    double Y,
    double Width,
    double Height)
{
    public double Right => X + Width;
    public double MiddleY => Y + Height / 2.0;
}

/// <summary>Everything found in one capture, in screen coordinates.</summary>
public sealed record ScreenText(IReadOnlyList<TextLine> Lines)
{
    public static ScreenText Empty { get; } = new([]);

    /// <summary>
    /// Lines sharing a row with <paramref name="line"/>, in reading order: those whose
    /// vertical middles lie closer than 0.6 of the taller of the two heights.
    /// </summary>
    public IEnumerable<TextLine> SameRow(TextLine line) =>
        Lines.Where(l => !ReferenceEquals(l, line)
                         && Math.Abs(l.MiddleY - line.MiddleY) < Math.Max(line.Height, l.Height) * 0.6)
             .OrderBy(l => l.X);
}
