namespace JalriTix.Core.Analysis;

/// <summary>The best, typical and current figures for one zone of the track.</summary>
public sealed record ZoneBest(
    int ZoneIndex,
    string Name,
    string Kind,
    double StartMetres,
    double EndMetres,
    double ApexMetres,
    string Severity,
    int? Direction,
    double Best,
    string BestRunId,
    DateTime BestRunUtc,
    bool BestIsCurrent,
    double Typical,
    double Repeatability,
    double? Current,
    double? GapToBest,
    double BestMinKmh,
    double? CurrentMinKmh,
    int Attempts);

/// <summary>One past attempt at the whole line.</summary>
public sealed record HistoryRun(
    string Id,
    string Driver,
    DateTime RecordedUtc,
    double TimeSeconds,
    double PenaltySeconds,
    bool Finished,
    string Status,
    int ZonesOwned,
    int Covered,
    int Skipped,
    string SkipReason,
    bool IsCurrent);
