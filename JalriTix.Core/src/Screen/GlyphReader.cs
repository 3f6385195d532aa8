using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace JalriTix.Core.Screen;

public static class GlyphReader
{
    public const int GridWidth = 8;
    public const int GridHeight = 12;

    /// The largest mean cell difference at which a glyph still matches a template.
    const double MatchLimit = 0.20;

    /// Cuts the ink in an area into glyphs, left to right.
    ///
    /// The ink level is taken from the area's own histogram: the brightest and
    /// the darkest levels are found, the cut sits halfway between them, and ink
    /// is the side of the cut the area's typical level is not on.
    ///
    /// `inkShare` is the share of the area taken as each extreme when the
    /// brightest and darkest levels are found.
    public static List<Glyph> Segment(GrayImage image, int left, int top, int right, int bottom,
                                      double inkShare = 0.03)
    {
        var glyphs = new List<Glyph>();
        left = Math.Clamp(left, 0, image.Width - 1);
        right = Math.Clamp(right, left + 1, image.Width);
        top = Math.Clamp(top, 0, image.Height - 1);
        bottom = Math.Clamp(bottom, top + 1, image.Height);
        int w = right - left, h = bottom - top;
        if (w < GridWidth || h < 6) return glyphs;

        var histogram = new int[256];
        for (int y = top; y < bottom; y++)
            for (int x = left; x < right; x++)
                histogram[image.Pixels[y * image.Width + x]]++;

        int total = w * h;
        int Percentile(double mass)
        {
            int want = (int)(total * mass), acc = 0;
            for (int v = 0; v < 256; v++)
            {
                acc += histogram[v];
                if (acc > want) return v;
            }
            return 255;
        }

        // Ink is the `inkShare` most extreme of the area, and the background behind
        // it the most extreme the other way. When the two are not far enough apart
        // there is no text here, and calling the median of near-equal levels a
        // threshold finds noise as readily as a number.
        int low = Percentile(inkShare), high = Percentile(1 - inkShare), median = Percentile(0.5);
        if (high - low < 70) return glyphs;
        int cut = (low + high) / 2;

        // Ink is the side of the cut the area's typical level does not fall on:
        // bright print on a dark area, dark print on a bright one.
        bool inkIsDark = median < cut;
        var ink = new bool[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                ink[y * w + x] = (image.Pixels[(top + y) * image.Width + left + x] > cut) == inkIsDark;

        // The line is the tallest run of rows that hold any ink.
        var rows = new int[h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                if (ink[y * w + x]) rows[y]++;
        int bandTop = 0, bandBottom = -1;
        for (int y = 0; y < h; y++)
        {
            if (rows[y] == 0) continue;
            int end = y;
            while (end + 1 < h && rows[end + 1] > 0) end++;
            if (end - y > bandBottom - bandTop) { bandTop = y; bandBottom = end; }
            y = end;
        }
        int letterHeight = bandBottom - bandTop + 1;
        if (letterHeight < GridHeight * GridWidth / 16) return glyphs;

        int previous = -1;
        for (int x = 0; x < w; x++)
        {
            if (!ColumnHasInk(ink, w, x, bandTop, bandBottom)) continue;
            int firstColumn = x;
            while (x + 1 < w && ColumnHasInk(ink, w, x + 1, bandTop, bandBottom)) x++;
            int lastColumn = x;

            // Each glyph's height is its ink's own extent, not the line's.
            int strokeTop = bandBottom, strokeBottom = bandTop;
            for (int row = bandTop; row <= bandBottom; row++)
                for (int column = firstColumn; column <= lastColumn; column++)
                    if (ink[row * w + column])
                    {
                        if (row < strokeTop) strokeTop = row;
                        if (row > strokeBottom) strokeBottom = row;
                    }
            int columnWidth = lastColumn - firstColumn + 1;
            int strokeHeight = strokeBottom - strokeTop + 1;

            // The glyph's box is sampled on the grid as the share of ink in each cell.
            var cells = new float[GridWidth * GridHeight];
            for (int row = 0; row < GridHeight; row++)
            {
                int rowTop = strokeTop + row * strokeHeight / GridHeight;
                int rowBottom = Math.Max(rowTop + 1, strokeTop + (row + 1) * strokeHeight / GridHeight);
                for (int column = 0; column < GridWidth; column++)
                {
                    int cellLeft = firstColumn + column * columnWidth / GridWidth;
                    int cellRight = Math.Max(cellLeft + 1, firstColumn + (column + 1) * columnWidth / GridWidth);
                    int filled = 0, pixels = 0;
                    for (int y = rowTop; y < rowBottom && y <= strokeBottom; y++)
                        for (int x2 = cellLeft; x2 < cellRight && x2 <= lastColumn; x2++)
                        {
                            pixels++;
                            if (ink[y * w + x2]) filled++;
                        }
                    cells[row * GridWidth + column] = pixels == 0 ? 0 : (float)filled / pixels;
                }
            }

            glyphs.Add(new Glyph(cells, columnWidth, strokeHeight, strokeTop,
                (double)strokeHeight / (double)letterHeight,
                (strokeTop + strokeHeight / 2.0 - bandTop) / letterHeight,
                previous < 0 ? 0 : (double)(firstColumn - previous - 1) / letterHeight));
            previous = lastColumn;
        }
        return glyphs;
    }

    static bool ColumnHasInk(bool[] ink, int width, int x, int top, int bottom)
    {
        for (int y = top; y <= bottom; y++)
            if (ink[y * width + x]) return true;
        return false;
    }

    public static string ReadNumber(GrayImage image, int left, int top, int right, int bottom,
        IReadOnlyDictionary<char, float[]> templates, bool strict = false)
    {
        var glyphs = Segment(image, left, top, right, bottom);
        var matched = glyphs.Select(g => g.RelativeHeight >= 0.5 ? Match(g, templates) : '\0').ToList();

        var digits = glyphs.Where((g, i) => char.IsDigit(matched[i])).ToList();
        if (digits.Count == 0) return "";
        int digitTop = digits.Select(g => g.Top).OrderBy(v => v).ElementAt(digits.Count / 2);
        double digitHeight = digits.Select(g => g.Bottom).OrderBy(v => v).ElementAt(digits.Count / 2) - digitTop + 1;

        var text = new StringBuilder();
        for (int i = 0; i < glyphs.Count; i++)
        {
            var glyph = glyphs[i];
            // A wide space ends the number: `18% DISRUPTION` is not `18DISRUPTION`,
            // only the first reading belongs here.
            if (text.Length > 0 && glyph.GapBefore > 0.45) break;

            char c = matched[i] != '\0' ? matched[i] : SmallMark(glyph, digitTop, digitHeight);
            if (c == '\0')
            {
                bool raised = glyph.Height > digitHeight * 0.8;
                if (text.Length > 0)
                    // In strict mode an unmatched tall glyph right against the
                    // digits voids the reading; one further off only ends it.
                    return strict && raised && glyph.GapBefore <= MatchLimit ? "" : Finish(text);
                if (strict && raised && i + 1 < glyphs.Count && glyphs[i + 1].GapBefore <= MatchLimit)
                    return "";
                continue;
            }
            text.Append(c);
            if (c == '%') break;
        }
        return Finish(text);
    }

    /// Every number in the area, split at wide spaces and at unmatched marks.
    /// `inkShare` is the same setting as for `Segment`.
    public static List<string> ReadNumbers(GrayImage image, int left, int top, int right, int bottom,
                                           IReadOnlyDictionary<char, float[]> templates,
                                           double inkShare = 0.03)
    {
        var numbers = new List<string>();
        var glyphs = Segment(image, left, top, right, bottom, inkShare);
        var matched = glyphs.Select(g => g.RelativeHeight >= 0.5 ? Match(g, templates) : '\0').ToList();
        var digits = glyphs.Where((g, i) => char.IsDigit(matched[i])).ToList();
        if (digits.Count == 0) return numbers;
        int digitTop = digits.Select(g => g.Top).OrderBy(v => v).ElementAt(digits.Count / 2);
        double digitHeight = digits.Select(g => g.Bottom).OrderBy(v => v).ElementAt(digits.Count / 2)
                             - digitTop + 1;

        var text = new StringBuilder();
        bool numberEnded = false;
        void Close()
        {
            string value = Finish(text);
            if (value.Length > 0) numbers.Add(value);
            text.Clear();
        }
        for (int i = 0; i < glyphs.Count; i++)
        {
            var glyph = glyphs[i];
            // A wide space starts the next number: `WIN 56 LOSS 0` is two
            // values and reads as '560' otherwise, even though each template
            // matches cleanly.
            if (i > 0 && glyph.GapBefore > 0.45) { Close(); numberEnded = false; }
            if (numberEnded) continue;

            char c = matched[i] != '\0' ? matched[i] : SmallMark(glyph, digitTop, digitHeight);
            if (c == '\0')
            {
                Close();
                numberEnded = true;
                continue;
            }
            text.Append(c);
            if (c == '%') { Close(); numberEnded = true; }
        }
        Close();
        return numbers;
    }

    private static string Finish(StringBuilder text)
    {
        string value = text.ToString().TrimEnd('.', ',', '-');
        return value.Any(char.IsDigit) ? value : "";
    }

    /// Marks no template is kept for, told apart by size and by where they sit
    /// against the digits: a short mark reaching the baseline is a decimal point,
    /// or a separator when it hangs below it or is tall for its width.
    static char SmallMark(Glyph glyph, int digitTop, double digitHeight)
    {
        if (glyph.Height > digitHeight * 0.5) return '\0';

        double centre = (glyph.Top + glyph.Height / 2.0 - digitTop) / digitHeight;
        double bottom = (glyph.Bottom + 1 - digitTop) / digitHeight;
        if (bottom > 0.90)
            return bottom <= 1.08 && glyph.Height <= glyph.Width * 1.35 ? '.' : ',';

        // And the minus sign is a dash through the middle of the digits.
        if (centre > 0.35 && centre < 0.8 && glyph.Width >= glyph.Height) return '-';
        return '\0';
    }

    /// The template it is within `MatchLimit` of, whichever is nearest, or none.
    public static char Match(Glyph glyph, IReadOnlyDictionary<char, float[]> templates)
    {
        char best = '\0';
        double bestDistance = MatchLimit;
        foreach (var (character, template) in templates)
        {
            double distance = Distance(glyph.Cells, template);
            if (distance < bestDistance) { bestDistance = distance; best = character; }
        }
        return best;
    }

    public static double Distance(float[] a, float[] b)
    {
        double total = 0;
        for (int i = 0; i < a.Length; i++) total += Math.Abs(a[i] - b[i]);
        return total / a.Length;
    }
}
