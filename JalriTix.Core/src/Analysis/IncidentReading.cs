namespace JalriTix.Core.Analysis;

/// <summary>
/// One incident the coach speaks of: where on the stage it happened, what kind it was and the
/// time it cost, together with the measurements taken for it.
///
/// <para>
/// A measurement the coach did not take leaves its member null.
/// </para>
/// </summary>
public sealed record IncidentReading(
    int ZoneIndex,
    double Metres,
    string Kind,
    double Seconds,
    bool Estimated,
    string LeadUp,
    int? CornerZone,
    string? Severity,
    double? ArrivalKmh,
    double? UsualKmh,
    double? BrakeKmh,
    double? HadMetres,
    double? NeededMetres,
    double? ThrottlePct,
    double? SlideDeg,
    IReadOnlyList<string> Skipped);
