namespace JalriTix.Core.Analysis;

/// <summary>
/// One workstream needing attention, reduced to exactly the fields the user reads.
/// </summary>
public sealed record WorkNextItem(
    string Id,
    string Title,
    IReadOnlyList<string> Says,
    string Try,
    string Seen,
    string Spoken,
    IReadOnlyList<int> Corners,
    string Article);

/// <summary>
/// The whole projection: a one-line Summary, a single focus, a list of others, and
/// at most one praise line.
/// </summary>
public sealed record WorkNext(
    string Summary,
    WorkNextItem? Focus,
    IReadOnlyList<WorkNextItem> Also,
    string? GoingWell);
