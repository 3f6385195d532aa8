namespace JalriTix.Core.Analysis;

/// <summary>Went well: one traffic-light figure per corner.</summary>
/// <param name="Id">Corner reference (e.g. "1-38").</param>
/// <param name="Kind">Corner kind of its call, for grouping; null when unknown.</param>
/// <param name="Counted">Clean laps counted (judged minus partials).</param>
/// <param name="Possible">Corner laps possible.</param>
public sealed record GoingWell(string Id, string? Kind = null, int Counted = 0, int Possible = 0);
