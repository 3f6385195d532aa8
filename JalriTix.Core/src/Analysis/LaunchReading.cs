namespace JalriTix.Core.Analysis;

using System.Collections.Generic;

/// <summary>
/// One launch: its verdict, how long it took, what it cost against the best,
/// and the advice that goes with it.
/// </summary>
public sealed record LaunchReading(
    string Verdict,
    string Measure,
    double Seconds,
    double? BestSeconds,
    double Lost,
    bool Counts,
    double? Reaction,
    int StillNeeded,
    double ToMetres,
    string Title,
    IReadOnlyList<string> Says,
    string Try,
    string Spoken,
    LaunchEvidence Evidence)
{
    /// <summary>The focus area this reading belongs to.</summary>
    public const string FocusId = "launch";

    /// <summary>The setup article that goes with this reading.</summary>
    public const string Article = "wheelspin-and-lockup";
}
