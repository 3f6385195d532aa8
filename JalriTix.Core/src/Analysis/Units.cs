/*
 * Turns a stored units setting into a metric or imperial system and formats metric measurements
 * for display. Choice normalizes the setting, Resolve maps it to a UnitSystem, and the conversion
 * helpers feed the Write methods, which print invariant-culture numbers followed by a unit label.
 */
using System.Globalization;

namespace JalriTix.Core.Analysis;

/// Display units. The measurement domain stores metric and converts only here.
public static class Units
{
    public const double MetresPerMile = 1609.344;
    public const double MetresPerFoot = 0.3048;
    public const double KmhPerMph = 1.609344;

    public const string Auto = "auto";
    public const string MetricChoice = "metric";
    public const string ImperialChoice = "imperial";

    /// <summary>
    /// Only a null setting consults the legacy unit, so "mph" there gives imperial; unrecognized or
    /// blank non-null text gives auto.
    /// </summary>
    public static string Choice(string? units, string? legacySpeedUnit = null)
        => Known(units) ?? (units is null && string.Equals(legacySpeedUnit?.Trim(), "mph", StringComparison.OrdinalIgnoreCase) ? ImperialChoice : Auto);

    /// <summary>
    /// Trims and lowercases before matching, so " Metric " maps to metric; unrecognized text gives
    /// null, not auto.
    /// </summary>
    public static string? Known(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        Auto => Auto,
        MetricChoice => MetricChoice,
        ImperialChoice => ImperialChoice,
        _ => null,
    };

    /// <summary>
    /// No legacy unit is passed, so a null, blank or unknown choice resolves as auto and the region
    /// decides.
    /// </summary>
    public static UnitSystem Resolve(string? choice, bool regionIsMetric)
        => Choice(choice) switch
        {
            MetricChoice => UnitSystem.Metric,
            ImperialChoice => UnitSystem.Imperial,
            _ => regionIsMetric ? UnitSystem.Metric : UnitSystem.Imperial,
        };

    public static string Name(UnitSystem u) => u == UnitSystem.Imperial ? ImperialChoice : MetricChoice;
    public static double Speed(double kmh, UnitSystem u) => u == UnitSystem.Imperial ? kmh / KmhPerMph : kmh;
    public static double Distance(double metres, UnitSystem u) => u == UnitSystem.Imperial ? metres / MetresPerMile : metres / 1000.0;
    public static double Short(double metres, UnitSystem u) => u == UnitSystem.Imperial ? metres / MetresPerFoot : metres;

    public static string SpeedLabel(UnitSystem u) => u == UnitSystem.Imperial ? "mph" : "km/h";
    public static string DistanceLabel(UnitSystem u) => u == UnitSystem.Imperial ? "mi" : "km";
    public static string ShortLabel(UnitSystem u) => u == UnitSystem.Imperial ? "ft" : "m";

    public static string WriteSpeed(double kmh, UnitSystem u) => $"{Whole(Speed(kmh, u))} {SpeedLabel(u)}";
    public static string WriteSpeedFromMetresPerSecond(double metresPerSecond, UnitSystem u) => WriteSpeed(metresPerSecond * 3.6, u);
    public static string WriteDistance(double metres, UnitSystem u, int decimals = 2)
    {
        double v = Distance(metres, u);
        // For example, decimals 2 builds "0.00"; zero or less prints whole units.
        string format = decimals <= 0 ? "0" : "0." + new string('0', decimals);
        return $"{v.ToString(format, CultureInfo.InvariantCulture)} {DistanceLabel(u)}";
    }

    /// Persisted balance selections stay metric.
    public static string StoredSpeedLabel => SpeedLabel(UnitSystem.Metric);
    public static string StoredShortLabel => ShortLabel(UnitSystem.Metric);

    public static string PerTen(UnitSystem u) => "per 10 " + DistanceLabel(u);
    /// <summary>
    /// Converts a count per 10 km to one per 10 miles: 3 per 10 km becomes about 4.83, since 10
    /// miles is 16.09344 km.
    /// </summary>
    public static double PerTenOf(double perTenKm, UnitSystem u)
        => u == UnitSystem.Imperial ? perTenKm * MetresPerMile / 1000.0 : perTenKm;

    public static string WriteShort(double metres, UnitSystem u) => $"{Whole(Short(metres, u))} {ShortLabel(u)}";
    /// <summary>
    /// Feet are rounded to the metre figure's significant digits, so 150 m shows as 490 ft rather
    /// than 492 ft.
    /// </summary>
    public static string WriteRounded(double metres, UnitSystem u)
        => $"{(u == UnitSystem.Imperial ? RoundLike(metres, metres / MetresPerFoot) : metres).ToString("0", CultureInfo.InvariantCulture)} {ShortLabel(u)}";

    /// Rounds value to as many significant digits as like has.
    public static double RoundLike(double like, double value)
    {
        // Zero, negative and NaN values return 0, which also keeps Log10 away from non-positive
        // input.
        if (!(value > 0)) return 0;
        // Trailing zeros of the rounded like do not count and at least one digit is kept: like
        // 1200 gives 2 significant digits.
        long n = (long)Math.Round(Math.Abs(like));
        int significant = Math.Max(1, n.ToString(CultureInfo.InvariantCulture).TrimEnd('0').Length);
        // unit is the place value of the last kept digit: value 4921 with 2 digits gives 100, so
        // the result is 4900.
        double unit = Math.Pow(10.0, Math.Floor(Math.Log10(value)) + 1 - significant);
        return Math.Round(value / unit, MidpointRounding.AwayFromZero) * unit;
    }

    /// Spoken unit name, or null for an unknown label.
    public static string? SpokenName(string label, bool one) => label.ToLowerInvariant() switch
    {
        "km/h" or "kmh" or "kph" => one ? "kilometer an hour" : "kilometers an hour",
        "mph" => one ? "mile per hour" : "miles per hour",
        "km" => one ? "kilometer" : "kilometers",
        "mi" => one ? "mile" : "miles",
        "m" => one ? "meter" : "meters",
        "ft" => one ? "foot" : "feet",
        _ => null,
    };

    /// <summary>
    /// Math.Round defaults to banker's rounding, so 2.5 prints as 2 and 3.5 as 4.
    /// </summary>
    private static string Whole(double v) => Math.Round(v).ToString(CultureInfo.InvariantCulture);
}
