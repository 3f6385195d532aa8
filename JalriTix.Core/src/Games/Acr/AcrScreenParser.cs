using System.Globalization;
using System.Text.RegularExpressions;
using JalriTix.Core.Screen;

namespace JalriTix.Core.Games.Acr;

/// <summary>
/// Reads ACR's Car Setup pages, the tyre selection screen and the event lobby (surface, weather,
/// start time) from OCR'd text. On the Setup pages each label is paired with the value beside it.
/// </summary>
/// <remarks>
/// Labels are matched with a tolerance for a few misread letters, since OCR of the on-screen font
/// is not exact.
/// </remarks>
public static partial class AcrScreenParser
{
    /// <summary>
    /// Sheet keys the parser can produce.
    /// </summary>
    public static IReadOnlyList<string> SheetKeys
    {
        get
        {
            List<string> keys = new();
            keys.AddRange(Options.SelectMany(o => new[] { o.Front, o.Rear }));
            keys.AddRange(SingleOptions.Select(o => o.Value));
            keys.Add("tyres.compound");
            return keys.AsReadOnly();
        }
    }
    
    public static AcrScreen Parse(ScreenText text)
    {
        IReadOnlyList<TextLine> lines = text.Lines;
        if (lines.Count == 0)
        {
            return AcrScreen.None;
        }

        TextLine? header = lines.FirstOrDefault(l => l.Y < 0.12 && Letters(l.Text).StartsWith("carsetup", StringComparison.Ordinal));
        if (header is not null)
        {
            Dictionary<string, string> context = new();
            string setupName = SetupName(header.Text);
            if (setupName.Length > 0)
            {
                context["setupName"] = setupName;
            }

            string title = lines
                .Where(l => l is { X: > 0.7, Y: > 0.17 and < 0.22 })
                .Select(l => Letters(l.Text))
                .FirstOrDefault() ?? "";
            string? page = SetupPages.FirstOrDefault(p => title == p.ToLowerInvariant());
            if (page is null)
            {
                return new AcrScreen("SETUP", new Dictionary<string, string>(), new Dictionary<string, string>(), context);
            }

            (Dictionary<string, string> values, Dictionary<string, string> labels) = ReadSetupPage(lines, page);
            return new AcrScreen("SETUP " + page, values, labels, context);
        }

        if (lines.Any(l => l.Y < 0.1 && Letters(l.Text) == "tyreselection"))
        {
            // Each axle's choice sits on the compound row as "Tarmac Soft" (surface then compound);
            // the distinct set names the compound(s) that are fitted.
            List<string> compounds = lines
                .Where(l => l is { X: < 0.7, Y: > 0.2 and < 0.8 } && CompoundWord().IsMatch(l.Text))
                .Select(l => Title(l.Text))
                .Distinct()
                .ToList();
            Dictionary<string, string> tyres = new();
            if (compounds.Count == 1)
            {
                tyres["tyres.compound"] = compounds[0];
            }
            else if (compounds.Count > 1)
            {
                tyres["tyres.compound"] = string.Join(" / ", compounds);
            }

            return new AcrScreen("TYRES", tyres, new Dictionary<string, string>(), new Dictionary<string, string>());
        }

        // The lobby is recognised by its "Expected weather" label; the weather itself is the line
        // just below that label.
        TextLine? weatherLabel = lines.FirstOrDefault(l => Letters(l.Text) == "expectedweather");
        if (weatherLabel is not null)
        {
            Dictionary<string, string> context = new();
            TextLine? weather = lines
                .Where(l => l != weatherLabel
                    && l.Y > weatherLabel.Y + 0.008 && l.Y < weatherLabel.Y + 0.045
                    && Math.Abs(l.X - weatherLabel.X) < 0.04)
                .OrderBy(l => l.Y)
                .FirstOrDefault();
            string? condition = weather is not null ? Weather(weather.Text) : null;
            if (condition is not null)
            {
                context["weather"] = condition;
            }

            // Below the weather sits a start time on its own line ("08:00").
            List<TextLine> times = lines
                .Where(l => l.Y > weatherLabel.Y && l.Y < 0.9 && TimeOnly().IsMatch(l.Text.Trim()))
                .OrderBy(l => l.Y).ThenBy(l => l.X)
                .ToList();
            if (times.Count > 0)
            {
                context["startTime"] = times[0].Text.Trim();
            }
            TextLine? surface = lines.FirstOrDefault(l => l.Y < 0.25 && SurfaceWord().IsMatch(l.Text.Trim()));
            if (surface is not null)
            {
                context["surface"] = Title(surface.Text.Trim());
            }

            return new AcrScreen("EVENT", new Dictionary<string, string>(), new Dictionary<string, string>(), context);
        }

        return AcrScreen.None;
    }

    public static readonly string[] SetupPages = { "SUSPENSIONS", "DAMPERS", "AXLES", "DIFFERENTIALS", "WHEELS", "BRAKES" };

    /// <summary>
    /// Controls with a front and a rear value. On most pages both sit in the left column, front in
    /// the upper half and rear in the lower; on the axle and differential pages front is on the
    /// left and rear on the right.
    /// </summary>
    private static readonly (string Label, string Front, string Rear, string? LabelSuffix)[] Options =
    {
        ("adjusterring", "spring.frontHeight", "spring.rearHeight", null),
        ("springstiffness", "spring.frontRate", "spring.rearRate", null),
        ("antirollbarstiffness", "spring.frontArb", "spring.rearArb", null),
        ("slowbump", "damp.frontSlowBump", "damp.rearSlowBump", null),
        ("slowrebound", "damp.frontSlowRebound", "damp.rearSlowRebound", null),
        ("fastbump", "damp.frontFastBump", "damp.rearFastBump", null),
        ("fastrebound", "damp.frontFastRebound", "damp.rearFastRebound", null),
        ("lsdpowercoastramp", "acr.diff.frontRamp", "acr.diff.rearRamp", "LSD power/coast ramp"),
        ("lsdpreload", "diff.frontPreload", "diff.rearPreload", null),
        ("platesnumber", "acr.diff.frontPlates", "acr.diff.rearPlates", "LSD friction plates"),
        ("pressure", "tyres.frontPressure", "tyres.rearPressure", null),
        ("camber", "align.frontCamber", "align.rearCamber", null),
        ("toe", "align.frontToe", "align.rearToe", null),
        ("discs", "acr.brakes.frontDiscs", "acr.brakes.rearDiscs", "Brake discs"),
        ("calipers", "acr.brakes.frontCalipers", "acr.brakes.rearCalipers", "Brake calipers"),
        ("padsshoe", "acr.brakes.frontPads", "acr.brakes.rearPads", "Brake pads"),
    };

    private static readonly (string Label, string Value, string? LabelSuffix)[] SingleOptions =
    {
        ("frontbias", "brakes.bias", null),
        ("handbrakeforce", "brakes.handbrake", null),
        ("frontcylinder", "acr.brakes.frontCylinder", "Front master cylinder"),
        ("rearcylinder", "acr.brakes.rearCylinder", "Rear master cylinder"),
    };

    private static readonly (string Label, string Value)[] Weathers =
    {
        ("clear", "Clear"),
        ("lightclouds", "Cloudy"),
        ("heavyclouds", "Overcast"),
        ("cloudy", "Cloudy"),
        ("overcast", "Overcast"),
        ("lightfog", "Fog"),
        ("fog", "Fog"),
        ("heavyfog", "Fog"),
        ("lightrain", "Light rain"),
        ("rain", "Light rain"),
        ("heavyrain", "Heavy rain"),
        ("lightsnow", "Light snow"),
        ("snow", "Light snow"),
        ("heavysnow", "Heavy snow"),
    };

    private static (Dictionary<string, string> Values, Dictionary<string, string> Labels) ReadSetupPage(
        IReadOnlyList<TextLine> lines, string section)
    {
        Dictionary<string, string> values = new();
        Dictionary<string, string> labels = new();
        bool asymmetric = section is "AXLES" or "DIFFERENTIALS";
        foreach (TextLine label in lines.Where(l => l is { X: < 0.7, Y: > 0.17 and < 0.9 }))
        {
            string key = Letters(label.Text);
            TextLine? raw = ValueBeside(lines, label);
            if (raw is null)
            {
                continue;
            }

            // The single controls read from the middle column; the others read from whichever
            // cell holds that corner's value.
            (string Label, string? Value, string? LabelSuffix) part
                = SingleOptions.FirstOrDefault(o => Close(key, o.Label));
            if (part.Value is not null && label.X is > 0.25 and < 0.4)
            {
                string value = Clean(raw.Text);
                if (part.Value == "brakes.bias"
                    && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double fraction)
                    && fraction is > 0 and < 1)
                {
                    // A bias shown as a fraction is turned into a percentage.
                    value = (fraction * 100).ToString("0.#", CultureInfo.InvariantCulture) + "%";
                }

                values[part.Value] = value;
                if (part.LabelSuffix is not null)
                {
                    labels[part.Value] = part.LabelSuffix;
                }
                continue;
            }

            var option = Options.FirstOrDefault(o => Close(key, o.Label));
            if (option.Front is null)
            {
                continue;
            }

            bool left = label.X < 0.25;
            bool right = label.X > 0.45 && label.X < 0.6;
            bool front;
            if (asymmetric)
            {
                if (!left && !right)
                {
                    continue;
                }
                front = left;
            }
            else
            {
                if (!left)
                {
                    continue;
                }
                front = label.Y < 0.5;
            }

            string targetKey = front ? option.Front : option.Rear;
            string value2 = Clean(raw.Text);

            // The camber tile shows its number without the degree sign.
            if (targetKey.StartsWith("align.", StringComparison.Ordinal)
                && targetKey.EndsWith("Camber", StringComparison.Ordinal) && !value2.Contains('°'))
            {
                value2 += "°";
            }

            values[targetKey] = value2;
            if (option.LabelSuffix is not null)
            {
                labels[targetKey] = (front ? "Front " : "Rear ") + Lower(option.LabelSuffix);
            }
        }

        return (values, labels);
    }

    /// <summary>
    /// The value sits right of its label on the same line and holds a digit, or reads as
    /// on/off or a compound word.
    /// </summary>
    private static TextLine? ValueBeside(IReadOnlyList<TextLine> lines, TextLine label)
    {
        return lines
            .Where(l => l != label && Math.Abs(l.Y - label.Y) < 0.012
                && l.X > label.X + label.Width * 0.5 && l.X < label.X + 0.2
                && (l.Text.Any(char.IsAsciiDigit)
                    || Letters(l.Text) is "on" or "off" or "soft" or "medium" or "hard"))
            .OrderBy(l => l.X)
            .FirstOrDefault();
    }

    /// <summary>
    /// The setup's name after the "Car setup" heading, or empty when the heading can't be read.
    /// </summary>
    private static string SetupName(string header)
    {
        Match match = SetupHeader().Match(header);
        if (!match.Success)
        {
            return "";
        }

        return match.Groups[1].Value.Trim();
    }

    private static string Lower(string label)
    {
        return label.Length > 1 && char.IsLower(label[1]) ? char.ToLowerInvariant(label[0]) + label[1..] : label;
    }

    /// <summary>
    /// Separates the number from its unit, putting back digits that OCR read as letters.
    /// </summary>
    public static string Clean(string value)
    {
        value = value.Trim();
        if (Letters(value) is "on" or "off")
        {
            return value;
        }
        Match match = NumberThenUnit().Match(value);
        if (!match.Success)
        {
            return value;
        }

        string number = match.Groups[1].Value
            .Replace('O', '0').Replace('o', '0').Replace('D', '0').Replace('Q', '0')
            .Replace('I', '1').Replace('l', '1').Replace(',', '.');
        string unit = match.Groups[2].Value.Trim();
        return (number + (unit.Length > 0 ? " " + unit : "")).Trim();
    }

    /// <summary>
    /// The weather condition nearest to the read text, or null when none is near enough.
    /// </summary>
    public static string? Weather(string text)
    {
        string key = Letters(text);
        if (key.Length < 3)
        {
            return null;
        }

        (string Value, int Distance, string Label) best = Weathers
            .Select(w => (w.Value, Distance: Distance(key, w.Label), w.Label))
            .OrderBy(w => w.Distance).First();
        return best.Distance <= Math.Max(1, best.Label.Length / 4) ? best.Value : null;
    }

    /// <summary>
    /// The part of day a clock time falls in; empty when the clock can't be read.
    /// </summary>
    public static string TimeOfDay(string clock)
    {
        if (!TimeSpan.TryParse(clock, CultureInfo.InvariantCulture, out TimeSpan time))
        {
            return "";
        }

        double hours = time.TotalHours;
        return hours < 5 ? "Night"
            : hours < 7 ? "Sunrise"
            : hours < 11 ? "Morning"
            : hours < 14 ? "Midday"
            : hours < 17 ? "Afternoon"
            : hours < 19.5 ? "Sunset"
            : hours < 21 ? "Dusk"
            : "Night";
    }

    // Matches a read label against an expected one, allowing a few misread letters.
    private static bool Close(string read, string expected)
    {
        if (read == expected)
        {
            return true;
        }
        if (read.Length < 4)
        {
            return false;
        }

        int tolerance = Math.Max(1, expected.Length / 5);
        if (Distance(read, expected) <= tolerance)
        {
            return true;
        }

        // A label cut short is compared against the same length of the expected one.
        return read.Length is >= 8 and var n && n < expected.Length
            && Distance(read, expected[..n]) <= tolerance;
    }

    private static string Letters(string s) => new(s.Where(char.IsAsciiLetter).Select(char.ToLowerInvariant).ToArray());

    private static string Title(string s) => CultureInfo.InvariantCulture.TextInfo.ToTitleCase(s.Trim().ToLowerInvariant());

    private static int Distance(string a, string b)
    {
        int[,] d = new int[a.Length + 1, b.Length + 1];
        for (int i = 0; i <= a.Length; i++)
        {
            d[i, 0] = i;
        }
        for (int j = 0; j <= b.Length; j++)
        {
            d[0, j] = j;
        }
        for (int i = 1; i <= a.Length; i++)
        {
            for (int j = 1; j <= b.Length; j++)
            {
                d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1),
                    d[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            }
        }
        return d[a.Length, b.Length];
    }

    [GeneratedRegex(@"^car\s*setup\s*(?:[|!]|[Il1](?![a-z]))?\s*(.*)$", RegexOptions.IgnoreCase)]
    private static partial Regex SetupHeader();

    [GeneratedRegex(@"^([-+]?[0-9OoDQIl][0-9OoDQIl.,]*(?:\s*/\s*[0-9OoDQIl.,]+)?)\s*([A-Za-z/%°]*)$")]
    private static partial Regex NumberThenUnit();

    /// <summary>
    /// A tyre choice: surface then compound, such as "Tarmac Soft".
    /// </summary>
    [GeneratedRegex(@"^(Tarmac|Gravel|Snow|Ice|Mud)\s+(Soft|Medium|Hard|Wet|Winter|Snow)$", RegexOptions.IgnoreCase)]
    private static partial Regex CompoundWord();

    /// <summary>
    /// The lobby's start time, a plain clock on its own line.
    /// </summary>
    [GeneratedRegex(@"^([01]?\d|2[0-3]):[0-5]\d$")]
    private static partial Regex TimeOnly();

    /// <summary>
    /// A surface name standing alone on its line.
    /// </summary>
    [GeneratedRegex(@"^(Tarmac|Gravel|Snow|Ice|Mixed)$", RegexOptions.IgnoreCase)]
    private static partial Regex SurfaceWord();
}
