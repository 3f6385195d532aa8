using System.Globalization;
using System.Text.RegularExpressions;
using JalriTix.Core.Screen;

namespace JalriTix.Core.Games.Wrc;

/// <summary>
/// Fact keys and rows for the WRC tuning and event pages, read from the words on
/// the screen: each row has a stable label, a value beside it, and the editable
/// rows state a range beside that.
/// </summary>
public static partial class WrcScreenParser
{
    /// <summary>Pages whose labels and values should be matched field by field.</summary>
    public static readonly IReadOnlyList<string> TuningPages =
    [
        "ALIGNMENT", "BRAKING", "DIFFERENTIALS", "GEARS", "DAMPING", "SPRINGS",
    ];

    /// <summary>Every page the screen view has something to say about.</summary>
    private static readonly string[] KnownPages =
        [.. TuningPages, "TUNING", "BOOST", "SERVICE AREA", "EVENT DETAILS", "VEHICLE SELECT", "TYRES"];

    /// <summary>The photo of the car, as fractions of a frame.</summary>
    public static readonly (double X, double Y, double Width, double Height) CarPicture = (0.030, 0.100, 0.860, 0.655);

    /// <summary>The stage card, likewise as fractions of a frame.</summary>
    public static readonly (double X, double Y, double Width, double Height) StageCard = (0.047, 0.172, 0.269, 0.830);

    /// <summary>Labels and values sit in a left column running down the screen.</summary>
    private const double LabelLeft = 0.048, LabelRight = 0.064, ListTop = 0.15, ListBottom = 0.64;

    /// <summary>The column a row's value is read from.</summary>
    private const double ValueLeft = 0.368, ValueRight = 0.478;

    /// <summary>The range ("0.0° - 1.0°"), on rows that have one.</summary>
    private const double RangeLeft = 0.480, RangeRight = 0.645;

    /// <summary>Half the height, in fractions of a frame, of a row's value and range boxes.</summary>
    private const double RowHalfHeight = 0.021;

    private static readonly Dictionary<string, string> Keys = new(StringComparer.Ordinal)
    {
        // Alignment
        ["fronttoeangle"] = "align.frontToe",
        ["frontcamberangle"] = "align.frontCamber",
        ["reartoeangle"] = "align.rearToe",
        ["rearcamberangle"] = "align.rearCamber",
        // Braking
        ["brakingforce"] = "brakes.force",
        ["brakebias"] = "brakes.bias",
        ["handbrakeforce"] = "brakes.handbrake",
        // Differentials
        ["frontlsddrivinglock"] = "diff.frontDrive",
        ["frontlsdbrakinglock"] = "diff.frontBrake",
        ["frontlsdpreload"] = "diff.frontPreload",
        ["rearlsddrivinglock"] = "diff.rearDrive",
        ["rearlsdbrakinglock"] = "diff.rearBrake",
        ["rearlsdpreload"] = "diff.rearPreload",
        // Gears — the numbered gear rows are matched by their label (below).
        ["finaldrive"] = "gear.final",
        // Damping
        ["frontslowbump"] = "damp.frontSlowBump",
        ["frontfastbump"] = "damp.frontFastBump",
        ["frontbumpdivision"] = "damp.frontDivision",
        ["frontslowrebound"] = "damp.frontSlowRebound",
        ["frontfastrebound"] = "damp.frontFastRebound",
        ["rearslowbump"] = "damp.rearSlowBump",
        ["rearfastbump"] = "damp.rearFastBump",
        ["rearbumpdivision"] = "damp.rearDivision",
        ["rearslowrebound"] = "damp.rearSlowRebound",
        ["rearfastrebound"] = "damp.rearFastRebound",
        // Springs
        ["frontrideheight"] = "spring.frontHeight",
        ["frontspringrate"] = "spring.frontRate",
        ["frontantirollbar"] = "spring.frontArb",
        ["rearrideheight"] = "spring.rearHeight",
        ["rearspringrate"] = "spring.rearRate",
        ["rearantirollbar"] = "spring.rearArb",
    };

    /// <summary>The keys a row can mean that don't appear among the sheet's own: the
    /// Differentials page's centre rows.</summary>
    public static readonly IReadOnlyList<string> KnownGameOnlyKeys =
    [
        "wrc.differentials.centrelsddrivinglock", "wrc.differentials.centrelsdbrakinglock",
        "wrc.differentials.centrelsdpreload", "wrc.differentials.centretorquebias",
        "wrc.differentials.centreviscousdifferential",
    ];

    /// <summary>The unit a row's value is stated in, by a fragment of its key.</summary>
    private static readonly (string Fragment, string Unit)[] Units =
    [
        ("align.", "°"), ("brakes.force", "Nm"), ("brakes.handbrake", "Nm"),
        ("Preload", "Nm"), ("preload", "Nm"), ("Height", "mm"), ("Rate", "N/mm"), ("Arb", "N/mm"), ("Division", "m/s"),
    ];

    /// <summary>Every key the view can carry, for the fact definitions.</summary>
    public static IReadOnlyList<string> SheetKeys =>
        [.. Keys.Values, .. Enumerable.Range(1, 6).Select(g => "gear." + g), .. KnownGameOnlyKeys, "tyres.compound"];

    /// <summary>What a page has to say, from the words on its screen and the frame.</summary>
    public static WrcScreen Parse(ScreenText text, GrayImage gray)
    {
        var page = PageOf(text);
        if (page.Length == 0)
            return WrcScreen.None;
        var rows = new List<ScreenRow>();
        var facts = new Dictionary<string, string>(StringComparer.Ordinal);
        if (TuningPages.Contains(page))
        {
            foreach (var label in LabelLines(text))
            {
                var key = KeyFor(page, label.Text);
                var (left, top, right, bottom) = ValueBox(label, gray);
                var value = GlyphReader.ReadNumber(gray, left, top, right, bottom, WrcFont.Templates, false);
                var ocrValue = OcrValueOn(text, label);
                if (value.Length == 0)
                    value = NumberIn(ocrValue);
                var unit = value.EndsWith('%') ? "" : Units.FirstOrDefault(u => key.Contains(u.Fragment, StringComparison.Ordinal)).Unit ?? "";
                var display = value.Length == 0 ? "" : WithUnit(value, unit);
                rows.Add(new ScreenRow(label.Text, display, ocrValue, key, RangeOn(text, label, gray, unit)));
            }
        }
        else if (page == "SERVICE AREA")
        {
            // The surface line states its shares in text: "84% Rain 8% Soft 8% Supersoft".
            // Only a set of shares that totals about 100 is kept.
            var surface = text.Lines
                .Where(l => l.X > 0.090 && l.X < 0.240 && l.Y > 0.580 && l.Y < 0.740)
                .Select(l => SurfaceShare().Match(DigitGap().Replace(l.Text.Trim().Replace("0/0", "%"), "")))
                .Where(m => m.Success)
                .Select(m => (Share: int.Parse(m.Groups[1].Value), Compound: m.Groups[2].Value.Trim()))
                .DistinctBy(s => s.Compound)
                .ToList();
            var shares = surface.Sum(s => s.Share);
            if (shares is >= 99 and <= 100)
                facts["surface"] = string.Join(", ", surface.OrderByDescending(s => s.Share).Select(s => $"{s.Share}% {s.Compound}"));
            // The stage's own title — "LAURENTIAN RANGE STAGE 2".
            var title = text.Lines.FirstOrDefault(l => l.X > 0.080 && l.X < 0.200 && l.Y > 0.190 && l.Y < 0.260
                && l.Text.Any(char.IsLetter));
            if (title is not null)
                facts["stage"] = title.Text;
        }
        else if (page == "TYRES")
        {
            var caption = text.Lines.FirstOrDefault(l => l.Y < 0.300
                && NotLetters().Replace(l.Text.ToUpperInvariant(), "") is var z
                && (z.StartsWith("TYREFITTED", StringComparison.Ordinal) || z.StartsWith("CURRENTLYFITTED", StringComparison.Ordinal)));
            var name = caption is null ? null : text.Lines.FirstOrDefault(l => l.Y > caption.Y + 0.010
                && l.Y < caption.Y + 0.050 && Math.Abs(l.X - caption.X) < 0.030 && l.Text.Any(char.IsLetter));
            if (name is not null)
                facts[TiresFact] = TitleCase(name.Text);
            var route = text.Lines.FirstOrDefault(l => l.X is > 0.660 and < 0.720 && l.Y is > 0.210 and < 0.270
                && l.Text.Any(char.IsLetter));
            if (route is not null)
                facts["stage"] = route.Text.Trim();
            var surface = text.Lines
                .Where(l => l.X > 0.690 && l.X < 0.750 && l.Y > 0.260 && l.Y < 0.350)
                .Select(l => SurfaceShare().Match(DigitGap().Replace(l.Text.Trim().Replace("0/0", "%"), "")))
                .Where(m => m.Success)
                .Select(m => (Share: int.Parse(m.Groups[1].Value), Compound: m.Groups[2].Value.Trim()))
                .DistinctBy(s => s.Compound)
                .ToList();
            var shares = surface.Sum(s => s.Share);
            if (shares is >= 99 and <= 100)
                facts["surface"] = string.Join(", ", surface.OrderByDescending(s => s.Share).Select(s => $"{s.Share}% {s.Compound}"));
        }
        else if (page == "VEHICLE SELECT")
        {
            // Two lines down the left edge: the model, then the manufacturer
            // a line above it.
            var carModel = text.Lines.FirstOrDefault(l => l.X > 0.110 && l.X < 0.170 && l.Y > 0.690 && l.Y < 0.735 && l.Height > 0.024);
            var maker = text.Lines.FirstOrDefault(l => l.X > 0.110 && l.X < 0.170 && l.Y > 0.660 && l.Y < 0.695
                && l.Text.Any(char.IsLetter));
            if (carModel is not null)
                facts["car"] = (maker is null ? "" : maker.Text.Trim() + " ") + carModel.Text.Trim();
        }
        return new(page, rows, facts);
    }

    /// <summary>The fact key for the fitted tyre's name.</summary>
    public const string TiresFact = "tyres";

    /// <summary>Pages that have rules to check.</summary>
    public static readonly IReadOnlyList<string> PagesWithRules =
        [.. TuningPages, "TUNING", "BOOST", "SERVICE AREA", "VEHICLE SELECT", "TYRES"];

    /// <summary>A name in title case, as "Soft Gravel".</summary>
    private static string TitleCase(string text) =>
        CultureInfo.InvariantCulture.TextInfo.ToTitleCase(text.Trim().ToLowerInvariant());

    /// <summary>
    /// The screen's heading, as its letters, when a small caption of at least four
    /// letters runs above it; otherwise empty.
    /// </summary>
    public static string Heading(ScreenText text)
    {
        if (!text.Lines.Any(l => l.X > 0.040 && l.X < 0.100 && l.Y > 0.035 && l.Y < 0.055 && l.Height < 0.024
            && l.Text.Count(char.IsLetter) >= 4))
            return "";
        foreach (var line in text.Lines)
        {
            if (line.X is < 0.045 or > 0.070 || line.Y is < 0.060 or > 0.090 || line.Height < 0.020)
                continue;
            var shown = NotLetters().Replace(line.Text.ToUpperInvariant(), "");
            if (shown.Length >= 4)
                return shown;
        }
        return "";
    }

    /// <summary>The page the screen shows, from the heading in its top-left corner.</summary>
    private static string PageOf(ScreenText text)
    {
        static string Letters(string line) => WrcScreenParser.NotLetters().Replace(line, "");
        foreach (var line in text.Lines)
        {
            if (line.X is < 0.045 or > 0.070 || line.Y is < 0.060 or > 0.090 || line.Height < 0.020)
                continue;
            var shown = Letters(line.Text.ToUpperInvariant());
            foreach (var page in KnownPages)
            {
                var wanted = page.Replace(" ", "");
                var seen = shown.Length > wanted.Length ? shown[..wanted.Length] : shown;
                if (seen.Length >= wanted.Length - 2
                    && EditDistance(seen, wanted) <= Math.Max(1, wanted.Length / 5))
                    return page;
            }
        }
        return "";
    }

    /// <summary>The label lines of a tuning page, top to bottom.</summary>
    public static IEnumerable<TextLine> LabelLines(ScreenText text) =>
        text.Lines.Where(l => l.X is > LabelLeft and < LabelRight && l.Y is > ListTop and < ListBottom
            && l.Text.Any(char.IsLetter) && !l.Text.Equals("CONFIRM", StringComparison.OrdinalIgnoreCase))
        .OrderBy(l => l.Y);

    /// <summary>The value's box, in frame pixels.</summary>
    public static (int Left, int Top, int Right, int Bottom) ValueBox(TextLine label, GrayImage gray) =>
        ((int)(ValueLeft * gray.Width),
         (int)((label.MiddleY - RowHalfHeight) * gray.Height),
         (int)(ValueRight * gray.Width),
         (int)((label.MiddleY + RowHalfHeight) * gray.Height));

    /// <summary>The range's box, in frame pixels.</summary>
    public static (int Left, int Top, int Right, int Bottom) RangeBox(TextLine label, GrayImage gray) =>
        ((int)(RangeLeft * gray.Width),
         (int)((label.MiddleY - RowHalfHeight) * gray.Height),
         (int)(RangeRight * gray.Width),
         (int)((label.MiddleY + RowHalfHeight) * gray.Height));

    /// <summary>The range a row states, read from the frame first, or from the OCR
    /// line on the row.</summary>
    private static string RangeOn(ScreenText text, TextLine label, GrayImage gray, string unit)
    {
        var (left, top, right, bottom) = RangeBox(label, gray);
        var read = ReadRange(gray, left, top, right, bottom);
        if (read is null)
        {
            // Otherwise the range as the OCR read it on the row's line.
            var line = text.SameRow(label).FirstOrDefault(l => l.X > 0.470 && l.X < RangeRight
                && l.Text.Any(char.IsDigit));
            var match = line is null ? Match.Empty : RangeText().Match(line.Text);
            if (match.Success && Plausible(match.Groups[1].Value, match.Groups[2].Value))
                read = (match.Groups[1].Value, match.Groups[2].Value);
        }
        return read is var (from, to) ? FormatRange(from, to, unit) : "";
    }

    /// <summary>
    /// The two numbers of a range box, read from the frame's glyphs, or null when
    /// they don't make a plausible range.
    /// </summary>
    public static (string From, string To)? ReadRange(GrayImage gray, int left, int top, int right, int bottom)
    {
        var values = GlyphReader.ReadNumbers(gray, left, top, right, bottom, WrcFont.RangeTemplates, 0.005);
        return values.Count == 2 && Plausible(values[0], values[1]) ? (values[0], values[1]) : null;
    }

    /// <summary>A range's ends share their decimals and run from lower to higher.</summary>
    public static bool Plausible(string from, string to)
    {
        static int Decimals(string s) => s.IndexOf('.') is var point && point >= 0
            ? s.TrimEnd('%').Length - point - 1 : 0;
        static double? Parse(string s) =>
            double.TryParse(s.TrimEnd('%').Replace(",", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
        return Decimals(from) == Decimals(to)
            && Parse(from) is { } a && Parse(to) is { } b && a < b;
    }

    public static string FormatRange(string from, string to, string unit) => from + " - " + WithUnit(to, unit);

    /// <summary>The value with its unit: degrees follow the number directly, other
    /// units after a space, and percentages take none.</summary>
    private static string WithUnit(string number, string unit) =>
        unit.Length == 0 || number.EndsWith('%') ? number
        : unit == "°" ? number + unit
        : number + " " + unit;

    /// <summary>The OCR words written beside a row's value, for the tables.</summary>
    public static string OcrValueOn(ScreenText text, TextLine label) => text.SameRow(label)
        .FirstOrDefault(l => l.X is > 0.358 and < ValueRight && l.Text.Any(char.IsDigit))?.Text ?? "";

    /// <summary>The first number in an OCR line.</summary>
    private static string NumberIn(string text)
    {
        var m = Number().Match(text);
        return m.Success ? m.Value : "";
    }

    /// <summary>The fact key for a row, from the key table, the gear rows' ordinals,
    /// or else the page and the label.</summary>
    private static string KeyFor(string page, string label)
    {
        var shown = NotAlphanumeric().Replace(label.ToLowerInvariant(), "");
        if (Keys.TryGetValue(shown, out var key))
            return key;
        var gear = GearLabel().Match(shown);
        return gear.Success ? "gear." + gear.Groups[1].Value : "wrc." + page.ToLowerInvariant() + "." + shown;
    }

    /// <summary>Levenshtein distance, for matching what the OCR reads of a heading.</summary>
    public static int EditDistance(string a, string b)
    {
        var d = new int[a.Length + 1, b.Length + 1];
        for (var i = 0; i <= a.Length; i++) d[i, 0] = i;
        for (var j = 0; j <= b.Length; j++) d[0, j] = j;
        for (var i = 1; i <= a.Length; i++)
            for (var j = 1; j <= b.Length; j++)
                d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1),
                                   d[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
        return d[a.Length, b.Length];
    }

    [GeneratedRegex("^(\\d{1,3})\\s*%\\s*([A-Za-z][A-Za-z ]{2,30})$")]
    private static partial Regex SurfaceShare();

    /// <summary>Joins digits the OCR split with a gap: "8 4%" reads as "84%".</summary>
    [GeneratedRegex("(?<=\\d)\\s+(?=[\\d%])")]
    private static partial Regex DigitGap();
    [GeneratedRegex("-?\\d[\\d,]*(?:\\.\\d+)?%?")]
    private static partial Regex Number();
    [GeneratedRegex("(-?\\d[\\d,]*(?:\\.\\d+)?)\\s*-\\s*(-?\\d[\\d,]*(?:\\.\\d+)?%?)")]
    private static partial Regex RangeText();
    [GeneratedRegex("[^a-z0-9]+")]
    private static partial Regex NotAlphanumeric();
    [GeneratedRegex("[^A-Z]+")]
    private static partial Regex NotLetters();
    [GeneratedRegex("^(\\d)(?:st|nd|rd|th)gear$")]
    private static partial Regex GearLabel();
}
