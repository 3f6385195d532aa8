using System.Globalization;
using System.Text.RegularExpressions;
using JalriTix.Core.Games.Acr;
using JalriTix.Core.Screen;

namespace JalriTix.Core.Games.Dr2;

/// <summary>
/// Reads DiRT Rally 2.0's set-up sheet: a label column and a value column with a unit. Each label row is
/// matched to a setting key, its value is taken from the text on the same row and, where a grey image and
/// glyph templates are available, checked against a reading of the value's own pixels.
///
/// Which page is open is the page most matched rows belong to; the title row carries the class and surface.
/// </summary>
public static partial class Dr2ScreenParser
{
    public static readonly string[] SetupPages = ["ALIGNMENT", "BRAKES", "DIFFERENTIAL", "GEARING", "DAMPING", "SPRINGS"];

    /// Every key the parser can return.
    public static IReadOnlyList<string> SheetKeys =>
        [
            ..Axle.SelectMany(o => new[] { o.Front, o.Rear }),
            ..Single.Select(o => o.Key).Distinct(),
            ..Enumerable.Range(1, 6).Select(g => "gear." + g)
        ];

    /// The track class and surface, as the title row writes them: "Class X - Surface".
    [GeneratedRegex(@"^(.{1,24}?)\s*[-–—]\s*(Gravel|Tarmac|Snow|Ice|Asphalt)$", RegexOptions.IgnoreCase)]
    private static partial Regex ClassAndSurface();

    /// <summary>
    /// The part of the image that holds a row's value, in pixels: a fixed band of the width, and a narrow
    /// band around the label's middle.
    /// </summary>
    public static (int Left, int Top, int Right, int Bottom) ValueBox(TextLine label, int width, int height) =>
        ((int)(0.515 * width), (int)((label.MiddleY - 0.016) * height), (int)(0.6055 * width), (int)((label.MiddleY + 0.016) * height));

    /// <summary>
    /// Each setting row as its key and where it sits, with the bullets, periods and hyphens in front of the
    /// label knocked off.
    /// </summary>
    public static IEnumerable<(string Word, TextLine Line)> Rows(ScreenText text) =>
        FindRows(text.Lines).Select(r => (r.Key, r.Line));

    /// <summary>
    /// Every setting row on the sheet, with the reading itself left out. Shared by
    /// <see cref="Parse(ScreenText, GrayImage)"/> and <see cref="Rows"/> so the row test exists only once.
    /// </summary>
    private static IEnumerable<(string Key, string? Page, TextLine Line, string Label)> FindRows(IReadOnlyList<TextLine> lines)
    {
        foreach (var line in lines.Where(l => l.X is > 0.04 and < 0.12 && l.Y is > 0.24 and < 0.78))
        {
            var label = line.Text.TrimStart('•', '.', '-', '*', ' ').Trim();
            var letters = Letters(label);
            if (letters.Length < 4)
            {
                continue;
            }

            bool rear = letters.StartsWith("rear", StringComparison.Ordinal), front = letters.StartsWith("front", StringComparison.Ordinal);
            var option = front ? letters[5..] : rear ? letters[4..] : letters;
            string? key = null, page = null;
            if (front || rear)
            {
                var match = Axle.Where(o => Close(option, o.Option)).OrderBy(o => Distance(option, o.Option)).FirstOrDefault();
                if (match.Option is not null)
                {
                    key = front ? match.Front : match.Rear;
                    page = match.Page;
                }
            }
            else
            {
                var gear = GearNumber().Match(label);
                if (gear.Success)
                {
                    key = "gear." + gear.Groups[1].Value;
                    page = "GEARING";
                }
                else
                {
                    var match = Single.Where(o => Close(option, o.Option)).OrderBy(o => Distance(option, o.Option)).FirstOrDefault();
                    if (match.Option is not null)
                    {
                        key = match.Key;
                        page = match.Page;
                    }
                }
            }

            yield return (key ?? "dr2." + letters, page, line, Tidy(label));
        }
    }

    public static AcrScreen Parse(ScreenText text, GrayImage? gray = null)
    {
        var lines = text.Lines;
        if (lines.Count is 0)
        {
            return AcrScreen.None;
        }

        var isSheet = lines.Any(l => l.Y < 0.12 && l.X < 0.3 && Letters(l.Text) is "tunevehicle" or "vehicle" or "tune");
        isSheet |= lines.Any(l => l.X < 0.35 && l.Y > 0.7 && Letters(l.Text) == "applyalltuning");
        if (!isSheet)
        {
            return AcrScreen.None;
        }

        var values = new Dictionary<string, string>();
        var labels = new Dictionary<string, string>();
        var pageLines = new Dictionary<string, int>();
        foreach (var row in FindRows(lines))
        {
            if (row.Page is not null)
            {
                pageLines[row.Page] = pageLines.GetValueOrDefault(row.Page) + 1;
            }

            var line = row.Line;
            var value = ValueOnRow(lines, line);
            var cleaned = value is null ? "" : Clean(value.Text, row.Key);

            // Where the image is there, the value is also read from its glyphs.
            if (gray is not null && Dr2Font.Templates.Count > 0)
            {
                var box = ValueBox(line, gray.Width, gray.Height);
                var fromGlyphs = FromShapes(GlyphReader.ReadNumber(gray, box.Left, box.Top, box.Right, box.Bottom, Dr2Font.Templates, strict: false), row.Key, cleaned);

                // Where the glyph reading and the text reading are both there and differ, the key is left out
                // altogether rather than picking one of them.
                if (fromGlyphs.Length > 0 && cleaned.Length > 0 && fromGlyphs != cleaned)
                {
                    continue;
                }

                if (fromGlyphs.Length > 0)
                {
                    cleaned = fromGlyphs;
                }
            }

            if (cleaned.Length > 0)
            {
                values[row.Key] = cleaned;
                if (row.Key.StartsWith("dr2.", StringComparison.Ordinal))
                {
                    labels[row.Key] = row.Label;
                }
            }
        }

        if (pageLines.Count is 0 && values.Count is 0)
        {
            return new("TUNE", values, labels, new Dictionary<string, string>());
        }

        // The page is the one most matched rows belong to.
        var page = pageLines.Count > 0
            ? pageLines.MaxBy(p => p.Value).Key
            : "OTHER";

        // Where rows of more than one page were read, only the values that belong to that page are kept.
        if (pageLines.Count > 1)
        {
            foreach (var key in values.Keys.ToList())
            {
                var owner = PageOf(key);
                if (owner is not null && owner != page)
                {
                    values.Remove(key);
                }
            }
        }

        var setup = new Dictionary<string, string>();
        var titleRow = lines
            .Where(l => l.Y is > 0.1 and < 0.2 && l.X < 0.2 && l.Height > 0.03)
            .OrderBy(l => l.Y)
            .FirstOrDefault();
        if (titleRow is not null)
        {
            var title = ClassAndSurface().Match(titleRow.Text);
            if (title.Success)
            {
                setup["setupName"] = $"{title.Groups[1].Value.Trim()} - {Title(title.Groups[2].Value)}";
            }
        }

        return new(
            "SETUP " + page,
            values,
            labels,
            setup);
    }

    /// <summary>
    /// Which page a setting key belongs on, or <c>null</c> where none of the six sheets has one.
    /// </summary>
    private static string? PageOf(string key)
    {
        var axle = Axle.Where(o => o.Front == key || o.Rear == key).Select(o => o.Page).FirstOrDefault();
        if (axle is not null)
        {
            return axle;
        }

        var single = Single.Where(o => o.Key == key).Select(o => o.Page).FirstOrDefault();
        return single ?? (key.StartsWith("gear.", StringComparison.Ordinal) ? "GEARING" : null);
    }

    private static TextLine? ValueOnRow(IReadOnlyList<TextLine> lines, TextLine label) =>
        lines
            .Where(l => l != label
                        && Math.Abs(l.MiddleY - label.MiddleY) < 0.014
                        && l.X is > 0.50 and < 0.64
                        && l.Text.Any(IsDigitLike))
            .OrderByDescending(l => l.X)
            .FirstOrDefault();

    /// <summary>Whether a character is an ASCII digit.</summary>
    private static bool IsDigitLike(char c) => char.IsAsciiDigit(c);

    /// <summary>Clean OCR'd value text into something usable as a setting string. Returns "" when there
    /// is no number in it.</summary>
    public static string Clean(string read, string key)
    {
        var t = read.Trim();

        // A number, then whatever follows it.
        var value = NumberThenRest().Match(t);
        if (!value.Success)
        {
            return "";
        }

        var number = value.Groups[1].Value.Replace(" ", "")
            .Replace('O', '0').Replace('o', '0').Replace('D', '0').Replace('Q', '0').Replace('I', '1').Replace('l', '1');
        var unit = value.Groups[2].Value.Trim();

        if (!Plain().IsMatch(number))
        {
            return "";
        }

        if (key.StartsWith("align.", StringComparison.Ordinal))
        {
            // Angles are written with two decimals.
            var angle = TwoDecimals().Match(number);
            return angle.Success ? angle.Value + "°" : "";
        }

        // Gear ratios are written with three decimals.
        if (key.StartsWith("gear.", StringComparison.Ordinal))
        {
            return ThreeDecimals().IsMatch(number) ? number : "";
        }

        var suffix = Letters(unit) switch
        {
            "nm" => " N-m",
            "nmm" => " N/mm",
            "mm" => " mm",
            "mps" => " mps",
            _ when unit.Contains('%') => "%",
            _ => ""
        };

        // `%` is often dropped by OCR; the percentage settings are whole numbers.
        if (suffix.Length is 0 && key is "brakes.bias" or "diff.frontDrive" or "diff.rearDrive" or "diff.frontBrake" or "diff.rearBrake")
        {
            suffix = Whole().IsMatch(number) ? "%" : "";
        }

        // Text after the number that is no known unit makes the reading unusable, except for dampers and unknown rows.
        if (suffix.Length is 0 && unit.Length > 0 && key.StartsWith("damp.", StringComparison.Ordinal) is false && key.StartsWith("dr2.", StringComparison.Ordinal) is false)
        {
            return "";
        }

        return number + suffix;
    }

    /// <summary>
    /// The unit each key's value is written with, or <c>null</c> for keys the sheet has no known unit for.
    /// </summary>
    private static string? UnitOf(string key)
    {
        return key switch
        {
            "brakes.bias" or "diff.frontDrive" or "diff.frontBrake" or "diff.rearDrive" or "diff.rearBrake" => "%",
            "brakes.force" or "brakes.handbrake" or "diff.rearPreload" or "diff.frontPreload" => " N-m",
            "damp.rearDivision" or "damp.frontDivision" => " mps",
            _ when key.StartsWith("damp.", StringComparison.Ordinal) => "",
            "spring.frontHeight" or "spring.rearHeight" => " mm",
            _ when key.StartsWith("spring.", StringComparison.Ordinal) => " N/mm",
            _ when key.StartsWith("align.", StringComparison.Ordinal) => "°",
            _ when key.StartsWith("gear.", StringComparison.Ordinal) => "",
            _ => null
        };
    }

    /// <summary>
    /// The number glyph-reading found, with the unit the sheet is drawn in, or "" where it does not have
    /// the shape the key's value must have.
    /// </summary>
    private static string FromShapes(string number, string key, string textReading)
    {
        if (number.Length is 0)
        {
            return "";
        }

        bool percent = number.EndsWith('%');
        if (percent)
        {
            number = number[..^1];
        }

        if (!Plain().IsMatch(number))
        {
            return "";
        }

        var unit = UnitOf(key);
        if (unit is null)
        {
            // No known unit: take whatever the text reading had after its number.
            var trimmed = NumberThenRest().Match(textReading);
            return number + (percent ? "%" : trimmed.Success && trimmed.Groups[2].Value.Trim() is { Length: > 0 } pick ? " " + pick : "");
        }

        var gear = key.StartsWith("gear.", StringComparison.Ordinal);
        if ((unit == "%") != percent)
        {
            return "";
        }

        if (percent ? !Whole().IsMatch(number) : gear ? !ThreeDecimals().IsMatch(number) : !ExactlyTwoDecimals().IsMatch(number))
        {
            return "";
        }

        // Damper values are written with their sign.
        if (unit.Length is 0 && key.StartsWith("damp.", StringComparison.Ordinal) && number.StartsWith('-') is false)
        {
            number = "+" + number;
        }

        return number + unit;
    }

    private static bool Close(string read, string expected)
    {
        if (read == expected)
        {
            return true;
        }

        return read.Length >= 4 && Math.Abs(read.Length - expected.Length) <= 2 && Distance(read, expected) <= Math.Max(1, expected.Length / 6);
    }

    private static string Letters(string s) => new([..s.Where(char.IsAsciiLetter).Select(char.ToLowerInvariant)]);

    private static string Title(string s) => CultureInfo.InvariantCulture.TextInfo.ToTitleCase(s.Trim().ToLowerInvariant());

    private static string Tidy(string label) => Spaces().Replace(label, " ").Trim();

    private static int Distance(string a, string b)
    {
        var grid = new int[a.Length + 1, b.Length + 1];
        for (var i = 0; i <= a.Length; i++)
        {
            grid[i, 0] = i;
        }

        for (var j = 0; j <= b.Length; j++)
        {
            grid[0, j] = j;
        }

        for (var i = 1; i <= a.Length; i++)
        {
            for (var j = 1; j <= b.Length; j++)
            {
                grid[i, j] = Math.Min(Math.Min(grid[i - 1, j] + 1, grid[i, j - 1] + 1), grid[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            }
        }

        return grid[a.Length, b.Length];
    }

    [GeneratedRegex(@"^\W*([1-9])\s*(?:st|nd|rd|th)\s*Gear", RegexOptions.IgnoreCase)]
    private static partial Regex GearNumber();

    [GeneratedRegex(@"^([-+]?\s?[0-9OoDQIl][0-9OoDQIl,]*\s?\.?\s?[0-9OoDQIl]*)\s*(.*)$")]
    private static partial Regex NumberThenRest();

    [GeneratedRegex(@"^[-+]?[0-9][0-9,]*(\.[0-9]+)?$")]
    private static partial Regex Plain();

    [GeneratedRegex(@"^[-+]?[0-9]+\.[0-9]{2}")]
    private static partial Regex TwoDecimals();

    [GeneratedRegex(@"^[0-9]+\.[0-9]{3}$")]
    private static partial Regex ThreeDecimals();

    [GeneratedRegex(@"^[0-9]{1,3}$")]
    private static partial Regex Whole();

    [GeneratedRegex(@"^[-+]?[0-9][0-9,]*\.[0-9]{2}$")]
    private static partial Regex ExactlyTwoDecimals();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();

    /// <summary>
    /// The settings that come in a front and a rear row: the label without its axle word, the page it is
    /// on, and the keys for the front and the rear.
    /// </summary>
    private static readonly (string Option, string Page, string Front, string Rear)[] Axle =
    [
        ("toeangle", "ALIGNMENT", "align.frontToe", "align.rearToe"),
        ("camberangle", "ALIGNMENT", "align.frontCamber", "align.rearCamber"),
        ("lsddrivinglock", "DIFFERENTIAL", "diff.frontDrive", "diff.rearDrive"),
        ("lsdbrakinglock", "DIFFERENTIAL", "diff.frontBrake", "diff.rearBrake"),
        ("lsdpreload", "DIFFERENTIAL", "diff.frontPreload", "diff.rearPreload"),
        ("slowbump", "DAMPING", "damp.frontSlowBump", "damp.rearSlowBump"),
        ("fastbump", "DAMPING", "damp.frontFastBump", "damp.rearFastBump"),
        ("bumpzonedivision", "DAMPING", "damp.frontDivision", "damp.rearDivision"),
        ("slowrebound", "DAMPING", "damp.frontSlowRebound", "damp.rearSlowRebound"),
        ("fastrebound", "DAMPING", "damp.frontFastRebound", "damp.rearFastRebound"),
        ("rideheight", "SPRINGS", "spring.frontHeight", "spring.rearHeight"),
        ("springrate", "SPRINGS", "spring.frontRate", "spring.rearRate"),
        ("antirollbar", "SPRINGS", "spring.frontArb", "spring.rearArb")
    ];

    private static readonly (string Option, string Page, string Key)[] Single =
    [
        ("brakingforce", "BRAKES", "brakes.force"),
        ("brakebias", "BRAKES", "brakes.bias"),
        ("handbrakeforce", "BRAKES", "brakes.handbrake"),
        ("stgear", "GEARING", "gear.1"),
        ("ndgear", "GEARING", "gear.2"),
        ("rdgear", "GEARING", "gear.3"),
        ("finaldrive", "GEARING", "gear.final"),
        // Both spellings map to the same key.
        ("centredifferential", "DIFFERENTIAL", "diff.centre"),
        ("centerdifferential", "DIFFERENTIAL", "diff.centre")
    ];
}
