/*
 * Holds a fixed table of car setup settings for four game ids and answers lookups on it by game
 * and key. The table is built once by Build, which calls one adder per game. Each entry records
 * where its range and step come from: range text the setup already carries (Screen), Min/Max/Step
 * numbers from a car's r_<surface>.lsp (CarFiles), or nothing. ReadRbrLimits loads those numbers
 * for a surface. FillRbrLimits passes them through RangeFor and writes range and step text onto a
 * CarSetup, and ParseRange reads range text back into numbers. GameId maps a free-form game name
 * onto one of the ids.
 */
namespace JalriTix.Core.Setups;

/// <summary>
/// The car setup settings the app reads, by game: where each one sits on the
/// game's setup screen, its unit, the setting family it belongs to, what
/// raising it does where a source says so, and where its range and step come
/// from.
///
/// Where the game writes ranges into its car files (Richard Burns Rally does)
/// the range and step come from there, scaled into the units the screen shows.
/// </summary>
public static class SetupCatalogue
{
    /// <summary>
    /// Every entry's Game is one of these ids, and GameId returns one of them or an empty string;
    /// any other id matches no entry.
    /// </summary>
    public const string Wrc = "wrc";
    public const string Acr = "acr";
    public const string Dr2 = "dr2";
    public const string Rbr = "rbr";

    /// <summary>WRC's setup screen, version 2.3.1.</summary>
    private const string WrcScreen = "wrc-screen-2.3.1";

    /// <summary>The game's saved runs, where the centre differential rows are read from.</summary>
    private const string WrcRuns = "wrc-runs";

    /// <summary>DiRT Rally 2.0's Tune Vehicle screens (version 1.18).</summary>
    private const string Dr2Screen = "dr2-screen-1.18";

    /// <summary>AC Rally's in-game setup screens (version 0.6).</summary>
    private const string AcrScreen = "acr-screen-0.6";

    /// <summary>AC Rally's save file: the values, but no ranges or steps.</summary>
    private const string AcrSave = "acr-save-file";

    /// <summary>RBR's car files, which hold the Min/Max/Step limits of each setting.</summary>
    private const string RbrFiles = "rbr-car-files";

    /// <summary>RBR's setup files: the values of the car being set up.</summary>
    private const string RbrSetup = "rbr-setup-files";

    /// <summary>RBR's language strings: the names the setup screen shows.</summary>
    private const string RbrStrings = "rbr-strings";

    /// <summary>The RallySimFans plugin's log: the steering rotation it asked the wheel for.</summary>
    private const string RbrRsfLog = "rbr-rsf-log";

    /// <summary>All games the app reads setup for, fixed order.</summary>
    public static readonly IReadOnlyList<string> Games = [Wrc, Acr, Dr2, Rbr];

    /// <summary>Every game's settings, in the order the games are listed.</summary>
    public static IReadOnlyList<SetupEntry> Entries { get; } = Build();

    /// <summary>
    /// Filters the shared table by an exact, case-sensitive id, so callers pass an id from GameId
    /// or these constants. An empty or unknown id yields an empty sequence, and entries come out in
    /// the order their adder added them.
    /// </summary>
    public static IEnumerable<SetupEntry> ForGame(string game) =>
        Entries.Where(e => e.Game == game);

    /// <summary>
    /// Returns the first entry whose game and key both match exactly, or the default value when
    /// none do, so callers must check the result before using it.
    /// </summary>
    public static SetupEntry Find(string game, string key) =>
        Entries.FirstOrDefault(e => e.Game == game && e.Key == key);

    /// <summary>Maps a dashboard game name to the setup game id.</summary>
    public static string GameId(string game)
    {
        // Lowercasing first makes every check below case-insensitive. The order of the checks
        // decides a name that matches more than one rule.
        string g = game.ToLowerInvariant();
        // The "dirt" guard sends a name that contains both words past this branch to the Dr2 check
        // below.
        if (g.Contains(Wrc) && !g.Contains("dirt")) return Wrc;
        // Each rule accepts either a descriptive name or the bare id, so passing an id such as
        // "acr" or "rbr" back through GameId returns it unchanged.
        if (g.Contains("ac rally") || g == Acr || g.Contains("assetto")) return Acr;
        if (g.Contains("dirt") || g == Dr2) return Dr2;
        if (g.Contains("richard burns") || g == Rbr) return Rbr;
        // No rule matched. No entry's Game is the empty string, so ForGame yields nothing for it
        // and Find yields its default.
        return "";
    }

    /// <summary>The range an entry's limits are taken from, or null.</summary>
    public static SetupRange RangeFor(
        SetupEntry entry, Telemetry.CarSetup setup,
        IReadOnlyDictionary<string, double>? rbrLimits = null)
    {
        // Only the Screen and CarFiles sources can produce a range. Unknown, NotNumeric and any
        // other value reach the default branch and give null.
        switch (entry.RangeSource)
        {
            case SetupLimitSource.Screen:
                // A null setup, or a setup with no range text under this key, gives null.
                // Otherwise the text is parsed, which can still give null.
                if (setup is not null && setup.Ranges.TryGetValue(entry.Key, out string? screen))
                    return ParseRange(screen);
                return null;
            // The guard needs both the entry's RbrLimitFields and a limits dictionary. If either
            // is missing, the case does not match and the switch falls to default, returning null.
            case SetupLimitSource.CarFiles when entry.Rbr is { } f && rbrLimits is not null:
                // Both ends must be present in the limits: a missing Min or Max gives no range at
                // all, while a missing step below only leaves Step null.
                if (!rbrLimits.TryGetValue(f.Min, out double lo)
                    || !rbrLimits.TryGetValue(f.Max, out double hi))
                    return null;
                // The step is scaled by StepScale, which differs from Scale for the differential
                // map rows. For example, a step of 0.05 with StepScale 100 becomes 5. Rounding to
                // six places drops floating-point tails left by the multiply.
                double? step = f.Step is not null && rbrLimits.TryGetValue(f.Step, out double raw)
                    ? Math.Round(raw * f.StepScale, 6)
                    : null;
                // Example: a pressure Min of 150000 with Scale 1e-5 gives 1.5. The six-place
                // rounding keeps a result like 1.5000000000000002 out of the display text.
                double a = Math.Round(lo * f.Scale, 6);
                double b = Math.Round(hi * f.Scale, 6);
                // Min and Max are reordered here, so the range stays ordered even if the file's
                // Min is above its Max or a scale is negative.
                return new SetupRange(Math.Min(a, b), Math.Max(a, b), step);
            default:
                return null;
        }
    }

    /// <summary>
    /// Writes the ranges and steps read from the car's files onto the setup,
    /// for the settings the setup holds a value for.
    /// </summary>
    public static void FillRbrLimits(Telemetry.CarSetup setup,
        IReadOnlyDictionary<string, double> limits)
    {
        // With no limits read, nothing is written, and any range or step text already on the setup
        // is left as it is.
        if (limits.Count == 0) return;
        foreach (SetupEntry e in ForGame(Rbr))
        {
            // Only settings the setup holds a value for get range text, so no range is added for a
            // setting without a value.
            if (!setup.Values.ContainsKey(e.Key)) continue;
            // Entries without RbrLimitFields, and entries whose Min or Max is missing from the
            // limits, give null here and are skipped, which keeps any earlier text for that key.
            if (RangeFor(e, setup, limits) is not { } r) continue;
            // Degree and percent units attach straight to the number and other units follow a
            // space. Camber -3 to 0 gives "-3 - 0°", pressure 1.5 to 3 gives "1.5 - 3 bar", and an
            // empty unit adds nothing.
            string box = e.Unit.Length == 0 ? ""
                : e.Unit.StartsWith('°') || e.Unit.StartsWith('%') ? e.Unit
                : " " + e.Unit;
            // Overwrites any earlier text for the key. Num never writes group separators, and the
            // "lo - hi" shape is the one ParseRange matches, so the text parses back to the same
            // two numbers.
            setup.Ranges[e.Key] = $"{Num(r.Min)} - {Num(r.Max)}{box}";
            // A zero, negative or absent step writes no step text, leaving any existing Steps
            // value for the key in place.
            if (r.Step is double stepPerPosition && stepPerPosition > 0)
                setup.Steps[e.Key] = Num(stepPerPosition);
        }

        // Invariant culture keeps a dot as the decimal mark under any system locale. The format
        // prints at most six decimals and no trailing zeros, so 2.0 becomes "2" and 0.05 becomes
        // "0.05".
        static string Num(double v) => v.ToString("0.######",
            System.Globalization.CultureInfo.InvariantCulture);
    }

    // ---------------------------------------------------------------- parsing

    /// <summary>Reads a game's "min - max" range text; null if it has no usable range.</summary>
    public static SetupRange ParseRange(string text)
    {
        // Commas are removed before parsing, so they act as thousands separators: "1,500" reads as
        // 1500, not 1.5.
        static double Num(string s) =>
            double.Parse(s.Replace(",", ""), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture);

        // Anchored only at the start. The pattern takes leading spaces, a signed number whose
        // digits may hold commas, an optional percent sign, a dash, then a second signed number,
        // and ignores anything after it, such as a unit. "-5.00 - 5.00" gives -5 and 5, and "20% -
        // 80%" gives 20 and 80.
        var m = System.Text.RegularExpressions.Regex.Match(text,
            @"^\s*(-?[\d,]*\.?\d+)\s*%?\s*-\s*(-?[\d,]*\.?\d+)");
        // Text that does not start with such a pair, including an empty string, gives null.
        if (!m.Success) return null;
        double lo = Num(m.Groups[1].Value), hi = Num(m.Groups[2].Value);
        // A reversed pair such as "5 - 1" gives null instead of being swapped, unlike RangeFor's
        // car-file branch. Text never supplies a step, so Step is always null here.
        return lo <= hi ? new SetupRange(lo, hi, null) : null;
    }

    /// <summary>
    /// The Min/Max/Step limits written in the car's r_&lt;surface&gt;.lsp for the
    /// given surface, keyed by dotted path ("TyreOptionsLF.PressureStep" and the
    /// like). The rsfdata folder is tried before the Physics one. Empty when
    /// neither holds a readable file.
    /// </summary>
    public static IReadOnlyDictionary<string, double> ReadRbrLimits(
        string gameFolder, string physicsFolder, string surface)
    {
        // Lowercased so the surface checks below ignore case.
        string s = surface.ToLowerInvariant();
        // A surface name that mentions none of tarmac, asphalt or snow, including an empty one,
        // falls back to the gravel file.
        string code = s.Contains("tarmac") || s.Contains("asphalt") ? "tarmac"
            : s.Contains("snow") ? "snow"
            : "gravel";
        // For example, a surface of "Asphalt (dry)" picks r_tarmac.lsp.
        string surfaceFile = "r_" + code + ".lsp";
        // The rsfdata folder comes first, so when both folders hold the file its limits are used
        // and the Physics copy is never read.
        string[] roots =
        [
            Path.Combine(gameFolder, "rsfdata", "cars", physicsFolder),
            Path.Combine(gameFolder, "Physics", physicsFolder),
        ];
        foreach (string root in roots)
        {
            string path = Path.Combine(root, surfaceFile);
            // A missing file moves on to the next root.
            if (!File.Exists(path)) continue;
            // The first existing, readable file decides the result: whatever ParseSetup returns,
            // even an empty dictionary, is returned without trying the next root. Only I/O and
            // access errors are caught, such as a file removed or locked after the File.Exists
            // check, and these move the loop on to the next root. Any other exception, including
            // one raised while parsing, propagates to the caller.
            try
            {
                // Latin-1 maps every byte to exactly one character, so reading the text never
                // fails on an undecodable byte sequence.
                return JalriTix.Core.Games.Rbr.RbrResults.ParseSetup(
                    File.ReadAllText(path, System.Text.Encoding.Latin1));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        // Neither root held a readable file. Callers get an empty dictionary rather than null,
        // which FillRbrLimits treats as nothing to write.
        return new Dictionary<string, double>();
    }

    // -------------------------------------------------------------- the table

    /// <summary>Every game's settings, in the order the games are listed.</summary>
    private static List<SetupEntry> Build()
    {
        // The adders append in turn to this one list, so entries run Wrc, Acr, Dr2, then Rbr,
        // matching Games, with each game's rows in its adder's own order.
        var list = new List<SetupEntry>();
        AddWrc(list);
        AddAcr(list);
        AddDr2(list);
        AddRbr(list);
        return list;
    }

    /// <summary>
    /// Every row made through the local Add takes its range from the setup's own range text (the
    /// Screen source) and has an Unknown step. Each row's reason is followed by a fixed sentence
    /// saying the step is not shown.
    /// </summary>
    private static void AddWrc(List<SetupEntry> list)
    {
        // Alignment  →  Differentials  →  Dampers  →  Springs (Front then Rear).
        void Add(string key, string label, string tab, string unit, string family,
            SetupRaise raise, string why = "", string[] sources = null)
        {
            // When the caller passes no sources, the screen id is used; the centre differential
            // rows below pass the saved-runs id instead. An empty reason gives only the step
            // sentence; otherwise the reason and that sentence are joined by a space.
            list.Add(new SetupEntry(Wrc, key, label, tab, unit, family, raise,
                RangeSource: SetupLimitSource.Screen, StepSource: SetupLimitSource.Unknown,
                Sources: sources ?? [WrcScreen],
                Why: why.Length == 0 ? "The game does not show the step."
                    : why + " The game does not show the step."));
        }

        // Runs once for each end, front then rear, so every row in the body exists twice, for
        // example keys "align.frontToe" and "align.rearToe" with labels "(Front) Toe Angle" and
        // "(Rear) Toe Angle".
        foreach (var (Name, Front) in new[] { ("Front", true), ("Rear", false) })
        {
            // Keys use the lowercased end name, and labels use the capitalised Name.
            string f = Name.ToLowerInvariant();

            // Alignment.
            Add($"align.{f}Toe", $"({Name}) Toe Angle", "Alignment", "°",
                Front ? "front toe" : "rear toe", SetupRaise.Unknown,
                "The screen does not say whether a positive toe angle is toe-in or toe-out.");
            // A row gets a raise direction only where a source says which way the number goes.
            // Rows without one use Unknown together with a reason.
            Add($"align.{f}Camber", $"({Name}) Camber Angle", "Alignment", "°",
                Front ? "front camber" : "rear camber", SetupRaise.LessNegativeCamber);
            // Differentials.
            Add($"diff.{f}Drive", $"({Name}) LSD Driving Lock", "Differentials", "%",
                Front ? "front differential drive locking" : "rear differential drive locking",
                SetupRaise.MoreLocking);
            Add($"diff.{f}Brake", $"({Name}) LSD Braking Lock", "Differentials", "%",
                Front ? "front differential coast locking" : "rear differential coast locking",
                SetupRaise.MoreLocking);
            Add($"diff.{f}Preload", $"({Name}) LSD Preload", "Differentials", "Nm",
                Front ? "front differential preload" : "rear differential preload",
                SetupRaise.MoreLocking);
            // The four damper rows share one reason, and each is Unknown because the scale has no
            // end words.
            Add($"damp.{f}SlowBump", $"({Name}) Slow Bump", "Damping", "",
                Front ? "front slow bump" : "rear slow bump", SetupRaise.Unknown,
                why: "The damper value is shown on a relative scale (-5.00 to 5.00) with no Soft or Firm end words, so which end is firmer is not shown.");
            Add($"damp.{f}FastBump", $"({Name}) Fast Bump", "Damping", "",
                Front ? "front fast bump" : "rear fast bump", SetupRaise.Unknown,
                why: "The damper value is shown on a relative scale (-5.00 to 5.00) with no Soft or Firm end words, so which end is firmer is not shown.");
            Add($"damp.{f}Division", $"({Name}) Bump Division", "Damping", "m/s",
                Front ? "front bump division" : "rear bump division", SetupRaise.Unknown,
                why: "None of the fixed word pairs describes moving the point between slow and fast damping.");
            Add($"damp.{f}SlowRebound", $"({Name}) Slow Rebound", "Damping", "",
                Front ? "front slow rebound" : "rear slow rebound", SetupRaise.Unknown,
                why: "The damper value is shown on a relative scale (-5.00 to 5.00) with no Soft or Firm end words, so which end is firmer is not shown.");
            Add($"damp.{f}FastRebound", $"({Name}) Fast Rebound", "Damping", "",
                Front ? "front fast rebound" : "rear fast rebound", SetupRaise.Unknown,
                why: "The damper value is shown on a relative scale (-5.00 to 5.00) with no Soft or Firm end words, so which end is firmer is not shown.");

            // Springs.
            Add($"spring.{f}Height", $"({Name}) Ride Height", "Springs", "mm",
                Front ? "front ride height" : "rear ride height", SetupRaise.Higher);
            Add($"spring.{f}Rate", $"({Name}) Spring Rate", "Springs", "N/mm",
                Front ? "front spring" : "rear spring", SetupRaise.Stiffer);
            Add($"spring.{f}Arb", $"({Name}) Anti-roll Bar", "Springs", "N/mm",
                Front ? "front anti-roll bar" : "rear anti-roll bar", SetupRaise.Stiffer);
        }

        // The car-wide rows follow the per-end loop, so each appears once.
        Add("brakes.force", "Braking Force", "Braking", "Nm", "brake pressure",
            SetupRaise.MorePressure);
        Add("brakes.bias", "Brake Bias", "Braking", "%", "brake bias", SetupRaise.Unknown,
            "The screen shows a percentage with no Front or Rear end words, so it is not shown which end it is the share of.");
        Add("brakes.handbrake", "Handbrake Force", "Braking", "Nm", "handbrake strength",
            SetupRaise.MorePressure);

        // Gears: first to sixth, then the final drive.
        for (int g = 1; g <= 6; g++)
        {
            // Only 1 to 6 reach this switch, so the default "th" suffix covers exactly 4th to 6th.
            string ordinal = g switch { 1 => "1st", 2 => "2nd", 3 => "3rd", _ => g + "th" };
            // Keys run from gear.1 to gear.6. Every gear is LongerGearing, while the final drive
            // below is Unknown.
            Add($"gear.{g}", ordinal + " Gear", "Gears", "", SetupFamilies.Gear(g),
                SetupRaise.LongerGearing);
        }
        Add("gear.final", "Final Drive", "Gears", "", "final drive", SetupRaise.Unknown,
            "The final drive is one number with nothing on screen to compare it with, so which way is longer is not shown.");

        // The centre differential rows, read from the game's saved runs.
        Add("wrc.differentials.centrelsddrivinglock", "(Centre) LSD Driving Lock", "Differentials", "%",
            "center differential drive locking", SetupRaise.MoreLocking, sources: [WrcRuns]);
        // Like the row above, this row lists the saved-runs id as its only source but keeps the
        // Screen range source from Add, so its range is still looked up in the setup's range text
        // under its own key.
        Add("wrc.differentials.centrelsdbrakinglock", "(Centre) LSD Braking Lock", "Differentials", "%",
            "center differential coast locking", SetupRaise.MoreLocking, sources: [WrcRuns]);
        Add("wrc.differentials.centrelsdpreload", "(Centre) LSD Preload", "Differentials", "Nm",
            "center differential preload", SetupRaise.MoreLocking, sources: [WrcRuns]);
        Add("wrc.differentials.centretorquebias", "Centre Torque Bias", "Differentials", "%",
            "center differential torque split", SetupRaise.Unknown,
            why: "The value is a percentage with no Front or Rear end words saved, so it is not known which end it is the share of.", sources: [WrcRuns]);
        Add("wrc.differentials.centreviscousdifferential", "Centre Viscous Differential", "Differentials", "",
            "center viscous coupling", SetupRaise.Unknown, why: "The value is a plain number with no unit or end words saved.", sources: [WrcRuns]);

        // Added directly rather than through Add, so the compound gets NotNumeric range and step
        // sources instead of Screen and does not get the step sentence.
        list.Add(new SetupEntry(Wrc, "tyres.compound", "Tyre fitted for next stage", "Tyres",
            "", "tire compound", SetupRaise.NotNumeric,
            RangeSource: SetupLimitSource.NotNumeric, StepSource: SetupLimitSource.NotNumeric,
            Sources: [WrcScreen]));
    }

    /// <summary>
    /// The local Add ties both limit sources to the raise. NotNumeric rows get NotNumeric sources
    /// and keep their reason as given. Every other row gets Unknown sources, so RangeFor gives null
    /// for all of these rows.
    /// </summary>
    private static void AddAcr(List<SetupEntry> list)
    {
        // Suspension -> Axles -> Dampers -> LSD -> Wheels (Front then Rear).
        // The save file gives the values but no ranges or steps.
        void Add(string key, string label, string tab, string unit, string family,
            SetupRaise raise, string why = "")
        {
            // Trim removes the leading space left when the reason is empty, so a Stiffer spring
            // row gets only the fixed save-file sentence. A NotNumeric row with no reason gets an
            // empty Why.
            list.Add(new SetupEntry(Acr, key, label, tab, unit, family, raise,
                RangeSource: raise == SetupRaise.NotNumeric ? SetupLimitSource.NotNumeric : SetupLimitSource.Unknown,
                StepSource: raise == SetupRaise.NotNumeric ? SetupLimitSource.NotNumeric : SetupLimitSource.Unknown,
                Sources: [AcrScreen, AcrSave],
                Why: raise == SetupRaise.NotNumeric ? why : (why + " The game's save file holds the values but no ranges or steps, and no screen picture with ranges has been kept.").Trim()));
        }

        // Labels here carry no end name, so front and rear rows share a label such as "Spring
        // stiffness" and differ only by key and family. The cylinder row alone puts Name in its
        // label.
        foreach (var (Name, Front) in new[] { ("Front", true), ("Rear", false) })
        {
            string f = Name.ToLowerInvariant();
            // Units here are meters, N/m and N·s/m, unlike the mm, N/mm or no unit used for the
            // same keys in the other games.
            Add($"spring.{f}Height", "Adjuster ring", "Suspensions", "meters",
                Front ? "front ride height" : "rear ride height", SetupRaise.Unknown,
                why: "The adjuster ring is a spring seat position; no source says whether a higher number raises or lowers the car.");
            Add($"spring.{f}Rate", "Spring stiffness", "Suspensions", "N/m",
                Front ? "front spring" : "rear spring", SetupRaise.Stiffer);
            Add($"spring.{f}Arb", "Anti-roll bar stiffness", "Axles", "N/m",
                Front ? "front anti-roll bar" : "rear anti-roll bar", SetupRaise.Stiffer);

            // Dampers
            Add($"damp.{f}SlowBump", "Slow bump", "Dampers", "N·s/m",
                Front ? "front slow bump" : "rear slow bump", SetupRaise.Stiffer);
            Add($"damp.{f}SlowRebound", "Slow rebound", "Dampers", "N·s/m",
                Front ? "front slow rebound" : "rear slow rebound", SetupRaise.Stiffer);
            Add($"damp.{f}FastBump", "Fast bump", "Dampers", "N·s/m",
                Front ? "front fast bump" : "rear fast bump", SetupRaise.Stiffer);
            Add($"damp.{f}FastRebound", "Fast rebound", "Dampers", "N·s/m",
                Front ? "front fast rebound" : "rear fast rebound", SetupRaise.Stiffer);

            // LSD settings
            Add($"acr.diff.{f}Ramp", "LSD power/coast ramp", "Differentials", "",
                Front ? "front differential ramps" : "rear differential ramps", SetupRaise.NotNumeric);
            // Preload reuses the diff. key the other games use, while the ramp and plates rows
            // carry an acr. prefix that no other game's keys have.
            Add($"diff.{f}Preload", "LSD preload", "Differentials", "Nm",
                Front ? "front differential preload" : "rear differential preload", SetupRaise.MoreLocking);
            Add($"acr.diff.{f}Plates", "Plates number", "Differentials", "",
                Front ? "front differential plates" : "rear differential plates", SetupRaise.Unknown, why: "No source says what a different number of friction plates does.");

            // Wheels
            Add($"tyres.{f}Pressure", "Pressure", "Wheels", "psi",
                Front ? "front tire pressure" : "rear tire pressure", SetupRaise.MorePressure);
            Add($"align.{f}Camber", "Camber", "Wheels", "°",
                Front ? "front camber" : "rear camber", SetupRaise.LessNegativeCamber);
            Add($"align.{f}Toe", "Toe", "Wheels", "",
                Front ? "front toe" : "rear toe", SetupRaise.Unknown, why: "No source says whether a positive toe value is toe-in or toe-out.");
            // The four brake-part rows are NotNumeric and share one family per end, so only their
            // keys and labels tell them apart.
            Add($"acr.brakes.{f}Discs", "Discs", "Brakes", "",
                Front ? "front brake parts" : "rear brake parts", SetupRaise.NotNumeric);
            Add($"acr.brakes.{f}Calipers", "Calipers", "Brakes", "",
                Front ? "front brake parts" : "rear brake parts", SetupRaise.NotNumeric);
            Add($"acr.brakes.{f}Pads", "Pads/Shoe", "Brakes", "",
                Front ? "front brake parts" : "rear brake parts", SetupRaise.NotNumeric);
            Add($"acr.brakes.{f}Cylinder", $"{Name} cylinder", "Brakes", "",
                Front ? "front brake parts" : "rear brake parts", SetupRaise.NotNumeric);
        }

        // Bias is Forward here, while the same key is Unknown for Wrc.
        Add("brakes.bias", "Front bias", "Brakes", "%", "brake bias", SetupRaise.Forward);
        Add("brakes.handbrake", "Handbrake force", "Brakes", "", "handbrake strength", SetupRaise.MorePressure);
        // Goes through Add with NotNumeric, which gives the same NotNumeric sources the other
        // games set by hand, and an empty Why.
        Add("tyres.compound", "Tyre selection", "Tyre selection", "", "tire compound", SetupRaise.NotNumeric);
    }

    /// <summary>
    /// Unlike Wrc, every row here has Unknown range and step sources, so RangeFor always returns
    /// null for these entries.
    /// </summary>
    private static void AddDr2(List<SetupEntry> list)
    {
        // The Tune Vehicle screens show no range or step.
        void Add(string key, string label, string tab, string unit, string family,
            SetupRaise raise, string why = "")
        {
            // Every reason ends with the fixed slider sentence. Trim drops the leading space when
            // a row has no reason of its own.
            list.Add(new SetupEntry(Dr2, key, label, tab, unit, family, raise,
                RangeSource: SetupLimitSource.Unknown, StepSource: SetupLimitSource.Unknown,
                Sources: [Dr2Screen],
                Why: (why + " The Tune Vehicle screens show a slider with its end words but not the range or the step.").Trim()));
        }

        // Uses the same per-end pattern and key names as Wrc, so a key such as "spring.frontRate"
        // names the same setting in both games. Tab names and some units differ, for example
        // "Differential" and "N-m".
        foreach (var (Name, Front) in new[] { ("Front", true), ("Rear", false) })
        {
            string f = Name.ToLowerInvariant();

            // Alignment
            Add($"align.{f}Toe", $"({Name}) Toe Angle", "Alignment", "°",
                Front ? "front toe" : "rear toe", SetupRaise.LessToeOut);
            // The camber row matches Wrc, but toe above is LessToeOut here where Wrc leaves it
            // Unknown.
            Add($"align.{f}Camber", $"({Name}) Camber Angle", "Alignment", "°",
                Front ? "front camber" : "rear camber", SetupRaise.LessNegativeCamber);

            // LSD settings
            Add($"diff.{f}Drive", $"({Name}) LSD Driving Lock", "Differential", "%",
                Front ? "front differential drive locking" : "rear differential drive locking",
                SetupRaise.MoreLocking);
            Add($"diff.{f}Brake", $"({Name}) LSD Braking Lock", "Differential", "%",
                Front ? "front differential coast locking" : "rear differential coast locking",
                SetupRaise.MoreLocking);
            Add($"diff.{f}Preload", $"({Name}) LSD Preload", "Differential", "N-m",
                Front ? "front differential preload" : "rear differential preload",
                SetupRaise.MoreLocking);

            // Damping
            Add($"damp.{f}SlowBump", $"({Name}) Slow Bump", "Damping", "",
                Front ? "front slow bump" : "rear slow bump", SetupRaise.Stiffer);
            Add($"damp.{f}FastBump", $"({Name}) Fast Bump", "Damping", "",
                Front ? "front fast bump" : "rear fast bump", SetupRaise.Stiffer);
            // Bump division is the only damper row left Unknown; the slow and fast bump and
            // rebound rows are all Stiffer.
            Add($"damp.{f}Division", $"({Name}) Bump Zone Division", "Damping", "mps",
                Front ? "front bump division" : "rear bump division", SetupRaise.Unknown, why: "The slider's end words are Slow and Fast, which none of the fixed word pairs covers.");
            Add($"damp.{f}SlowRebound", $"({Name}) Slow Rebound", "Damping", "",
                Front ? "front slow rebound" : "rear slow rebound", SetupRaise.Stiffer);
            Add($"damp.{f}FastRebound", $"({Name}) Fast Rebound", "Damping", "",
                Front ? "front fast rebound" : "rear fast rebound", SetupRaise.Stiffer);

            // Springs
            Add($"spring.{f}Height", $"({Name}) Ride Height", "Springs", "mm",
                Front ? "front ride height" : "rear ride height", SetupRaise.Higher);
            Add($"spring.{f}Rate", $"({Name}) Spring Rate", "Springs", "N/mm",
                Front ? "front spring" : "rear spring", SetupRaise.Stiffer);
            Add($"spring.{f}Arb", $"({Name}) Anti-Roll Bar", "Springs", "N/mm",
                Front ? "front anti-roll bar" : "rear anti-roll bar", SetupRaise.Stiffer);
        }

        Add("brakes.force", "Braking Force", "Brakes", "N-m", "brake pressure", SetupRaise.MorePressure);
        Add("brakes.bias", "Brake Bias", "Brakes", "%", "brake bias", SetupRaise.Forward);
        Add("brakes.handbrake", "Handbrake Force", "Brakes", "N-m", "handbrake strength", SetupRaise.MorePressure);

        // Gearing: first to sixth, then the final drive.
        for (int g = 1; g <= 6; g++)
        {
            // Only 1 to 6 reach this switch, so "th" covers exactly 4th to 6th.
            string ordinal = g switch { 1 => "1st", 2 => "2nd", 3 => "3rd", _ => g + "th" };
            Add($"gear.{g}", ordinal + " Gear", "Gearing", "",
                SetupFamilies.Gear(g), SetupRaise.LongerGearing);
        }
        // The final drive stays Unknown, while gears 1 to 6 are LongerGearing.
        Add("gear.final", "Final Drive", "Gearing", "", "final drive", SetupRaise.Unknown,
            why: "The slider runs from Short to Long, but no picture kept shows where the final drive sits on it, so which way the number goes is not shown.");

        // The centre differential: no picture of its row has been kept, so
        // which way it goes is not known.
        Add("diff.centre", "Centre Differential", "Differential", "",
            "center differential drive locking", SetupRaise.Unknown,
            why: "No picture of the center differential row has been kept.");
    }

    /// <summary>
    /// Most rows carry an RbrLimitFields naming the Min, Max and Step entries in the limits read
    /// from the car's file, plus the factor that converts them into the unit shown. RangeFor's
    /// CarFiles branch and FillRbrLimits read these. Field builds the names from a section and a
    /// setting with one factor for both value and step: ("TyreOptionsLF", "Pressure", 1e-5) gives
    /// TyreOptionsLF.PressureMin, .PressureMax and .PressureStep, so a Min of 150000 shows as 1.5
    /// bar.
    /// </summary>
    private static void AddRbr(List<SetupEntry> list)
    {
        // Ranges and steps come from the car's own files where they are written
        // there: Min/Max/Step per setting, scaled into the units the screen shows.
        RbrLimitFields Field(string section, string name, double scale) =>
            new($"{section}.{name}Min", $"{section}.{name}Max",
                $"{section}.{name}Step", scale, scale);

        // The sources follow from the fields passed in. Null fields give an Unknown range and
        // step. Fields without a step name give a CarFiles range but an Unknown step.
        void Add(string key, string label, string tab, string unit, string family,
            SetupRaise raise, RbrLimitFields f, string why = "")
        {
            var rangeSource = f is null ? SetupLimitSource.Unknown : SetupLimitSource.CarFiles;
            var stepSource = f?.Step is null ? SetupLimitSource.Unknown : SetupLimitSource.CarFiles;
            // The generated note goes after the caller's reason. The handbrake row, with no reason
            // and null fields, gets only the no-range sentence.
            string why2 = f is null ? "The car's files give no range for this setting." :
                          f.Step is null ? "The car's files give no step for this setting." : "";
            // Trim drops the spare space when either part is empty, so a row with fields, a step
            // and no reason gets an empty note.
            var note = (why + " " + why2).Trim();
            list.Add(new SetupEntry(Rbr, key, label, tab, unit, family, raise,
                RangeSource: rangeSource, StepSource: stepSource,
                Sources: [RbrFiles, RbrSetup, RbrStrings],
                Rbr: f, Why: note));
        }

        // Code picks the left wheel's section for each end, LF for front and LB for rear, so no
        // right-side section feeds these rows.
        foreach (var (Name, Front, Code) in new[] { ("Front", true, "LF"), ("Rear", false, "LB") })
        {
            string f = Name.ToLowerInvariant();

            // Each end is read from its left wheel's sections (LF and LB).
            Add($"tyres.{f}Pressure", $"{(Front ? "Left Front" : "Left Rear")} Tyre Pressure",
                "Tyres", "bar", Front ? "front tire pressure" : "rear tire pressure",
                SetupRaise.MorePressure,
                Field($"TyreOptions{Code}", "Pressure", 1e-5));

            // 180/π converts radians into degrees, for example 0.0349 × 57.2958 ≈ 2°. The step is
            // converted the same way because Field uses one factor for both.
            Add($"align.{f}Camber", "Wheel Axis Inclination",
                $"Geometry {Name}", "°",
                Front ? "front camber" : "rear camber", SetupRaise.LessNegativeCamber,
                Field($"WheelOptions{Code}", "WheelAxisIncl", 180.0 / Math.PI));
            // A factor of 1000 gives the mm shown, so a file value of 0.15 becomes 150. The same
            // applies to the platform row below.
            Add($"rbr.{f}ToeRod", "Steering Rod Length", $"Geometry {Name}", "mm",
                Front ? "front toe" : "rear toe", SetupRaise.Unknown,
                Field($"WheelOptions{Code}", "SteeringRod", 1000),
                why: "No source says whether a longer rod turns the wheel in or out.");
            Add($"rbr.{f}Platform", "Strut Platform Height", $"Geometry {Name}", "mm",
                Front ? "front strut platform" : "rear strut platform", SetupRaise.Unknown,
                Field($"WheelOptions{Code}", "PlatformHeight", 1000),
                why: "No source says how the platform height moves the car.");

            // Springs.
            Add($"spring.{f}Rate", "Spring Stiffness",
                "Springs", "N/mm", Front ? "front spring" : "rear spring", SetupRaise.Stiffer,
                Field($"SpringDamperOptions{Code}", "SpringStiffness", 0.001));
            // Rollbar / Steering panel.
            Add($"spring.{f}Arb", $"{Name} Rollbar Stiffness",
                "Rollbar / Steering", "N/mm",
                Front ? "front anti-roll bar" : "rear anti-roll bar", SetupRaise.Stiffer,
                Field("CarOptions", $"{Name}RollBarStiffness", 0.001));
            // Spring length carries the ride-height family, but its raise is Unknown.
            Add($"rbr.{f}SpringLength", "Spring Length", "Springs",
                "mm", Front ? "front ride height" : "rear ride height", SetupRaise.Unknown,
                Field($"SpringDamperOptions{Code}", "SpringLength", 1000),
                why: "The game sets ride height through the spring length, but no source says which way a longer spring moves it with the car's weight on it.");
            // The damper fields use a factor of 1, so the file numbers are shown as read.
            Add($"damp.{f}SlowBump", $"Bump",
                "Dampers", "Ns/m", Front ? "front slow bump" : "rear slow bump", SetupRaise.Stiffer,
                Field($"SpringDamperOptions{Code}", "DampBump", 1));
            Add($"damp.{f}FastBump", "Fast Bump",
                "Dampers", "Ns/m", Front ? "front fast bump" : "rear fast bump", SetupRaise.Stiffer,
                Field($"SpringDamperOptions{Code}", "DampBumpHiSpeed", 1));
            // Name[0] gives the label "F Bump Threshold" or "R Bump Threshold".
            Add($"damp.{f}Division", $"{Name[0]} Bump Threshold",
                "Dampers", "m/s", Front ? "front bump division" : "rear bump division", SetupRaise.Unknown,
                Field($"SpringDamperOptions{Code}", "DampSpeedBrake", 1),
                why: "None of the fixed word pairs describes moving the point between slow and fast damping.");
            Add($"damp.{f}SlowRebound", "Rebound",
                "Dampers", "Ns/m", Front ? "front slow rebound" : "rear slow rebound", SetupRaise.Stiffer,
                Field($"SpringDamperOptions{Code}", "DampRebound", 1));
            // Null fields give this row no range or step, and its note says the files give no
            // range.
            Add($"damp.{f}FastRebound", "Fast Rebound",
                "Dampers", "Ns/m", Front ? "front fast rebound" : "rear fast rebound", SetupRaise.Stiffer,
                null);
            // Differential maps and torques, per end.
            Add($"diff.{f}Drive", "Differential Map / " + Name, "Differential Maps", "%",
                Front ? "front differential drive locking" : "rear differential drive locking",
                SetupRaise.MoreLocking,
                new RbrLimitFields(
                    $"DriveOptions.{Name}DiffMapLockPctMin_NGP",
                    $"DriveOptions.{Name}DiffMapLockPctMax_NGP",
                    "ControlOptions.DiffMapLockRangeStep", Scale: 1, StepScale: 100));
            // The drive and braking lock rows name the same DiffMapLockPct Min and Max fields and
            // the same step, so both get one range. The percentages use Scale 1, while the
            // ControlOptions step is multiplied by 100, so 0.1 becomes 10.
            Add($"diff.{f}Brake", "Differential Map / " + Name, "Differential Maps", "%",
                Front ? "front differential coast locking" : "rear differential coast locking",
                SetupRaise.MoreLocking,
                new RbrLimitFields(
                    $"DriveOptions.{Name}DiffMapLockPctMin_NGP",
                    $"DriveOptions.{Name}DiffMapLockPctMax_NGP",
                    "ControlOptions.DiffMapLockRangeStep", Scale: 1, StepScale: 100));
            // A factor of 1 leaves the torque limits as read.
            Add($"diff.{f}Preload", $"Max {Name} Diff. Torque",
                "Differential", "Nm", Front ? "front differential preload" : "rear differential preload",
                SetupRaise.MoreLocking,
                Field("DriveOptions", $"{Name}DiffTorque", 1));
        }

        // Brakes.
        Add("brakes.bias", "Brake Bias", "Brakes", "% front", "brake bias", SetupRaise.Forward,
            null,
            why: "The app works the bias out from the front and rear brake pressures; the game has no range for the bias itself.");
        // The 1e-6 factor scales the front pressure limits into the MPa shown, so 5000000 becomes
        // 5.
        Add("brakes.force", "Max Front Brake Pressure", "Brakes", "MPa", "brake pressure", SetupRaise.MorePressure,
            Field("DriveOptions", "FrontBrakePressure", 1e-6),
            why: "The sheet shows front / rear; the range given is the front's (the rear has its own, RearBrakePressure).");
        // Null fields give Unknown sources and the no-range note.
        Add("brakes.handbrake", "Handbrake", "Brakes", "%", "handbrake strength", SetupRaise.MorePressure,
            null);

        // The centre differential, a car-wide setting that lives with the rest
        // of DriveOptions.
        Add("diff.centre", "Max Center Diff. Torque", "Differential", "Nm",
            "center differential preload", SetupRaise.MoreLocking,
            Field("DriveOptions", "CenterDiffTorque", 1));

        // Rollbar / Steering panel: the front wheels' steering lock.
        Add("steer.lock", "Max Steering Lock", "Rollbar / Steering", "° each way",
            "front wheel lock", SetupRaise.MoreLock,
            Field("CarOptions", "MaxSteeringLockRange", 180.0 / Math.PI));

        // Added directly with the plugin log as its only source and both limit sources Unknown. It
        // has no RbrLimitFields, so FillRbrLimits never writes a range for it.
        list.Add(new SetupEntry(Rbr, "steer.rotation", "Steering wheel rotation (RallySimFans plugin)",
            "RallySimFans plugin", "°", "steering wheel rotation", SetupRaise.MoreLock,
            RangeSource: SetupLimitSource.Unknown, StepSource: SetupLimitSource.Unknown,
            Sources: [RbrRsfLog],
            Why: "The plugin's log gives the rotation it asked the wheel for, but no range or step."));
        // The tyre choice: not a number, so no range or step.
        list.Add(new SetupEntry(Rbr, "tyres.compound", "Tyres", "Tyres", "",
            "tire compound", SetupRaise.NotNumeric,
            RangeSource: SetupLimitSource.NotNumeric, StepSource: SetupLimitSource.NotNumeric,
            Sources: [RbrSetup]));

        // The gear set choice, read the same way the tyre choice is.
        list.Add(new SetupEntry(Rbr, "rbr.gearSet", "Gear set",
            "Gearbox", "", "gear set", SetupRaise.NotNumeric,
            RangeSource: SetupLimitSource.NotNumeric, StepSource: SetupLimitSource.NotNumeric,
            Sources: [RbrFiles, RbrSetup]));
    }
}
