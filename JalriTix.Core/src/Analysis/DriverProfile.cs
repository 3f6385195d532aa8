/*
 * Immutable summary of cornering results for one driver, car and surface selection, with a factory
 * for when there are no corners.
 */
namespace JalriTix.Core.Analysis;

/// <summary>
/// Weakest, Strongest and LeftRightGapPct are nullable, and Empty sets all three to null, so
/// readers must check them before use.
/// </summary>
public sealed record DriverProfile(
    string Driver,
    string Car,
    string Surface,
    int Runs,
    int Stages,
    int Corners,
    double DemonstratedLatG,
    double DemonstratedBrakeG,
    IReadOnlyList<CornerTypeStat> ByType,
    CornerTypeStat? Weakest,
    CornerTypeStat? Strongest,
    double? LeftRightGapPct,
    string Headline,
    IReadOnlyList<string> Surfaces,
    IReadOnlyList<string> Cars)
{
    /// <summary>An all-zero profile for the given selection, used when there are no corners yet.</summary>
    public static DriverProfile Empty(string driver, string car, string surface) =>
        new(driver, car, surface, 0, 0, 0, 0, 0,
            Array.Empty<CornerTypeStat>(), null, null, null, "Not enough corners yet.",
            Array.Empty<string>(), Array.Empty<string>());
}
