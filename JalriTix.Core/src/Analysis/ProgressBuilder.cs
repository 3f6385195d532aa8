namespace JalriTix.Core.Analysis;

// One recorded run: where it was driven, how far, and what went wrong.
//
// LockedCorners and LockedAtTurnIn carry what a run measured. Zero when the run
// measured neither.
//
// LaunchVerdict is this run's reading of its own launch corner.
public sealed record ProgressRun(string RunId, DateTime RecordedUtc,
    string Car, string Surface, double Metres, int Incidents, double IncidentSeconds,
    IReadOnlyList<CauseCount> Causes, int LockedCorners = 0, int LockedAtTurnIn = 0,
    string? LaunchVerdict = null)
{
    public bool Clean => Incidents == 0;
}

// Where did one line's work land? A figure that could not be measured is null, not zero.
public sealed record ProgressLine(string Id, string Name, string Verdict, string Text,
    double? Now = null, double? Before = null,
    int? NowCount = null, int? NowOf = null,
    int? BeforeCount = null, int? BeforeOf = null);

// Where the loop points next.
public sealed record ProgressNext(string Id, string Title, string Text, string Try, string Article);
